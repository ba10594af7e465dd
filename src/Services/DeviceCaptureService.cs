/*
 * Reads a connected Android device's identity, security state, battery, storage and resale-related
 * details by running adb commands and parsing their text output. DetectAndCaptureAsync starts the
 * adb server and picks the first device in the "device" state. It passes that device's serial to
 * CaptureAsync, or returns a DetectResult that carries only a message. CaptureAsync reads getprop
 * once into a dictionary that the local helper P and CaptureResaleAsync query, then runs further
 * shell commands for serial, root, memory, storage, battery, IMEI and forensics. Shell calls go
 * through SafeShell or SafeRun, which turn failures into empty output and log the error into
 * Notes.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValvoDex.Models;

namespace ValvoDex.Services;

/// <summary>
/// Captures device identity (make/model/Android/IMEI/security/battery/storage) over ADB.
/// All shell steps are best-effort — failures on one never abort the capture.
/// </summary>
public class DeviceCaptureService
{
    private readonly AdbService _adb;

    public DeviceCaptureService(AdbService adb) { _adb = adb; }

    /// <summary>Ensure adb server is up, find a device, capture its identity.</summary>
    public async Task<DetectResult> DetectAndCaptureAsync()
    {
        // If the adb server cannot be started, its exception message is the only result.
        try { await _adb.RunAsync("start-server", 10000); }
        catch (Exception ex) { return new DetectResult { Message = ex.Message }; }

        List<AdbDeviceRef> devices;
        try { devices = await _adb.ListDevicesAsync(); }
        catch (Exception ex) { return new DetectResult { Message = "Could not list devices: " + ex.Message }; }

        if (devices.Count == 0)
            return new DetectResult
            {
                Message = "No device detected. Connect the phone via USB and enable USB debugging.",
            };

        // With several devices attached, the first ready one is used, even if devices in other
        // states come before it in the list.
        var ready = devices.FirstOrDefault(d => d.State == "device");
        if (ready == null)
        {
            // When no device is ready, only the first listed device's state decides the message.
            var first = devices[0];
            return new DetectResult
            {
                Message = first.State == "unauthorized"
                    ? "Device connected but not authorized. On the phone, tap \"Allow USB debugging\" and retry."
                    : $"Device state is '{first.State}'. Reconnect the cable and retry.",
            };
        }

        var cap = await CaptureAsync(ready.Serial);
        // Join drops a missing brand or model and Trim removes the trailing space, so with both
        // missing the message is just "Connected:".
        return new DetectResult
        {
            DeviceReady = true,
            Device = cap,
            AdbSerial = ready.Serial,
            Message = $"Connected: {Join(" ", cap.Brand, cap.Model)}".Trim(),
        };
    }

    /// <summary>Capture full identity + battery from an already-authorized device.</summary>
    public async Task<CapturedDevice> CaptureAsync(string serial)
    {
        var cap = new CapturedDevice();
        var log = new StringBuilder();

        // ---- Build properties ----
        var getprop = await SafeShell(serial, "getprop", log);
        var props = AdbService.ParseGetProp(getprop);
        // P returns the value of the first listed key that is present and not blank, so later keys
        // act as fallbacks, and it returns null when none match.
        string? P(params string[] keys) { foreach (var k in keys) if (props.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v; return null; }

        cap.Brand = P("ro.product.manufacturer", "ro.product.brand");
        cap.Model = P("ro.product.model");
        cap.AndroidVersion = P("ro.build.version.release");
        cap.SecurityPatch = P("ro.build.version.security_patch");
        cap.SerialNumber = P("ro.serialno", "ro.boot.serialno");
        // Platform and ABI are joined with " / ", leaving out whichever is missing; the result is
        // empty rather than null when both are missing.
        cap.CpuInfo = Join(" / ", P("ro.board.platform", "ro.hardware"), P("ro.product.cpu.abi"));

        if (string.IsNullOrWhiteSpace(cap.SerialNumber))
        {
            // The get-serialno command runs only when neither property gave a serial; "unknown" in
            // any letter case counts as no serial.
            var sn = (await SafeRun($"-s {serial} get-serialno", log)).Trim();
            if (!string.IsNullOrWhiteSpace(sn) && !sn.Equals("unknown", StringComparison.OrdinalIgnoreCase))
                cap.SerialNumber = sn;
        }

        // ---- Security: bootloader / verified boot ----
        var locked = P("ro.boot.flash.locked");          // "1" locked, "0" unlocked
        var verified = P("ro.boot.verifiedbootstate");   // green / orange / yellow / red
        // flash.locked decides when it is "1" or "0"; otherwise a verified boot state of green
        // means Locked, any other state means Unlocked, and no state at all means Unknown.
        cap.BootloaderStatus = locked == "1" ? BootloaderStatus.Locked
            : locked == "0" ? BootloaderStatus.Unlocked
            : verified != null
                ? (verified.Equals("green", StringComparison.OrdinalIgnoreCase)
                    ? BootloaderStatus.Locked
                    : BootloaderStatus.Unlocked)
                : BootloaderStatus.Unknown;

        // "which su" prints a path only when an su binary is found. Test-keys builds also count as
        // rooted. A failed command yields "" and so Clean.
        var su = (await SafeShell(serial, "which su", log)).Trim();
        var buildTags = P("ro.build.tags") ?? "";
        cap.RootStatus = (!string.IsNullOrWhiteSpace(su) && su.Contains("su"))
                         || buildTags.Contains("test-keys")
                         ? RootStatus.Rooted : RootStatus.Clean;

        // ---- RAM ----
        var mem = await SafeShell(serial, "cat /proc/meminfo", log);
        // MemTotal is given in kB and rounded to MB, e.g. 5,872,000 kB / 1024 = 5734.375, which
        // becomes 5734.
        var mt = Regex.Match(mem, @"MemTotal:\s+(\d+)\s+kB");
        if (mt.Success && long.TryParse(mt.Groups[1].Value, out var kb))
            cap.RamMb = (int)Math.Round(kb / 1024.0);

        // ---- Storage (internal /data) ----
        var df = await SafeShell(serial, "df /data", log);
        cap.StorageMb = ParseDfTotalMb(df);

        // ---- Battery ----
        var batt = AdbService.ParseColonKeyValues(await SafeShell(serial, "dumpsys battery", log));
        if (batt.TryGetValue("level", out var lvl) && int.TryParse(lvl, out var lvlI))
            cap.BatteryLevel = lvlI;
        // A reported 312, for example, becomes 31.2 °C.
        if (batt.TryGetValue("temperature", out var temp) && int.TryParse(temp, out var tempI))
            cap.BatteryTempC = tempI / 10.0;   // tenths of a degree
        if (batt.TryGetValue("voltage", out var volt) && int.TryParse(volt, out var voltI))
            cap.BatteryVoltageMv = voltI;
        // Codes outside the mapped set, or a missing key, leave health and status null.
        cap.BatteryHealth = MapBatteryHealth(batt.GetValueOrDefault("health"));
        cap.BatteryStatus = MapBatteryStatus(batt.GetValueOrDefault("status"));

        // ---- IMEI (best-effort; often needs root on newer Android) ----
        cap.ImeiPrimary = await TryImei(serial, slot1: true, log);
        cap.ImeiSecondary = await TryImei(serial, slot1: false, log);
        // A second slot that reports the same IMEI as the first is set to null, so a one-IMEI
        // device does not show it twice.
        if (!string.IsNullOrEmpty(cap.ImeiSecondary) && cap.ImeiSecondary == cap.ImeiPrimary) cap.ImeiSecondary = null;

        // ---- Resale forensics (feed straight into listing fields) ----
        await CaptureResaleAsync(serial, cap, P, log);

        // Notes holds only the error lines from failed adb steps, one per line, and is empty when
        // all of them succeeded.
        cap.Notes = log.ToString();
        return cap;
    }

    /// <summary>Tamper / connectivity / hardware forensics — the values that go into
    /// "IMEI Status", "Knox Status" and "Battery Capacity".</summary>
    private async Task CaptureResaleAsync(string serial, CapturedDevice cap,
                                          Func<string[], string?> P, StringBuilder log)
    {
        // ---- Knox warranty bit ----
        var knox = P(new[] { "ro.boot.warranty_bit", "ro.warranty_bit" });
        // This fallback reruns getprop for the one key, and only when neither property was found
        // in the earlier getprop output.
        if (knox == null)
        {
            var kb = (await SafeShell(serial, "getprop ro.boot.warranty_bit", log)).Trim();
            if (!string.IsNullOrWhiteSpace(kb)) knox = kb;
        }
        // "0" and "1" get a readable label, any other value is kept as reported, and null stays
        // null.
        cap.KnoxWarrantyBit = knox switch { "0" => "Intact (0x0)", "1" => "Tripped (0x1)", null => null, _ => knox };

        // ---- Battery cycles & health ----
        var cycles = ParseIntSafe(await SafeShell(serial, "cat /sys/class/power_supply/battery/cycle_count", log));
        // A zero, negative or unreadable cycle count leaves BatteryCycleCount unset.
        if (cycles is > 0) cap.BatteryCycleCount = cycles;
        var full = ParseLongSafe(await SafeShell(serial, "cat /sys/class/power_supply/battery/charge_full", log));
        var design = ParseLongSafe(await SafeShell(serial, "cat /sys/class/power_supply/battery/charge_full_design", log));
        // Health is current full charge over design charge, e.g. 3,600,000 / 4,000,000 gives 90.
        // The capacity file is read only when either value is missing or not positive, and only
        // values from 1 to 100 are taken from it.
        if (full is > 0 && design is > 0)
            cap.BatteryHealthPct = (int)Math.Round(100.0 * full.Value / design.Value);
        else
        {
            var pct = ParseIntSafe(await SafeShell(serial, "cat /sys/class/power_supply/battery/batt_capacity", log));
            if (pct is > 0 and <= 100) cap.BatteryHealthPct = pct;
        }

        // ---- Google / Samsung accounts (FRP exposure) ----
        var accounts = await SafeShell(serial, "dumpsys account", log);
        var hasGoogle = accounts.Contains("com.google", StringComparison.OrdinalIgnoreCase);
        var hasSamsung = accounts.Contains("com.osp.app.signin", StringComparison.OrdinalIgnoreCase)
                      || accounts.Contains("com.samsung.android.mobileservice", StringComparison.OrdinalIgnoreCase);
        // Empty output, including a failed dumpsys, leaves AccountStatus null rather than
        // reporting that no account is present.
        if (accounts.Length > 0)
        {
            var hits = new List<string>();
            if (hasGoogle) hits.Add("Google account present — FRP will lock on reset");
            if (hasSamsung) hits.Add("Samsung account present");
            cap.AccountStatus = hits.Count > 0 ? string.Join("; ", hits) : "No Google/Samsung account — FRP clear";
        }

        // ---- SIM detail + network lock hint ----
        var simState = P(new[] { "gsm.sim.state" });
        var simOp = P(new[] { "gsm.operator.alpha", "gsm.sim.operator.alpha" });
        if (!string.IsNullOrWhiteSpace(simState))
        {
            var slots = simState.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Comma-separated entries are counted as slots, e.g. "READY,ABSENT" gives "2 SIM
            // slots".
            var slotDesc = slots.Length > 1 ? $"{slots.Length} SIM slots" : "1 SIM slot";
            cap.SimInfo = Join(" · ", slotDesc, "state: " + simState,
                               string.IsNullOrWhiteSpace(simOp) ? null : "operator: " + simOp);
        }
        // Most usable proxies for carrier lock state in an ADB context:
        var lockProp = P(new[] { "ril.sim.lock", "gsm.sim.operator.networklocked" });
        // Only the exact strings 1, true, 0 and false are recognised; anything else, including a
        // missing property, gives the not-detectable message, so NetworkLock is always set.
        cap.NetworkLock = lockProp switch
        {
            "1" or "true" => "Network-locked (carrier lock detected)",
            "0" or "false" => "Unlocked (reported)",
            _ => "Not reliably detectable — verify with a foreign SIM",
        };

        // ---- Thermal ----
        try
        {
            // The glob prints one line per zone for types and one for temps; the two lists are
            // paired by index, up to the length of the shorter one.
            var tz = await SafeShell(serial, "cat /sys/class/thermal/thermal_zone*/type", log);
            var temps = await SafeShell(serial, "cat /sys/class/thermal/thermal_zone*/temp", log);
            var types = tz.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var tvals = temps.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var parts = new List<string>();
            for (int i = 0; i < Math.Min(types.Length, tvals.Length); i++)
            {
                var typ = types[i].ToLowerInvariant();
                // Only zones whose lowercased type contains one of these substrings are kept.
                if (!(typ.Contains("cpu") || typ.Contains("soc") || typ.Contains("battery") || typ.Contains("gpu") || typ.Contains("ap")))
                    continue;
                // Every non-digit character, including a minus sign, is removed before parsing.
                if (!long.TryParse(new string(tvals[i].Where(char.IsDigit).ToArray()), out var raw)) continue;
                var c = raw > 1000 ? raw / 1000.0 : raw;   // some kernels report millidegrees, some whole °C
                // For example, 45000 becomes 45.0 °C. Readings outside 0 to 150 °C are skipped,
                // and at most five zones are listed.
                if (c is > 0 and < 150) parts.Add($"{types[i]} {c:0.0}°C");
                if (parts.Count >= 5) break;
            }
            if (parts.Count > 0) cap.ThermalSummary = string.Join("  ·  ", parts);
        }
        catch { /* thermal is best-effort */ }
    }

    private async Task<string?> TryImei(string serial, bool slot1, StringBuilder log)
    {
        // Binder transaction codes differ between SDK levels; try both common ones.
        var txIds = slot1 ? new[] { 1, 3 } : new[] { 2, 4 };
        foreach (var txid in txIds)
        {
            var parcel = await SafeShell(serial, $"service call iphonesubinfo {txid} s16 com.android.shell", log);
            var imei = AdbService.ParseImeiFromParcel(parcel);
            // The first parsed value of at least 15 characters wins and is cut to 15; shorter
            // results fall through to the next transaction code.
            if (imei != null && imei.Length >= 15) return imei[..15];
        }
        // No IMEI gives an empty string rather than null, so ImeiPrimary is "" when nothing was
        // read.
        return "";
    }

    /// <summary>
    /// Every failure becomes an empty string, so callers treat a failed command the same as one
    /// that printed nothing.
    /// </summary>
    private async Task<string> SafeShell(string serial, string cmd, StringBuilder log)
    {
        try { return await _adb.ShellAsync(serial, cmd); }
        catch (Exception ex) { log.AppendLine($"[shell {cmd}] {ex.Message}"); return ""; }
    }

    private async Task<string> SafeRun(string args, StringBuilder log)
    {
        try { return await _adb.RunAsync(args); }
        catch (Exception ex) { log.AppendLine($"[{args}] {ex.Message}"); return ""; }
    }

    /// <summary>
    /// Takes the first signed integer anywhere in the text, e.g. "412\n" gives 412; no digits, or a
    /// value out of int range, gives null.
    /// </summary>
    private static int? ParseIntSafe(string s)
    {
        var m = Regex.Match(s ?? "", @"-?\d+");
        return m.Success && int.TryParse(m.Value, out var v) ? v : null;
    }
    /// <summary>
    /// Applies the same rule as ParseIntSafe, with a long result.
    /// </summary>
    private static long? ParseLongSafe(string s)
    {
        var m = Regex.Match(s ?? "", @"-?\d+");
        return m.Success && long.TryParse(m.Value, out var v) ? v : null;
    }

    /// <summary>Total size (MB) from `df` output for the /data mount.</summary>
    private static long? ParseDfTotalMb(string df)
    {
        foreach (var line in df.Split('\n'))
        {
            var t = line.Trim();
            // The header is skipped by its Filesystem prefix, and then the first number above 1000
            // on a data line is taken. For example, "/dev/block/dm-5 115234520 40123456 …" gives
            // 115234520 / 1024 = 112533 MB.
            if (t.Length == 0 || t.StartsWith("Filesystem")) continue;
            var parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                if (long.TryParse(p, out var val) && val > 1000)   // first big number ≈ total blocks
                    return val / 1024; // 1K blocks → MB
            }
        }
        return null;
    }

    private static string? MapBatteryHealth(string? code) => code switch
    {
        "2" => "Good", "3" => "Overheat", "4" => "Dead", "5" => "Over voltage",
        "6" => "Unspecified failure", "7" => "Cold", _ => null,
    };
    private static string? MapBatteryStatus(string? code) => code switch
    {
        "2" => "Charging", "3" => "Discharging", "4" => "Not charging", "5" => "Full", _ => null,
    };

    /// <summary>
    /// Null and blank parts are dropped before joining, so a missing value never leaves a doubled
    /// separator.
    /// </summary>
    private static string Join(string sep, params string?[] parts) =>
        string.Join(sep, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}

/// <summary>
/// Outcome of a detect: DeviceReady with the capture, or only a message saying what is wrong.
/// </summary>
public class DetectResult
{
    /// <summary>
    /// DeviceReady, Device and AdbSerial are set together only on success; on failure only Message
    /// is set.
    /// </summary>
    public bool DeviceReady { get; set; }
    public CapturedDevice? Device { get; set; }
    public string? AdbSerial { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Identity, security and battery values read from the phone; null means not read.</summary>
public class CapturedDevice
{
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? AndroidVersion { get; set; }
    public string? SecurityPatch { get; set; }
    public string? SerialNumber { get; set; }
    public string? CpuInfo { get; set; }
    /// <summary>
    /// Both status values start as Unknown, and CaptureAsync always overwrites them.
    /// </summary>
    public BootloaderStatus BootloaderStatus { get; set; } = BootloaderStatus.Unknown;
    public RootStatus RootStatus { get; set; } = RootStatus.Unknown;
    public int? RamMb { get; set; }
    public long? StorageMb { get; set; }
    public int? BatteryLevel { get; set; }
    public double? BatteryTempC { get; set; }
    public int? BatteryVoltageMv { get; set; }
    public string? BatteryHealth { get; set; }
    public string? BatteryStatus { get; set; }
    public string? ImeiPrimary { get; set; }
    public string? ImeiSecondary { get; set; }
    public string? KnoxWarrantyBit { get; set; }
    /// <summary>
    /// Cycle count and health percent come from CaptureResaleAsync and stay null when the battery
    /// files are missing or unreadable.
    /// </summary>
    public int? BatteryCycleCount { get; set; }
    public int? BatteryHealthPct { get; set; }
    public string? AccountStatus { get; set; }
    public string? SimInfo { get; set; }
    public string? NetworkLock { get; set; }
    public string? ThermalSummary { get; set; }
    public string? Notes { get; set; }
}
