namespace Heirloom.Core.Ocr;

/// <summary>A word read two ways: the reading put in the text, and the other one.</summary>
public sealed record UncertainWord(string Chosen, string Alternative);

/// <summary>Reads the text of an image file. Confidence runs from 0 to 1, or is null when the engine gives none.</summary>
public interface IOcrEngine
{
    string Id { get; }
    bool IsAvailable { get; }
    Task<(string Text, double? Confidence)> RecognizeAsync(string imagePath, CancellationToken ct);
}

/// <summary>The text engines of this PC; a scan is read with the first available one.</summary>
public sealed class OcrService(params IOcrEngine[] engines)
{
    public IReadOnlyList<IOcrEngine> Engines { get; } = engines;

    public bool IsAvailable => Engines.Any(e => e.IsAvailable);

    /// <summary>The text, its confidence and the id of the engine that read it.</summary>
    public async Task<(string Text, double? Confidence, string Engine)> RecognizeAsync(string imagePath, CancellationToken ct)
    {
        var engine = Engines.FirstOrDefault(e => e.IsAvailable)
            ?? throw new InvalidOperationException("No text engine available on this PC.");
        var (text, confidence) = await engine.RecognizeAsync(imagePath, ct);
        return (text, confidence, engine.Id);
    }
}
