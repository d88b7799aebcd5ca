using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Heirloom.Core.Backup;
using Heirloom.Core.Diagnostics;
using Heirloom.Core.Licensing;

namespace Heirloom.App;

/// <summary>The start: finishes a staged restore, opens the archive and the main window.</summary>
public partial class App : Application
{
    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>The crash report the last run left, offered once.</summary>
    public static string? PreviousCrashReport { get; private set; }

    /// <summary>What the start has to tell, such as a finished restore.</summary>
    public static string? StartupNotice { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) CrashReporter.Write(ex, Version);
        };
        // Restart hands over its process id: the restore waits until that run has let go of the catalog.
        if (e.Args is ["--after", var pid] && int.TryParse(pid, out var id))
            try { Process.GetProcessById(id).WaitForExit(15000); } catch (ArgumentException) { }
        PreviousCrashReport = CrashReporter.TakePrevious();
        // Before the catalog opens: AppServices opens it on first use.
        StartupNotice = BackupService.FinishPendingRestore(Version);
        MainWindow = new MainWindow();
        MainWindow.Show();
        _ = UpdateService.CheckAsync();
        _ = AutomaticBackupAsync();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // A write refused by the licence is no crash: say why, and offer the licence window.
        if (e.Exception is LicenseException refused)
        {
            new LicenseWindow(refused.Message) { Owner = MainWindow }.ShowDialog();
            e.Handled = true;
            return;
        }
        CrashReporter.Write(e.Exception, Version);
        e.Handled = true;
        Shutdown(1);
    }

    /// <summary>A minute after the start, a small backup when the last automatic one is a week old.</summary>
    private static async Task AutomaticBackupAsync()
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        try { await Task.Run(() => BackupService.RunAutomaticIfDue(AppServices.Catalog, Version)); }
        catch (Exception ex) { CrashReporter.Crumb("automatic backup failed: " + ex.Message); }
    }

    /// <summary>Starts the app again and closes this one, e.g. to finish a staged restore.</summary>
    public static void Restart()
    {
        Process.Start(Environment.ProcessPath!, ["--after", Environment.ProcessId.ToString()]);
        Current.Shutdown();
    }
}
