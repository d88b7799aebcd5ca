/*
 * Runs scan imports and shows their progress. The two picker commands collect folder or file paths
 * and pass them to ImportAsync, which hands them to the shared pipeline and turns the outcome into
 * a phase label. Pipeline progress and recognition events are posted to the UI dispatcher, where
 * they update the bound counters, the OCR status line and a newest-first log. Running blocks
 * overlapping imports, and each import gets its own cancellation source, which Cancel signals.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core.Import;
using Microsoft.Win32;

namespace Heirloom.App.ViewModels;

public partial class ImportViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _running;
    [ObservableProperty] private string _phaseLabel = "";
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private int _done;
    [ObservableProperty] private int _total;
    [ObservableProperty] private double _fraction;
    [ObservableProperty] private int _addedCount;
    [ObservableProperty] private int _queuedForOcr;
    [ObservableProperty] private bool _dragOver;
    [ObservableProperty] private string _ocrStatusLine = "";

    public ObservableCollection<string> Log { get; } = new();

    public ImportViewModel(MainViewModel main)
    {
        _main = main;
        // These handlers are posted to the WPF dispatcher so bound properties change on the UI
        // thread; when there is no current Application, the update is dropped.
        AppServices.Pipeline.Progress += p => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => OnProgress(p));
        AppServices.Pipeline.ItemRecognized += _ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshQueue);
        RefreshQueue();
    }

    private void RefreshQueue()
    {
        QueuedForOcr = AppServices.Pipeline.QueuedForOcr;
        // The engine check wins over the queue count, so an unavailable engine never shows a
        // remaining count.
        OcrStatusLine = !AppServices.Ocr.IsAvailable
            ? "No text engine available on this PC."
            : QueuedForOcr == 0
                ? "All transcriptions are up to date."
                : $"Transcribing in the background · {QueuedForOcr} left";
    }

    private void OnProgress(ImportProgress p)
    {
        switch (p.Phase)
        {
            case ImportPhase.Discovering:
                PhaseLabel = "Looking for scans…";
                break;
            case ImportPhase.Ingesting:
                PhaseLabel = "Adding to your library";
                Done = p.Done; Total = p.Total;
                // A zero total yields 0 instead of dividing by zero; for example, Done 3 of Total
                // 12 gives 0.25.
                Fraction = p.Total == 0 ? 0 : (double)p.Done / p.Total;
                break;
            case ImportPhase.Working:
                CurrentFile = p.CurrentFile ?? "";
                RefreshQueue();
                break;
            case ImportPhase.Finished:
                PhaseLabel = p.Message ?? "Done";
                Fraction = 1;
                break;
        }
        // A Finished message becomes the phase label instead, so only earlier phases are logged,
        // newest first; entries beyond 200 are dropped from the end.
        if (p.Message is not null && p.Phase != ImportPhase.Finished)
        {
            Log.Insert(0, $"{Path.GetFileName(p.CurrentFile ?? "")}: {p.Message}");
            while (Log.Count > 200) Log.RemoveAt(Log.Count - 1);
        }
        // While ingesting, only the bare file name is shown, whereas the Working phase stores
        // CurrentFile as given.
        if (p.CurrentFile is not null && p.Phase == ImportPhase.Ingesting) CurrentFile = Path.GetFileName(p.CurrentFile);
    }

    [RelayCommand]
    private void PickFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Choose a folder of scans", Multiselect = true };
        // ShowDialog returns a nullable bool, so only an explicit true starts the import;
        // ImportAsync is not awaited here and catches its own errors.
        if (dlg.ShowDialog() == true)
            _ = ImportAsync(dlg.FolderNames);
    }

    [RelayCommand]
    private void PickFiles()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose scans",
            Multiselect = true,
            Filter = "Images|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.webp;*.gif|All files|*.*",
        };
        if (dlg.ShowDialog() == true)
            _ = ImportAsync(dlg.FileNames);
    }

    public async Task ImportAsync(IEnumerable<string> paths)
    {
        // A call made during a running import returns at once without importing anything.
        if (Running) return;
        Running = true;
        Done = Total = 0; Fraction = 0; AddedCount = 0; CurrentFile = "";
        _cts = new CancellationTokenSource();
        try
        {
            var added = await AppServices.Pipeline.AddAsync(paths, _cts.Token, false);
            AddedCount = added.Count;
            var skipped = AppServices.Pipeline.LastSkippedRemoved;
            // For example, 0 added with 2 skipped reads "Nothing new to add (2 scans you removed
            // earlier were skipped — …)".
            PhaseLabel = added.Count > 0
                ? $"Added {added.Count} scan{(added.Count == 1 ? "" : "s")}"
                : skipped > 0
                    ? $"Nothing new to add ({skipped} scan{(skipped == 1 ? "" : "s")} you removed earlier {(skipped == 1 ? "was" : "were")} skipped — pick files directly to re-add)"
                    : "Nothing new to add";
            // The main view model is told about library changes only when AddAsync finishes
            // without throwing.
            _main.OnLibraryChanged();
        }
        catch (OperationCanceledException)
        {
            PhaseLabel = "Stopped";
        }
        catch (Exception ex)
        {
            PhaseLabel = "Import failed";
            Log.Insert(0, ex.Message);
        }
        finally
        {
            // Clearing Running here lets the next import start after success, cancellation or
            // failure alike.
            Running = false;
            RefreshQueue();
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void GoLibrary() => _main.Navigate(NavPage.Library);
}
