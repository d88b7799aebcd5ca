using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using Heirloom.Core;

namespace Heirloom.App;

/// <summary>
/// Checks the update feed (the setting HEIRLOOM_UPDATE_FEED, a JSON {"version", "url"}), downloads a
/// newer installer into DataRoot/updates, and runs it on request.
/// </summary>
public static class UpdateService
{
    private sealed record Feed(string Version, string Url);

    private static string? _installer;

    public static string Status { get; private set; } = "";

    /// <summary>Raised with the new version once its installer is downloaded.</summary>
    public static event Action<string>? UpdateReady;

    public static async Task CheckAsync()
    {
        var feedUrl = Environment.GetEnvironmentVariable("HEIRLOOM_UPDATE_FEED") ?? "https://updates.heirloom.example/feed.json";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var feed = await http.GetFromJsonAsync<Feed>(feedUrl);
            if (feed is null || new Version(feed.Version) <= new Version(App.Version))
            {
                Status = "up to date";
                return;
            }
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(HeirloomPaths.DataRoot, "updates")).FullName,
                Path.GetFileName(new Uri(feed.Url).LocalPath));
            await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(feed.Url));
            _installer = path;
            Status = $"version {feed.Version} is ready to install";
            UpdateReady?.Invoke(feed.Version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or System.Text.Json.JsonException or FormatException or ArgumentException)
        {
            Status = "couldn't check for updates";
        }
    }

    /// <summary>Starts the downloaded installer and closes the app so it can replace it.</summary>
    public static void ApplyAndRestart()
    {
        if (_installer is null) return;
        Process.Start(new ProcessStartInfo(_installer) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }
}
