/*
 * Records a warranty on a device under a required warranty number. Customer and certificate are
 * linked by id only. It also holds the type, provider, start and end dates, status (starting as
 * "active") and terms.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

/// <summary>Warranty record for a sold device.</summary>
public class Warranty
{
    public int Id { get; set; }

    [Required, MaxLength(30)]
    public string WarrantyNumber { get; set; } = "";

    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    /// <summary>
    /// Unlike DeviceId, CustomerId and CertificateId have no navigation properties.
    /// </summary>
    public int? CustomerId { get; set; }

    public int? CertificateId { get; set; }

    [MaxLength(20)]
    public string? Type { get; set; }

    [MaxLength(120)]
    public string? Provider { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    [MaxLength(30)]
    public string Status { get; set; } = "active";

    [MaxLength(2000)]
    public string? Terms { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
