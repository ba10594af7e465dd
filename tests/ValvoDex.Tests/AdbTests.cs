/*
 * Runs the app's adb-facing services against the phone folder that TestApp.UsePhone names.
 * DeviceCaptureService turns that phone into a detection result, and AdbService reports errors and
 * parses IMEI parcels. BridgeService collects the companion app's test and stress results, and the
 * inspection view model pulls camera photos. Each test edits copies of the sample phone, so the
 * shared environment variable is reset before every test.
 */
using ValvoDex.Models;
using ValvoDex.Services;
using ValvoDex.ViewModels;
using Xunit;

namespace ValvoDex.Tests;

public class AdbTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, and ADB_STUB_PHONE is process-wide, so an earlier
    /// test's edited copy or "" would otherwise leak into the next one.
    /// </summary>
    public AdbTests() => TestApp.UsePhone(TestApp.SamplePhone);

    [Fact]
    public async Task Detect_captures_identity_security_battery_and_resale_checks()
    {
        var r = await TestApp.Get<DeviceCaptureService>().DetectAndCaptureAsync();

        Assert.True(r.DeviceReady, r.Message);
        Assert.Equal("R58N12ABCDE", r.AdbSerial);
        Assert.Equal("Connected: samsung SM-G991B", r.Message);
        var d = r.Device!;
        // Comparing tuples checks several fields in one assertion, and a failure prints the whole
        // tuple.
        Assert.Equal(("samsung", "SM-G991B", "14", "2024-05-01"), (d.Brand, d.Model, d.AndroidVersion, d.SecurityPatch));
        Assert.Equal(("356938035643809", "356938035643817"), (d.ImeiPrimary, d.ImeiSecondary));
        Assert.Equal("exynos2100 / arm64-v8a", d.CpuInfo);
        Assert.Equal(7609, d.RamMb);
        Assert.Equal(112640, d.StorageMb);
        Assert.Equal((87, 31.5, 4123, "Good", "Charging"), (d.BatteryLevel, d.BatteryTempC, d.BatteryVoltageMv, d.BatteryHealth, d.BatteryStatus));
        Assert.Equal((512, 88), (d.BatteryCycleCount, d.BatteryHealthPct));
        Assert.Equal("Intact (0x0)", d.KnoxWarrantyBit);
        Assert.Equal("Google account present — FRP will lock on reset", d.AccountStatus);
        Assert.Equal("2 SIM slots · state: READY,ABSENT · operator: Vodafone", d.SimInfo);
        Assert.Equal("Unlocked (reported)", d.NetworkLock);
        Assert.Equal("cpu-0-0 41.0°C  ·  battery 31.5°C  ·  gpu 39.0°C", d.ThermalSummary);
        Assert.Equal((RootStatus.Clean, BootloaderStatus.Locked), (d.RootStatus, d.BootloaderStatus));
        // "which su" finds nothing on this phone and fails as adb does; the capture notes it and goes on.
        Assert.Contains("[shell which su]", d.Notes);
    }

    [Fact]
    public async Task Detect_sees_root_an_unlocked_bootloader_and_a_tripped_knox_bit()
    {
        // PhoneWith copies the sample folder and edits only phone.json, so the shared sample stays
        // intact. Together these prop edits and the empty accounts array are what the assertions
        // below expect to read as an unlocked bootloader, a tripped Knox bit and a clear FRP
        // state.
        var folder = TestApp.PhoneWith(p =>
        {
            var props = p["props"]!.AsObject();
            props.Remove("ro.boot.flash.locked");
            props["ro.boot.verifiedbootstate"] = "orange";
            props["ro.boot.warranty_bit"] = "1";
            p["accounts"] = new System.Text.Json.Nodes.JsonArray();
        });
        // The su file is written into the copy's fs tree and is left empty, so root is detected
        // from the file's presence alone.
        Directory.CreateDirectory(Path.Combine(folder, "fs", "system", "xbin"));
        File.WriteAllText(Path.Combine(folder, "fs", "system", "xbin", "su"), "");
        // This swaps the constructor's sample phone for the edited copy before capture runs.
        TestApp.UsePhone(folder);

        var d = (await TestApp.Get<DeviceCaptureService>().DetectAndCaptureAsync()).Device!;

        Assert.Equal((RootStatus.Rooted, BootloaderStatus.Unlocked), (d.RootStatus, d.BootloaderStatus));
        Assert.Equal("Tripped (0x1)", d.KnoxWarrantyBit);
        Assert.Equal("No Google/Samsung account — FRP clear", d.AccountStatus);
    }

    [Fact]
    public async Task Detect_explains_a_missing_and_an_unauthorized_phone()
    {
        // An empty folder means no phone is attached.
        TestApp.UsePhone("");
        var none = await TestApp.Get<DeviceCaptureService>().DetectAndCaptureAsync();
        Assert.False(none.DeviceReady);
        Assert.Equal("No device detected. Connect the phone via USB and enable USB debugging.", none.Message);

        // An unauthorized phone still yields no Device, and the test pins only the opening
        // sentence of the message.
        TestApp.UsePhone(TestApp.PhoneWith(p => p["state"] = "unauthorized"));
        var locked = await TestApp.Get<DeviceCaptureService>().DetectAndCaptureAsync();
        Assert.False(locked.DeviceReady);
        Assert.Null(locked.Device);
        Assert.StartsWith("Device connected but not authorized.", locked.Message);
    }

    [Fact]
    public async Task RunAsync_throws_with_adbs_own_error_text()
    {
        // The serial matches no phone, and adb's own error line becomes the exception message,
        // unchanged.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TestApp.Get<AdbService>().RunAsync("-s NOPE get-serialno"));
        Assert.Equal("adb: device 'NOPE' not found", ex.Message);
    }

    [Fact]
    public void Parcel_without_text_gives_no_imei()
    {
        // Unreadable parcel data gives null, not an empty or partial IMEI.
        Assert.Null(AdbService.ParseImeiFromParcel("Result: Parcel(\n  0x00000000: 00000000 ffffffff                   '........        ')\n"));
    }

    [Fact]
    public async Task Bridge_returns_the_companion_apps_results_and_stress_tests()
    {
        var log = new List<string>();
        // log.Add receives each progress line, so the test can check the info lines and the
        // closing summary.
        var run = await TestApp.Get<BridgeService>().RunDeviceTestsAsync("R58N12ABCDE", log.Add);

        Assert.Equal(12, run.Results.Count);
        var signal = run.Results.Single(r => r.TestKey == "signal_strength");
        // -105 dBm is reported as a Warning in the Signal category, with the value and unit kept
        // apart.
        Assert.Equal((TestCategory.Signal, TestResult.Warning, -105.0, "dBm"), (signal.Category, signal.Result, signal.ValueNumeric, signal.Unit));
        Assert.Equal(TestResult.NotSupported, run.Results.Single(r => r.TestKey == "proximity").Result);
        var st = Assert.Single(run.StressTests);
        Assert.Equal((StressType.Cpu, 125, 47.5, false, 8.0), (st.Type, st.DurationSeconds, st.MaxTempC, st.ThrottlingDetected, st.PerformanceDropPct));
        Assert.Contains("info: model = SM-G991B", log);
        Assert.Equal("Received 12 test results, 1 stress test(s).", log[^1]);
    }

    [Fact]
    public async Task Bridge_takes_a_numeric_info_value_and_a_fractional_stress_duration()
    {
        TestApp.UsePhone(TestApp.PhoneWith(p =>
        {
            // The version becomes a number instead of text, and the info log still prints it as
            // "14".
            p["companion"]!["version"] = 14;
            // A fractional duration must not break parsing; 124.6 comes out as 125 whole seconds.
            p["companion"]!["stress"]![0]!["duration_seconds"] = 124.6;
        }));
        var log = new List<string>();

        var run = await TestApp.Get<BridgeService>().RunDeviceTestsAsync("R58N12ABCDE", log.Add);

        Assert.Contains("info: app_version = 14", log);
        Assert.Equal(12, run.Results.Count);
        Assert.Equal(125, Assert.Single(run.StressTests).DurationSeconds);
    }

    [Fact]
    public async Task Pull_camera_photos_attaches_them_to_the_inspection()
    {
        // The bare inspection gives the photos an owner to attach to.
        var id = TestData.AddInspection();
        var vm = TestApp.Get<InspectionDetailViewModel>();
        vm.Load(id);

        Assert.Equal("2 camera photo(s) pulled and attached.", await vm.PullCameraPhotosAsync());

        Assert.Equal("2 photos attached", vm.PhotoText);
        using var db = TestData.Db();
        var files = db.Attachments.Where(a => a.OwnerType == "inspection" && a.OwnerId == id).ToList();
        // Each pulled photo is stored with the label "camera", and its recorded path must exist on
        // disk.
        Assert.All(files, a => { Assert.Equal("camera", a.Label); Assert.True(File.Exists(a.FilePath)); });

        // With no phone, the view model returns a message to show instead of throwing.
        TestApp.UsePhone("");
        Assert.Equal("No phone connected. Plug it in (USB debugging) and retry.", await vm.PullCameraPhotosAsync());
    }
}
