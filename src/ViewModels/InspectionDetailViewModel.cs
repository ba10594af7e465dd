/*
 * Loads one inspection and its related rows from the database into bindable text properties and
 * three row collections, and lets staff save physical-condition choices, attach photos and
 * generate a certificate. Load is the hub: SavePhysical and Generate each write through their own
 * short-lived context and then call Load again, so the screen shows what was actually stored. All
 * the other methods use InspectionId, which only Load sets, so Load must run first. Physical
 * conditions travel as the strings "Good", "Minor wear" and "Damaged", mapped to and from stored
 * TestResult values by two private helpers.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ValvoDex.Data;
using ValvoDex.Models;
using ValvoDex.Services;

namespace ValvoDex.ViewModels;

public class InspectionDetailViewModel : ObservableObject
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entities
    /// are kept between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly CertificateService _certs;
    private readonly AdbService _adb;

    public int InspectionId { get; private set; }

    private string _deviceTitle = "";
    private string _grade = "—";
    private string _scoreText = "—";
    private string _statusText = "";
    private string _certStatus = "No certificate generated yet.";
    private string _photoText = "0 photos attached";

    public ObservableCollection<ResultRow> Results { get; } = new();
    public ObservableCollection<PhysicalRow> Physical { get; } = new();
    public ObservableCollection<FaultRow> Faults { get; } = new();

    public InspectionDetailViewModel(IDbContextFactory<AppDbContext> factory, CertificateService certs, AdbService adb)
    {
        _factory = factory;
        _certs = certs;
        _adb = adb;
    }

    public string DeviceTitle { get => _deviceTitle; set => SetProperty(ref _deviceTitle, value); }
    public string Grade { get => _grade; set => SetProperty(ref _grade, value); }
    public string ScoreText { get => _scoreText; set => SetProperty(ref _scoreText, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public string CertStatus { get => _certStatus; set => SetProperty(ref _certStatus, value); }
    public string PhotoText { get => _photoText; set => SetProperty(ref _photoText, value); }
    public string? CurrentPdfPath { get; private set; }
    /// <summary>
    /// HasCertificate and HasFaults are computed and have no setter, so Load and Generate raise
    /// their change events by hand after changing the state they read.
    /// </summary>
    public bool HasCertificate => !string.IsNullOrEmpty(CurrentPdfPath);
    public bool HasFaults => Faults.Count > 0;

    // Common physical components listed for inspection/repair notes.
    private static readonly (string Key, string Name)[] Components = new[]
    {
        ("screen", "Screen"), ("back_glass", "Back Glass"), ("frame", "Frame"),
        ("camera_lens", "Camera Lens"), ("buttons", "Buttons"),
        ("charging_port", "Charging Port"), ("speaker_mesh", "Speaker Mesh"),
        ("sim_tray", "SIM Tray"), ("scratches", "Body Scratches"),
        ("dents", "Dents / Chips"), ("bent_frame", "Bent Frame"),
        ("water_damage", "Water Damage / LDI"),
    };

    public void Load(int inspectionId)
    {
        InspectionId = inspectionId;
        using var db = _factory.CreateDbContext();
        // Device, results and fault predictions are loaded eagerly in one query, because the
        // context is disposed when Load returns.
        var insp = db.Inspections
            .Include(i => i.Device).Include(i => i.Results).Include(i => i.FaultPredictions)
            .FirstOrDefault(i => i.Id == inspectionId);
        if (insp == null) { StatusText = "Inspection not found."; return; }

        // If both Brand and Model are null the concatenation is a single space, which Trim
        // empties, so the fallback title "Inspection #id" is used instead.
        DeviceTitle = (insp.Device?.Brand + " " + insp.Device?.Model).Trim();
        if (string.IsNullOrWhiteSpace(DeviceTitle)) DeviceTitle = $"Inspection #{insp.Id}";
        Grade = insp.Grade ?? "—";
        // A score of 87.456 shows as "87.5 / 100"; a null score shows a dash.
        ScoreText = insp.OverallHealthScore is { } s ? $"{s:0.0} / 100" : "—";
        StatusText = $"#{insp.Id}  ·  {insp.Status}  ·  {insp.Results.Count} results  ·  {insp.WarningsCount} warnings";

        Results.Clear();
        // Rows are ordered by category then test key; the value drops trailing zeros, so 3.80 with
        // unit "V" becomes "3.8 V", and a value with no unit is trimmed of its trailing space.
        foreach (var r in insp.Results.OrderBy(x => x.Category).ThenBy(x => x.TestKey))
            Results.Add(new ResultRow { Category = r.Category.ToString(), Test = r.TestLabel, Result = r.Result.ToString(), Value = r.ValueNumeric is { } v ? $"{v:0.##} {r.Unit}".Trim() : "" });

        // Physical condition: show stored component results, defaulting to Good.
        var stored = insp.Results.Where(r => r.Category == TestCategory.Physical)
                                  .ToDictionary(r => r.TestKey, r => r.Result);
        Physical.Clear();
        foreach (var c in Components)
        {
            // Each of the twelve listed components gets a row; one with no stored Physical result
            // shows as "Good", and stored Physical results with keys outside the list get no row
            // here.
            var cond = stored.TryGetValue(c.Key, out var r) ? ConditionFromResult(r) : "Good";
            Physical.Add(new PhysicalRow { Key = c.Key, Name = c.Name, Condition = cond });
        }

        // The photo count is a separate query over attachments owned by this inspection, matched
        // on the owner type string and id.
        PhotoText = $"{db.Attachments.Count(a => a.OwnerType == "inspection" && a.OwnerId == inspectionId)} photos attached";

        Faults.Clear();
        // Faults are listed highest confidence first, with confidence rounded to a whole percent.
        foreach (var f in insp.FaultPredictions.OrderByDescending(x => x.ConfidencePct))
            Faults.Add(new FaultRow { Symptom = f.SymptomLabel, Fault = f.PredictedFault ?? "", Confidence = $"{f.ConfidencePct:0}%", Recommendation = f.Recommendation ?? "" });
        OnPropertyChanged(nameof(HasFaults));

        var cert = db.Certificates.FirstOrDefault(c => c.InspectionId == inspectionId);
        // Only the first certificate row found for this inspection is used for the path and status
        // text.
        if (cert != null) { CurrentPdfPath = cert.PdfPath; CertStatus = $"Certificate {cert.CertificateNumber} · issued {cert.IssuedAt:yyyy-MM-dd}"; OnPropertyChanged(nameof(HasCertificate)); }
    }

    /// <summary>Replaces the Physical-category results with the staff on-screen selections.</summary>
    public string SavePhysical()
    {
        using var db = _factory.CreateDbContext();
        // All stored Physical results are deleted, including keys outside the component list, and
        // one row per on-screen component is added; both happen in the single SaveChanges below.
        var old = db.InspectionResults.Where(r => r.InspectionId == InspectionId && r.Category == TestCategory.Physical).ToList();
        db.InspectionResults.RemoveRange(old);
        foreach (var p in Physical)
        {
            // Saved rows are marked user-confirmed; any condition string other than the two
            // recognised ones is stored as Pass.
            db.InspectionResults.Add(new InspectionResult
            {
                InspectionId = InspectionId,
                Category = TestCategory.Physical,
                TestKey = p.Key,
                TestLabel = p.Name,
                Result = ResultFromCondition(p.Condition),
                IsUserConfirmed = true
            });
        }
        db.SaveChanges();
        // Reloading refreshes the rows and the status line counts from the saved data.
        Load(InspectionId);
        return "Physical condition saved.";
    }

    /// <summary>Copies picked photo/file paths into app storage and attaches them to the inspection.</summary>
    public int AddPhotos(IEnumerable<string> paths, string label = "physical")
    {
        using var db = _factory.CreateDbContext();
        int added = 0;
        // Files go into a per-inspection folder under the app data directory, each renamed to a
        // new GUID keeping only the source extension, so picking the same file twice gives two
        // separate copies.
        var dir = Path.Combine(AppServices.DataDir, "attachments", InspectionId.ToString());
        Directory.CreateDirectory(dir);
        foreach (var src in paths)
        {
            try
            {
                var dest = Path.Combine(dir, $"{Guid.NewGuid():N}{Path.GetExtension(src)}");
                // Any exception for one path skips its attachment and the loop goes on, so the
                // returned count can be lower than the number of paths given.
                File.Copy(src, dest, true);
                db.Attachments.Add(new Attachment
                {
                    OwnerType = "inspection",
                    OwnerId = InspectionId,
                    Label = label,
                    FilePath = dest,
                    MimeType = "image",
                    FileSize = new FileInfo(dest).Length
                });
                added++;
            }
            catch { /* skip files we cannot copy */ }
        }
        // One SaveChanges commits all added attachments; the photo text is then recounted from the
        // database rather than incremented.
        db.SaveChanges();
        PhotoText = $"{db.Attachments.Count(a => a.OwnerType == "inspection" && a.OwnerId == InspectionId)} photos attached";
        return added;
    }

    /// <summary>Pulls any camera photos the on-device app saved and attaches them.</summary>
    public async Task<string> PullCameraPhotosAsync()
    {
        List<AdbDeviceRef> devices;
        // A failure while listing devices is returned to the caller as message text.
        try { devices = await _adb.ListDevicesAsync(); }
        catch (Exception ex) { return "ADB error: " + ex.Message; }
        // Only the first device whose state is "device" is used; devices in any other state are
        // passed over.
        var target = devices.FirstOrDefault(d => d.State == "device");
        if (target == null) return "No phone connected. Plug it in (USB debugging) and retry.";

        // Pulled files land in a fresh per-call temp folder, so the filename filter below only sees
        // this pull; photos left on the phone from an earlier pull are pulled again.
        var tmp = Path.Combine(Path.GetTempPath(), "jalvatec_cam_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        const string remote = "/sdcard/Android/data/cc.jalvatec.inspector/files/Pictures/";
        // Double quotes are stripped from the serial because it is placed inside quotes on the
        // command line.
        var serial = (target.Serial ?? "").Replace("\"", "");
        try
        {
            // A failed pull returns early, and the finally block below still removes the temp
            // folder.
            try { await _adb.RunAsync($"-s \"{serial}\" pull \"{remote}\" \"{tmp}\"", 30000); }
            catch (Exception ex) { return "Pull failed: " + ex.Message; }

            // The search is recursive because a pull of a directory recreates it under the target,
            // e.g. tmp/Pictures/jalvatec_cam_1.jpg rather than tmp/jalvatec_cam_1.jpg.
            var files = Directory.EnumerateFiles(tmp, "jalvatec_cam_*.jpg", SearchOption.AllDirectories).ToList();
            if (files.Count == 0) return "No camera photos found on the phone. Run 'Camera capture' on the phone first.";
            // With 4 matching files and one copy failure, added is 3 and the message reads "3 of
            // 4".
            int added = AddPhotos(files, "camera");
            return added == files.Count ? $"{files.Count} camera photo(s) pulled and attached."
                                        : $"{added} of {files.Count} camera photo(s) pulled and attached.";
        }
        finally
        {
            // The temp folder is removed on every way out, after AddPhotos has copied the files
            // into app storage; a failed delete is ignored.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>Generates the certificate PDF and reloads the inspection.</summary>
    public string Generate()
    {
        // The certificate service returns the PDF path, which is exposed right away; Load then
        // refreshes the rest of the screen.
        var path = _certs.GenerateCertificate(InspectionId);
        CurrentPdfPath = path;
        OnPropertyChanged(nameof(HasCertificate));
        Load(InspectionId);
        return path;
    }

    // Staff damage selection <-> stored TestResult.
    private static string ConditionFromResult(TestResult r) => r switch
    {
        TestResult.Fail => "Damaged",
        TestResult.Warning => "Minor wear",
        _ => "Good"
    };

    /// <summary>
    /// Inverse of ConditionFromResult: Fail and Warning round-trip, while Pass and any other result
    /// both display as Good and save back as Pass.
    /// </summary>
    private static TestResult ResultFromCondition(string c) => c switch
    {
        "Damaged" => TestResult.Fail,
        "Minor wear" => TestResult.Warning,
        _ => TestResult.Pass
    };
}

/// <summary>
/// Display row with every field already formatted as a string.
/// </summary>
public class ResultRow
{
    public string Category { get; set; } = "";
    public string Test { get; set; } = "";
    public string Result { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// Condition is changed on screen and read back by SavePhysical.
/// </summary>
public class PhysicalRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Condition { get; set; } = "Good";
}

/// <summary>
/// Display row for a fault prediction, with confidence already formatted as a percent.
/// </summary>
public class FaultRow
{
    public string Symptom { get; set; } = "";
    public string Fault { get; set; } = "";
    public string Confidence { get; set; } = "";
    public string Recommendation { get; set; } = "";
}
