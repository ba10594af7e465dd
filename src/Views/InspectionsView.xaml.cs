/*
 * Lists inspections newest first, with a device label, status, grade, score and creation time for
 * each. Double-clicking a row opens that inspection in a modal detail window owned by the supplied
 * window, then reloads the list so changes made there appear.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;

namespace ValvoDex.Views
{
    /// <summary>
    /// Flat shape bound to the grid, so the grid needs no navigation to the device.
    /// </summary>
    public class InspectionListRow
    {
        public int Id { get; set; }
        public string Device { get; set; } = "";
        public string Status { get; set; } = "";
        public string Grade { get; set; } = "";
        public double? Score { get; set; }
        public DateTime Created { get; set; }
    }

    public partial class InspectionsView : UserControl
    {
        private readonly Window _owner;

        public InspectionsView(Window owner)
        {
            InitializeComponent();
            _owner = owner;
            Load();
        }

        private void Load()
        {
            using var ctx = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            // Brand and model are joined with a space and then trimmed, so a missing part leaves
            // no stray space; if both are missing the label is empty. A null grade shows as a
            // dash.
            var rows = ctx.Inspections.OrderByDescending(i => i.CreatedAt)
                .Select(i => new InspectionListRow
                {
                    Id = i.Id,
                    Device = ((i.Device.Brand ?? "") + " " + (i.Device.Model ?? "")).Trim(),
                    Status = i.Status.ToString(),
                    Grade = i.Grade ?? "—",
                    Score = i.OverallHealthScore,
                    Created = i.CreatedAt,
                }).ToList();
            Subtitle.Text = $"{rows.Count} inspection(s) — double-click to open";
            ListGrid.ItemsSource = rows;
        }

        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            // Double-clicks with no row selected are ignored.
            if (ListGrid.SelectedItem is InspectionListRow row)
            {
                new InspectionDetailWindow(row.Id) { Owner = _owner }.ShowDialog();
                // ShowDialog blocks until the detail window closes, so this reload runs afterwards
                // and uses a new context.
                Load();
            }
        }
    }
}
