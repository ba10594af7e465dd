using System.Windows;
using ValvoDex.Services;

namespace ValvoDex.Views;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        MachineIdBox.Text = LicenseService.MachineId();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (LicenseService.Activate(NameBox.Text, CodeBox.Text)) { DialogResult = true; return; }
        Message.Text = "This code is not valid for this name and machine.";
    }
}
