/*
 * Holds shop-wide settings: contact details, the prefix for certificate numbers (default "RVX"), a
 * logo path, a certificate signing key, and creation and update times.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class AppSetting
{
    public int Id { get; set; }

    public string? ShopName { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    [MaxLength(8)]
    public string CertificatePrefix { get; set; } = "RVX";

    [MaxLength(500)]
    public string? LogoPath { get; set; }

    [MaxLength(256)]
    public string? CertSigningKey { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
