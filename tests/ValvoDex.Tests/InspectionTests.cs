/*
 * Drives a full inspection through the view models: detect, run the companion tests, save, then
 * read back the scores, faults and dashboard row. CertificateService then turns a saved inspection
 * into a PDF and QR image. The PDF text is read back with PdfPig, and the QR payload's HMAC-SHA256
 * signature is checked against the key stored in AppSettings. A second certificate test forces the
 * layout onto several pages and starts with no signing key.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using ValvoDex.Data;
using ValvoDex.Models;
using ValvoDex.Services;
using ValvoDex.ViewModels;
using Xunit;

namespace ValvoDex.Tests;

public class InspectionTests
{
    public InspectionTests() => TestApp.UsePhone(TestApp.SamplePhone);

    /// <summary>
    /// Words are joined with spaces, so phrases that span several words or lines can be found with
    /// Contains.
    /// </summary>
    private static string Words(UglyToad.PdfPig.Content.Page page) => string.Join(" ", page.GetWords().Select(w => w.Text));

    private static int AdminId() { using var db = TestData.Db(); return db.Technicians.Single(t => t.Username == "admin").Id; }

    /// <summary>Detect, run tests and save, as the new-inspection window does.</summary>
    private static async Task<(int id, bool ran, int tests, string? grade)> InspectSamplePhone()
    {
        // The order matters: RunTestsAsync needs a detected phone, and SaveAsync reports whether
        // tests ran.
        var vm = TestApp.Get<NewInspectionViewModel>();
        await vm.DetectAsync();
        await vm.RunTestsAsync();
        return await vm.SaveAsync(AdminId());
    }

    [Fact]
    public async Task Detect_run_tests_and_save_give_a_completed_graded_inspection_on_the_dashboard()
    {
        var (id, ran, tests, grade) = await InspectSamplePhone();

        Assert.True(ran);
        Assert.Equal(12, tests);
        Assert.Equal("B", grade);
        using var db = TestData.Db();
        var insp = db.Inspections.Include(i => i.Device).Include(i => i.Results).Include(i => i.StressTests)
            .Include(i => i.FaultPredictions).Single(i => i.Id == id);
        Assert.Equal((InspectionStatus.Completed, "full"), (insp.Status, insp.InspectionType));
        Assert.NotNull(insp.StartedAt);
        Assert.NotNull(insp.CompletedAt);
        Assert.Equal(12, insp.Results.Count);
        Assert.Single(insp.StressTests);
        Assert.Equal((100.0, 80.0, 60.0, 100.0, 50.0, 100.0, 71.0),
            (insp.DisplayScore, insp.BatteryScore, insp.SignalScore, insp.ConnectivityScore, insp.CameraScore, insp.PerformanceScore, insp.ThermalScore));
        // The overall score and grade come from the seven category scores above; only the results
        // are pinned here.
        Assert.Equal(81.1, insp.OverallHealthScore);
        Assert.Equal(3, insp.WarningsCount);
        // Order() sorts the keys, so the check does not depend on the order in which predictions
        // were stored.
        Assert.Equal(new[] { "fast_drain", "overheating", "weak_signal" }, insp.FaultPredictions.Select(f => f.SymptomKey).Order());
        Assert.Equal(("samsung", "SM-G991B", "356938035643809", 7609, RootStatus.Clean),
            (insp.Device.Brand, insp.Device.Model, insp.Device.ImeiPrimary, insp.Device.RamMb, insp.Device.RootStatus));
        Assert.Equal(AdminId(), insp.TechnicianId);

        // The dashboard model is built straight from the factory, so it reads exactly what was
        // saved.
        var row = new MainViewModel(TestApp.Get<IDbContextFactory<AppDbContext>>()).RecentInspections.Single(r => r.Id == id);
        Assert.Equal(("samsung SM-G991B", "Completed", "B", 81.1), (row.Device, row.Status, row.Grade, row.Score));
    }

    [Fact]
    public async Task Saving_without_tests_keeps_it_in_progress_and_updates_the_device_of_the_same_imei()
    {
        // The first inspection creates the device row, so the second save finds the same IMEI
        // already stored.
        await InspectSamplePhone();
        var devices = TestData.Db().Devices.Count();
        var vm = TestApp.Get<NewInspectionViewModel>();
        await vm.DetectAsync();
        // A field edited after detection must overwrite the stored device, not add a second
        // device.
        vm.Model = "Galaxy S21";

        var (id, ran, tests, grade) = await vm.SaveAsync(AdminId());

        Assert.False(ran);
        Assert.Equal(0, tests);
        Assert.Null(grade);
        using var db = TestData.Db();
        var insp = db.Inspections.Include(i => i.Device).Single(i => i.Id == id);
        // Without tests the inspection stays in progress and has no score or grade.
        Assert.Equal(InspectionStatus.InProgress, insp.Status);
        Assert.Null(insp.OverallHealthScore);
        Assert.Equal("Galaxy S21", insp.Device.Model);
        Assert.Equal(devices, db.Devices.Count());
    }

    [Fact]
    public async Task Tests_need_a_detected_phone_and_a_companion_app()
    {
        var vm = TestApp.Get<NewInspectionViewModel>();
        // A fresh view model has no detected phone, so running tests only sets a message.
        await vm.RunTestsAsync();
        Assert.Equal("Detect a phone first.", vm.StatusMessage);

        // Without a companion app the tests fail with a message, and a later save reports that no
        // tests ran.
        TestApp.UsePhone(TestApp.PhoneWith(p => p.Remove("companion")));
        await vm.DetectAsync();
        await vm.RunTestsAsync();
        Assert.StartsWith("Tests could not run:", vm.StatusMessage);
        Assert.False((await vm.SaveAsync(AdminId())).ran);
    }

    [Fact]
    public async Task Certificate_writes_the_pdf_and_signed_qr_and_certifies_the_inspection()
    {
        var (id, _, _, _) = await InspectSamplePhone();
        var detail = TestApp.Get<InspectionDetailViewModel>();
        detail.Load(id);
        detail.AddPhotos(TestData.SamplePhotos());
        // The expected number is built from the UTC year and the certificate count plus one,
        // padded to six digits; with two certificates already stored, the next ends in -000003.
        var number = $"RVX-{DateTime.UtcNow:yyyy}-{TestData.Db().Certificates.Count() + 1:D6}";
        var certs = TestApp.Get<CertificateService>();

        var pdf = certs.GenerateCertificate(id);

        var folder = Path.Combine(AppServices.DataDir, "certificates");
        Assert.Equal(Path.Combine(folder, number + ".pdf"), pdf);
        Assert.True(File.Exists(Path.Combine(folder, number + "_qr.png")));
        using (var doc = PdfDocument.Open(pdf))
        {
            var text = string.Join("\n", doc.GetPages().Select(Words));
            // These strings check that the device, the score, failed and warning results, a
            // predicted fault and the QR caption all reach the PDF.
            foreach (var expected in new[] { number, "samsung SM-G991B", "356938035643809", "HEALTH SCORE", "81.1 / 100",
                         "Front camera", "Fail", "Signal strength", "Warning", "Device overheating under load", "Scan to verify" })
                Assert.Contains(expected, text);
        }
        using (var db = TestData.Db())
        {
            var cert = db.Certificates.Single(c => c.InspectionId == id);
            Assert.Equal((number, "B", 81.1), (cert.CertificateNumber, cert.Grade, cert.HealthScore));
            Assert.Contains($"\"cert\":\"{number}\"", cert.QrPayload);
            var key = db.AppSettings.First().CertSigningKey!;
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            // The signature is the uppercase hex HMAC-SHA256 of the payload, keyed with the stored
            // signing key.
            Assert.Equal(Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(cert.QrPayload!))), cert.QrSignature);
            Assert.Equal(InspectionStatus.Certified, db.Inspections.Single(i => i.Id == id).Status);
        }

        // A second call returns the same file instead of issuing a new number.
        Assert.Equal(pdf, certs.GenerateCertificate(id));
        Assert.Equal("Inspection not found.", Assert.Throws<InvalidOperationException>(() => certs.GenerateCertificate(-1)).Message);
    }

    [Fact]
    public void Certificate_of_a_long_inspection_flows_onto_more_pages_and_is_signed_with_a_stored_key_when_none_is_set()
    {
        var id = TestData.AddInspection();
        using (var db = TestData.Db())
        {
            // With the key cleared and 80 extra results added, one page cannot hold the
            // certificate and no signing key exists yet.
            db.AppSettings.First().CertSigningKey = null;
            for (int i = 0; i < 80; i++)
                db.InspectionResults.Add(new InspectionResult { InspectionId = id, Category = TestCategory.Sensor, TestKey = $"s{i:D2}", TestLabel = $"Sensor {i:D2}", Result = TestResult.Pass });
            db.SaveChanges();
        }

        using var doc = PdfDocument.Open(TestApp.Get<CertificateService>().GenerateCertificate(id));

        Assert.True(doc.NumberOfPages > 1);
        // The QR caption repeats on every page, and the last result lands on the last page, so the
        // order is kept across page breaks.
        Assert.All(doc.GetPages(), p => Assert.Contains("Scan to verify", Words(p)));
        Assert.Contains("Sensor 79", Words(doc.GetPage(doc.NumberOfPages)));
        using var check = TestData.Db();
        var cert = check.Certificates.Single(c => c.InspectionId == id);
        // The key is read again after generation, since the service had to store one to sign the
        // payload.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(check.AppSettings.First().CertSigningKey ?? ""));
        Assert.Equal(Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(cert.QrPayload!))), cert.QrSignature);
    }
}
