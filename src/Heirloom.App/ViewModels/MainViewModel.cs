using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.App.Services;
using Heirloom.Core;
using Heirloom.Core.Diagnostics;
using Heirloom.Core.Export;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using Microsoft.Win32;

namespace Heirloom.App.ViewModels;

public enum NavPage { Library, People, Import, Settings, Ask }

public partial class MainViewModel : ObservableObject
{
    public const string SupportEmail = "support@vendor.example";

    // These back the passive license status line.
    public string LicenseStatus => AppServices.License.State.Status;
    public bool LicenseReadOnly => !AppServices.License.State.CanWrite;

    [RelayCommand]
    private void EnterLicense()
    {
        var win = new LicenseWindow { Owner = System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
        // LicenseService.Changed re-stamps LicenseStatus / LicenseReadOnly (see the constructor).
    }

    [RelayCommand]
    private void BuyLicense()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/kindredink/#pricing") { UseShellExecute = true });
    }

    public LibraryViewModel Library { get; }
    public PeopleViewModel People { get; }
    public ImportViewModel Import { get; }
    public SettingsViewModel Settings { get; }
    public JobsViewModel Jobs { get; }
    public AskViewModel Ask { get; }

    // Crash reports left by a previous session — shown as a banner.
    public bool HasCrashReport => CrashReport is not null;

    partial void OnCrashReportChanged(string? value) => OnPropertyChanged(nameof(HasCrashReport));

    // Short human-readable status message (e.g. "Relinked 60,028 scans in E:\"). Distinct from
    // CrashReport, which has its own Send / View / Dismiss buttons.
    public bool HasNotice => Notice is not null;

    partial void OnNoticeChanged(string? value) => OnPropertyChanged(nameof(HasNotice));

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    // "Stay on top" (Ctrl+Shift+T) — persisted in the UI prefs.
    private readonly UiPrefs _prefs = UiPrefs.Load();
    public string StayOnTopTip => StayOnTop
        ? "Kindred Ink stays on top of other windows. Click to turn off (Ctrl+Shift+T)."
        : "Keep Kindred Ink on top of other windows, handy while transcribing next to a browser (Ctrl+Shift+T).";

    [RelayCommand]
    private void ToggleStayOnTop() => StayOnTop = !StayOnTop;

    partial void OnStayOnTopChanged(bool value)
    {
        // Saves on every change, including the initial load from prefs.
        _prefs.StayOnTop = value;
        _prefs.Save();
        OnPropertyChanged(nameof(StayOnTopTip));
    }

    // In-app update banner — fires once a newer version has downloaded, standing by.
    public bool HasUpdate => UpdateReady is not null;

    partial void OnUpdateReadyChanged(string? value) => OnPropertyChanged(nameof(HasUpdate));

    [RelayCommand]
    private void RestartToUpdate() => UpdateService.ApplyAndRestart();

    [RelayCommand]
    private void LaterUpdate() => UpdateReady = null;

    // An "undo removed N scans" stack.
    private sealed record RemovedBatch(IReadOnlyList<RemovedItemSnapshot> Snapshots, long? ReopenId, string Message);
    private readonly Stack<RemovedBatch> _undoStack = new();
    private MissingScansReport _missing = MissingScansReport.None;

    [ObservableProperty] private object _current;
    [ObservableProperty] private NavPage _page;
    [ObservableProperty] private bool _isLibrary = true;   // two-way bound to ToggleButtons
    [ObservableProperty] private bool _isPeople;
    [ObservableProperty] private bool _isImport;
    [ObservableProperty] private bool _isSettings;
    [ObservableProperty] private bool _isAsk;
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private string? _crashReport = App.PreviousCrashReport;
    [ObservableProperty] private string? _notice = App.StartupNotice;
    /// <summary>
    /// Reads the prefs a second time for the initial value. The field initializer cannot use the
    /// _prefs instance field.
    /// </summary>
    [ObservableProperty] private bool _stayOnTop = UiPrefs.Load().StayOnTop;
    [ObservableProperty] private string? _updateReady;

    // An "Undo" banner for recoverable actions — currently removing scans.
    [ObservableProperty] private string? _undoMessage;

    public bool HasUndo => UndoMessage is not null;

    partial void OnUndoMessageChanged(string? value) => OnPropertyChanged(nameof(HasUndo));

    // How many scans the library currently knows about that aren't on disk any more.
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private bool _missingBannerVisible;
    [ObservableProperty] private string _missingHeadline = "";
    [ObservableProperty] private string _missingDetail = "";

    [ObservableProperty] private bool _relinking;
    [ObservableProperty] private string _relinkProgress = "";

    public bool HasMissingScans => MissingCount > 0;

    public System.Collections.Generic.IReadOnlySet<long> MissingItemIds => _missing.MissingItemIds;

    // First-launch welcome tour.
    [ObservableProperty] private bool _walkthroughVisible;
    [ObservableProperty] private int _walkthroughStep;

    public bool IsWalkthroughStep0 => WalkthroughStep == 0;
    public bool IsWalkthroughStep1 => WalkthroughStep == 1;
    public bool IsWalkthroughStep2 => WalkthroughStep == 2;
    public bool IsWalkthroughStep3 => WalkthroughStep == 3;
    public bool HasWalkthroughPrev => WalkthroughStep > 0;
    public string WalkthroughNextLabel => WalkthroughStep == 3
        ? (ItemCount == 0 ? "Get started — add scans" : "Finish")
        : "Next";
    public string WalkthroughProgressLabel => $"Step {WalkthroughStep + 1} of 4";

    partial void OnWalkthroughStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsWalkthroughStep0));
        OnPropertyChanged(nameof(IsWalkthroughStep1));
        OnPropertyChanged(nameof(IsWalkthroughStep2));
        OnPropertyChanged(nameof(IsWalkthroughStep3));
        OnPropertyChanged(nameof(HasWalkthroughPrev));
        OnPropertyChanged(nameof(WalkthroughNextLabel));
        OnPropertyChanged(nameof(WalkthroughProgressLabel));
    }

    [RelayCommand]
    public void ShowWalkthrough()
    {
        WalkthroughStep = 0;
        WalkthroughVisible = true;
    }

    [RelayCommand]
    private void NextWalkthroughStep()
    {
        // Steps run 0–3. Pressing Next on step 3 closes the tour, and with an empty library it
        // goes straight to Import.
        if (WalkthroughStep < 3) { WalkthroughStep++; return; }
        DismissWalkthrough();
        if (ItemCount == 0) Navigate(NavPage.Import);
    }

    [RelayCommand]
    private void PrevWalkthroughStep() { if (WalkthroughStep > 0) WalkthroughStep--; }

    [RelayCommand]
    private void DismissWalkthrough()
    {
        WalkthroughVisible = false;
        try
        {
            // Any file here marks the tour as done. The constructor only tests File.Exists, so the
            // contents are informational. Write failures are swallowed, and the tour may then show
            // again on the next empty-library start.
            File.WriteAllText(
                Path.Combine(HeirloomPaths.DataRoot, "walkthrough.json"),
                $"{{\"completedAt\":\"{DateTime.UtcNow:O}\"}}");
        }
        catch { }
    }

    public MainViewModel()
    {
        // Changed may fire off the UI thread, so property notifications are marshalled through the
        // dispatcher.
        AppServices.License.Changed += () =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                OnPropertyChanged(nameof(LicenseStatus));
                OnPropertyChanged(nameof(LicenseReadOnly));
            }));
        Library = new LibraryViewModel(this);
        People = new PeopleViewModel(this);
        Import = new ImportViewModel(this);
        Settings = new SettingsViewModel(this);
        Jobs = new JobsViewModel();
        Ask = new AskViewModel(this);
        // When the reader's download ends, Ask (and Settings, when it is showing) look at the reader again.
        AppServices.DownloadEnded += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            Ask.Refresh();
            if (Page == NavPage.Settings) Settings.Reload();
        }));

        // Application.Current can be null during shutdown. The null-conditional call drops the
        // update notice then instead of throwing.
        UpdateService.UpdateReady += v =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Func<string?>(() => UpdateReady = v));

        // Library is set as Current first, so a non-empty library opens there without calling
        // Navigate (and so without Library.Reload).
        Current = Library;
        ItemCount = AppServices.Catalog.Stats().Items;
        // The tour is offered only when the library is empty and walkthrough.json is absent. A
        // library with scans never shows it automatically.
        if (ItemCount == 0)
        {
            // First run: send the user to Import.
            Navigate(NavPage.Import);

            // One-time welcome tour — only on a genuinely new library, persisted to
            // walkthrough.json the first time it's dismissed.
            var walkPath = Path.Combine(HeirloomPaths.DataRoot, "walkthrough.json");
            if (!File.Exists(walkPath))
            {
                WalkthroughStep = 0;
                WalkthroughVisible = true;
            }
        }

        // Find out whether scans the library knows about have vanished since last time (drive
        // letter changed, ingest folder renamed) — shown as a recovery prompt. Not awaited: the
        // banner updates when it finishes, without blocking first paint.
        _ = CheckMissingScansAsync(force: true);
    }

    /// <summary>
    /// The Is* flags are set before Current changes. Each flag's change handler skips navigation
    /// because Page already equals the target, which prevents recursion through the two-way bound
    /// toggles.
    /// </summary>
    public void Navigate(NavPage page)
    {
        Page = page;
        IsLibrary = page == NavPage.Library;
        IsPeople = page == NavPage.People;
        IsImport = page == NavPage.Import;
        IsSettings = page == NavPage.Settings;
        IsAsk = page == NavPage.Ask;
        switch (page)
        {
            case NavPage.Ask: Ask.Refresh(); Current = Ask; break;
            case NavPage.Library: Library.Reload(); Current = Library; break;
            case NavPage.People: People.Reload(); Current = People; break;
            case NavPage.Import: Current = Import; break;
            case NavPage.Settings: Settings.Reload(); Current = Settings; break;
        }
    }

    partial void OnIsLibraryChanged(bool value)
    {
        // When a toggle button sets its flag to true, that navigates. Clearing the flag (false) is
        // ignored, since the flag for the new page drives navigation.
        if (value && Page != NavPage.Library) Navigate(NavPage.Library);
    }

    partial void OnIsPeopleChanged(bool value)
    {
        if (value && Page != NavPage.People) Navigate(NavPage.People);
    }

    partial void OnIsImportChanged(bool value)
    {
        if (value && Page != NavPage.Import) Navigate(NavPage.Import);
    }

    partial void OnIsSettingsChanged(bool value)
    {
        if (value && Page != NavPage.Settings) Navigate(NavPage.Settings);
    }

    partial void OnIsAskChanged(bool value)
    {
        if (value && Page != NavPage.Ask) Navigate(NavPage.Ask);
    }

    /// <summary>
    /// Source-back — open a scan from a search result, with the query's quote
    /// highlighted on the transcript.
    /// </summary>
    public void OpenSource(long itemId, string quote)
    {
        Navigate(NavPage.Library);
        Library.Open(itemId);
        // Highlights only when Open actually selected this item. If the item could not be opened,
        // the quote is not applied to another scan.
        if (Library.Selected is { } detail && detail.Id == itemId)
            detail.HighlightQuote = quote;
    }

    [RelayCommand]
    public void MakeBook()
    {
        var (items, description) = Library.BookCandidates();
        if (items.Count == 0)
        {
            Notice = "Add some scans first, then make a book from them.";
            return;
        }
        var win = new KeepsakeWindow(items, description)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Cancelling the dialog, or closing it without a Result, leaves Notice unchanged.
        if (win.ShowDialog() != true || win.Result is not { } made) return;

        // Sizes under 1 MiB show whole KB with a floor of 1, so 300 bytes reads "1 KB". For
        // example, 2,621,440 bytes reads "2.5 MB".
        var size = made.Summary.Bytes < 1024 * 1024
            ? $"{Math.Max(1, made.Summary.Bytes / 1024)} KB"
            : $"{made.Summary.Bytes / 1048576.0:0.0} MB";
        Notice = $"Saved {Path.GetFileName(made.Path)}: {made.Summary.Entries} {(made.Summary.Entries == 1 ? "scan" : "scans")}, {made.Summary.Pages} pages, {size}.";

        var owner = System.Windows.Application.Current.MainWindow;
        var answer = System.Windows.MessageBox.Show(owner,
            $"Your keepsake book is ready:\n{made.Path}\n\n{made.Summary.Pages} pages, ready to print double-sided or send as a PDF. Open it now?",
            "Kindred Ink", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
        if (answer == System.Windows.MessageBoxResult.Yes)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(made.Path) { UseShellExecute = true }); } catch { }
        }
    }

    public void ShowPerson(Person p)
    {
        Navigate(NavPage.Library);
        Library.ShowPerson(p);
    }

    public void ShowYear(int year)
    {
        Navigate(NavPage.Library);
        Library.ShowYear(year);
    }

    /// <summary>After imports/deletions: refresh counts and whatever list is showing.</summary>
    public void OnLibraryChanged()
    {
        ItemCount = AppServices.Catalog.Stats().Items;
        if (Page == NavPage.Library) Library.Reload();
        if (Page == NavPage.People) People.Reload();
        if (Page == NavPage.Settings) Settings.Reload();
        // Re-check for missing scans now that the library changed.
        _ = CheckMissingScansAsync(force: true);
    }

    /// <summary>Main window regained focus — refresh the folder watchers in the background and
    /// re-check for missing scans (throttled). A common reason a drive letter changes is that
    /// the user just plugged something in and came back to the app.</summary>
    public void OnWindowActivated()
    {
        // Watcher refresh runs on the thread pool so window activation does not wait on it.
        _ = System.Threading.Tasks.Task.Run(() => AppServices.Watcher.RefreshWatchers());
        _ = CheckMissingScansAsync();
    }

    /// <summary>Records a batch of just-removed items so "Undo" can put them back.
    /// <paramref name="reopenId"/> is set for single-item removes (Library → Remove from
    /// library) so an undo reopens the restored item, not the empty "no selection" state.</summary>
    public void PushUndo(IReadOnlyList<RemovedItemSnapshot> snapshots, long? reopenId)
    {
        // An empty batch pushes nothing and leaves the banner and the library counts untouched.
        if (snapshots.Count == 0) return;
        string message;
        if (snapshots.Count == 1)
        {
            var item = snapshots[0].Item;
            var name = string.IsNullOrWhiteSpace(item.Title) ? item.FileName : item.Title;
            message = $"Removed \u201C{name}\u201d from your library. The original file on disk wasn't touched.";
        }
        else
        {
            message = $"Removed {snapshots.Count:N0} scans from your library. Their original files on disk weren't touched.";
        }
        // A stack, so Undo restores the most recent batch first. The banner then falls back to the
        // previous batch's message until the stack is empty.
        _undoStack.Push(new RemovedBatch(snapshots, reopenId, message));
        UndoMessage = message;
        CrashReporter.Crumb($"removed {snapshots.Count} scan(s)");
        OnLibraryChanged();
    }

    [RelayCommand]
    private void UndoRemove()
    {
        if (_undoStack.Count == 0) { UndoMessage = null; return; }
        var batch = _undoStack.Pop();

        // Restores run before the OCR requeue. Enqueue is given the snapshot's item Id, so
        // requeued work refers to the restored rows.
        var restored = AppServices.Catalog.RestoreRemovedItems(batch.Snapshots);
        foreach (var snapshot in batch.Snapshots)
        {
            // Put restored items whose OCR was still outstanding back on the queue.
            if (snapshot.Item.OcrStatus is OcrStatus.Pending or OcrStatus.NeedsReview) AppServices.Pipeline.Enqueue(snapshot.Item.Id);
        }

        // After a pop, the banner shows the next older batch's message, or hides when nothing is
        // left to undo.
        UndoMessage = _undoStack.Count > 0 ? _undoStack.Peek().Message : null;
        CrashReporter.Crumb($"undid remove ({restored.Count})");
        OnLibraryChanged();
        // Reopens only for a single-item remove that restored exactly one item, and only while the
        // Library page is showing. Otherwise Open would switch the detail view out from under
        // another page.
        if (batch.ReopenId is not null && restored.Count == 1 && Page == NavPage.Library)
            Library.Open(restored[0]);
    }

    [RelayCommand]
    private void DismissUndo()
    {
        // Dismissing drops every pending batch, not just the shown one. Those removals can no
        // longer be undone.
        _undoStack.Clear();
        UndoMessage = null;
    }

    // The `force: false` poll on window-activate is throttled (_lastMissingCheckUtc) because
    // activation fires often and the check walks the whole library. A dismissed banner stays
    // hidden only while the missing set is unchanged; a changed inventory shows it again.
    private string? _dismissedMissingSignature;
    private int _checkingMissing;
    private DateTime _lastMissingCheckUtc;

    /// <summary>
    /// Runs on window activation (throttled to one walk per 2.5 s unless force is true) and after
    /// library changes. The Interlocked flag drops a call that arrives while another check is
    /// running instead of queueing it, so a forced check made mid-walk is skipped, not deferred.
    /// </summary>
    public async Task CheckMissingScansAsync(bool force = false)
    {
        if (!force && (DateTime.UtcNow - _lastMissingCheckUtc).TotalSeconds < 2.5) return;
        // CompareExchange sets _checkingMissing to 1 only when it was 0. The finally block resets
        // it to 0, so an exception in FindMissing cannot leave checks locked out.
        if (Interlocked.CompareExchange(ref _checkingMissing, 1, 0) != 0) return;
        try
        {
            // Captured before the await so a drop in the total (e.g. 120 → 0 after a drive is
            // reconnected) can trigger the repaint, thumbnail and OCR steps below.
            var prevMissing = _missing.TotalMissing;
            var report = await Task.Run(() => FolderRelinker.FindMissing(AppServices.Catalog));
            // The throttle timestamp is stamped only after a walk finishes. A failed walk leaves
            // it as it was, so the next activation retries at once.
            _lastMissingCheckUtc = DateTime.UtcNow;

            _missing = report;
            MissingCount = report.TotalMissing;
            OnPropertyChanged(nameof(HasMissingScans));
            if (report.TotalMissing == 0)
            {
                MissingHeadline = "";
                MissingDetail = "";
                MissingBannerVisible = false;
                _dismissedMissingSignature = null;
            }
            else if (report.Groups.Count == 1)
            {
                var g = report.Groups[0];
                var folderLabel = string.IsNullOrEmpty(g.Folder) ? "their previous folder" : g.Folder;
                MissingHeadline = report.TotalMissing == 1
                    ? $"1 scan wasn't found in {folderLabel}."
                    : $"{report.TotalMissing:N0} scans weren't found in {folderLabel}.";
                MissingDetail = "If you moved them to a new drive or folder, point Kindred Ink at the new location — your transcriptions, people and dates are all still here.";
                // The signature is the count plus the folder, e.g. "37:E:\Scans". DismissMissing
                // builds it with the same rule, so a dismissed banner stays hidden until either
                // part changes.
                var sig = report.TotalMissing + ":" + g.Folder;
                if (sig != _dismissedMissingSignature) MissingBannerVisible = true;
            }
            else
            {
                var top = report.Groups[0];
                var others = report.Groups.Count - 1;
                MissingHeadline = $"{report.TotalMissing:N0} scans weren't found ({top.Folder} and {others} other folder{(others == 1 ? "" : "s")}).";
                MissingDetail = "If you moved them to a new drive or folder, point Kindred Ink at the new location — your transcriptions, people and dates are all still here.";
                // The multi-folder signature joins every folder in report order, e.g.
                // "90:D:\A|E:\B". DismissMissing must build the string the same way, or a
                // dismissal never matches.
                var sig = report.TotalMissing + ":" + string.Join('|', report.Groups.Select(x => x.Folder));
                if (sig != _dismissedMissingSignature) MissingBannerVisible = true;
            }

            // Runs on every outcome, including zero missing, so items that reappeared lose their
            // missing mark in the library.
            Library.ApplyMissingSet(report.MissingItemIds);
            if (Page == NavPage.Settings) Settings.Reload();

            // Scans came back (e.g. a reconnected drive): repaint the open item, rebuild
            // thumbnails and let pending OCR run again.
            if (prevMissing > report.TotalMissing)
            {
                Library.Selected?.ReloadAfterRelink();
                AppServices.Pipeline.EnsureThumbnailsAsync();
                AppServices.Pipeline.EnqueuePending();
            }
        }
        finally { Interlocked.Exchange(ref _checkingMissing, 0); }
    }

    [RelayCommand]
    private void DismissMissing()
    {
        // Must match the signature format used in CheckMissingScansAsync. A single group joins to
        // just its folder, so "37:E:\Scans" matches the one-group form there.
        _dismissedMissingSignature = _missing.TotalMissing + ":" + string.Join('|', _missing.Groups.Select(x => x.Folder));
        MissingBannerVisible = false;
    }

    /// <summary>
    /// The recovery path for missing scans: point Kindred Ink at the location the scans were
    /// moved to and it matches them up again.
    /// </summary>
    [RelayCommand]
    public async Task RelinkFolderAsync()
    {
        // Guards against a second relink starting while the first is awaited. Relinking is set
        // only after the folder dialog closes, so opening the dialog twice is not blocked.
        if (Relinking) return;

        string title;
        if (_missing.Groups.Count == 1 && !string.IsNullOrEmpty(_missing.Groups[0].Folder))
        {
            // Trailing separators are trimmed so that "E:\Scans\" yields "Scans". A drive root
            // such as "E:\" still yields an empty name, which selects the wording that quotes the
            // full path.
            var previous = Path.GetFileName(_missing.Groups[0].Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            title = string.IsNullOrEmpty(previous)
                ? "Choose the new location for scans from " + _missing.Groups[0].Folder
                : $"Where did “{previous}” move to? Choose its new folder or drive";
        }
        else
        {
            title = "Choose the folder or drive where your scans now live";
        }

        var dlg = new OpenFolderDialog { Title = title };
        if (dlg.ShowDialog() != true) return;

        Relinking = true;
        RelinkProgress = "Looking for your scans…";
        // Progress<T> captures the UI SynchronizationContext here, on the UI thread, so reports
        // from the Task.Run worker update RelinkProgress on the dispatcher.
        var progress = new System.Progress<string>(s => RelinkProgress = s);
        try
        {
            var res = await Task.Run(() => FolderRelinker.Relink(AppServices.Catalog, dlg.FolderName, report: progress));

            // Move the watchers that followed the old folders over to the new ones.
            foreach (var (oldPath, newPath) in res.MappedFolders)
                AppServices.Watcher.Repoint(oldPath, newPath);

            // Clear the dismissed signature so the fresh check re-renders the banner.
            _dismissedMissingSignature = null;
            // Awaited so _missing and MissingCount are current before the Notice and the reloads
            // below. If a background check is already running, this call returns at once without a
            // new walk.
            await CheckMissingScansAsync(force: true);

            Library.Reload();
            Library.Selected?.ReloadAfterRelink();
            if (Page == NavPage.Settings) Settings.Reload();
            AppServices.Pipeline.EnsureThumbnailsAsync();
            AppServices.Pipeline.EnqueuePending();

            if (res.Relinked > 0 && res.StillMissing == 0)
            {
                Notice = $"Relinked {res.Relinked:N0} scan{(res.Relinked == 1 ? "" : "s")} in {dlg.FolderName}.";
                CrashReporter.Crumb($"relinked {res.Relinked} scan(s)");
            }
            else if (res.Relinked > 0)
            {
                Notice = $"Relinked {res.Relinked:N0} scan{(res.Relinked == 1 ? "" : "s")} in {dlg.FolderName}. {res.StillMissing:N0} scan{(res.StillMissing == 1 ? "" : "s")} in another location still need relinking.";
                CrashReporter.Crumb($"relinked {res.Relinked} scan(s), {res.StillMissing} left");
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "None of the missing scans were found in:\n" + dlg.FolderName +
                    "\n\nTry choosing the folder (or drive) you moved them into.",
                    "Relink folder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show("Couldn't relink that folder: " + ex.Message, "Kindred Ink",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            Relinking = false;
            RelinkProgress = "";
        }
    }

    public async Task DropAsync(IEnumerable<string> paths)
    {
        Navigate(NavPage.Import);
        await Import.ImportAsync(paths);
    }

    // ── Crash report banner ──────────────────────────────────────────
    [RelayCommand]
    private void ViewCrashReport()
    {
        if (CrashReport is null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CrashReport) { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private void SendCrashReport()
    {
        if (CrashReport is null) return;
        // Open the user's email client with the report attached as text where possible; fall
        // back to opening the report file so it can be attached manually.
        try
        {
            // If building or launching the mailto link fails, the report file is opened so it can
            // be attached by hand. The banner is cleared either way.
            var mailto = CrashReporter.MailtoLink(CrashReport, SupportEmail);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailto) { UseShellExecute = true });
        }
        catch
        {
            ViewCrashReport();
        }
        CrashReport = null;
    }

    [RelayCommand]
    private void DismissCrashReport() => CrashReport = null;

    // Navigation shortcuts for buttons outside the left rail.
    [RelayCommand]
    private void GoLibrary() => Navigate(NavPage.Library);

    [RelayCommand]
    private void GoImport() => Navigate(NavPage.Import);
}
