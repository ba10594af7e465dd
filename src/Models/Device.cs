/*
 * Describes one inspected phone: its identity (brand, model, two IMEIs, serial), software version
 * and patch, hardware sizes, warranty, blacklist, account and network status, root and bootloader
 * state, battery figures and a thermal summary. It may belong to a customer and lists its
 * inspections.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Device
{
    public int Id { get; set; }

    /// <summary>
    /// CustomerId is nullable, so a device can be stored without a customer.
    /// </summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    [MaxLength(80)]
    public string? Brand { get; set; }

    [MaxLength(120)]
    public string? Model { get; set; }

    [MaxLength(40)]
    public string? ImeiPrimary { get; set; }

    [MaxLength(40)]
    public string? ImeiSecondary { get; set; }

    [MaxLength(80)]
    public string? SerialNumber { get; set; }

    [MaxLength(80)]
    public string? Color { get; set; }

    [MaxLength(40)]
    public string? AndroidVersion { get; set; }

    [MaxLength(40)]
    public string? SecurityPatch { get; set; }

    [MaxLength(120)]
    public string? CpuInfo { get; set; }

    /// <summary>
    /// RAM and storage are in megabytes; storage is a long so that large values fit.
    /// </summary>
    public int? RamMb { get; set; }
    public long? StorageMb { get; set; }

    /// <summary>
    /// These dates are strings of up to 40 characters rather than DateTime, so the reported text is
    /// stored as given.
    /// </summary>
    [MaxLength(40)]
    public string? ManufactureDate { get; set; }

    [MaxLength(40)]
    public string? ActivationDate { get; set; }

    [MaxLength(40)]
    public string? WarrantyStatus { get; set; }

    [MaxLength(40)]
    public string? BlacklistStatus { get; set; }

    [MaxLength(40)]
    public string? KnoxWarrantyBit { get; set; }

    /// <summary>
    /// Both statuses start as Unknown until they are set.
    /// </summary>
    public RootStatus RootStatus { get; set; } = RootStatus.Unknown;
    public BootloaderStatus BootloaderStatus { get; set; } = BootloaderStatus.Unknown;

    public int? BatteryCycleCount { get; set; }
    public int? BatteryHealthPct { get; set; }

    [MaxLength(40)]
    public string? AccountStatus { get; set; }

    [MaxLength(120)]
    public string? SimInfo { get; set; }

    [MaxLength(120)]
    public string? NetworkLock { get; set; }

    [MaxLength(200)]
    public string? ThermalSummary { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public List<Inspection> Inspections { get; set; } = new();
}
