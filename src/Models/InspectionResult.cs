/*
 * Stores one test outcome of an inspection: category, key and label, the result (Skipped by
 * default), an optional numeric or text value with unit and expected range, a user-confirmation
 * flag and extra JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class InspectionResult
{
    public int Id { get; set; }

    public int InspectionId { get; set; }
    public Inspection Inspection { get; set; } = null!;

    public TestCategory Category { get; set; }

    /// <summary>
    /// FaultEngine finds results by Category and TestKey, for example Signal with
    /// "signal_strength", so the keys must match exactly.
    /// </summary>
    [MaxLength(60)]
    public string TestKey { get; set; } = "";

    [MaxLength(100)]
    public string TestLabel { get; set; } = "";

    public TestResult Result { get; set; } = TestResult.Skipped;

    public double? ValueNumeric { get; set; }

    public string? ValueText { get; set; }

    [MaxLength(20)]
    public string? Unit { get; set; }

    [MaxLength(80)]
    public string? ExpectedRange { get; set; }

    public bool IsUserConfirmed { get; set; }

    [MaxLength(1000)]
    public string? MetaJson { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
