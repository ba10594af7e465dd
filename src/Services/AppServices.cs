using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Data;
using ValvoDex.ViewModels;

namespace ValvoDex.Services;

/// <summary>
/// The program's container and its start-up steps; App calls both. The database lives beside the
/// backups, in %LocalAppData%\ValvoDex.
/// </summary>
public static class AppServices
{
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoDex");

    public static string DbPath => Path.Combine(DataDir, "jalvatec.db");

    public static ServiceProvider Build()
    {
        Directory.CreateDirectory(DataDir);
        var s = new ServiceCollection();
        s.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={DbPath}"));
        s.AddSingleton<AuthService>();
        s.AddSingleton<CertificateService>();
        s.AddSingleton<BackupService>();
        s.AddSingleton<AdbService>();
        s.AddSingleton<DeviceCaptureService>();
        s.AddSingleton<BridgeService>();
        s.AddSingleton<ScoringService>();
        s.AddSingleton<FaultEngine>();
        s.AddTransient<MainViewModel>();
        s.AddTransient<InspectionDetailViewModel>();
        s.AddTransient<NewInspectionViewModel>();
        return s.BuildServiceProvider();
    }

    /// <summary>Creates and seeds the database, then takes the daily backup.</summary>
    public static void Start(IServiceProvider services)
    {
        using (var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            db.Database.EnsureCreated();
            DbInitializer.Seed(db);
        }
        services.GetRequiredService<BackupService>().AutoBackupDaily();
    }
}
