/*
 * Hosts the dashboard, whose bindings come from a MainViewModel resolved from the app's services.
 * The handlers open modal dialogs owned by the given window and call Load on the view model after
 * changes. Backup and restore go through BackupService. A restore first asks for a backup file and
 * a confirmation, and after a successful restore the application shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Models;
using ValvoDex.Services;
using ValvoDex.ViewModels;

namespace ValvoDex.Views;

public partial class DashboardView : UserControl
{
    private readonly MainViewModel _vm;
    private readonly Technician _tech;
    private readonly Window _owner;

    public DashboardView(Technician tech, Window owner)
    {
        InitializeComponent();
        _tech = tech;
        _owner = owner;
        _vm = App.Services.GetRequiredService<MainViewModel>();
        DataContext = _vm;
    }

    /// <summary>
    /// Lets the hosting window refresh the dashboard from outside.
    /// </summary>
    public void Reload() => _vm.Load();

    private void Detect_Click(object sender, RoutedEventArgs e)
    {
        var win = new NewInspectionWindow(_tech) { Owner = _owner };
        // Data is reloaded only when the new-inspection dialog returns true, not when it is
        // cancelled.
        if (win.ShowDialog() == true) _vm.Load();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var backups = App.Services.GetRequiredService<BackupService>();
            var path = backups.CreateBackup();
            // The count is read after the new backup is written, so it includes that backup.
            var count = backups.ListBackups().Count;
            MessageBox.Show(_owner, $"Backup created:\n{path}\n\n{count} backup(s) kept (most recent {BackupService.KeepLast}).",
                "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "Backup failed: " + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var backups = App.Services.GetRequiredService<BackupService>();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a backup to restore",
            InitialDirectory = backups.BackupDir,
            Filter = "Jalvatec backup (*.db)|*.db"
        };
        // Cancelling the file dialog ends the restore before any confirmation or change.
        if (dlg.ShowDialog(_owner) != true) return;

        if (MessageBox.Show(_owner,
            "This replaces the current database with the selected backup.\nA safety copy of the current database is saved first.\n\nContinue?",
            "Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            backups.RestoreFrom(dlg.FileName);
            MessageBox.Show(_owner, "Restore complete. The app will now close — please reopen it.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            // The app closes instead of carrying on with data loaded before the restore.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "Restore failed: " + ex.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Inspections_DoubleClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a DataGrid whose selected item is an InspectionRow.
        if (sender is DataGrid g && g.SelectedItem is InspectionRow row)
        {
            new InspectionDetailWindow(row.Id) { Owner = _owner }.ShowDialog();
            // The reload runs unconditionally once the detail dialog closes, whatever its result.
            _vm.Load();
        }
    }
}
