/*
 * Holds a customer with a required full name, optional contact and ID fields, free-form notes and
 * timestamps, plus the devices and inspections linked to it.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Customer
{
    public int Id { get; set; }

    [Required, MaxLength(200)]
    public string FullName { get; set; } = "";

    [MaxLength(40)]
    public string? Phone { get; set; }

    [MaxLength(200)]
    public string? Email { get; set; }

    [MaxLength(80)]
    public string? NationalId { get; set; }

    [MaxLength(400)]
    public string? Address { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Both lists start empty, so items can be added without a null check.
    /// </summary>
    public List<Device> Devices { get; set; } = new();
    public List<Inspection> Inspections { get; set; } = new();
}
