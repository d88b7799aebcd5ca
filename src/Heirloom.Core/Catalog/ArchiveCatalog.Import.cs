namespace Heirloom.Core.Catalog;

public sealed partial class ArchiveCatalog
{
    /// <summary>Gives scans new paths (and file names) as one write, as a relink of thousands needs.</summary>
    public void RepointItems(IEnumerable<(long Id, string Path)> moves) => Write(() =>
    {
        foreach (var (id, path) in moves)
        {
            Exec("UPDATE items SET path = $2, file_name = $3 WHERE id = $1", id, path, Path.GetFileName(path));
            Index(id);
        }
    });
}
