using System.Net.Http.Json;
using System.Text.Json;

namespace Heirloom.Core.Licensing;

public sealed record LicenseState(string Status, bool CanWrite);

/// <summary>
/// A new DataRoot starts a 30-day trial, its start kept in DataRoot/license.json. Writing is allowed
/// while the trial runs or once the licence server has accepted a key; after that the archive is read-only.
/// </summary>
public sealed class LicenseService
{
    public const int TrialDays = 30;

    private sealed class Stored
    {
        public DateTime TrialStartedUtc { get; set; }
        public string? Key { get; set; }
        public string? Activation { get; set; }
    }

    private readonly HttpClient _http;

    /// <summary>The server comes from the setting HEIRLOOM_LICENSE_SERVER unless given.</summary>
    public LicenseService(string? serverUrl = null)
    {
        serverUrl ??= Environment.GetEnvironmentVariable("HEIRLOOM_LICENSE_SERVER") ?? "https://licensing.heirloom.example/";
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    public event Action? Changed;

    public LicenseState State => ReadState();

    private static string FilePath => Path.Combine(HeirloomPaths.DataRoot, "license.json");

    private static Stored Load()
    {
        if (File.Exists(FilePath))
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored();
        var fresh = new Stored { TrialStartedUtc = DateTime.UtcNow };
        Save(fresh);
        return fresh;
    }

    private static void Save(Stored s) => File.WriteAllText(FilePath, JsonSerializer.Serialize(s));

    public static LicenseState ReadState()
    {
        var s = Load();
        if (s.Activation is not null) return new LicenseState("Licensed", true);
        var left = (int)Math.Ceiling((s.TrialStartedUtc.AddDays(TrialDays) - DateTime.UtcNow).TotalDays);
        return left > 0
            ? new LicenseState($"Trial: {left} day{(left == 1 ? "" : "s")} left", true)
            : new LicenseState("Your trial has ended, so the archive is read-only. Your archive and exports remain available.", false);
    }

    /// <summary>Asks the licence server to accept the key; a refusal throws LicenseException with the server's reason.</summary>
    public async Task ActivateAsync(string key)
    {
        var answer = await PostAsync("activate", new { key = key.Trim(), machine = Environment.MachineName });
        var s = Load();
        s.Key = key.Trim();
        s.Activation = answer.GetProperty("activation").GetString();
        Save(s);
        Changed?.Invoke();
    }

    /// <summary>Releases this computer's seat; the archive falls back to the trial's state.</summary>
    public async Task DeactivateAsync()
    {
        var s = Load();
        await PostAsync("deactivate", new { key = s.Key, activation = s.Activation, machine = Environment.MachineName });
        s.Key = s.Activation = null;
        Save(s);
        Changed?.Invoke();
    }

    private async Task<JsonElement> PostAsync(string path, object body)
    {
        HttpResponseMessage response;
        try { response = await _http.PostAsJsonAsync(path, body); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseException("The licence server couldn't be reached: " + ex.Message);
        }
        var text = await response.Content.ReadAsStringAsync();
        JsonElement json = default;
        try { json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
            throw new LicenseException(json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e)
                ? e.GetString() ?? "The licence server refused." : "The licence server refused: " + (int)response.StatusCode);
        return json;
    }
}
