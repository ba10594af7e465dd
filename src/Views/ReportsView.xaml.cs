/*
 * Lists every inspection with its device, newest first, and exports that list to a CSV file. The
 * constructor queries the database once through a short-lived context and flattens each inspection
 * into a ReportRow. The grid and the export both read that same in-memory list, so an export holds
 * what was loaded when the view was built, not later changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace ValvoDex.Views
{
    /// <summary>
    /// Flat copy of one inspection, so the grid and the CSV export need no database context after
    /// loading.
    /// </summary>
    public class ReportRow
    {
        public int Id { get; set; }
        public string Device { get; set; } = "";
        public string Imei { get; set; } = "";
        public string Status { get; set; } = "";
        public string Grade { get; set; } = "";
        public double? Score { get; set; }
        public System.DateTime Created { get; set; }
    }

    public partial class ReportsView : UserControl
    {
        private readonly Window _owner;
        private List<ReportRow> _rows = new();

        public ReportsView(Window owner)
        {
            InitializeComponent();
            _owner = owner;
            using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            // Include fetches each inspection's Device in the same query, so brand, model and IMEI
            // are there when rows are built.
            var all = db.Inspections.Include(i => i.Device).OrderByDescending(i => i.CreatedAt).ToList();
            // With no Device, the interpolation yields a single space that Trim removes, and Imei
            // falls back to empty; a null Grade shows as a dash.
            _rows = all.Select(i => new ReportRow
            {
                Id = i.Id,
                Device = $"{i.Device?.Brand} {i.Device?.Model}".Trim(),
                Imei = i.Device?.ImeiPrimary ?? "",
                Status = i.Status.ToString(),
                Grade = i.Grade ?? "—",
                Score = i.OverallHealthScore,
                Created = i.CreatedAt
            }).ToList();
            Subtitle.Text = $"{_rows.Count} inspection(s)";
            ListGrid.ItemsSource = _rows;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export inspections",
                FileName = "jalvatec_inspections.csv",
                Filter = "CSV file (*.csv)|*.csv"
            };
            // ShowDialog gives null or false on cancel, so anything but true leaves without
            // writing.
            if (dlg.ShowDialog(_owner) != true) return;
            try
            {
                // The header carries its own CRLF; a null Score writes an empty field, and a score
                // always uses a dot so the comma stays the only separator.
                var sb = new StringBuilder("ID,Device,IMEI,Status,Grade,Score,Created\r\n");
                // Device and IMEI are free text and go through Csv; Created is written to the
                // minute in 24-hour form.
                foreach (var r in _rows)
                    sb.AppendLine($"{r.Id},{Csv(r.Device)},{Csv(r.Imei)},{r.Status},{r.Grade},{r.Score?.ToString(System.Globalization.CultureInfo.InvariantCulture)},{r.Created:yyyy-MM-dd HH:mm}");
                // Any IO failure, such as a file locked by another program, lands in the catch and
                // is reported instead of ending the app.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show(_owner, "Exported:\n" + dlg.FileName, "Export");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(_owner, "Export failed: " + ex.Message, "Export");
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes:
        /// Acme, Inc becomes "Acme, Inc" and 5"x becomes "5""x".
        /// </summary>
        private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
    }
}
