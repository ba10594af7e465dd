/*
 * Issues a device health certificate for one inspection. It loads the inspection with its device,
 * technician, results, stress tests and fault predictions, builds a small JSON payload, signs it
 * with HMAC-SHA256 and encodes payload plus signature in a QR code. The QR PNG and an A4 PDF are
 * written to a certificates folder under the data directory, both named after the certificate
 * number. GenerateCertificate drives the run and calls Sign, MakeQr and BuildPdf in that order;
 * BuildPdf lays out the document with QuestPDF using the style and color helpers at the end. The
 * certificate row, any new settings row and the inspection's Certified status are stored in one
 * SaveChanges after the PDF exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using ValvoDex.Data;
using ValvoDex.Models;

namespace ValvoDex.Services;

public class CertificateService
{
    /// <summary>
    /// Each call creates its own short-lived context from this factory and disposes it at the end,
    /// so tracked entities are never shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _factory;

    public CertificateService(IDbContextFactory<AppDbContext> factory) { _factory = factory; }

    /// <summary>Issues (or re-issues) a Jalvatec Device Health Certificate with PDF + signed QR. Returns PDF path.</summary>
    public string GenerateCertificate(int inspectionId)
    {
        // BuildPdf reads the device, results, stress tests and fault predictions from this one
        // object, so they are eager-loaded here. An unknown id throws before any file is written.
        using var db = _factory.CreateDbContext();
        var insp = db.Inspections
            .Include(i => i.Device)
            .Include(i => i.Technician)
            .Include(i => i.Results)
            .Include(i => i.StressTests)
            .Include(i => i.FaultPredictions)
            .FirstOrDefault(i => i.Id == inspectionId) ?? throw new InvalidOperationException("Inspection not found.");

        // Settings may be absent. Later reads handle null, and the signing-key branch below
        // creates the row when needed.
        var settings = db.AppSettings.FirstOrDefault();
        // When a certificate already exists for this inspection, it is updated in place instead of
        // a second one being added.
        var cert = db.Certificates.FirstOrDefault(c => c.InspectionId == inspectionId);

        string prefix = settings?.CertificatePrefix ?? "RVX";
        // A re-issue keeps the stored number, so the QR and PDF files are overwritten at the same
        // paths. A new number is built from the prefix, the UTC year and the certificate count
        // plus one, padded to six digits. For example, with no prefix setting and 41 existing rows
        // it becomes RVX-yyyy-000042, with the year filled in.
        string certNumber = cert?.CertificateNumber ?? $"{prefix}-{DateTime.UtcNow:yyyy}-{db.Certificates.Count() + 1:D6}";

        // Signed QR payload (offline verification)
        var payloadObj = new
        {
            cert = certNumber,
            model = insp.Device?.Model,
            imei = insp.Device?.ImeiPrimary,
            score = insp.OverallHealthScore,
            grade = insp.Grade,
            date = DateTime.UtcNow.ToString("yyyy-MM-dd")
        };
        // JSON property names and their order follow the anonymous object above. The date is the
        // UTC day of issue, not the inspection date.
        string payload = JsonSerializer.Serialize(payloadObj);
        // The signature covers exactly the serialized JSON string, so a verifier must check the
        // same bytes; changing property names, their order or the date format changes every
        // signature. When no key is configured, a random one is made and saved with the settings.
        if (string.IsNullOrEmpty(settings?.CertSigningKey))
        {
            // If there is no settings row at all, a new one with Id 1 is added to the context and
            // is stored by the final SaveChanges together with the key.
            settings ??= db.AppSettings.Add(new AppSetting { Id = 1 }).Entity;
            // The key is the GUID's 32 hex digits without dashes. Sign uses this text's UTF-8
            // bytes rather than decoding the hex.
            settings.CertSigningKey = Guid.NewGuid().ToString("N");
        }
        string signature = Sign(payload, settings.CertSigningKey);
        // The QR text is the JSON, then |sig=, then the hex signature. A reader can recompute the
        // HMAC over the part before |sig= and compare it with the part after.
        byte[] qrPng = MakeQr(payload + "|sig=" + signature);

        // Paths
        string root = Path.Combine(AppServices.DataDir, "certificates");
        Directory.CreateDirectory(root);
        string qrPath = Path.Combine(root, certNumber + "_qr.png");
        // The PNG is written before the PDF is built and before anything is saved, so a later
        // failure leaves this file on disk with no certificate row.
        File.WriteAllBytes(qrPath, qrPng);
        string pdfPath = Path.Combine(root, certNumber + ".pdf");

        // Photos
        var photoPaths = db.Attachments
            .Where(a => a.OwnerType == "inspection" && a.OwnerId == inspectionId)
            .Select(a => a.FilePath).ToList();

        // Only paths are passed in. BuildPdf reads the files itself and drops any it cannot read.
        BuildPdf(pdfPath, insp, settings, certNumber, qrPng, photoPaths);

        // A re-issue overwrites payload, signature, score, grade, issue time and paths on the
        // tracked row; only a new object needs Add.
        var cv = cert ?? new Certificate { InspectionId = inspectionId };
        cv.CertificateNumber = certNumber;
        cv.QrPayload = payload;
        cv.QrSignature = signature;
        cv.HealthScore = insp.OverallHealthScore;
        cv.Grade = insp.Grade;
        cv.IssuedAt = DateTime.UtcNow;
        cv.PdfPath = pdfPath;
        cv.QrPath = qrPath;
        if (cert == null) db.Certificates.Add(cv);

        // The status change, the certificate and any new settings row reach the database together
        // in this one SaveChanges.
        insp.Status = InspectionStatus.Certified;
        db.SaveChanges();
        return pdfPath;
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 bytes of data, keyed by the UTF-8 bytes of the key text.
    /// The 32-byte hash becomes 64 uppercase hex characters.
    /// </summary>
    private static string Sign(string data, string key)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    /// <summary>
    /// Error correction level Q tolerates roughly a quarter of the modules being damaged. Each
    /// module is drawn 20 pixels wide, and the white border is kept so scanners can find the code.
    /// </summary>
    private static byte[] MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(20, drawQuietZones: true);
    }

    // ---------------- PDF ----------------
    private static void BuildPdf(string path, Inspection insp, AppSetting? settings, string certNumber, byte[] qrPng, List<string> photoPaths)
    {
        // The license type is a global library setting and must be set before the document is
        // generated.
        QuestPDF.Settings.License = LicenseType.Community;
        string gold = "#B8860B", dark = "#0F1115", muted = "#6B7280", border = "#E5E7EB";
        string shop = settings?.ShopName ?? "Jalvatec";
        string grade = insp.Grade ?? "—";
        string score = insp.OverallHealthScore?.ToString("0.0") ?? "—";
        var dev = insp.Device;

        // Only the first six paths are tried, before filtering. Missing or unreadable files among
        // them shrink the set rather than being replaced by later paths, and read errors are
        // swallowed.
        byte[][] photos = photoPaths.Take(6).Select(p => { try { return File.Exists(p) ? File.ReadAllBytes(p) : null; } catch { return null; } })
            .Where(b => b != null).Select(b => b!).ToArray();

        // Header and footer repeat on every page produced. The content column flows onto further
        // pages when it does not fit on one.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(10).FontColor("#1A1D24"));

                page.Header().Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(shop).FontSize(18).Bold().FontColor(dark);
                            c.Item().Text("Device Health Certificate  ·  JALVATEC Certified").FontSize(12).FontColor(gold);
                        });
                        r.ConstantItem(180).Column(c =>
                        {
                            c.Item().AlignRight().Text(certNumber).FontSize(11).Bold();
                            // This printed time uses the local clock, while the stored IssuedAt
                            // and the payload date use UTC.
                            c.Item().AlignRight().Text("Issued " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")).FontSize(9).FontColor(muted);
                        });
                    });
                    col.Item().PaddingTop(8).LineHorizontal(2).LineColor("#F2B53C");
                });

                page.Content().PaddingVertical(14).Column(col =>
                {
                    // Score banner
                    col.Item().Background(GradeColor(grade)).Padding(14).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("JALVATEC CERTIFIED  ·  OVERALL GRADE").FontSize(9).FontColor("#FFFFFF");
                            c.Item().Row(gr =>
                            {
                                gr.AutoItem().Text(grade).FontSize(34).Bold().FontColor("#FFFFFF");
                                // GradeMeaning receives the same grade string, including the dash
                                // when no grade is set.
                                gr.AutoItem().PaddingLeft(12).PaddingBottom(6).AlignBottom().Text(ScoringService.GradeMeaning(grade)).FontSize(16).FontColor("#FFFFFF");
                            });
                        });
                        r.ConstantItem(150).Column(c =>
                        {
                            c.Item().AlignRight().Text("HEALTH SCORE").FontSize(9).FontColor("#FFFFFF");
                            c.Item().AlignRight().Text(score + " / 100").FontSize(20).Bold().FontColor("#FFFFFF");
                        });
                    });

                    // Summary box
                    col.Item().PaddingTop(10).Border(1).BorderColor(border).Padding(10).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            // Brand and model are joined after blanks are dropped. A null brand
                            // with model X1 gives just X1; if both are missing the line is empty.
                            c.Item().Text(string.Join(" ", new[] { dev?.Brand, dev?.Model }.Where(x => !string.IsNullOrWhiteSpace(x)))).Bold().FontSize(13);
                            c.Item().Text("IMEI: " + (dev?.ImeiPrimary ?? "—")).FontSize(9).FontColor(muted);
                            // The pattern match prints a percentage only when BatteryHealthPct has
                            // a value, so 87 becomes 87%.
                            c.Item().Text("Battery health: " + (dev?.BatteryHealthPct is int hp ? hp + "%" : "—") + "   ·   Knox: " + (dev?.KnoxWarrantyBit ?? "—")).FontSize(9).FontColor(muted);
                        });
                        r.ConstantItem(220).Column(c =>
                        {
                            c.Item().Text(txt => { txt.Span("Display: ").FontSize(9).Bold(); txt.Span(ScoreVerdict(insp.DisplayScore)).FontSize(9); });
                            c.Item().Text(txt => { txt.Span("Camera: ").FontSize(9).Bold(); txt.Span(ScoreVerdict(insp.CameraScore)).FontSize(9); });
                            c.Item().Text(txt => { txt.Span("Signal: ").FontSize(9).Bold(); txt.Span(ScoreVerdict(insp.SignalScore)).FontSize(9); });
                            c.Item().Text(txt => { txt.Span("Thermal: ").FontSize(9).Bold(); txt.Span(ScoreVerdict(insp.ThermalScore)).FontSize(9); });
                        });
                    });

                    // Device info
                    col.Item().PaddingTop(16).Text("Device Information").FontSize(12).Bold();
                    col.Item().PaddingTop(6).Table(t =>
                    {
                        t.ColumnsDefinition(cd => { cd.RelativeColumn(1); cd.RelativeColumn(1); });
                        // With two columns and no explicit positions, cells fill left to right, so
                        // these twelve calls make six rows of key/value pairs. A null value prints
                        // a dash.
                        void Cell(string k, string? v) => t.Cell().Element(CellStyle).Text(txt => { txt.Span(k + ": ").Bold(); txt.Span(v ?? "—"); });
                        Cell("Brand", dev?.Brand);
                        Cell("Model", dev?.Model);
                        Cell("IMEI 1", dev?.ImeiPrimary);
                        Cell("IMEI 2", dev?.ImeiSecondary);
                        Cell("Serial", dev?.SerialNumber);
                        Cell("Android", dev?.AndroidVersion);
                        Cell("Security Patch", dev?.SecurityPatch);
                        // Null sizes print a dash before MB. For example, RAM 8192 with no storage
                        // gives 8192 MB / — MB.
                        Cell("RAM / Storage", (dev?.RamMb?.ToString() ?? "—") + " MB / " + (dev?.StorageMb?.ToString() ?? "—") + " MB");
                        Cell("Manufacture Date", dev?.ManufactureDate);
                        Cell("Activation Date", dev?.ActivationDate);
                        Cell("Warranty", dev?.WarrantyStatus);
                        Cell("Blacklist", dev?.BlacklistStatus);
                    });

                    // Ownership & resale (only if captured)
                    if (dev?.KnoxWarrantyBit != null || dev?.BatteryCycleCount != null || dev?.BatteryHealthPct != null || dev?.AccountStatus != null || dev?.SimInfo != null || dev?.NetworkLock != null)
                    {
                        // This section appears only when at least one of the six fields tested
                        // above has a value; missing fields inside it still print a dash.
                        col.Item().PaddingTop(16).Text("Ownership & Resale Checks").FontSize(12).Bold();
                        col.Item().PaddingTop(6).Table(t =>
                        {
                            t.ColumnsDefinition(cd => { cd.RelativeColumn(1); cd.RelativeColumn(1); });
                            void Cell(string k, string? v) => t.Cell().Element(CellStyle).Text(txt => { txt.Span(k + ": ").Bold(); txt.Span(v ?? "—"); });
                            Cell("Knox Warranty", dev?.KnoxWarrantyBit);
                            Cell("Battery Health", dev?.BatteryHealthPct is int bh ? $"{bh}%" : null);
                            Cell("Battery Cycles", dev?.BatteryCycleCount?.ToString());
                            Cell("Account / FRP", dev?.AccountStatus);
                            Cell("SIM", dev?.SimInfo);
                            Cell("Network Lock", dev?.NetworkLock);
                        });
                        // The thermal summary is printed only inside this section, so a device
                        // with a summary but none of the six fields shows no thermal line.
                        if (!string.IsNullOrWhiteSpace(dev?.ThermalSummary))
                            col.Item().PaddingTop(4).Text(txt => { txt.Span("Idle thermal: ").Bold().FontSize(9); txt.Span(dev.ThermalSummary).FontSize(9); });
                    }

                    // Results table
                    col.Item().PaddingTop(16).Text("Inspection Results").FontSize(12).Bold();
                    col.Item().PaddingTop(6).Table(t =>
                    {
                        // The three columns have a 2:3:2 width ratio, and the header row repeats
                        // if the table continues on another page.
                        t.ColumnsDefinition(cd => { cd.RelativeColumn(2); cd.RelativeColumn(3); cd.RelativeColumn(2); });
                        t.Header(h =>
                        {
                            h.Cell().Element(HeadStyle).Text("Category").Bold().FontSize(9);
                            h.Cell().Element(HeadStyle).Text("Test").Bold().FontSize(9);
                            h.Cell().Element(HeadStyle).Text("Result").Bold().FontSize(9);
                        });
                        // Rows are sorted by category, then by TestKey, but TestLabel is what gets
                        // printed. Rows therefore follow key order even where labels would sort
                        // differently.
                        foreach (var res in insp.Results.OrderBy(x => x.Category).ThenBy(x => x.TestKey))
                        {
                            t.Cell().Element(CellStyle).Text(res.Category.ToString());
                            t.Cell().Element(CellStyle).Text(res.TestLabel);
                            t.Cell().Element(CellStyle).Text(txt => txt.Span(res.Result.ToString()).Bold().FontColor(ResultColor(res.Result)));
                        }
                    });

                    // Stress + diagnostics
                    if (insp.StressTests.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("Thermal / Stress Test").FontSize(12).Bold();
                        foreach (var st in insp.StressTests)
                        {
                            // Integer division splits the seconds into minutes and remainder, so
                            // 125 becomes 2m 5s. A missing duration prints a dash.
                            string dur = st.DurationSeconds is int ds ? $"{ds / 60}m {ds % 60}s" : "—";
                            // A missing temperature prints a dash, but a missing performance drop
                            // prints 0.
                            string line = $"{st.Type} stress · {dur} · max temp {st.MaxTempC?.ToString("0.0") ?? "—"}°C · " +
                                          $"throttling: {(st.ThrottlingDetected ? "yes" : "no")} · " +
                                          $"perf drop {st.PerformanceDropPct?.ToString("0.0") ?? "0"}%";
                            col.Item().PaddingTop(4).Text(txt =>
                            {
                                txt.Span(st.Result + "  ").Bold().FontColor(ResultColor(st.Result));
                                txt.Span(line);
                            });
                        }
                    }

                    if (insp.FaultPredictions.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("Diagnostic Notes").FontSize(12).Bold();
                        // Predictions are listed highest confidence first. The confidence is
                        // rounded to a whole number, so 72.6 shows as 73%.
                        foreach (var f in insp.FaultPredictions.OrderByDescending(x => x.ConfidencePct))
                            col.Item().PaddingTop(4).Text(txt =>
                            {
                                txt.Span(f.SymptomLabel + " ").Bold();
                                txt.Span($"({f.ConfidencePct:0}% confidence) — {f.PredictedFault}. ").FontColor("#B45309");
                                txt.Span(f.Recommendation ?? "");
                            });
                        col.Item().PaddingTop(4).Text("These are automated, rules-based indications — not a confirmed diagnosis.").FontSize(8).Italic().FontColor(muted);
                    }

                    // Photos
                    if (photos.Length > 0)
                    {
                        col.Item().PaddingTop(16).Text("Condition Photos").FontSize(12).Bold();
                        // Up to six photos are loaded, but at most four are placed here. Each sits
                        // in an equal-width slot 120 points high and is scaled to fit.
                        col.Item().PaddingTop(6).Row(pr =>
                        {
                            foreach (var ph in photos.Take(4))
                                pr.RelativeItem().PaddingRight(6).Height(120).Image(ph).FitArea();
                        });
                    }
                });

                page.Footer().Column(col =>
                {
                    col.Item().PaddingTop(10).Row(r =>
                    {
                        // This is the same PNG byte array written to the _qr.png file, placed 80
                        // points wide.
                        r.ConstantItem(80).Image(qrPng);
                        r.ConstantItem(10);
                        r.RelativeItem().AlignMiddle().Column(c =>
                        {
                            c.Item().Text("Scan to verify").FontSize(9).Bold();
                            c.Item().Text("Offline-signed · " + certNumber).FontSize(8).FontColor(muted);
                        });
                        // The padding above each rule leaves room to sign. The technician and
                        // customer columns share the remaining width equally.
                        r.RelativeItem().AlignBottom().Column(c =>
                        {
                            c.Item().PaddingTop(22).LineHorizontal(1).LineColor("#9AA4B2");
                            c.Item().Text("Technician").FontSize(8).FontColor(muted);
                        });
                        r.ConstantItem(14);
                        r.RelativeItem().AlignBottom().Column(c =>
                        {
                            c.Item().PaddingTop(22).LineHorizontal(1).LineColor("#9AA4B2");
                            c.Item().Text("Customer").FontSize(8).FontColor(muted);
                        });
                    });
                    col.Item().PaddingTop(8).AlignCenter().Text("Generated by Jalvatec Device Inspector Pro").FontSize(8).FontColor("#9AA4B2");
                });
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Body cells get a thin bottom rule; header cells get a light background with the same
    /// padding.
    /// </summary>
    private static IContainer CellStyle(IContainer c) => c.PaddingVertical(4).PaddingHorizontal(4).BorderBottom(1).BorderColor("#EEF1F5");
    private static IContainer HeadStyle(IContainer c) => c.Background("#F2F4F7").PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// A+ and A share green. Anything unmatched, including the dash used for a missing grade, gets
    /// a grey banner.
    /// </summary>
    private static string GradeColor(string grade) => grade switch
    {
        "A+" or "A" => "#3DD68C", "B" => "#4F9DFF", "C" => "#E8A33D", "D" => "#E8503D", _ => "#6B7280"
    };
    /// <summary>
    /// Any result other than Pass, Warning or Fail is shown in grey.
    /// </summary>
    private static string ResultColor(TestResult r) => r switch
    {
        TestResult.Pass => "#1E9E63", TestResult.Warning => "#B7791F", TestResult.Fail => "#C0392B", _ => "#6B7280"
    };
    /// <summary>
    /// Null gives a dash. A score of 70 or more gives PASS, so 70 passes and 69.9 shows CHECK.
    /// </summary>
    internal static string ScoreVerdict(double? s) => s == null ? "—" : (s >= 70 ? "PASS" : "CHECK");
}
