/*
 * Represents one inspection of a device. It holds the status, type and timing, the per-category
 * scores, the overall score with its grade, a warning count and a JSON summary. It owns the
 * results, stress tests and fault predictions, plus an optional certificate.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Inspection
{
    public int Id { get; set; }

    /// <summary>
    /// Each new instance gets a fresh GUID string, separate from the integer Id.
    /// </summary>
    [Required, MaxLength(40)]
    public string Uuid { get; set; } = Guid.NewGuid().ToString();

    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    public int? TechnicianId { get; set; }
    public Technician? Technician { get; set; }

    public InspectionStatus Status { get; set; }

    [MaxLength(40)]
    public string InspectionType { get; set; }

    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    // ---- Scores (0-100)
    public double? DisplayScore { get; set; }
    /// <summary>
    /// ComputeOverall reads ThermalScore directly from here; it recomputes the other categories it
    /// weights from the results.
    /// </summary>
    public double? BatteryScore { get; set; }
    public double? SignalScore { get; set; }
    public double? ConnectivityScore { get; set; }
    public double? CameraScore { get; set; }
    public double? PerformanceScore { get; set; }
    public double? ThermalScore { get; set; }
    public double? OverallHealthScore { get; set; }

    [MaxLength(6)]
    public string? Grade { get; set; } // A+, A, B, C or D

    public int WarningsCount { get; set; }

    public string? SummaryJson { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public List<InspectionResult> Results { get; set; } = new();
    public List<StressTest> StressTests { get; set; } = new();
    public List<FaultPrediction> FaultPredictions { get; set; } = new();
    public Certificate? Certificate { get; set; }
}
