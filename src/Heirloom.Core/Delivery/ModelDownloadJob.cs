/*
 * Runs as a background Job that fetches a command-line program for this runtime and two .gguf
 * files into the models folder. It then writes an install record and points the handwriting
 * engine's settings at the files. HEAD requests first add up the sizes so progress can be shown.
 * Each file is streamed to a ".part" file and moved to its final name only when complete, so an
 * interrupted run never leaves a partial file under that name. Progress goes out in megabytes and
 * as a fraction, and CheckpointAsync is awaited between 4 MB steps.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Heirloom.Core.Jobs;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Delivery;

/// <summary>What was downloaded, when and for which runtime: DataRoot/models/installed.json.</summary>
public sealed record InstalledModel(string ModelPath, DateTime InstalledUtc, string RuntimeId);

/// <summary>
/// Downloads the handwriting reader into DataRoot/models and points the engine's settings at it. The
/// download address (Settings.DownloadUrl) holds {DownloadUrl}/{runtime id}/llama-mtmd-cli (".exe" on
/// Windows), {DownloadUrl}/gemma-3-4b-it.gguf and {DownloadUrl}/mmproj-gemma-3-4b-it.gguf.
/// </summary>
public sealed class ModelDownloadJob(HandwritingEngine engine) : Job("Downloading the handwriting reader")
{
    private static string RecordPath => Path.Combine(HandwritingEngine.ModelsFolder, "installed.json");

    /// <summary>
    /// Null when no record has been written yet or it can't be read.
    /// </summary>
    public static InstalledModel? ReadInstalled()
    {
        try { return JsonSerializer.Deserialize<InstalledModel>(File.ReadAllText(RecordPath)); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    protected override async Task RunAsync(CancellationToken ct)
    {
        // The runtime identifier picks the per-platform folder on the server and is saved in the
        // record.
        var runtime = RuntimeInformation.RuntimeIdentifier;
        var cli = OperatingSystem.IsWindows() ? "llama-mtmd-cli.exe" : "llama-mtmd-cli";
        // Trimming the trailing slash avoids a double slash in the file URLs.
        var address = engine.Settings.DownloadUrl.TrimEnd('/');
        // Creates the models folder if needed and takes its full path.
        var folder = Directory.CreateDirectory(HandwritingEngine.ModelsFolder).FullName;
        (string Url, string Path)[] files =
        [
            ($"{address}/{runtime}/{cli}", Path.Combine(folder, cli)),
            ($"{address}/gemma-3-4b-it.gguf", Path.Combine(folder, "gemma-3-4b-it.gguf")),
            ($"{address}/mmproj-gemma-3-4b-it.gguf", Path.Combine(folder, "mmproj-gemma-3-4b-it.gguf")),
        ];

        using var http = new HttpClient();
        Message = "Connecting…";
        foreach (var (url, _) in files)
        {
            using var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), ct);
            // A failing status throws before any file is downloaded. A response with no
            // Content-Length adds 0 to the total.
            _bytes += head.EnsureSuccessStatusCode().Content.Headers.ContentLength ?? 0;
        }
        // Done and Total count megabytes, the unit the jobs panel's "Done of Total" reads best in.
        Total = _bytes >> 20;

        // One 64 KB buffer is reused for every file.
        var buffer = new byte[1 << 16];
        // received counts across all three files, so progress covers the whole download. shown is
        // the received value at the last update.
        long received = 0, shown = 0;
        foreach (var (url, path) in files)
        {
            // Reading only the headers first lets the body be streamed instead of held in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            await using (var source = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(path + ".part"))
            {
                for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    // Progress is shown every 4 MB, so a 3 GB download doesn't flood the window with changes.
                    if (received - shown < 4 << 20) continue;
                    Show(received);
                    shown = received;
                    // The job's checkpoint is awaited only at these 4 MB steps.
                    await CheckpointAsync(ct);
                }
            }
            // Overwrite is on, so an earlier copy under the final name is replaced.
            File.Move(path + ".part", path, true);
            Show(received);
        }
        // On systems other than Windows, execute bits are added to the program's existing mode.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(files[0].Path, File.GetUnixFileMode(files[0].Path)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        // The record keeps only the model's path. The settings change and are saved only after all
        // three files are in place.
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(new InstalledModel(files[1].Path, DateTime.UtcNow, runtime)));
        engine.Settings.CliPath = files[0].Path;
        engine.Settings.ModelPath = files[1].Path;
        engine.Settings.MmprojPath = files[2].Path;
        engine.Settings.Save();
        Message = "The handwriting reader is installed.";
    }

    private long _bytes;

    private void Show(long received)
    {
        // Done is in whole megabytes: 10,485,760 bytes received gives 10. The message shows
        // gigabytes in decimal units. The fraction is 0 when no size was known, which avoids
        // dividing by zero.
        Done = received >> 20;
        Message = $"Downloading the handwriting reader · {received / 1e9:0.00} of {_bytes / 1e9:0.00} GB";
        Progress(_bytes > 0 ? received / (double)_bytes : 0);
    }
}
