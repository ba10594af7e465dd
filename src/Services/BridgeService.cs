/*
 * Runs hardware tests on a phone through a companion app reached over TCP. RunDeviceTestsAsync
 * forwards a local port to the device with adb, connects and sends one run_all command as a JSON
 * line. It then reads newline-delimited JSON messages until a done message, the end of the stream
 * or a 60-second timeout. Result and stress messages are mapped into a DeviceTestRun by ToResult,
 * ToStress and the parse helpers, and info messages only reach the log callback. The port forward
 * is removed in a finally block however the run ends.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ValvoDex.Models;

namespace ValvoDex.Services;

/// <summary>
/// Phone-side hardware tests via the companion app on the device (port forward + JSON lines).
/// </summary>
public class BridgeService
{
    private readonly AdbService _adb;
    private const int Port = 7790;

    public BridgeService(AdbService adb) { _adb = adb; }

    /// <summary>Forward the bridge port, run all on-device tests, return results.</summary>
    public async Task<DeviceTestRun> RunDeviceTestsAsync(string adbSerial, Action<string>? log = null)
    {
        log?.Invoke("Setting up USB port forward…");
        await _adb.RunAsync($"-s {adbSerial} forward tcp:{Port} tcp:{Port}");
        try
        {
            using var client = new TcpClient();
            // The connect has 5 seconds; on expiry ConnectAsync throws, and the exception reaches
            // the caller after the forward is removed.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync("127.0.0.1", Port, connectCts.Token);

            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte-order mark, so the command line starts directly
            // with the JSON, and AutoFlush sends it at once.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };

            log?.Invoke("Requesting on-device tests…");
            await writer.WriteLineAsync("{\"cmd\":\"run_all\"}");

            var run = new DeviceTestRun();
            // One 60-second token covers the whole read loop, not each line; if it expires the
            // read throws, and no partial run is returned.
            using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            string? line;
            while ((line = await reader.ReadLineAsync(readCts.Token)) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;

                JsonElement e;
                // Lines that are not valid JSON are skipped; Clone lets the element outlive the
                // disposed document.
                try { using var doc = JsonDocument.Parse(line); e = doc.RootElement.Clone(); }
                catch { continue; }

                var type = e.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (type == "done") break;
                if (type == "result") run.Results.Add(ToResult(e));
                else if (type == "stress") run.StressTests.Add(ToStress(e));
                else if (type == "info" && e.TryGetProperty("key", out var k))
                    log?.Invoke($"info: {k} = {(e.TryGetProperty("value", out var v) ? v.ToString() : "")}");
            }

            log?.Invoke($"Received {run.Results.Count} test results, {run.StressTests.Count} stress test(s).");
            return run;
        }
        finally
        {
            // Always drop the forward so the next run starts clean.
            try { await _adb.RunAsync($"-s {adbSerial} forward --remove tcp:{Port}"); } catch { }
        }
    }

    private static InspectionResult ToResult(JsonElement e)
    {
        var r = new InspectionResult
        {
            Category = ParseCategory(e.TryGetProperty("category", out var c) ? c.GetString() : null),
            TestKey = e.TryGetProperty("test_key", out var k) ? k.GetString() ?? "" : "",
            TestLabel = e.TryGetProperty("test_label", out var l) ? l.GetString() ?? "" : "",
            Result = ParseResult(e.TryGetProperty("result", out var rr) ? rr.GetString() : null),
        };
        // A value that is missing or not a JSON number leaves ValueNumeric unset.
        if (e.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
            r.ValueNumeric = v.GetDouble();
        if (e.TryGetProperty("unit", out var u)) r.Unit = u.GetString();
        return r;
    }

    /// <summary>
    /// Matching ignores case; an unknown or missing category falls back to Device.
    /// </summary>
    private static TestCategory ParseCategory(string? s) =>
        Enum.TryParse<TestCategory>(s, true, out var c) ? c : TestCategory.Device;

    /// <summary>
    /// Matching is exact and case-sensitive; any other or missing result string counts as Skipped.
    /// </summary>
    private static TestResult ParseResult(string? s) => s switch
    {
        "pass" => TestResult.Pass,
        "warning" => TestResult.Warning,
        "fail" => TestResult.Fail,
        "not_supported" => TestResult.NotSupported,
        _ => TestResult.Skipped,
    };

    private static StressTest ToStress(JsonElement e)
    {
        // ThrottlingDetected is true only for a JSON true literal; a string "true" or a missing
        // field gives false.
        var st = new StressTest
        {
            Type = ParseStressType(e.TryGetProperty("test_type", out var t) ? t.GetString() : null),
            Result = ParseResult(e.TryGetProperty("result", out var r) ? r.GetString() : null),
            ThrottlingDetected = e.TryGetProperty("throttling_detected", out var th)
                                 && th.ValueKind == JsonValueKind.True,
        };
        // Each metric is set only when present as a JSON number; otherwise it keeps its default.
        // A fractional duration is rounded to whole seconds.
        if (e.TryGetProperty("duration_seconds", out var d) && d.ValueKind == JsonValueKind.Number) st.DurationSeconds = (int)Math.Round(d.GetDouble());
        if (e.TryGetProperty("max_temp_c", out var mt) && mt.ValueKind == JsonValueKind.Number) st.MaxTempC = mt.GetDouble();
        if (e.TryGetProperty("min_temp_c", out var mint) && mint.ValueKind == JsonValueKind.Number) st.MinTempC = mint.GetDouble();
        if (e.TryGetProperty("avg_temp_c", out var at) && at.ValueKind == JsonValueKind.Number) st.AvgTempC = at.GetDouble();
        if (e.TryGetProperty("performance_drop_pct", out var pd) && pd.ValueKind == JsonValueKind.Number) st.PerformanceDropPct = pd.GetDouble();
        return st;
    }

    /// <summary>
    /// An unknown or missing stress type falls back to Cpu, the same as an explicit "cpu".
    /// </summary>
    private static StressType ParseStressType(string? s) => s switch
    {
        "cpu" => StressType.Cpu,
        "gpu" => StressType.Gpu,
        "battery" => StressType.Battery,
        "charging" => StressType.Charging,
        _ => StressType.Cpu,
    };
}

/// <summary>
/// Collects what one RunDeviceTestsAsync call received, in arrival order.
/// </summary>
public class DeviceTestRun
{
    public List<InspectionResult> Results { get; } = new();
    public List<StressTest> StressTests { get; } = new();
}
