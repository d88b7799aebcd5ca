/*
 * Keeps the window's own settings in a small JSON file. Load returns defaults when the file is
 * missing, can't be read, is malformed or holds a JSON null. Save rewrites the whole file.
 */
using System.IO;
using System.Text.Json;
using Heirloom.Core;

namespace Heirloom.App.Services;

/// <summary>The window's own preferences, in DataRoot/ui.json.</summary>
public sealed class UiPrefs
{
    public bool StayOnTop { get; set; }

    private static string FilePath => Path.Combine(HeirloomPaths.DataRoot, "ui.json");

    public static UiPrefs Load()
    {
        try { return JsonSerializer.Deserialize<UiPrefs>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
}
