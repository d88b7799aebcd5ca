using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core.Jobs;

namespace Heirloom.App.ViewModels;

/// <summary>The floating job panel, shown while a long operation (import,
/// re-recognize) runs without asking questions. It watches one job — the one
/// running, or the last finished one — plus a count of any waiting behind it.</summary>
public partial class JobsViewModel : ObservableObject
{
    private Job? _watched;

    /// <summary>Views start collapsed: Visibility has no default-to-true path,
    /// and a fresh view model must not claim the window is busy until a job is
    /// known to exist.</summary>
    [ObservableProperty] private bool _visible;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private double _fraction;
    [ObservableProperty] private string _etaLabel = "";
    [ObservableProperty] private string _queuedLabel = "";
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isFinished;
    [ObservableProperty] private bool _hasError;

    public JobsViewModel()
    {
        AppServices.Jobs.Jobs.CollectionChanged += (_, _) => Refresh();
        // Changed may be raised off the UI thread, so it is dispatched. A null Application means
        // no refresh.
        AppServices.Jobs.Changed += () => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        // The running job, else the newest still-active one, else the most
        // recent finished one (so its outcome stays on screen until dismissed).
        var jobs = AppServices.Jobs.Jobs;
        var show = jobs.FirstOrDefault(j => j.State == JobState.Running)
            ?? jobs.FirstOrDefault(j => j.IsActive)
            ?? jobs.LastOrDefault(j => !j.IsActive);
        Watch(show);

        // The shown job is excluded so the count means jobs behind it.
        var waiting = jobs.Count(j => j.IsActive && !ReferenceEquals(j, show));
        QueuedLabel = waiting switch
        {
            0 => "",
            1 => "1 more waiting",
            _ => $"{waiting} more waiting",
        };
    }

    /// <summary>
    /// Only one job is ever subscribed: the old handler is removed before the new one is added.
    /// Re-watching the same job just re-reads it.
    /// </summary>
    private void Watch(Job? job)
    {
        if (ReferenceEquals(_watched, job))
        {
            Pull();
            return;
        }
        if (_watched is not null)
            _watched.PropertyChanged -= OnJobChanged;
        _watched = job;
        if (_watched is not null)
            _watched.PropertyChanged += OnJobChanged;
        Pull();
    }

    // Reports arrive on a worker thread; bounce to the UI thread.
    private void OnJobChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Application.Current?.Dispatcher.BeginInvoke(Pull);

    private void Pull()
    {
        // Copied to a local so a swap mid-read cannot mix two jobs.
        var job = _watched;
        if (job is null)
        {
            Visible = false;
            return;
        }

        Visible = true;
        Title = job.Title;
        // A waiting job with a pause request already shows as paused, so Resume stays reachable
        // before it starts.
        IsPaused = job.State == JobState.Paused
                   || (job.State == JobState.Waiting && job.PauseRequested);
        IsFinished = !job.IsActive;
        // A job can finish and still carry an Error; that counts as a problem too.
        HasError = job.State == JobState.Failed
                   || (job.Error is not null && job.State == JobState.Finished);
        Fraction = job.Fraction;
        Message = job.State switch
        {
            JobState.Waiting => IsPaused ? "Paused" : "Waiting to start",
            JobState.Paused => "Paused — " + job.Message,
            JobState.Finished => job.Error is null ? "Finished" : "Finished, with problems: " + job.Error,
            JobState.Failed => "Stopped: " + job.Error,
            JobState.Cancelled => "Stopped",
            _ => job.Message,
        };
        // Running jobs show "Done of Total", plus time left only when EtaSeconds is positive.
        // Other active jobs show counts only. Finished jobs show nothing. Total of zero always
        // hides the label.
        EtaLabel = job.State == JobState.Running && job.Total > 0
            ? job.Done + " of " + job.Total + (job.EtaSeconds > 0 ? " · about " + Pretty(job.EtaSeconds) + " left" : "")
            : job.Total > 0 && job.IsActive ? job.Done + " of " + job.Total : "";
    }

    /// <summary>
    /// Minutes round to nearest: 89 s gives "1 min", 90 s gives "2 min"; 3690 s gives "1h 2m".
    /// Under 60 s shows raw seconds.
    /// </summary>
    private static string Pretty(int s) => s >= 60
        ? (s >= 3600 ? $"{s / 3600}h {(s % 3600 + 30) / 60}m" : $"{(s + 30) / 60} min")
        : $"{s} sec";

    [RelayCommand]
    private void Pause() { if (_watched is not null) AppServices.Jobs.Pause(_watched); }

    [RelayCommand]
    private void Resume() { if (_watched is not null) AppServices.Jobs.Resume(_watched); }

    [RelayCommand]
    private void Cancel()
    {
        if (_watched is null) return;
        // Confirmation only when more than one item is involved; single-item jobs stop at once.
        if (_watched.Total > 1 &&
            MessageBox.Show("Stop this job? Scans already finished keep their text.",
                "Kindred Ink", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        AppServices.Jobs.Cancel(_watched);
    }

    [RelayCommand]
    private void Dismiss()
    {
        // Re-picks the job to watch, hiding the panel when none remain.
        AppServices.Jobs.ClearFinished();
        Refresh();
    }
}
