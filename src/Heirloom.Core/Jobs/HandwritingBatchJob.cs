using System.Text.Json;
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Jobs;

/// <summary>
/// Reads handwriting on scans one after another and saves each text with engine "handwriting-gemma" and
/// its words read two ways. A hand-corrected text is kept unless replace is asked: then only its words to
/// check are updated. A scan whose file is gone is passed over and named in Error. The scans still to read
/// are kept in DataRoot/handwriting-batches.json until the batch ends (finished, failed or cancelled), so the
/// next start can queue them again.
/// </summary>
public sealed class HandwritingBatchJob(ArchiveCatalog catalog, HandwritingEngine engine, IReadOnlyList<long> ids, bool replace)
    : Job(ids.Count == 1 ? "Reading handwriting" : $"Reading handwriting on {ids.Count} scans")
{
    private static readonly Lock Gate = new();
    private readonly Guid _key = Keep(Guid.NewGuid(), new(ids, replace));

    /// <summary>A scan's reading was saved.</summary>
    public event Action<long>? ItemSaved;

    private static string BatchesPath => Path.Combine(HeirloomPaths.DataRoot, "handwriting-batches.json");

    private static Dictionary<Guid, UnfinishedBatch> ReadBatches() => File.Exists(BatchesPath)
        ? JsonSerializer.Deserialize<Dictionary<Guid, UnfinishedBatch>>(File.ReadAllText(BatchesPath)) ?? [] : [];

    /// <summary>Writes what a batch has still to read, or forgets the batch with null.</summary>
    private static Guid Keep(Guid key, UnfinishedBatch? left)
    {
        lock (Gate)
        {
            var batches = ReadBatches();
            if (left is null) batches.Remove(key);
            else batches[key] = left;
            File.WriteAllText(BatchesPath, JsonSerializer.Serialize(batches));
        }
        return key;
    }

    /// <summary>The batches an earlier run left unfinished, forgotten here as the caller queues them again.</summary>
    public static IReadOnlyList<UnfinishedBatch> TakeUnfinished()
    {
        lock (Gate)
        {
            var batches = ReadBatches();
            File.Delete(BatchesPath);
            return [.. batches.Values];
        }
    }

    protected override void OnStateChanged()
    {
        if (!IsActive) Keep(_key, null);
    }

    protected override async Task RunAsync(CancellationToken ct)
    {
        Total = ids.Count;
        var missing = new List<string>();
        for (var i = 0; i < ids.Count; i++)
        {
            if (catalog.GetItem(ids[i]) is not { } item) continue;
            if (!File.Exists(item.Path))
            {
                missing.Add(item.FileName);
                continue;
            }
            var name = item.Title.Length > 0 ? item.Title : item.FileName;
            var scan = i;
            var reading = await engine.ReadAsync(item.Path, async (piece, pieces) =>
            {
                await CheckpointAsync(ct);
                Message = pieces == 1 ? $"Reading {name}…" : $"Reading {name}, piece {piece + 1} of {pieces}…";
                Progress((scan + (double)piece / pieces) / ids.Count);
            }, ct);
            Save(item.Id, reading);
            Keep(_key, new([.. ids.Skip(i + 1)], replace));
            ItemSaved?.Invoke(item.Id);
            Done = i + 1;
            Progress(Done / (double)ids.Count);
        }
        Message = "Done.";
        if (missing.Count > 0) Error = "Scan file not found: " + string.Join(", ", missing);
    }

    private void Save(long id, HandwritingReading reading)
    {
        if (replace || catalog.GetTranscription(id) is not { Corrected: true })
        {
            catalog.SaveRecognizedText(id, reading.Text, "handwriting-gemma", null);
            catalog.ReplaceExtractedDates(id, DateExtractor.Extract(reading.Text, id));
            catalog.SetOcrStatus(id, reading.Text.Length > 0 ? OcrStatus.Done : OcrStatus.Blank);
        }
        catalog.SaveUncertain(id, JsonSerializer.Serialize(reading.Uncertain));
    }
}

/// <summary>The scans a batch has still to read, with its replace choice.</summary>
public sealed record UnfinishedBatch(IReadOnlyList<long> Ids, bool Replace);
