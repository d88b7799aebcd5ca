using System.IO.Compression;
using System.Text.Json;
using Heirloom.Core.Catalog;
using Heirloom.Core.Licensing;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core.Backup;

/// <summary>A backup as its manifest describes it; Bytes is the file's size.</summary>
public sealed record BackupInfo(string Path, DateTime Created, int Items, int Transcribed, int People, long Bytes);

/// <summary>
/// Backups of the archive: a zip holding a manifest, a copy of the catalog, the watched folders and,
/// when asked, the thumbnails. A restore is staged and finished at the next start, before the catalog opens.
/// </summary>
public static class BackupService
{
    private const string Extension = ".heirloom-backup", ManifestEntry = "manifest.json", CatalogEntry = "catalog.db";
    private static readonly string[] SettingsFiles = ["watched-folders.json"];

    private sealed record Manifest(string AppVersion, DateTime Created, int Items, int Transcribed, int People);

    public static string BackupDir => Path.Combine(HeirloomPaths.DataRoot, "backups");

    private static string StagedPath => Path.Combine(HeirloomPaths.DataRoot, "restore-pending" + Extension);

    public static bool RestorePending => File.Exists(StagedPath);

    /// <summary>Writes a backup to path; the catalog is copied through SQLite's backup, so the copy is consistent while the app runs.</summary>
    public static BackupInfo Create(ArchiveCatalog catalog, string path, string appVersion, bool includeThumbnails,
        IProgress<string>? progress)
    {
        progress?.Report("Copying the catalog…");
        var stats = catalog.Stats();
        var manifest = new Manifest(appVersion, DateTime.Now, stats.Items, stats.Transcribed, stats.People);
        var copy = Path.GetTempFileName();
        try
        {
            using (var source = new SqliteConnection($"Data Source={catalog.DbPath};Pooling=False"))
            using (var target = new SqliteConnection($"Data Source={copy};Pooling=False"))
            {
                source.Open();
                target.Open();
                source.BackupDatabase(target);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
            using (var stream = zip.CreateEntry(ManifestEntry).Open()) JsonSerializer.Serialize(stream, manifest);
            zip.CreateEntryFromFile(copy, CatalogEntry);
            foreach (var name in SettingsFiles.Where(n => File.Exists(Path.Combine(HeirloomPaths.DataRoot, n))))
                zip.CreateEntryFromFile(Path.Combine(HeirloomPaths.DataRoot, name), name);
            var thumbs = Path.Combine(HeirloomPaths.DataRoot, "thumbs");
            if (includeThumbnails && Directory.Exists(thumbs))
            {
                progress?.Report("Adding the thumbnails…");
                foreach (var file in Directory.EnumerateFiles(thumbs))
                    zip.CreateEntryFromFile(file, "thumbs/" + Path.GetFileName(file), CompressionLevel.NoCompression);
            }
        }
        finally
        {
            File.Delete(copy);
        }
        return new BackupInfo(path, manifest.Created, manifest.Items, manifest.Transcribed, manifest.People,
            new FileInfo(path).Length);
    }

    /// <summary>The backup's manifest, or null for a file that isn't a backup.</summary>
    public static BackupInfo? Inspect(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.GetEntry(CatalogEntry) is null || zip.GetEntry(ManifestEntry) is not { } entry) return null;
            using var stream = entry.Open();
            return JsonSerializer.Deserialize<Manifest>(stream) is { AppVersion: not null } m
                ? new BackupInfo(path, m.Created, m.Items, m.Transcribed, m.People, new FileInfo(path).Length)
                : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Copies the backup into DataRoot, to be restored at the next start; refused while the archive is read-only.</summary>
    public static void StageRestore(string path)
    {
        LicenseAccess.RequireWrite();
        File.Copy(path, StagedPath, true);
    }

    /// <summary>
    /// At start, before the catalog opens: keeps the current catalog and watched folders in the backups folder
    /// as the backup "before-restore-…", unpacks the staged backup and returns the notice to show; null when
    /// none was staged.
    /// </summary>
    public static string? FinishPendingRestore(string appVersion)
    {
        if (!File.Exists(StagedPath)) return null;
        if (Inspect(StagedPath) is not { } info)
        {
            File.Delete(StagedPath);
            return "The backup chosen for restoring couldn't be read, so nothing was restored.";
        }
        var root = HeirloomPaths.DataRoot;
        var current = Path.Combine(root, CatalogEntry);
        if (File.Exists(current))
            using (var catalog = new ArchiveCatalog(current))
                Create(catalog, Path.Combine(BackupDir, $"before-restore-{DateTime.Now:yyyy-MM-dd-HHmmss}{Extension}"), appVersion, false, null);
        foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(current + suffix);
        using (var zip = ZipFile.OpenRead(StagedPath))
        {
            foreach (var entry in zip.Entries)
            {
                var target = entry.FullName == CatalogEntry || SettingsFiles.Contains(entry.FullName)
                    ? Path.Combine(root, entry.FullName)
                    : entry.FullName.StartsWith("thumbs/") ? Path.Combine(root, "thumbs", entry.Name) : null;
                if (target is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
        File.Delete(StagedPath);
        return $"Restored the backup from {info.Created:MMMM d, yyyy}: {info.Items:N0} {(info.Items == 1 ? "scan" : "scans")}.";
    }

    /// <summary>The automatic backups, newest first.</summary>
    public static IReadOnlyList<BackupInfo> ListAutomatic() => !Directory.Exists(BackupDir) ? []
        : Directory.EnumerateFiles(BackupDir, "auto-*" + Extension).Select(Inspect).OfType<BackupInfo>()
            .OrderByDescending(b => b.Created).ToList();

    /// <summary>When the newest automatic backup is a week old or there is none, makes one without thumbnails and keeps the newest four.</summary>
    public static BackupInfo? RunAutomaticIfDue(ArchiveCatalog catalog, string appVersion)
    {
        if (ListAutomatic().FirstOrDefault() is { } newest && DateTime.Now - newest.Created < TimeSpan.FromDays(7))
            return null;
        var info = Create(catalog, Path.Combine(BackupDir, $"auto-{DateTime.Now:yyyy-MM-dd-HHmmss}{Extension}"),
            appVersion, false, null);
        foreach (var old in ListAutomatic().Skip(4)) File.Delete(old.Path);
        return info;
    }
}
