using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Heirloom.Core.Ocr;

/// <summary>
/// Reads handwriting with llama.cpp's llama-mtmd-cli, a Gemma 3 model and its mmproj file, one process a
/// piece. A scan is read in bands across its whole width, about 1024 px high, cut on the rows with the
/// least ink so lines stay whole; the text-only run serves translating and asking.
/// </summary>
public sealed partial class HandwritingEngine
{
    private const int PieceHeight = 1024;
    private const string ReadPrompt = "Transcribe the handwriting in this image exactly as written, line by line. " +
        "Where a word could be read two ways, write it as [likelier|other]. Write only the text, or nothing if there is no writing.";

    private IReadOnlyList<HandwritingDevice>? _devices;
    private string? _devicesCli;
    private string? _status;

    public HandwritingEngine() => Settings = HandwritingSettings.Load();

    /// <summary>The app's own model folder, DataRoot/models.</summary>
    public static string ModelsFolder => Path.Combine(HeirloomPaths.DataRoot, "models");

    public HandwritingSettings Settings { get; }

    public bool IsAvailable =>
        File.Exists(Settings.CliPath) && File.Exists(Settings.ModelPath) && File.Exists(Settings.MmprojPath);

    public bool Locating { get; private set; }

    /// <summary>Follows IsAvailable; a stored message, such as where the reader was found, shows only while it is ready.</summary>
    public string Status
    {
        get => IsAvailable ? _status ?? "Ready to read handwriting." : "The handwriting reader isn't set up yet.";
        private set => _status = value;
    }

    public string? LastError { get; private set; }

    /// <summary>The devices of the CLI's --list-devices listing; asked again when the CLI changes.</summary>
    public IReadOnlyList<HandwritingDevice> AvailableDevices
    {
        get
        {
            if (_devices is null || _devicesCli != Settings.CliPath)
            {
                _devicesCli = Settings.CliPath;
                _devices = ListDevices();
            }
            return _devices;
        }
    }

    private IReadOnlyList<HandwritingDevice> ListDevices()
    {
        if (!File.Exists(Settings.CliPath)) return [];
        try
        {
            var listing = Task.Run(() => RunAsync(["--list-devices"], default)).GetAwaiter().GetResult();
            return DeviceLine().Matches(listing)
                .Select(m => new HandwritingDevice(m.Groups[1].Value, m.Groups[2].Value,
                    m.Groups[1].Value.StartsWith("CPU", StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return []; }
    }

    /// <summary>The pieces of a scan, and the time reading them takes once a piece has been measured.</summary>
    public (int Pieces, TimeSpan? FirstRun) Estimate(int width, int height)
    {
        var pieces = PieceCount(height);
        return (pieces, Settings.SecondsPerPiece is { } s ? TimeSpan.FromSeconds(s * pieces) : null);
    }

    private static int PieceCount(int height) => Math.Max(1, (height + PieceHeight - 1) / PieceHeight);

    public Task LocateAsync() => UseFolderAsync(ModelsFolder);

    /// <summary>Looks in a folder and its subfolders for the CLI, a Gemma 3 model and its mmproj, and uses what it finds.</summary>
    public async Task UseFolderAsync(string folder)
    {
        Locating = true;
        try
        {
            var files = await Task.Run(() => Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true }).Order().ToArray()
                : []);
            string? Find(Func<string, bool> match) => files.FirstOrDefault(f => match(Path.GetFileName(f).ToLowerInvariant()));
            var cli = Find(n => n is "llama-mtmd-cli" or "llama-mtmd-cli.exe");
            var model = Find(n => n.EndsWith(".gguf") && !n.Contains("mmproj") && GemmaName().IsMatch(n));
            var mmproj = Find(n => n.EndsWith(".gguf") && n.Contains("mmproj"));
            if (cli is not null) Settings.CliPath = cli;
            if (model is not null) Settings.ModelPath = model;
            if (mmproj is not null) Settings.MmprojPath = mmproj;
            if ((cli ?? model ?? mmproj) is not null) Settings.Save();

            var missing = new[]
            {
                (Settings.CliPath, "llama-mtmd-cli"), (Settings.ModelPath, "a Gemma 3 model (.gguf)"),
                (Settings.MmprojPath, "its mmproj file (.gguf)"),
            }.Where(p => !File.Exists(p.Item1)).Select(p => p.Item2).ToList();
            LastError = missing.Count == 0 ? null : $"Not found in {folder}: {string.Join(", ", missing)}.";
            if (missing.Count == 0) Status = $"Found the handwriting reader in {folder}.";
        }
        finally { Locating = false; }
    }

    /// <summary>
    /// Reads a scan piece by piece; beforePiece(index, count) runs before each (where a job pauses and
    /// reports). Blank pieces are skipped when SkipBlankTiles; the time a piece takes is measured and saved.
    /// </summary>
    public async Task<HandwritingReading> ReadAsync(string imagePath, Func<int, int, Task>? beforePiece = null,
        CancellationToken ct = default)
    {
        using var image = await Image.LoadAsync<Rgb24>(imagePath, ct);
        var dark = DarkPixelsPerRow(image);
        var bounds = Bands(dark);
        var pieces = bounds.Length - 1;
        var folder = Directory.CreateTempSubdirectory("heirloom-pieces-");
        var texts = new List<string>();
        var skipped = 0;
        var clock = new Stopwatch();
        try
        {
            for (var i = 0; i < pieces; i++)
            {
                if (beforePiece is not null) await beforePiece(i, pieces);
                var (top, height) = (bounds[i], bounds[i + 1] - bounds[i]);
                if (Settings.SkipBlankTiles && dark[top..(top + height)].Sum() < 0.0005 * image.Width * height)
                {
                    skipped++;
                    continue;
                }
                var piecePath = imagePath;
                if (pieces > 1)
                {
                    piecePath = Path.Combine(folder.FullName, $"piece{i}.png");
                    using var piece = image.Clone(c => c.Crop(new Rectangle(0, top, image.Width, height)));
                    await piece.SaveAsPngAsync(piecePath, ct);
                }
                clock.Start();
                texts.Add(await RunAsync(["-m", Settings.ModelPath, "--mmproj", Settings.MmprojPath,
                    "--image", piecePath, "-p", ReadPrompt, .. DeviceArgs()], ct));
                clock.Stop();
            }
        }
        finally { folder.Delete(true); }

        if (pieces > skipped)
        {
            Settings.SecondsPerPiece = Math.Round(clock.Elapsed.TotalSeconds / (pieces - skipped), 1);
            Settings.Save();
        }
        var (text, uncertain) = ParseDoubtful(string.Join("\n", texts.Where(t => t.Length > 0)));
        return new HandwritingReading(text, uncertain, pieces, skipped);
    }

    /// <summary>Turns each [chosen|alternative] of the model's output into an UncertainWord, leaving the chosen word in the text.</summary>
    public static (string Text, IReadOnlyList<UncertainWord> Uncertain) ParseDoubtful(string output)
    {
        var words = new List<UncertainWord>();
        var text = Doubtful().Replace(output, m =>
        {
            var (chosen, alternative) = (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim());
            if (chosen != alternative) words.Add(new UncertainWord(chosen, alternative));
            return chosen;
        });
        return (text, words);
    }

    /// <summary>A run of the model with a prompt and no image.</summary>
    public Task<string> RunTextAsync(string prompt, CancellationToken ct = default) =>
        RunAsync(["-m", Settings.ModelPath, "--mmproj", Settings.MmprojPath, "-p", prompt, .. DeviceArgs()], ct);

    /// <summary>Per row, the pixels clearly darker than the paper (the scan's mean grey).</summary>
    private static int[] DarkPixelsPerRow(Image<Rgb24> image)
    {
        using var gray = image.CloneAs<L8>();
        var dark = new int[gray.Height];
        gray.ProcessPixelRows(rows =>
        {
            long sum = 0;
            for (var y = 0; y < rows.Height; y++)
                foreach (var p in rows.GetRowSpan(y)) sum += p.PackedValue;
            var ink = sum / ((long)rows.Width * rows.Height) - 48;
            for (var y = 0; y < rows.Height; y++)
                foreach (var p in rows.GetRowSpan(y)) if (p.PackedValue < ink) dark[y]++;
        });
        return dark;
    }

    /// <summary>The band edges: each cut moved to the lightest row within an eighth of a band of where it would fall.</summary>
    private static int[] Bands(int[] dark)
    {
        var pieces = PieceCount(dark.Length);
        var bounds = new int[pieces + 1];
        bounds[pieces] = dark.Length;
        var reach = dark.Length / pieces / 8;
        for (var k = 1; k < pieces; k++)
        {
            var near = k * dark.Length / pieces;
            bounds[k] = Enumerable.Range(near - reach, 2 * reach + 1).MinBy(y => dark[y]);
        }
        return bounds;
    }

    private List<string> DeviceArgs()
    {
        var device = Settings.Device;
        var cpu = Settings.GpuLayers <= 0 || device.Equals("CPU", StringComparison.OrdinalIgnoreCase);
        List<string> args = ["-ngl", cpu ? "0" : Settings.GpuLayers.ToString()];
        if (!cpu && device.Length > 0 && !device.Equals("auto", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["--device", device]);
        return args;
    }

    /// <summary>Runs the CLI and returns what it wrote; a failed run throws with its last error line.</summary>
    private async Task<string> RunAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        var info = new ProcessStartInfo(Settings.CliPath)
        {
            UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        var lastError = (await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(lastError ?? $"llama-mtmd-cli stopped with code {process.ExitCode}.");
        return (await output).Trim();
    }

    [GeneratedRegex(@"^\s+([^\s:]+):\s+(.+?)(?:\s+\(\d+ MiB.*\))?\s*$", RegexOptions.Multiline)]
    private static partial Regex DeviceLine();

    [GeneratedRegex(@"gemma-?3")]
    private static partial Regex GemmaName();

    [GeneratedRegex(@"\[([^\[\]|\n]+)\|([^\[\]|\n]+)\]")]
    private static partial Regex Doubtful();
}
