using System.Windows;
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.Views;

public partial class MainWindow : Window
{
    private readonly Technician _tech;

    public MainWindow(Technician tech)
    {
        InitializeComponent();
        _tech = tech;
        Title = $"Device Inspector — {tech.Name} · licensed to {LicenseService.LicensedName()}";
        Area.Content = new DashboardView(_tech, this);
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e) => Area.Content = new DashboardView(_tech, this);
    private void Inspections_Click(object sender, RoutedEventArgs e) => Area.Content = new InspectionsView(this);
    private void Devices_Click(object sender, RoutedEventArgs e) => Area.Content = new DevicesView();
    private void Customers_Click(object sender, RoutedEventArgs e) => Area.Content = new CustomersView();
    private void Certificates_Click(object sender, RoutedEventArgs e) => Area.Content = new CertificatesView(this);
    private void Reports_Click(object sender, RoutedEventArgs e) => Area.Content = new ReportsView(this);
    private void Diagnostics_Click(object sender, RoutedEventArgs e) => Area.Content = new DiagnosticsView();
    private void Settings_Click(object sender, RoutedEventArgs e) => Area.Content = new SettingsView(this);
}
