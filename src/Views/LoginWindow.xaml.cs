using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.Views;

public partial class LoginWindow : Window
{
    public Technician? Technician { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        UserBox.Focus();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        Technician = App.Services.GetRequiredService<AuthService>().Login(UserBox.Text.Trim(), PassBox.Password);
        if (Technician != null) { DialogResult = true; return; }
        Message.Text = "Wrong username or password.";
        PassBox.Clear();
    }
}
