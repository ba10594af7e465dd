/*
 * Backs up and restores the SQLite database through SQLite's online backup API into a Backups
 * folder under the data directory. The constructor creates that folder, so later calls can rely on
 * it. CreateBackup and AutoBackupDaily write timestamped copies under one prefix and prune that
 * prefix to the newest KeepLast. RestoreFrom first snapshots the live file under a separate
 * prerestore prefix, pruned to five, and then overwrites the live file.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace ValvoDex.Services;

/// <summary>
/// Manual database backup/restore. Copies the live SQLite file to
/// %LocalAppData%\ValvoDex\Backups with a timestamp; keeps the newest 10.
/// </summary>
public class BackupService
{
    public const int KeepLast = 10;
    private readonly string _dbPath;
    private readonly string _backupDir;

    public BackupService()
    {
        _dbPath = AppServices.DbPath;
        _backupDir = Path.Combine(AppServices.DataDir, "Backups");
        Directory.CreateDirectory(_backupDir);
    }

    public string BackupDir => _backupDir;

    /// <summary>Take a backup once per day (called on app launch).</summary>
    public string? AutoBackupDaily()
    {
        // Local time is used, so "today" follows the machine clock; any backup whose name starts
        // with today's date, including a manual one, suppresses the automatic one.
        var todayPrefix = "jalvatec_" + DateTime.Now.ToString("yyyyMMdd");
        var exists = Directory.EnumerateFiles(_backupDir, "jalvatec_*.db")
                              .Any(f => Path.GetFileName(f).StartsWith(todayPrefix, StringComparison.Ordinal));
        return exists ? null : CreateBackup();
    }

    public string CreateBackup()
    {
        if (!File.Exists(_dbPath))
            throw new FileNotFoundException("Database not found.", _dbPath);

        var dest = Path.Combine(_backupDir, $"jalvatec_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        CopyDatabase(_dbPath, dest);
        Prune("jalvatec_*.db", KeepLast);
        return dest;
    }

    public List<FileInfo> ListBackups() =>
        new DirectoryInfo(_backupDir).GetFiles("jalvatec_*.db").OrderByDescending(f => f.LastWriteTime).ToList();

    /// <summary>
    /// Replace the live database with a backup. The caller should restart the
    /// app afterwards so all DbContexts reopen against the restored file.
    /// </summary>
    public void RestoreFrom(string backupPath)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Backup not found.", backupPath);
        if (File.Exists(_dbPath))
        {
            var safety = Path.Combine(_backupDir, $"prerestore_{DateTime.Now:yyyyMMdd_HHmmss}.db");
            CopyDatabase(_dbPath, safety);
            Prune("prerestore_*.db", 5);
        }
        // The safety copy is taken before this overwrite, so a bad restore can be undone from the
        // newest prerestore file.
        CopyDatabase(backupPath, _dbPath);
    }

    private static void CopyDatabase(string sourcePath, string destPath)
    {
        using var src = new SqliteConnection($"Data Source={sourcePath}");
        using var dst = new SqliteConnection($"Data Source={destPath}");
        src.Open();
        dst.Open();
        src.BackupDatabase(dst);
    }

    private void Prune(string pattern, int keep)
    {
        // Files are ordered by write time, not name; with keep 10 and 12 matching files, the two
        // oldest are deleted, and a file that cannot be deleted stays in place.
        foreach (var f in new DirectoryInfo(_backupDir).GetFiles(pattern)
                                                        .OrderByDescending(f => f.LastWriteTime)
                                                        .Skip(keep))
        {
            try { f.Delete(); } catch { }
        }
    }
}
