using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.ViewModels;

/// <summary>
/// Detect → run the companion app's tests → save: one device and one scored inspection.
/// </summary>
public class NewInspectionViewModel : ObservableObject
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly DeviceCaptureService _capture;
    private readonly BridgeService _bridge;
    private readonly ScoringService _scoring;
    private readonly FaultEngine _faults;

    private CapturedDevice? _captured;
    private string? _adbSerial;
    private DeviceTestRun? _run;
    private DateTime? _startedAt, _completedAt;

    private string? _brand, _model, _imei1, _imei2, _serial, _androidVersion;
    private string _statusMessage = "Connect the phone and press Detect.";
    private string _log = "";

    public NewInspectionViewModel(IDbContextFactory<AppDbContext> factory, DeviceCaptureService capture,
        BridgeService bridge, ScoringService scoring, FaultEngine faults)
    {
        _factory = factory;
        _capture = capture;
        _bridge = bridge;
        _scoring = scoring;
        _faults = faults;
    }

    public string? Brand { get => _brand; set => SetProperty(ref _brand, value); }
    public string? Model { get => _model; set => SetProperty(ref _model, value); }
    public string? Imei1 { get => _imei1; set => SetProperty(ref _imei1, value); }
    public string? Imei2 { get => _imei2; set => SetProperty(ref _imei2, value); }
    public string? Serial { get => _serial; set => SetProperty(ref _serial, value); }
    public string? AndroidVersion { get => _androidVersion; set => SetProperty(ref _androidVersion, value); }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public string Log { get => _log; set => SetProperty(ref _log, value); }

    public async Task DetectAsync()
    {
        StatusMessage = "Detecting…";
        var result = await _capture.DetectAndCaptureAsync();
        StatusMessage = result.Message;
        if (!result.DeviceReady || result.Device == null) return;

        _captured = result.Device;
        _adbSerial = result.AdbSerial;
        Brand = _captured.Brand;
        Model = _captured.Model;
        Imei1 = _captured.ImeiPrimary;
        Imei2 = _captured.ImeiSecondary;
        Serial = _captured.SerialNumber;
        AndroidVersion = _captured.AndroidVersion;
    }

    public async Task RunTestsAsync()
    {
        if (_adbSerial == null) { StatusMessage = "Detect a phone first."; return; }
        StatusMessage = "Running on-device tests…";
        var started = DateTime.UtcNow;
        try
        {
            _run = await _bridge.RunDeviceTestsAsync(_adbSerial, line => Log += line + Environment.NewLine);
            _startedAt = started;
            _completedAt = DateTime.UtcNow;
            StatusMessage = $"{_run.Results.Count} test results received.";
        }
        catch (Exception ex)
        {
            // No companion app, a refused connection or a timeout ends here, not in the window.
            StatusMessage = "Tests could not run: " + ex.Message + " Is the companion app open on the phone?";
        }
    }

    public async Task<(int id, bool ran, int tests, string? grade)> SaveAsync(int technicianId)
    {
        using var db = _factory.CreateDbContext();
        var imei = Clean(Imei1);
        var device = imei == null ? null : await db.Devices.FirstOrDefaultAsync(d => d.ImeiPrimary == imei);
        if (device == null) db.Devices.Add(device = new Device());
        else device.UpdatedAt = DateTime.UtcNow;

        if (_captured is { } c)
        {
            device.SecurityPatch = c.SecurityPatch;
            device.CpuInfo = c.CpuInfo;
            device.RamMb = c.RamMb;
            device.StorageMb = c.StorageMb;
            device.KnoxWarrantyBit = c.KnoxWarrantyBit;
            device.RootStatus = c.RootStatus;
            device.BootloaderStatus = c.BootloaderStatus;
            device.BatteryCycleCount = c.BatteryCycleCount;
            device.BatteryHealthPct = c.BatteryHealthPct;
            device.AccountStatus = c.AccountStatus;
            device.SimInfo = c.SimInfo;
            device.NetworkLock = c.NetworkLock;
            device.ThermalSummary = c.ThermalSummary;
        }
        // The editable fields were filled from the capture, so what is typed there wins.
        device.Brand = Clean(Brand);
        device.Model = Clean(Model);
        device.ImeiPrimary = imei;
        device.ImeiSecondary = Clean(Imei2);
        device.SerialNumber = Clean(Serial);
        device.AndroidVersion = Clean(AndroidVersion);

        var results = _run?.Results ?? new List<InspectionResult>();
        var stress = _run?.StressTests ?? new List<StressTest>();
        var insp = new Inspection
        {
            Device = device,
            TechnicianId = technicianId,
            InspectionType = "full",
            Status = _run != null ? InspectionStatus.Completed : InspectionStatus.InProgress,
            StartedAt = _startedAt,
            CompletedAt = _completedAt,
            Results = results,
            StressTests = stress,
            DisplayScore = _scoring.CategoryScore(results, TestCategory.Display),
            BatteryScore = _scoring.CategoryScore(results, TestCategory.Battery),
            SignalScore = _scoring.CategoryScore(results, TestCategory.Signal),
            ConnectivityScore = _scoring.CategoryScore(results, TestCategory.Connectivity),
            CameraScore = _scoring.CategoryScore(results, TestCategory.Camera),
            PerformanceScore = _scoring.CategoryScore(results, TestCategory.Performance),
            ThermalScore = stress.Count > 0 ? stress.Min(_scoring.ThermalScoreFromStress) : null,
            WarningsCount = results.Count(r => r.Result is TestResult.Warning or TestResult.Fail),
        };
        (insp.OverallHealthScore, insp.Grade) = _scoring.ComputeOverall(insp, results);
        insp.FaultPredictions = _faults.Analyze(insp, results, stress);
        db.Inspections.Add(insp);
        await db.SaveChangesAsync();
        return (insp.Id, _run != null, results.Count, insp.Grade);
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
