using System.Windows;
using ValvoDex.Services;
using ValvoDex.Views;

namespace ValvoDex;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Services = AppServices.Build();
        AppServices.Start(Services);
        new SplashWindow(SignIn).Show();
    }

    /// <summary>Licence, then login, then the main window; closing either dialog ends the program.</summary>
    private void SignIn()
    {
        while (!LicenseService.IsActivated())
            if (new ActivationWindow().ShowDialog() != true) { Shutdown(); return; }

        var login = new LoginWindow();
        if (login.ShowDialog() != true || login.Technician == null) { Shutdown(); return; }

        MainWindow = new Views.MainWindow(login.Technician);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
