/*
 * Holds the certificate issued for one inspection: its number, QR payload and signature, health
 * score and grade, validity window, and file paths for the PDF, the QR image and the customer
 * signature.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Certificate
{
    public int Id { get; set; }

    public int InspectionId { get; set; }
    public Inspection Inspection { get; set; } = null!;

    [Required, MaxLength(40)]
    public string CertificateNumber { get; set; } = "";

    public string? QrPayload { get; set; }

    [MaxLength(128)]
    public string? QrSignature { get; set; }

    public double? HealthScore { get; set; }

    [MaxLength(4)]
    public string? Grade { get; set; }

    public DateTime? IssuedAt { get; set; }
    public DateTime? ValidUntil { get; set; }

    [MaxLength(500)]
    public string? PdfPath { get; set; }

    [MaxLength(500)]
    public string? QrPath { get; set; }

    [MaxLength(500)]
    public string? CustomerSignaturePath { get; set; }

    /// <summary>
    /// IsRevoked marks the certificate as revoked; the reason and time fields are nullable and may
    /// stay empty.
    /// </summary>
    public bool IsRevoked { get; set; }
    public string? RevokedReason { get; set; }
    public DateTime? RevokedAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
