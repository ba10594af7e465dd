/*
 * Loads all customers newest first into the grid once, at construction, with no later refresh
 * here.
 */
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Data;

namespace ValvoDex.Views;

public class CustomerRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public int DeviceCount { get; set; }
    public DateTime Created { get; set; }
}

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
        using var db = App.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // This projection becomes part of the query, so the device count is computed through the
        // related Devices collection. Null phone and email values become empty strings for
        // display.
        var list = db.Customers.OrderByDescending(c => c.Id).Select(c => new CustomerRow
        {
            Id = c.Id, Name = c.FullName, Phone = c.Phone ?? "", Email = c.Email ?? "",
            DeviceCount = c.Devices.Count, Created = c.CreatedAt
        }).ToList();
        Subtitle.Text = $"{list.Count} customer(s)";
        ListGrid.ItemsSource = list;
    }
}
