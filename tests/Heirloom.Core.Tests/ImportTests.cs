/*
 * Tests of the import path: scans written under a temporary TestData root are added to its catalog
 * by ImportPipeline, read by an OcrService wrapping a scripted engine, watched by FolderWatcher
 * and relinked by FolderRelinker after being moved. Each test builds its own TestData and
 * pipeline, so tests share no state. Scan writes real image files so that sizes and thumbnails can
 * be measured. The asserts pin down which files are added, the order of progress phases, the
 * status after recognition and how moved folders are mapped.
 */
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Heirloom.Core.Tests;

public class ImportTests
{
    /// <summary>
    /// Engine whose output each test sets; Text can be changed between runs to give a different
    /// reading, and a null Text makes RecognizeAsync throw IOException instead of returning, which
    /// the Unreadable case relies on.
    /// </summary>
    private sealed class FakeEngine(string? text, double? confidence = 0.9) : IOcrEngine
    {
        public string? Text { get; set; } = text;
        public string Id => "fake";
        public bool IsAvailable => true;
        public Task<(string Text, double? Confidence)> RecognizeAsync(string imagePath, CancellationToken ct) =>
            Text is null ? throw new IOException("unreadable") : Task.FromResult((Text, confidence));
    }

    /// <summary>
    /// Creates the file at d.Root plus the relative path, making parent folders first, and returns
    /// the full path; non-text paths get a blank Rgb24 image of the given size, saved in the format
    /// ImageSharp picks from the extension.
    /// </summary>
    private static string Scan(TestData d, string relative, int width = 40, int height = 30)
    {
        var path = Path.Combine(d.Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // EndsWith here is case-sensitive, so only a lowercase .txt name gets text content.
        if (path.EndsWith(".txt")) File.WriteAllText(path, "a note");
        else using (var image = new Image<Rgb24>(width, height)) image.Save(path);
        return path;
    }

    [Fact]
    public async Task ImportingAFolderAddsItsScansPendingWithThumbnails()
    {
        using var d = new TestData();
        Scan(d, "box/a.jpg", 800, 600);
        Scan(d, "box/sub/b.PNG");
        var box = Path.Combine(d.Root, "box");
        var pipeline = new ImportPipeline(d.Catalog, new OcrService());
        // A token that is already cancelled must abort the add before anything is stored, which
        // the empty catalog confirms.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pipeline.AddAsync([box], new CancellationToken(true), false));
        Assert.Empty(d.Catalog.AllItems());

        var phases = new List<ImportPhase>();
        pipeline.Progress += p => phases.Add(p.Phase);
        // Both scans are found, including the upper-case .PNG in the subfolder; the phases show
        // one Discovering, one Ingesting per file, then Finished.
        Assert.Equal(2, (await pipeline.AddAsync([box], default, false)).Count);
        Assert.Equal([ImportPhase.Discovering, ImportPhase.Ingesting, ImportPhase.Ingesting, ImportPhase.Finished], phases);
        var a = d.Catalog.AllItems().Single(i => i.FileName == "a.jpg");
        // Width and height must match the 800x600 image, and FileSize the byte count on disk.
        Assert.Equal((800, 600, new FileInfo(a.Path).Length), (a.Width, a.Height, a.FileSize));
        // The thumbnail of the 800-pixel-wide scan comes out 360 pixels wide.
        Assert.Equal(360, Image.Identify(a.ThumbnailPath).Width);

        // With no engine, nothing is read and the scans wait.
        await pipeline.RecognizeOneAsync(a.Id, default, true);
        Assert.Equal(OcrStatus.Pending, d.Catalog.GetItem(a.Id)!.OcrStatus);
        Assert.Equal(0, pipeline.QueuedForOcr);
    }

    [Fact]
    public async Task TheQueueReadsTextAndDatesRereadsOnRequestAndKeepsHandCorrections()
    {
        using var d = new TestData();
        var engine = new FakeEngine("Dear Ada, written 2 May 1931");
        var pipeline = new ImportPipeline(d.Catalog, new OcrService(engine));
        // Counts ItemRecognized events; WaitAsync returns false if none arrives within 10 seconds,
        // failing the assert.
        var recognized = new SemaphoreSlim(0);
        pipeline.ItemRecognized += _ => recognized.Release();
        // The add alone queues the scan for reading in the background, so the test waits on the
        // event instead of calling RecognizeOneAsync.
        var id = (await pipeline.AddAsync([Scan(d, "letter.jpg")], default, false)).Single();
        Assert.True(await recognized.WaitAsync(10_000));
        Assert.Equal(OcrStatus.Done, d.Catalog.GetItem(id)!.OcrStatus);
        Assert.Equal("fake", d.Catalog.GetTranscription(id)!.Engine);
        // "2 May 1931" in the text must be stored as the date 1931-05-02.
        Assert.Contains(d.Catalog.DatesForItem(id), x => x.Value == "1931-05-02");

        // Uncertain-word data is saved so that the forced reread below can be seen to clear it.
        d.Catalog.SaveUncertain(id, "[]");
        engine.Text = "Dear Ada, again";
        // Without retranscribe the stored text is kept, even though the engine now returns
        // something else.
        await pipeline.RecognizeOneAsync(id, default, false);
        Assert.Equal("Dear Ada, written 2 May 1931", d.Catalog.GetTranscription(id)!.Text);
        // With retranscribe the new reading replaces the text and the uncertain data becomes null.
        pipeline.Enqueue(id, retranscribe: true);
        Assert.True(await recognized.WaitAsync(10_000));
        Assert.Equal(("Dear Ada, again", null), (d.Catalog.GetTranscription(id)!.Text, d.Catalog.GetTranscription(id)!.UncertainJson));

        // A hand correction must survive a later recognition run, even with the last argument
        // true.
        d.Catalog.SaveCorrectedText(id, "Dear Ada (typed)");
        await pipeline.RecognizeOneAsync(id, default, true);
        Assert.Equal("Dear Ada (typed)", d.Catalog.GetTranscription(id)!.Text);
    }

    /// <summary>
    /// Whitespace-only text gives Blank, confidence 0.3 gives NeedsReview, a null confidence still
    /// counts as Done, and an engine exception gives Unreadable, the only case that sets LastError.
    /// </summary>
    [Theory]
    [InlineData("Dear Ada", 0.9, OcrStatus.Done)]
    [InlineData("Dear Ada", null, OcrStatus.Done)]
    [InlineData(" \n ", 0.9, OcrStatus.Blank)]
    [InlineData("Dear Ada", 0.3, OcrStatus.NeedsReview)]
    [InlineData(null, 0.9, OcrStatus.Unreadable)]
    public async Task StatusAfterRecognition(string? text, double? confidence, OcrStatus expected)
    {
        using var d = new TestData();
        Scan(d, "scans/scan.jpg");
        var id = d.AddItem("scan.jpg");
        var pipeline = new ImportPipeline(d.Catalog, new OcrService(new FakeEngine(text, confidence)));
        await pipeline.RecognizeOneAsync(id, default, false);
        Assert.Equal(expected, d.Catalog.GetItem(id)!.OcrStatus);
        Assert.Equal(expected == OcrStatus.Unreadable, pipeline.LastError is not null);
    }

    /// <summary>
    /// Cases give the file name, whether the file itself or its folder is picked, the state
    /// beforehand ("" none, "present" already added, "removed" added then removed) and whether one
    /// id comes back: text files are never added, .JPEG matches regardless of case, a present file
    /// is never added twice, and a removed file returns only when picked by name, while picking its
    /// folder skips it and counts it in LastSkippedRemoved.
    /// </summary>
    [Theory]
    [InlineData("a.jpg", false, "", true)]
    [InlineData("a.JPEG", true, "", true)]
    [InlineData("a.txt", false, "", false)]
    [InlineData("a.txt", true, "", false)]
    [InlineData("a.jpg", false, "present", false)]
    [InlineData("a.jpg", true, "present", false)]
    [InlineData("a.jpg", false, "removed", false)]
    [InlineData("a.jpg", true, "removed", true)]
    public async Task WhichFilesAreAdded(string name, bool pickedByName, string before, bool added)
    {
        using var d = new TestData();
        var file = Scan(d, "box/" + name);
        var pipeline = new ImportPipeline(d.Catalog, new OcrService());
        // The earlier add always picks the file itself.
        if (before != "") await pipeline.AddAsync([file], default, false);
        if (before == "removed") d.Catalog.RemoveItems(d.Catalog.AllItems().Select(i => i.Id));
        var ids = await pipeline.AddAsync([pickedByName ? file : Path.GetDirectoryName(file)!], default, false);
        Assert.Equal(added, ids.Count == 1);
        Assert.Equal(before == "removed" && !pickedByName ? 1 : 0, pipeline.LastSkippedRemoved);
    }

    [Fact]
    public async Task AWatchedFolderAddsNewScansAndFollowsRenames()
    {
        using var d = new TestData();
        // The scan exists before watching starts, so Add must also take in what the folder already
        // holds.
        var inbox = Path.GetDirectoryName(Scan(d, "inbox/saved-while-closed.jpg"))!;
        var pipeline = new ImportPipeline(d.Catalog, new OcrService());
        var watcher = new FolderWatcher(d.Catalog, pipeline);
        // TrySetResult keeps later events from throwing once the result is set; arrived is
        // replaced below to catch the next arrival.
        var arrived = new TaskCompletionSource<IReadOnlyList<long>>();
        var updated = new TaskCompletionSource<long>();
        watcher.ItemsArrived += ids => arrived.TrySetResult(ids);
        watcher.ItemUpdated += id => updated.TrySetResult(id);
        watcher.Add(inbox);
        var before = (await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10))).Single();
        Assert.Equal("saved-while-closed.jpg", d.Catalog.GetItem(before)!.FileName);

        arrived = new();
        var file = Scan(d, "inbox/scan1.jpg");
        var id = (await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10))).Single();
        // A rename inside the watched folder must update the existing item's path, not add a new
        // one.
        File.Move(file, Path.Combine(inbox, "grandma.jpg"));
        Assert.Equal(id, await updated.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(Path.Combine(inbox, "grandma.jpg"), d.Catalog.GetItem(id)!.Path);

        // A fresh watcher over the same catalog already lists the folder, so the watched folders
        // are kept in the catalog.
        var reopened = new FolderWatcher(d.Catalog, pipeline);
        Assert.Equal([inbox], reopened.Folders);
        reopened.Remove(inbox);
        watcher.Remove(inbox);
    }

    [Fact]
    public async Task MovedScansAreRelinkedEachToItsOwnFile_AndAWatchedFolderAboveThemFollows()
    {
        using var d = new TestData();
        // Both boxes hold a scan1.jpg, and a 90x90 scan1.jpg sits elsewhere under new, so
        // relinking must match each item to its own folder rather than by name alone.
        Scan(d, "old/Box B/scan1.jpg");
        Scan(d, "old/Box A/scan1.jpg");
        Scan(d, "new/elsewhere/scan1.jpg", 90, 90);
        string old = Path.Combine(d.Root, "old"), moved = Path.Combine(d.Root, "new", "scans");
        // Box B is picked both directly and through its parent, yet its scan is added once, giving
        // two missing items below.
        await new ImportPipeline(d.Catalog, new OcrService()).AddAsync([Path.Combine(old, "Box B"), old], default, false);
        Directory.Move(old, moved);
        // Deleting Box B's copy leaves that item with no file to relink to.
        File.Delete(Path.Combine(moved, "Box B", "scan1.jpg"));
        var watcher = new FolderWatcher(d.Catalog, new ImportPipeline(d.Catalog, new OcrService()));
        // The watched folder is one that has just been moved away.
        watcher.Add(old);

        var report = FolderRelinker.FindMissing(d.Catalog);
        Assert.Equal(2, report.TotalMissing);
        var result = FolderRelinker.Relink(d.Catalog, Path.Combine(d.Root, "new"));
        // Box A's scan is relinked; Box B's stays missing and the 90x90 file in new/elsewhere is
        // not taken for it.
        Assert.Equal((1, 1), (result.Relinked, result.StillMissing));
        Assert.Equal([(Path.Combine(old, "Box A"), Path.Combine(moved, "Box A"))], result.MappedFolders);
        var stillMissing = d.Catalog.GetItem(FolderRelinker.FindMissing(d.Catalog).MissingItemIds.Single())!;
        Assert.Equal(Path.Combine(old, "Box B", "scan1.jpg"), stillMissing.Path);

        // As MainViewModel hands the mapped folders on: the watched folder above the scans' folders moves too.
        foreach (var (o, n) in result.MappedFolders) watcher.Repoint(o, n);
        // Repointing with the Box A mapping moves the watched folder above it, from old to
        // new/scans.
        Assert.Equal([moved], watcher.Folders);
        watcher.Remove(moved);
    }

    [Fact]
    public void MissingScansAreGroupedByFormerFolderLargestFirst()
    {
        using var d = new TestData();
        // Items are added straight to the catalog with no file on disk, so each counts as missing
        // unless a file is written later.
        long Add(string relative) => d.Catalog.AddItem(new ArchiveItem { Path = Path.Combine(d.Root, relative), FileName = "f" });
        Add("x/1.jpg");
        Add("y/2.jpg");
        Add("y/3.jpg");
        var present = Add("box/here.jpg");
        Scan(d, "box/here.jpg");

        var report = FolderRelinker.FindMissing(d.Catalog);
        Assert.Equal(3, report.TotalMissing);
        // Folder y, with two missing scans, comes before x with one; box has its file present and
        // forms no group.
        Assert.Equal([Path.Combine(d.Root, "y"), Path.Combine(d.Root, "x")], report.Groups.Select(g => g.Folder));
        Assert.DoesNotContain(present, report.MissingItemIds);
    }
}
