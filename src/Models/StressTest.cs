/*
 * Holds one stress-test run for an inspection: its duration, temperature range, throttling flag,
 * performance drop, start and end voltage, frame rates and raw telemetry JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class StressTest
{
    public int Id { get; set; }

    public int InspectionId { get; set; }
    public Inspection Inspection { get; set; } = null!;

    public StressType Type { get; set; }

    public int? DurationSeconds { get; set; }

    /// <summary>
    /// FaultEngine and ThermalScoreFromStress both read MaxTempC; the thermal score treats null as
    /// 0.
    /// </summary>
    public double? MaxTempC { get; set; }
    public double? MinTempC { get; set; }
    public double? AvgTempC { get; set; }

    public bool ThrottlingDetected { get; set; }
    public double? PerformanceDropPct { get; set; }
    public int? StartVoltageMv { get; set; }
    public int? EndVoltageMv { get; set; }

    public double? FpsAvg { get; set; }
    public double? FpsMin { get; set; }

    [MaxLength(4000)]
    public string? TelemetryJson { get; set; }

    public TestResult Result { get; set; } = TestResult.Skipped;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
