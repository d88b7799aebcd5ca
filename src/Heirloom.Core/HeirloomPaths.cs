namespace Heirloom.Core;

/// <summary>Where the app keeps its files.</summary>
public static class HeirloomPaths
{
    private static string? _dataRoot;

    /// <summary>%LOCALAPPDATA%\Heirloom unless set (tests and tries use a folder of their own); created on first use.</summary>
    public static string DataRoot
    {
        get
        {
            var root = _dataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Heirloom");
            Directory.CreateDirectory(root);
            return root;
        }
        set => _dataRoot = value;
    }
}
