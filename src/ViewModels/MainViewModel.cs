/*
 * Builds the dashboard figures: the shop name from the first settings row with a fixed fallback,
 * record counts for customers, devices, inspections and certificates, and the 50 most recently
 * created inspections. The constructor calls Load once, and calling Load again refreshes
 * everything from a new context, clearing the recent list before refilling it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;

namespace ValvoDex.ViewModels;

public class MainViewModel : ObservableObject
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    private int _customerCount, _deviceCount, _inspectionCount, _certificateCount;
    private string _shopName = "Jalvatec Device Inspector";

    public ObservableCollection<InspectionRow> RecentInspections { get; } = new();

    public MainViewModel(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
        // Loading in the constructor means the dashboard has data as soon as the view model
        // exists.
        Load();
    }

    public string ShopName { get => _shopName; set => SetProperty(ref _shopName, value); }
    public int CustomerCount { get => _customerCount; set => SetProperty(ref _customerCount, value); }
    public int DeviceCount { get => _deviceCount; set => SetProperty(ref _deviceCount, value); }
    public int InspectionCount { get => _inspectionCount; set => SetProperty(ref _inspectionCount, value); }
    public int CertificateCount { get => _certificateCount; set => SetProperty(ref _certificateCount, value); }

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        var set = db.AppSettings.FirstOrDefault();
        ShopName = set?.ShopName ?? "Jalvatec Device Inspector";
        CustomerCount = db.Customers.Count();
        DeviceCount = db.Devices.Count();
        InspectionCount = db.Inspections.Count();
        CertificateCount = db.Certificates.Count();

        RecentInspections.Clear();
        // Sorting, the 50-row limit and the projection are applied before ToList; brand and model
        // are null-coalesced, so a missing brand or model leaves just the other, trimmed.
        foreach (var i in db.Inspections
                            .OrderByDescending(i => i.CreatedAt)
                            .Take(50)
                            .Select(i => new InspectionRow
                            {
                                Id = i.Id,
                                Device = ((i.Device.Brand ?? "") + " " + (i.Device.Model ?? "")).Trim(),
                                Status = i.Status.ToString(),
                                Grade = i.Grade ?? "—",
                                Score = i.OverallHealthScore,
                                CreatedAt = i.CreatedAt
                            })
                            .ToList())
            RecentInspections.Add(i);
    }
}

/// <summary>
/// Score is null when the inspection has no overall health score.
/// </summary>
public class InspectionRow
{
    public int Id { get; set; }
    public string Device { get; set; } = "";
    public string Status { get; set; } = "";
    public string Grade { get; set; } = "";
    public double? Score { get; set; }
    public DateTime CreatedAt { get; set; }
}
