using System.Globalization;
using System.IO;
using Money_Calendar.Data;

namespace Money_Calendar.Services;

/// <summary>
/// Timestamped backup of the database that refreshes every launch while
/// backups are enabled — keeps up to <see cref="KeepCount"/> backups,
/// oldest pruned first. Settings live in <see cref="AppConfig"/>.
/// </summary>
public static class BackupService
{
    /// <summary>Fires after a completed restore overwrites the database on disk — the open view models still hold the old snapshot and must reload.</summary>
    public static event System.Action? DatabaseRestored;

    public static bool IsEnabled
    {
        get => AppConfig.Shared.BackupEnabled;
        set { AppConfig.Shared.BackupEnabled = value; AppConfig.Shared.Save(); }
    }

    public static int KeepCount
    {
        // A stored value of zero or below means unset and falls back to 5, so pruning always keeps
        // at least one backup.
        get => AppConfig.Shared.BackupKeepCount > 0 ? AppConfig.Shared.BackupKeepCount : 5;
        set { AppConfig.Shared.BackupKeepCount = value; AppConfig.Shared.Save(); }
    }

    static string DbPath => SqliteDb.Shared.DbPath;

    /// <summary>Folder holding the backups.</summary>
    public static string BackupFolderPath => Path.Combine(AppConfig.Shared.DatabaseFolder, "backup");

    /// <summary>Called once at startup: take a fresh backup only when enabled.</summary>
    public static void PerformBackupIfEnabled()
    {
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Backup)) return; // never take backups without Pro access
        if (!IsEnabled) return;
        if (MakeBackup() is not null)
            PruneOldBackups();
    }

    /// <summary>Copies the DB to the backup folder unconditionally; returns the file name, or null on failure.</summary>
    static string? MakeBackup()
    {
        if (!File.Exists(DbPath)) return null;
        Directory.CreateDirectory(BackupFolderPath);
        // The timestamp has one-second resolution, so two backups in the same second share a name
        // and the later one overwrites the earlier.
        string name = $"backup-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.bckp";
        string path = Path.Combine(BackupFolderPath, name);
        // Any copy failure is reported as null, and callers then skip pruning so a failed backup
        // never costs an older one.
        try { File.Copy(DbPath, path, overwrite: true); return name; }
        catch { return null; }
    }

    public static void PruneOldBackups()
    {
        List<BackupFile> all = AvailableBackups();
        int keep = KeepCount;
        if (all.Count <= keep) return;
        // The list comes newest first, so skipping the first KeepCount entries leaves only the
        // oldest to delete.
        foreach (BackupFile backup in all.Skip(keep))
        {
            // A backup that cannot be deleted is left in place and is tried again on the next
            // prune.
            try { File.Delete(Path.Combine(BackupFolderPath, backup.FileName)); } catch { }
        }
    }

    public static List<BackupFile> AvailableBackups()
    {
        // Without Pro access this returns an empty list, so pruning then deletes nothing.
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Backup)) return [];
        if (!Directory.Exists(BackupFolderPath)) return [];
        return Directory.GetFiles(BackupFolderPath, "backup-*.bckp")
            .Select(path =>
            {
                var info = new FileInfo(path);
                // The search pattern guarantees the "backup-" prefix, so this slice cannot go out
                // of range.
                string stamp = Path.GetFileNameWithoutExtension(info.Name)["backup-".Length..];
                DateTime date = DateTime.TryParseExact(stamp, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                    ? parsed : DateTime.UnixEpoch;
                return new BackupFile(info.Name, date, info.Length);
            })
            .OrderByDescending(b => b.Date)
            .ToList();
    }

    /// <summary>Guaranteed snapshot of the current database regardless of the Backup setting — returns the file name, or null when no backup was made.</summary>
    public static string? BackupBeforeReset()
    {
        // There is no Pro check here, so the snapshot is taken even without access, although
        // pruning then removes nothing.
        string? name = MakeBackup();
        if (name is not null) PruneOldBackups();
        return name;
    }

    /// <summary>Manual "Back up now" — a snapshot regardless of the Backup setting; false when no backup was made.</summary>
    public static bool BackupNow()
    {
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Backup)) return false;
        bool made = MakeBackup() is not null;
        if (made) PruneOldBackups();
        return made;
    }

    /// <summary>
    /// Replaces the current database with the chosen backup. A snapshot of the current database is taken first, so a restore is itself reversible.
    /// The caller must reload its view models afterwards — their in-memory objects still reflect the old file.
    /// </summary>
    public static void Restore(BackupFile backup)
    {
        if (!FeatureAccessService.Shared.CanUse(ProFeature.Backup)) throw new InvalidOperationException(Properties.Resources.Error_BackupProFeature);
        string source = Path.Combine(BackupFolderPath, backup.FileName);
        if (!File.Exists(source)) throw new FileNotFoundException(Properties.Resources.Error_BackupFileNotFound, source);
        // The snapshot is taken while the database is still connected. When an existing database
        // cannot be copied, the restore stops before anything is deleted.
        if (MakeBackup() is null && File.Exists(DbPath)) throw new IOException(Properties.Resources.Error_BackupSnapshotFailed);
        // The connection is closed first so the database file is released before it is deleted and
        // replaced.
        SqliteDb.Shared.Disconnect();
        try
        {
            if (File.Exists(DbPath)) File.Delete(DbPath);
            File.Copy(source, DbPath);
        }
        finally
        {
            // The database is reconnected even when the delete or copy throws.
            SqliteDb.Shared.Connect();
        }
        // The event is raised only when the copy succeeds; an exception skips it.
        DatabaseRestored?.Invoke();
    }
}
