/*
 * Lists every device newest first in a grid, loaded once when the control is constructed.
 */
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Data;

namespace ValvoDex.Views;

public class DeviceRow
{
    public int Id { get; set; }
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Imei { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Android { get; set; } = "";
    public string Customer { get; set; } = "";
}

public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        InitializeComponent();
        using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // The projection is translated into the query. Null text fields become empty strings, and
        // the customer column is blank when a device has no customer, so every column always holds
        // a string.
        var list = db.Devices.OrderByDescending(d => d.Id)
            .Select(d => new DeviceRow
            {
                Id = d.Id, Brand = d.Brand ?? "", Model = d.Model ?? "",
                Imei = d.ImeiPrimary ?? "", Serial = d.SerialNumber ?? "",
                Android = d.AndroidVersion ?? "", Customer = d.Customer != null ? d.Customer.FullName : ""
            }).ToList();
        Subtitle.Text = $"{list.Count} device(s) on record";
        ListGrid.ItemsSource = list;
    }
}
