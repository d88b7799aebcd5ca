/*
 * Tests the backup archive against a throwaway catalog from TestData. It checks what a backup
 * contains, how a restore staged in one session is finished at the next start, and how automatic
 * weekly backups are made and pruned. Put places small files beside the catalog. Age rewrites the
 * creation time stored in an archive's manifest entry, so schedules and retention can be tested
 * without waiting.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Heirloom.Core.Backup;
using Heirloom.Core.Catalog;

namespace Heirloom.Core.Tests;

public class BackupTests
{
    private static string Put(TestData d, string file)
    {
        var path = Path.Combine(d.Root, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content is only a placeholder; the tests check which files are copied, not what they
        // hold.
        File.WriteAllText(path, "{}");
        return path;
    }

    private static void Age(string path, int days)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        using var stream = zip.GetEntry("manifest.json")!.Open();
        var manifest = JsonNode.Parse(stream)!;
        // The automatic schedule and the pruning go by this field, so the archive behaves as if
        // made that many days ago.
        manifest["Created"] = DateTime.Now.AddDays(-days);
        // Empties the entry before the edited manifest is written back into it.
        stream.SetLength(0);
        JsonSerializer.Serialize(stream, manifest);
    }

    [Theory]
    [InlineData(true, "catalog.db manifest.json thumbs/1.jpg watched-folders.json")]
    [InlineData(false, "catalog.db manifest.json watched-folders.json")]
    public void BacksUpWithOrWithoutThumbnails_AndInspects(bool thumbnails, string entries)
    {
        using var d = new TestData();
        var id = d.AddItem();
        d.Catalog.SaveCorrectedText(id, "hello");
        d.Catalog.TagPerson(id, d.Catalog.EnsurePerson("Ann"));
        // Three files sit beside the catalog. The archive is expected to hold the watched folders,
        // plus the thumbnails only when asked, and never ui.json.
        foreach (var file in new[] { "watched-folders.json", "ui.json", "thumbs/1.jpg" }) Put(d, file);

        var info = BackupService.Create(d.Catalog, Path.Combine(d.Root, "out", "b.heirloom-backup"), "1", thumbnails, null);

        // One item, counted as transcribed through its corrected text, with one tagged person.
        Assert.Equal((1, 1, 1), (info.Items, info.Transcribed, info.People));
        Assert.Equal(info, BackupService.Inspect(info.Path));
        // A file that isn't a backup archive gives null rather than an exception.
        Assert.Null(BackupService.Inspect(Path.Combine(d.Root, "ui.json")));
        using var zip = ZipFile.OpenRead(info.Path);
        // Sorting the names makes the check independent of entry order in the archive.
        Assert.Equal(entries, string.Join(' ', zip.Entries.Select(e => e.FullName).Order()));
    }

    [Fact]
    public void FinishesAStagedRestoreAtTheNextStart()
    {
        using var d = new TestData();
        d.AddItem("kept.jpg");
        var thumb = Put(d, "thumbs/1.jpg");
        var backup = BackupService.Create(d.Catalog, Path.Combine(d.Root, "b.heirloom-backup"), "1", true, null);
        d.AddItem("later.jpg");
        File.Delete(thumb);
        Put(d, "watched-folders.json");
        // With nothing staged, finishing at start does nothing and returns null.
        Assert.Null(BackupService.FinishPendingRestore("1"));

        BackupService.StageRestore(backup.Path);
        // The catalog is released before the staged restore is finished.
        d.Catalog.Dispose();

        // The message gives the backup's creation date and its single item. Afterwards the deleted
        // thumbnail is back and the item added after the backup is gone.
        Assert.Equal($"Restored the backup from {backup.Created:MMMM d, yyyy}: 1 scan.", BackupService.FinishPendingRestore("1"));
        Assert.False(BackupService.RestorePending);
        Assert.True(File.Exists(thumb));
        using var restored = new ArchiveCatalog();
        Assert.Equal("kept.jpg", Assert.Single(restored.AllItems()).FileName);
        // The state before the restore is kept as a backup that Restore takes, watched folders included.
        var kept = Assert.Single(Directory.GetFiles(BackupService.BackupDir, "before-restore-*"));
        Assert.Equal(2, BackupService.Inspect(kept)!.Items);
        using var zip = ZipFile.OpenRead(kept);
        Assert.NotNull(zip.GetEntry("watched-folders.json"));
    }

    [Fact]
    public void MakesAnAutomaticBackupWeeklyAndKeepsTheNewestFour()
    {
        using var d = new TestData();
        // With no automatic backup yet, the first call makes one.
        var first = BackupService.RunAutomaticIfDue(d.Catalog, "1")!;
        Age(first.Path, 6);
        // Six days old is still inside the week, so nothing new is made.
        Assert.Null(BackupService.RunAutomaticIfDue(d.Catalog, "1"));
        var old = Enumerable.Range(1, 4).Select(week =>
        {
            var path = Path.Combine(BackupService.BackupDir, $"auto-{week}.heirloom-backup");
            File.Copy(first.Path, path);
            // Copies aged 7, 14, 21 and 28 days.
            Age(path, 7 * week);
            return path;
        }).ToList();
        // Removing the recent backup makes the next one due.
        File.Delete(first.Path);

        var made = BackupService.RunAutomaticIfDue(d.Catalog, "1")!;

        // The four newest are kept, listed newest first: the new backup and the 7-, 14- and 21-day
        // copies. The 28-day copy is deleted.
        Assert.Equal([made.Path, .. old[..3]], BackupService.ListAutomatic().Select(b => b.Path));
        Assert.False(File.Exists(old[3]));
    }
}
