/*
 * Builds a newest-first grid of issued certificates once, in the constructor. It uses a
 * short-lived database context that loads each certificate together with its inspection and that
 * inspection's device, then flattens them into CertRow objects. Double-clicking a row opens the
 * linked inspection as a modal dialog owned by the window passed in.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Data;

namespace ValvoDex.Views;

public class CertRow
{
    public string Number { get; set; } = "";
    public int InspectionId { get; set; }
    public string Device { get; set; } = "";
    public string Grade { get; set; } = "";
    public double? Score { get; set; }
    public DateTime? Issued { get; set; }
}

public partial class CertificatesView : UserControl
{
    private readonly Window _owner;
    public CertificatesView(Window owner)
    {
        InitializeComponent();
        _owner = owner;
        using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // The first ToList runs the query, so the projection runs in memory. A null brand
        // interpolates as empty and Trim drops the leftover space, so brand null and model "X"
        // gives "X".
        var list = db.Certificates.Include(c => c.Inspection).ThenInclude(i => i!.Device)
            .OrderByDescending(c => c.Id).ToList()
            .Select(c => new CertRow
            {
                Number = c.CertificateNumber, InspectionId = c.InspectionId,
                Device = c.Inspection?.Device != null ? $"{c.Inspection.Device.Brand} {c.Inspection.Device.Model}".Trim() : "",
                Grade = c.Grade ?? "—", Score = c.HealthScore, Issued = c.IssuedAt
            }).ToList();
        Subtitle.Text = $"{list.Count} certificate(s) issued — double-click to open the inspection";
        ListGrid.ItemsSource = list;
    }

    private void Row_DoubleClick(object sender, RoutedEventArgs e)
    {
        // Nothing opens unless a CertRow is selected.
        if (ListGrid.SelectedItem is CertRow r) new InspectionDetailWindow(r.InspectionId) { Owner = _owner }.ShowDialog();
    }
}
