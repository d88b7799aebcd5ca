using System.Collections.ObjectModel;

namespace Heirloom.Core.Jobs;

/// <summary>
/// Runs its jobs one at a time, in the order queued, on a background task. Jobs is changed only by
/// Enqueue and ClearFinished, on their caller's (the UI) thread; the worker only changes the jobs.
/// </summary>
public sealed class JobQueue
{
    private readonly Queue<Job> _line = new();
    private bool _working;

    public ObservableCollection<Job> Jobs { get; } = new();

    /// <summary>Raised when a job is queued or cleared, and when a job's state changes (then on the worker thread).</summary>
    public event Action? Changed;

    public int ActiveCount => Jobs.Count(j => j.IsActive);

    public void Enqueue(Job job)
    {
        job.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Job.State)) Changed?.Invoke(); };
        Jobs.Add(job);
        lock (_line)
        {
            _line.Enqueue(job);
            if (!_working)
            {
                _working = true;
                _ = Task.Run(WorkAsync);
            }
        }
        Changed?.Invoke();
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            Job? job;
            lock (_line)
            {
                if (!_line.TryDequeue(out job))
                {
                    _working = false;
                    return;
                }
            }
            await job.ExecuteAsync();
        }
    }

    /// <summary>A running job pauses at its next checkpoint; a waiting one as soon as it starts.</summary>
    public void Pause(Job job) => job.RequestPause();

    public void Resume(Job job) => job.RequestResume();

    public void Cancel(Job job) => job.RequestCancel();

    public void ClearFinished()
    {
        foreach (var job in Jobs.Where(j => !j.IsActive).ToList()) Jobs.Remove(job);
        Changed?.Invoke();
    }
}
