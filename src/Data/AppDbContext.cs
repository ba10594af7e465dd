/*
 * EF Core database context with one set per entity and the model rules applied when the model is
 * built. Enum properties are saved as their member names, several identifying columns get unique
 * indexes, and each certificate is linked one-to-one to an inspection and deleted with it.
 */
using Microsoft.EntityFrameworkCore;
using ValvoDex.Models;

namespace ValvoDex.Data;

/// <summary>
/// Central EF Core context.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<Technician> Technicians => Set<Technician>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Inspection> Inspections => Set<Inspection>();
    public DbSet<InspectionResult> InspectionResults => Set<InspectionResult>();
    public DbSet<StressTest> StressTests => Set<StressTest>();
    public DbSet<FaultPrediction> FaultPredictions => Set<FaultPrediction>();
    public DbSet<Certificate> Certificates => Set<Certificate>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<Warranty> Warranties => Set<Warranty>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Store enums as strings — friendly in SQLite, survives reordering
        b.Entity<Technician>().Property(t => t.Role).HasConversion<string>();
        // Rows hold the member name, so renaming an enum member leaves existing rows whose stored
        // text no longer matches it.
        b.Entity<Device>().Property(d => d.RootStatus).HasConversion<string>();
        b.Entity<Device>().Property(d => d.BootloaderStatus).HasConversion<string>();
        b.Entity<Inspection>().Property(i => i.Status).HasConversion<string>();
        b.Entity<InspectionResult>().Property(r => r.Category).HasConversion<string>();
        b.Entity<InspectionResult>().Property(r => r.Result).HasConversion<string>();
        b.Entity<StressTest>().Property(s => s.Type).HasConversion<string>();
        b.Entity<StressTest>().Property(s => s.Result).HasConversion<string>();

        // A second technician with an existing Username is rejected by the database when
        // SaveChanges runs.
        b.Entity<Technician>().HasIndex(t => t.Username).IsUnique();
        b.Entity<Inspection>().HasIndex(i => i.Uuid).IsUnique();
        b.Entity<Certificate>().HasIndex(c => c.CertificateNumber).IsUnique();
        // Unique InspectionId allows at most one certificate per inspection, which backs the
        // one-to-one relationship configured below.
        b.Entity<Certificate>().HasIndex(c => c.InspectionId).IsUnique();
        b.Entity<Warranty>().HasIndex(w => w.WarrantyNumber).IsUnique();

        // Prevent duplicate test rows for the same test within an inspection
        b.Entity<InspectionResult>().HasIndex(r => new { r.InspectionId, r.Category, r.TestKey })
            .IsUnique();

        // The foreign key is on Certificate, so deleting an inspection also deletes its
        // certificate.
        b.Entity<Inspection>()
            .HasOne(i => i.Certificate).WithOne(c => c.Inspection)
            .HasForeignKey<Certificate>(c => c.InspectionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
