using System.Text.Json;
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Jobs;

/// <summary>
/// Reads handwriting on scans one after another and saves each text with engine "handwriting-gemma" and
/// its words read two ways. A hand-corrected text is kept unless replace is asked: then only its words to
/// check are updated. A scan whose file is gone is passed over and named in Error.
/// </summary>
public sealed class HandwritingBatchJob(ArchiveCatalog catalog, HandwritingEngine engine, IReadOnlyList<long> ids, bool replace)
    : Job(ids.Count == 1 ? "Reading handwriting" : $"Reading handwriting on {ids.Count} scans")
{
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
