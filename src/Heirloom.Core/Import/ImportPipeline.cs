using Heirloom.Core.Catalog;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Heirloom.Core.Import;

public enum ImportPhase { Discovering, Ingesting, Working, Finished }

/// <summary>Ingesting counts files (Done of Total); Working names the scan being read.</summary>
public sealed record ImportProgress(ImportPhase Phase, int Done, int Total, string? CurrentFile = null, string? Message = null);

/// <summary>
/// Adds scans to the catalog with their size, dimensions and thumbnail, and reads their text in the
/// background, one scan at a time.
/// </summary>
public sealed class ImportPipeline(ArchiveCatalog catalog, OcrService ocr)
{
    private const int ThumbnailWidth = 360;
    /// <summary>Text read with less confidence than this needs review.</summary>
    private const double ReviewBelow = 0.6;

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".webp", ".gif" };

    internal static readonly EnumerationOptions Recursive = new() { RecurseSubdirectories = true };

    private readonly SemaphoreSlim _adding = new(1);
    private readonly object _gate = new();
    private readonly Queue<long> _order = new();
    /// <summary>The queued ids, each with its retranscribe flag.</summary>
    private readonly Dictionary<long, bool> _waiting = new();
    private bool _working;

    /// <summary>Not raised for the watcher's imports.</summary>
    public event Action<ImportProgress>? Progress;
    public event Action<long>? ItemRecognized;

    /// <summary>Files of the last import's folder walks skipped because they were removed earlier.</summary>
    public int LastSkippedRemoved { get; private set; }
    public string? LastError { get; private set; }
    public int QueuedForOcr { get { lock (_gate) return _waiting.Count; } }

    internal static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Adds the image files among the paths, walking folders. Files already in the catalog are skipped,
    /// and in folder walks and the watcher's imports also files removed earlier; a file picked by name
    /// is added again. Returns the new ids.
    /// </summary>
    public async Task<IReadOnlyList<long>> AddAsync(IEnumerable<string> paths, CancellationToken ct, bool fromWatcher)
    {
        await _adding.WaitAsync(ct);
        try { return await Task.Run(() => Add(paths.Select(Path.GetFullPath).ToList(), ct, fromWatcher), ct); }
        finally { _adding.Release(); }
    }

    private List<long> Add(List<string> paths, CancellationToken ct, bool fromWatcher)
    {
        void Report(ImportProgress p) { if (!fromWatcher) Progress?.Invoke(p); }
        Report(new(ImportPhase.Discovering, 0, 0));
        var files = new List<(string Path, bool Picked)>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path)) files.AddRange(Directory.EnumerateFiles(path, "*", Recursive).Where(IsImage).Select(f => (f, false)));
            else if (IsImage(path)) files.Add((path, !fromWatcher));
        }
        if (!fromWatcher) LastSkippedRemoved = 0;
        var added = new List<long>();
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (file, picked) = files[i];
            string? message = null;
            if (catalog.HasPath(file)) { }
            else if (!picked && catalog.WasRemoved(file)) { if (!fromWatcher) LastSkippedRemoved++; }
            else
            {
                try { added.Add(Ingest(file)); }
                catch (Exception ex) when (ex is ImageFormatException or IOException) { message = "Not a readable image, skipped"; }
            }
            Report(new(ImportPhase.Ingesting, i + 1, files.Count, file, message));
        }
        Report(new(ImportPhase.Finished, files.Count, files.Count, null, $"Added {added.Count} scan{(added.Count == 1 ? "" : "s")}"));
        return added;
    }

    private long Ingest(string file)
    {
        using var image = Image.Load(file);
        var id = catalog.AddItem(new ArchiveItem
        {
            Path = file, FileName = Path.GetFileName(file), Kind = ItemKind.Letter, OcrStatus = OcrStatus.Pending,
            Width = image.Width, Height = image.Height, FileSize = new FileInfo(file).Length,
            ThumbnailPath = SaveThumbnail(image),
        });
        Enqueue(id);
        return id;
    }

    /// <summary>Shrinks the image to a thumbnail in DataRoot/thumbs; returns its path.</summary>
    private static string SaveThumbnail(Image image)
    {
        var folder = Directory.CreateDirectory(Path.Combine(HeirloomPaths.DataRoot, "thumbs")).FullName;
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".jpg");
        image.Mutate(x => x.Resize(Math.Min(ThumbnailWidth, image.Width), 0));
        image.SaveAsJpeg(path);
        return path;
    }

    /// <summary>Makes the missing thumbnails of the scans whose file is there.</summary>
    public Task EnsureThumbnailsAsync() => Task.Run(() =>
    {
        foreach (var item in catalog.AllItems())
        {
            if (item.ThumbnailPath is { } thumbnail && File.Exists(thumbnail) || !File.Exists(item.Path)) continue;
            try
            {
                using var image = Image.Load(item.Path);
                var path = SaveThumbnail(image);
                if (catalog.GetItem(item.Id) is not { } latest) continue;
                latest.ThumbnailPath = path;
                catalog.UpdateItem(latest);
            }
            catch (Exception ex) { LastError = $"{item.FileName}: {ex.Message}"; }
        }
    });

    /// <summary>
    /// Queues a scan for text recognition. Without retranscribe only outstanding work is read
    /// (Pending, NeedsReview, or Processing left by a stopped run). Nothing is queued without an engine.
    /// </summary>
    public void Enqueue(long id, bool retranscribe = false)
    {
        if (!ocr.IsAvailable) return;
        lock (_gate)
        {
            if (_waiting.TryGetValue(id, out var queued)) { _waiting[id] = queued || retranscribe; return; }
            _waiting[id] = retranscribe;
            _order.Enqueue(id);
            if (_working) return;
            _working = true;
        }
        _ = Task.Run(WorkAsync);
    }

    /// <summary>Queues every scan still waiting for its text.</summary>
    public void EnqueuePending()
    {
        foreach (var item in catalog.AllItems())
            if (item.OcrStatus is OcrStatus.Pending or OcrStatus.Processing) Enqueue(item.Id);
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            long id;
            bool retranscribe;
            lock (_gate)
            {
                if (!_order.TryDequeue(out id)) { _working = false; return; }
                _waiting.Remove(id, out retranscribe);
            }
            try { await RecognizeOneAsync(id, CancellationToken.None, retranscribe); }
            catch (Exception ex) { LastError = ex.Message; }
        }
    }

    /// <summary>
    /// Reads one scan's text now and saves it with the dates found in it; a hand-corrected text is kept.
    /// A scan whose file is missing is left as it is.
    /// </summary>
    public async Task RecognizeOneAsync(long id, CancellationToken ct, bool retranscribe)
    {
        if (catalog.GetItem(id) is not { } item || !ocr.IsAvailable || !File.Exists(item.Path)) return;
        if (!retranscribe && item.OcrStatus is not (OcrStatus.Pending or OcrStatus.Processing or OcrStatus.NeedsReview)) return;
        try
        {
            Progress?.Invoke(new(ImportPhase.Working, 0, 0, item.Path));
            catalog.SetOcrStatus(id, OcrStatus.Processing);
            catalog.SetOcrStatus(id, await ReadAsync(item, ct));
            ItemRecognized?.Invoke(id);
        }
        catch (LicenseException ex) { LastError = ex.Message; }
    }

    private async Task<OcrStatus> ReadAsync(ArchiveItem item, CancellationToken ct)
    {
        try
        {
            var (text, confidence, engine) = await ocr.RecognizeAsync(item.Path, ct);
            if (catalog.GetTranscription(item.Id) is { Corrected: true }) return OcrStatus.Done;
            catalog.SaveRecognizedText(item.Id, text, engine, confidence);
            catalog.SaveUncertain(item.Id, null);
            catalog.ReplaceExtractedDates(item.Id, DateExtractor.Extract(text, item.Id));
            return string.IsNullOrWhiteSpace(text) ? OcrStatus.Blank
                : confidence < ReviewBelow ? OcrStatus.NeedsReview : OcrStatus.Done;
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or LicenseException))
        {
            LastError = $"{item.FileName}: {ex.Message}";
            return OcrStatus.Unreadable;
        }
    }
}
