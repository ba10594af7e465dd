/*
 * Records a new device inspection for the given technician. The window takes its view model from
 * App.Services, binds to it, and passes detect, test and save clicks on to it. Saving needs a
 * model name and passes the technician's id. Afterwards the window reports the result and closes
 * with DialogResult true; Cancel closes with false.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Models;
using ValvoDex.ViewModels;

namespace ValvoDex.Views
{
    public partial class NewInspectionWindow : Window
    {
        private readonly NewInspectionViewModel _vm;
        private readonly Technician _tech;

        public NewInspectionWindow(Technician tech)
        {
            InitializeComponent();
            _tech = tech;
            // App.Services must already be built before this window is created, or this call
            // throws.
            _vm = App.Services.GetRequiredService<NewInspectionViewModel>();
            DataContext = _vm;
        }

        private async void Detect_Click(object sender, RoutedEventArgs e) => await _vm.DetectAsync();
        private async void RunTests_Click(object sender, RoutedEventArgs e) => await _vm.RunTestsAsync();

        private void CheckOnline_Click(object sender, RoutedEventArgs e)
        {
            // A null IMEI becomes an empty string, so nothing is copied and the lookup page opens
            // without a query.
            var imei = (_vm.Imei1 ?? "").Trim();
            // Clipboard errors are ignored so that the browser still opens.
            try { if (imei.Length > 0) Clipboard.SetText(imei); } catch { }
            var url = imei.Length > 0 ? "https://www.imei.info/?imei=" + imei : "https://www.imei.info/";
            try
            {
                // UseShellExecute is needed so the OS opens the URL in the default browser instead
                // of treating it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Couldn't open the browser: " + ex.Message, "Online check",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_vm.Model))
            {
                MessageBox.Show("Enter at least the device model before saving.", "Missing info",
                    MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            try
            {
                // A null grade is shown as a dash. If the save throws, the window stays open and
                // shows the error.
                var (id, ran, tests, grade) = await _vm.SaveAsync(_tech.Id);
                var msg = ran
                    ? $"Inspection #{id} saved — Completed.\n\n{tests} test results · grade {grade ?? "—"}.\n\n" +
                      "Double-click it on the dashboard to view results and generate the certificate."
                    : $"Inspection #{id} saved as In Progress (no on-device tests were run).";
                MessageBox.Show(msg, "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true; Close();
            }
            catch (System.Exception ex)
            { MessageBox.Show("Save failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
