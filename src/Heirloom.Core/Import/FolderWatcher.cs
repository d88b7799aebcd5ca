using System.Text.Json;
using Heirloom.Core.Catalog;

namespace Heirloom.Core.Import;

/// <summary>
/// Watches the folders a scanner saves into (listed in DataRoot/watched-folders.json): a new scan is
/// added by itself, and a renamed one keeps its place in the catalog under its new name.
/// </summary>
public sealed class FolderWatcher
{
    private readonly ArchiveCatalog _catalog;
    private readonly ImportPipeline _pipeline;
    private readonly List<string> _folders;
    private readonly List<FileSystemWatcher> _watchers = [];

    public FolderWatcher(ArchiveCatalog catalog, ImportPipeline pipeline)
    {
        _catalog = catalog;
        _pipeline = pipeline;
        _folders = File.Exists(ListPath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ListPath)) ?? [] : [];
        RefreshWatchers();
    }

    private static string ListPath => Path.Combine(HeirloomPaths.DataRoot, "watched-folders.json");

    public IReadOnlyList<string> Folders { get { lock (_folders) return _folders.ToList(); } }

    /// <summary>Names the watched folders that can't be reached, or what went wrong last.</summary>
    public string? LastError { get; private set; }

    public event Action<IReadOnlyList<long>>? ItemsArrived;
    public event Action<long>? ItemUpdated;

    public void Add(string folder) => Change(f =>
    {
        folder = Path.GetFullPath(folder);
        if (!f.Contains(folder, StringComparer.OrdinalIgnoreCase)) f.Add(folder);
    });

    public void Remove(string folder) => Change(f => f.RemoveAll(x => string.Equals(x, folder, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Follows a move of the scans: a watched folder at or under the old folder moves to the new one, and
    /// a watched folder W above it (old = W/tail) moves to N where new = N/tail.
    /// </summary>
    public void Repoint(string oldFolder, string newFolder) => Change(f =>
    {
        static bool Inside(string relative) => !relative.StartsWith("..") && !Path.IsPathRooted(relative);
        for (var i = 0; i < f.Count; i++)
        {
            string relative = Path.GetRelativePath(oldFolder, f[i]), tail = Path.GetRelativePath(f[i], oldFolder);
            if (relative == "." || Inside(relative))
                f[i] = Path.GetFullPath(Path.Combine(newFolder, relative));
            else if (Inside(tail) && newFolder.EndsWith(Path.DirectorySeparatorChar + tail, StringComparison.OrdinalIgnoreCase))
                f[i] = newFolder[..^(tail.Length + 1)];
        }
    });

    private void Change(Action<List<string>> change)
    {
        lock (_folders)
        {
            change(_folders);
            File.WriteAllText(ListPath, JsonSerializer.Serialize(_folders));
        }
        RefreshWatchers();
    }

    /// <summary>Watches anew each listed folder that exists, as after a drive came back, and adds the scans saved meanwhile.</summary>
    public void RefreshWatchers()
    {
        lock (_watchers)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            var unreachable = new List<string>();
            foreach (var folder in Folders)
            {
                if (!Directory.Exists(folder)) { unreachable.Add(folder); continue; }
                var w = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                w.Created += (_, e) => _ = ArriveAsync(e.FullPath);
                w.Renamed += (_, e) => Renamed(e.OldFullPath, e.FullPath);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
                _ = ArriveAsync(folder, walk: true);
            }
            LastError = unreachable.Count == 0 ? null : "Can't reach " + string.Join(", ", unreachable);
        }
    }

    private void Renamed(string oldPath, string newPath)
    {
        try
        {
            var item = _catalog.GetItemByPath(oldPath);
            if (item is null) { _ = ArriveAsync(newPath); return; }
            _catalog.RepointItems([(item.Id, newPath)]);
            ItemUpdated?.Invoke(item.Id);
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>Adds a new scan once the scanner has finished writing it, or the new scans in a folder.</summary>
    private async Task ArriveAsync(string path, bool walk = false)
    {
        try
        {
            if (!walk && !ImportPipeline.IsImage(path)) return;
            for (var tries = 0; !walk && tries < 20 && !CanOpen(path); tries++) await Task.Delay(250);
            var ids = await _pipeline.AddAsync([path], CancellationToken.None, true);
            if (ids.Count > 0) ItemsArrived?.Invoke(ids);
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    private static bool CanOpen(string path)
    {
        try { using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); return true; }
        catch (IOException) { return false; }
    }
}
