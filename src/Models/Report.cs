/*
 * Records a generated report file for an inspection, with type defaulting to "full" and format to
 * "pdf", an optional path and size, and the id of whoever generated it.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Report
{
    public int Id { get; set; }

    public int InspectionId { get; set; }
    public Inspection Inspection { get; set; } = null!;

    [MaxLength(30)]
    public string Type { get; set; } = "full";

    [MaxLength(10)]
    public string Format { get; set; } = "pdf";

    [MaxLength(500)]
    public string? FilePath { get; set; }

    public long? FileSize { get; set; }

    public int? GeneratedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
