/*
 * Covers the non-device parts of the app through the shared container: login against the seeded
 * admin, rejection of licence codes, backup and restore of the database, and the inspection detail
 * window. The detail window's physical-condition edits are saved back as inspection results.
 */
using ValvoDex.Models;
using ValvoDex.Services;
using ValvoDex.ViewModels;
using Xunit;

namespace ValvoDex.Tests;

public class AppTests
{
    [Fact]
    public void Login_takes_the_seeded_admin_and_refuses_a_wrong_password()
    {
        var auth = TestApp.Get<AuthService>();

        // A successful login also stamps LastLoginAt, which is read back through a fresh context.
        var admin = auth.Login("admin", "admin123");

        Assert.NotNull(admin);
        Assert.Equal(TechnicianRole.Admin, admin.Role);
        Assert.NotNull(TestData.Db().Technicians.Single(t => t.Username == "admin").LastLoginAt);
        // A wrong password and an unknown user both give null, so callers cannot tell the two
        // apart.
        Assert.Null(auth.Login("admin", "admin124"));
        Assert.Null(auth.Login("nobody", "admin123"));
    }

    [Fact]
    public void Activation_refuses_a_made_up_or_empty_code_and_writes_no_licence()
    {
        // A well-formed but invented code and a blank code are both refused, and neither leaves a
        // licence file behind.
        Assert.False(LicenseService.Activate("Acme Phone Shop", "ABCD-EFGH-JKMN-PQRS"));
        Assert.False(LicenseService.Activate("Acme Phone Shop", " "));

        Assert.False(File.Exists(Path.Combine(AppServices.DataDir, "license.dat")));
        Assert.False(LicenseService.IsActivated());
        // Without a licence the name is an empty string, not null.
        Assert.Equal("", LicenseService.LicensedName());
        // The machine id has four groups of four digits or uppercase letters, joined by hyphens.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", LicenseService.MachineId());
    }

    [Fact]
    public void Restore_brings_back_the_backed_up_data_and_keeps_a_pre_restore_copy()
    {
        var backups = TestApp.Get<BackupService>();
        // App took today's backup at start, so the automatic one is not taken twice.
        Assert.Null(backups.AutoBackupDaily());
        var backup = backups.CreateBackup();
        // The count is taken before the extra customer, so the restore must undo that add.
        var customers = TestData.Db().Customers.Count();
        using (var db = TestData.Db()) { db.Customers.Add(new Customer { FullName = "After the backup" }); db.SaveChanges(); }

        backups.RestoreFrom(backup);

        Assert.Equal(customers, TestData.Db().Customers.Count());
        // Restoring first keeps a prerestore_ copy of the current database in the backup folder.
        Assert.NotEmpty(Directory.GetFiles(backups.BackupDir, "prerestore_*.db"));
        Assert.Contains(backups.ListBackups(), f => f.FullName == backup);
        Assert.Throws<FileNotFoundException>(() => backups.RestoreFrom(Path.Combine(backups.BackupDir, "missing.db")));
    }

    [Fact]
    public void Inspection_window_loads_saves_the_physical_condition_and_attaches_photos()
    {
        var id = TestData.AddInspection();
        var vm = TestApp.Get<InspectionDetailViewModel>();

        vm.Load(id);
        // A new inspection shows dashes for grade and score until it is graded.
        Assert.Equal(("Test Phone", "—", "—", false, false), (vm.DeviceTitle, vm.Grade, vm.ScoreText, vm.HasFaults, vm.HasCertificate));
        Assert.Equal(12, vm.Physical.Count);
        Assert.All(vm.Physical, p => Assert.Equal("Good", p.Condition));

        vm.Physical[0].Condition = "Damaged";
        vm.Physical[1].Condition = "Minor wear";
        Assert.Equal("Physical condition saved.", vm.SavePhysical());
        Assert.Equal(("Damaged", "Minor wear", "Good"), (vm.Physical[0].Condition, vm.Physical[1].Condition, vm.Physical[2].Condition));
        Assert.Equal(12, vm.Results.Count);
        // Each physical entry is stored as an inspection result; Damaged on the first entry is
        // saved as a Fail under the key "screen".
        Assert.Equal(TestResult.Fail, TestData.Db().InspectionResults.Single(r => r.InspectionId == id && r.TestKey == "screen").Result);
        // Saving a second time updates the same 12 rows instead of adding more.
        vm.SavePhysical();
        Assert.Equal(12, TestData.Db().InspectionResults.Count(r => r.InspectionId == id));

        // A path that does not exist is skipped, so only the two sample photos are attached.
        vm.AddPhotos(TestData.SamplePhotos().Append("/no/such/photo.jpg"));
        Assert.Equal("2 photos attached", vm.PhotoText);

        // An unknown id sets a status message instead of throwing.
        vm.Load(-1);
        Assert.Equal("Inspection not found.", vm.StatusText);
    }
}
