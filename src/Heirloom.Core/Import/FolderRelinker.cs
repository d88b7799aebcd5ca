using Heirloom.Core.Catalog;
using Heirloom.Core.Models;

namespace Heirloom.Core.Import;

/// <summary>Missing scans that were in one folder.</summary>
public sealed record MissingScansGroup(string Folder, int Count);

/// <summary>The scans whose files aren't where the catalog says, grouped by former folder, largest group first.</summary>
public sealed record MissingScansReport(int TotalMissing, IReadOnlyList<MissingScansGroup> Groups, IReadOnlySet<long> MissingItemIds)
{
    public static MissingScansReport None { get; } = new(0, [], new HashSet<long>());
}

/// <summary>MappedFolders pairs each former folder with the folder its scans were found in.</summary>
public sealed record RelinkResult(int Relinked, int StillMissing, IReadOnlyList<(string Old, string New)> MappedFolders);

/// <summary>Finds scans whose files moved, and points them at their new place.</summary>
public static class FolderRelinker
{
    private static List<ArchiveItem> Missing(ArchiveCatalog catalog) =>
        catalog.AllItems().Where(i => !File.Exists(i.Path)).ToList();

    public static MissingScansReport FindMissing(ArchiveCatalog catalog)
    {
        var missing = Missing(catalog);
        if (missing.Count == 0) return MissingScansReport.None;
        var groups = missing.GroupBy(i => Path.GetDirectoryName(i.Path) ?? "")
            .Select(g => new MissingScansGroup(g.Key, g.Count()))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Folder, StringComparer.OrdinalIgnoreCase).ToList();
        return new(missing.Count, groups, missing.Select(i => i.Id).ToHashSet());
    }

    /// <summary>
    /// Looks under the folder for the missing scans, matched by file name and size, and repoints those found.
    /// Among scans of one name and size, each file goes to the scan whose former folders match its own best.
    /// </summary>
    public static RelinkResult Relink(ArchiveCatalog catalog, string folder, IProgress<string>? report = null)
    {
        var missing = Missing(catalog);
        var wanted = missing.GroupBy(i => (Name: i.FileName.ToLowerInvariant(), i.FileSize)).ToDictionary(g => g.Key, g => g.ToList());
        var candidates = new Dictionary<(string Name, long FileSize), List<FileInfo>>();
        int looked = 0, matched = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", ImportPipeline.Recursive))
        {
            if (++looked % 500 == 0) report?.Report($"Looked at {looked:N0} files, found {matched:N0} of your scans…");
            var key = (file.Name.ToLowerInvariant(), file.Length);
            if (!wanted.ContainsKey(key) || catalog.HasPath(file.FullName)) continue;
            (candidates.TryGetValue(key, out var files) ? files : candidates[key] = []).Add(file);
            matched++;
        }
        var found = new List<(long Id, string Path)>();
        var mapped = new List<(string Old, string New)>();
        foreach (var (key, files) in candidates)
        {
            var taken = new HashSet<object>();
            var pairs = from item in wanted[key] from file in files
                        orderby SharedTail(Path.GetDirectoryName(item.Path) ?? "", file.DirectoryName ?? "") descending
                        select (item, file);
            foreach (var (item, file) in pairs)
            {
                if (taken.Contains(item) || taken.Contains(file)) continue;
                taken.UnionWith([item, file]);
                var pair = (Path.GetDirectoryName(item.Path) ?? "", file.DirectoryName ?? "");
                if (!mapped.Contains(pair)) mapped.Add(pair);
                found.Add((item.Id, file.FullName));
            }
        }
        catalog.RepointItems(found);
        return new(found.Count, missing.Count - found.Count, mapped);
    }

    /// <summary>How many folder names, from the last one up, two folders share.</summary>
    private static int SharedTail(string a, string b)
    {
        char[] separators = ['\\', '/'];
        string[] x = a.Split(separators, StringSplitOptions.RemoveEmptyEntries), y = b.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        var n = 0;
        while (n < x.Length && n < y.Length && string.Equals(x[^(n + 1)], y[^(n + 1)], StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }
}
