using System.Text.Json;

namespace Heirloom.Core.Ocr;

/// <summary>The handwriting reader's settings, kept in DataRoot/handwriting.json.</summary>
public sealed class HandwritingSettings
{
    public string CliPath { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string MmprojPath { get; set; } = "";
    /// <summary>"auto", "CPU" or the Id of one of AvailableDevices.</summary>
    public string Device { get; set; } = "auto";
    /// <summary>Model layers put on the GPU; 0 or less reads on the CPU.</summary>
    public int GpuLayers { get; set; } = 99;
    public bool SkipBlankTiles { get; set; } = true;
    /// <summary>How long a piece took on this PC at the last reading; null until measured.</summary>
    public double? SecondsPerPiece { get; set; }
    /// <summary>The base address of the reader's download; ModelDownloadJob describes its layout.</summary>
    public string DownloadUrl { get; set; } = "https://downloads.heirloom.example/handwriting";

    private static string FilePath => Path.Combine(HeirloomPaths.DataRoot, "handwriting.json");

    public static HandwritingSettings Load()
    {
        try { return JsonSerializer.Deserialize<HandwritingSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
}

/// <summary>A device the reader can run on, as llama-mtmd-cli --list-devices names it.</summary>
public sealed record HandwritingDevice(string Id, string DisplayName, bool IsCpu);

/// <summary>One scan's reading: its text with the chosen words in place, the words read two ways, and its pieces.</summary>
public sealed record HandwritingReading(string Text, IReadOnlyList<UncertainWord> Uncertain, int Pieces, int Skipped);
