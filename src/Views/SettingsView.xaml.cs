/*
 * Edits the shop name and runs backup and restore of the database. Each handler opens its own
 * short-lived context from the registered factory, so no tracked data outlives a click, and the
 * constructor reads the name once to fill the box. Backup and restore both go through the
 * BackupService from the service container, and a successful restore ends the application.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ValvoDex.Data;
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.Views
{
    public partial class SettingsView : UserControl
    {
        private readonly Window _owner;

        public SettingsView(Window owner)
        {
            InitializeComponent();
            _owner = owner;
            using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            // Uses the first settings row if one exists; with no row the box starts empty.
            CompanyBox.Text = db.AppSettings.FirstOrDefault()?.ShopName ?? "";
        }

        private void SaveCompany_Click(object sender, RoutedEventArgs e)
        {
            // Text may be null, so it becomes empty before trimming; a blank or whitespace-only
            // name is rejected before any database work.
            var name = CompanyBox.Text?.Trim() ?? "";
            if (name.Length == 0)
            {
                MessageBox.Show(_owner, "Enter a company name.", "Settings");
                return;
            }
            using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            var st = db.AppSettings.FirstOrDefault();
            // The first save on an empty table creates the settings row with Id 1; later saves
            // update whichever row FirstOrDefault returns.
            if (st == null) { st = new AppSetting { Id = 1 }; db.AppSettings.Add(st); }
            st.ShopName = name;
            db.SaveChanges();
            MessageBox.Show(_owner, "Company name saved. It will update on the dashboard and new certificates.", "Settings");
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateBackup returns the path it wrote, which is shown; any exception it throws
                // becomes a message instead of ending the app.
                var path = App.Services.GetRequiredService<BackupService>().CreateBackup();
                MessageBox.Show(_owner, "Backup created:\n" + path, "Backup");
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, "Backup failed: " + ex.Message, "Backup");
            }
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.Services.GetRequiredService<BackupService>();
            var dlg = new OpenFileDialog
            {
                Title = "Choose a backup to restore",
                InitialDirectory = svc.BackupDir,
                Filter = "Jalvatec backup (*.db)|*.db"
            };
            // Cancelling the file dialog or answering No to the warning stops before the database
            // is touched.
            if (dlg.ShowDialog(_owner) != true) return;
            if (MessageBox.Show(_owner,
                "Replace the current database with this backup?\nA safety copy is saved first.",
                "Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                svc.RestoreFrom(dlg.FileName);
                MessageBox.Show(_owner, "Restore complete. The app will close — please reopen it.", "Restore");
                // Shutting down after a successful restore keeps nothing working with data loaded
                // before the database was replaced; on failure the catch leaves the app running.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, "Restore failed: " + ex.Message, "Restore");
            }
        }
    }
}
