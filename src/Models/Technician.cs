/*
 * Stores a technician account: display name, username, password hash, role (Technician by
 * default), active flag (true on creation), employee code, signature image path, and last-login
 * and edit times.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Technician
{
    public int Id { get; set; }

    [Required, MaxLength(120)]
    public string Name { get; set; } = "";

    [Required, MaxLength(80)]
    public string Username { get; set; } = "";

    [Required, MaxLength(200)]
    public string PasswordHash { get; set; } = "";

    public TechnicianRole Role { get; set; } = TechnicianRole.Technician;

    public bool IsActive { get; set; } = true;

    [MaxLength(40)]
    public string? EmployeeCode { get; set; }

    [MaxLength(500)]
    public string? SignaturePath { get; set; }

    public DateTime? LastLoginAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
