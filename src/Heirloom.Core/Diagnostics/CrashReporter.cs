using System.Text;

namespace Heirloom.Core.Diagnostics;

/// <summary>
/// Keeps the last few things the user did, writes a report of an unhandled exception into
/// DataRoot/crashes, and offers that report at the next start.
/// </summary>
public static class CrashReporter
{
    private const int Kept = 20;
    private static readonly Queue<string> Crumbs = new();

    private static string Folder => Directory.CreateDirectory(Path.Combine(HeirloomPaths.DataRoot, "crashes")).FullName;

    /// <summary>Remembers one action, for the next report.</summary>
    public static void Crumb(string text)
    {
        lock (Crumbs)
        {
            Crumbs.Enqueue($"{DateTime.Now:HH:mm:ss} {text}");
            while (Crumbs.Count > Kept) Crumbs.Dequeue();
        }
    }

    /// <summary>Writes the report of an exception; it waits as new until the next start takes it.</summary>
    public static string Write(Exception ex, string appVersion)
    {
        var report = new StringBuilder()
            .AppendLine($"Heirloom {appVersion} crashed at {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"{Environment.OSVersion} · .NET {Environment.Version}")
            .AppendLine().AppendLine("Last actions:");
        lock (Crumbs) foreach (var c in Crumbs) report.AppendLine("  " + c);
        report.AppendLine().AppendLine(ex.ToString());
        var path = Path.Combine(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.new.txt");
        File.WriteAllText(path, report.ToString());
        return path;
    }

    /// <summary>The newest report the last run left, once: it is kept as an ordinary report after this.</summary>
    public static string? TakePrevious()
    {
        string? newest = null;
        foreach (var path in Directory.GetFiles(Folder, "*.new.txt").Order())
        {
            newest = path[..^".new.txt".Length] + ".txt";
            File.Move(path, newest, true);
        }
        return newest;
    }

    /// <summary>A mailto: link to the address, with the report as the body (cut to fit a link).</summary>
    public static string MailtoLink(string reportPath, string email)
    {
        var body = File.ReadAllText(reportPath);
        if (body.Length > 1800) body = body[..1800] + "\n…(the whole report is in " + reportPath + ")";
        return $"mailto:{email}?subject={Uri.EscapeDataString("Heirloom crash report")}&body={Uri.EscapeDataString(body)}";
    }
}
