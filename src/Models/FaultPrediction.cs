using System.ComponentModel.DataAnnotations;
using ValvoDex.Services;

namespace ValvoDex.Models;

/// <summary>One predicted-fault row, produced by the FaultEngine from result rules.</summary>
public class FaultPrediction
{
    public int Id { get; set; }

    public int InspectionId { get; set; }
    public Inspection Inspection { get; set; } = null!;

    /// <summary>e.g. "weak_signal", "overheating", "fast_drain".</summary>
    [MaxLength(40)]
    public string SymptomKey { get; set; } = "";

    /// <summary>
    /// Labels are at most 80 characters; the engine labels fit.
    /// </summary>
    [MaxLength(80)]
    public string SymptomLabel { get; set; } = "";

    [MaxLength(200)]
    public string? PredictedFault { get; set; }

    /// <summary>
    /// The engine sets one of 60, 65, 88 or 90.
    /// </summary>
    public double ConfidencePct { get; set; }

    /// <summary>JSON array of { cause, weight }.</summary>
    [MaxLength(2000)]
    public string? PossibleCausesJson { get; set; }

    [MaxLength(1000)]
    public string? Recommendation { get; set; }

    /// <summary>
    /// Defaults to FaultEngine.Version so stored rows show which rule set produced them.
    /// </summary>
    [MaxLength(20)]
    public string EngineVersion { get; set; } = FaultEngine.Version;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
