/*
 * Runs one long piece of work through a fixed set of states. ExecuteAsync moves a waiting job to
 * Running, runs the subclass's RunAsync, and ends in Finished, Failed or Cancelled. RequestPause,
 * RequestResume and RequestCancel may be called from other threads, and a shared lock guards the
 * transitions that race with them. Pausing is cooperative: the subclass must call CheckpointAsync,
 * which throws on cancel and otherwise waits on a completion source until resumed. Every property
 * change goes through Set, and a stopwatch that counts only running time feeds the remaining-time
 * estimate in Progress.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Heirloom.Core.Jobs;

public enum JobState { Waiting, Running, Paused, Finished, Failed, Cancelled }

/// <summary>A long piece of work run by the JobQueue; its changes are raised on the queue's worker thread.</summary>
public abstract class Job : INotifyPropertyChanged
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly Lock _gate = new();
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Replaced by each pause request, so a resume completes only the current pause's wait.
    /// Continuations run asynchronously, so the resumed job never continues inside RequestResume's
    /// lock.
    /// </summary>
    private TaskCompletionSource _resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private JobState _state;
    private bool _pauseRequested;
    private string _message = "";
    private double _fraction;
    private long _done, _total;
    private int _etaSeconds;
    private string? _error;

    protected Job(string title) => Title = title;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }

    public JobState State
    {
        get => _state;
        private set
        {
            // Returns early when the value is unchanged, so IsActive and OnStateChanged are raised
            // only on a real transition.
            if (!Set(ref _state, value)) return;
            PropertyChanged?.Invoke(this, new(nameof(IsActive)));
            OnStateChanged();
        }
    }

    protected virtual void OnStateChanged() { }

    public bool IsActive => State is JobState.Waiting or JobState.Running or JobState.Paused;
    public bool PauseRequested { get => _pauseRequested; private set => Set(ref _pauseRequested, value); }
    public string Message { get => _message; protected set => Set(ref _message, value); }
    public double Fraction { get => _fraction; private set => Set(ref _fraction, value); }
    public long Done { get => _done; protected set => Set(ref _done, value); }
    public long Total { get => _total; protected set => Set(ref _total, value); }
    public int EtaSeconds { get => _etaSeconds; private set => Set(ref _etaSeconds, value); }
    /// <summary>Why the job failed, or the problems of a job that finished anyway.</summary>
    public string? Error { get => _error; protected set => Set(ref _error, value); }

    protected abstract Task RunAsync(CancellationToken ct);

    /// <summary>Sets Fraction, and EtaSeconds from the running time so far.</summary>
    protected void Progress(double fraction)
    {
        Fraction = Math.Clamp(fraction, 0, 1);
        // Elapsed running time scaled by the share still to do. For example, 30 s elapsed at 0.25
        // gives 30 × 0.75 / 0.25 = 90 s. With nothing done yet, the estimate is 0 rather than a
        // division by zero.
        EtaSeconds = Fraction > 0 ? (int)(_clock.Elapsed.TotalSeconds * (1 - Fraction) / Fraction) : 0;
    }

    /// <summary>Where a job stops when cancelled and waits while a pause is asked.</summary>
    protected async Task CheckpointAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!PauseRequested) return;
        // Paused time is kept off the clock so it doesn't inflate the estimate.
        _clock.Stop();
        State = JobState.Paused;
        // Cancelling while paused ends this wait with an OperationCanceledException, which
        // ExecuteAsync turns into Cancelled.
        await _resumed.Task.WaitAsync(ct);
        State = JobState.Running;
        _clock.Start();
    }

    internal void RequestPause()
    {
        lock (_gate)
        {
            // A repeated request, or one for an ended job, is ignored. A waiting job keeps the
            // request and pauses at its first checkpoint.
            if (PauseRequested || !IsActive) return;
            _resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            PauseRequested = true;
        }
    }

    internal void RequestResume()
    {
        lock (_gate)
        {
            PauseRequested = false;
            _resumed.TrySetResult();
        }
    }

    /// <summary>A waiting job is cancelled at once; a running one at its next checkpoint.</summary>
    internal void RequestCancel()
    {
        // Done under the gate so it can't interleave with ExecuteAsync's Waiting check: either the
        // job never starts, or it starts and later sees the cancelled token.
        lock (_gate) if (State == JobState.Waiting) State = JobState.Cancelled;
        _cancel.Cancel();
    }

    internal async Task ExecuteAsync()
    {
        lock (_gate)
        {
            // A job cancelled before its turn is skipped here.
            if (State != JobState.Waiting) return;
            State = JobState.Running;
        }
        _clock.Start();
        try
        {
            // Honours a pause asked for while the job was still waiting, before any work starts.
            await CheckpointAsync(_cancel.Token);
            await RunAsync(_cancel.Token);
            EtaSeconds = 0;
            State = JobState.Finished;
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { State = JobState.Cancelled; }
        catch (Exception e)
        {
            // An OperationCanceledException not caused by this job's own token also lands here and
            // counts as a failure.
            Error = e.Message;
            State = JobState.Failed;
        }
        _clock.Stop();
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Compares with the type's default equality. The name raised is that of the calling
        // property setter.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }
}
