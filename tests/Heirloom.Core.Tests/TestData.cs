using Heirloom.Core;
using Heirloom.Core.Catalog;

// HeirloomPaths.DataRoot is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Heirloom.Core.Tests;

/// <summary>A fresh DataRoot of the test's own, with a catalog in it.</summary>
public sealed class TestData : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("heirloom-test-").FullName;
    public ArchiveCatalog Catalog { get; }

    public TestData()
    {
        HeirloomPaths.DataRoot = Root;
        Catalog = new ArchiveCatalog();
    }

    /// <summary>Adds a catalog item for a file that need not exist.</summary>
    public long AddItem(string fileName = "scan.jpg", Models.ItemKind kind = Models.ItemKind.Letter, string? title = null) =>
        Catalog.AddItem(new Models.ArchiveItem
        {
            Path = Path.Combine(Root, "scans", fileName), FileName = fileName, Kind = kind, Title = title ?? "",
        });

    public void Dispose()
    {
        Catalog.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
