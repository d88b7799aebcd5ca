using System.Windows;
using Heirloom.Core.Catalog;
using Heirloom.Core.Delivery;
using Heirloom.Core.Import;
using Heirloom.Core.Jobs;
using Heirloom.Core.Licensing;
using Heirloom.Core.Ocr;
using Heirloom.Core.Translate;
using Heirloom.Ocr.Windows;

namespace Heirloom.App;

/// <summary>The app's one set of services, made on first use (after a staged restore has finished).</summary>
public static class AppServices
{
    public static ArchiveCatalog Catalog { get; } = new();
    public static LicenseService License { get; } = new();
    public static OcrService Ocr { get; } = new(new WindowsOcrEngine());
    public static ImportPipeline Pipeline { get; } = new(Catalog, Ocr);
    public static FolderWatcher Watcher { get; } = new(Catalog, Pipeline);
    public static HandwritingEngine Handwriting { get; } = new();
    public static JobQueue Jobs { get; } = new();
    public static Translator Translator { get; } = new(Catalog, Handwriting);

    /// <summary>A scan changed in place, such as a renamed file in a watched folder.</summary>
    public static event Action<long>? ItemUpdated;

    /// <summary>New scans arrived in a watched folder.</summary>
    public static event Action<IReadOnlyList<long>>? ItemsArrived;

    /// <summary>The reader's download ended, done or not.</summary>
    public static event Action? DownloadEnded;

    /// <summary>The handwriting reader's download while it runs.</summary>
    public static ModelDownloadJob? ActiveDownload { get; private set; }

    static AppServices()
    {
        Watcher.ItemUpdated += id => ItemUpdated?.Invoke(id);
        Watcher.ItemsArrived += ids => ItemsArrived?.Invoke(ids);
        // Scans still waiting for text from the last session, and handwriting batches left unfinished.
        Pipeline.EnqueuePending();
        foreach (var batch in HandwritingBatchJob.TakeUnfinished()) EnqueueHandwriting(batch.Ids, batch.Replace);
    }

    /// <summary>Asks before the reader's download and starts it; true when one is running or the reader is installed.</summary>
    public static bool OfferHandwritingDownload()
    {
        if (ActiveDownload is not null || Handwriting.IsAvailable) return true;
        if (MessageBox.Show(
                "Reading handwriting needs a one-time download of about 3.1 GB: the reader and its AI model, which then " +
                "run on this PC alone. Download it now?", "Heirloom", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return false;
        LicenseAccess.RequireWrite();
        var job = ActiveDownload = new ModelDownloadJob(Handwriting);
        job.PropertyChanged += (_, _) =>
        {
            if (job.IsActive || !ReferenceEquals(ActiveDownload, job)) return;
            ActiveDownload = null;
            DownloadEnded?.Invoke();
        };
        Jobs.Enqueue(job);
        return true;
    }

    /// <summary>Queues the scans for the handwriting reader; replace also replaces hand-corrected text.</summary>
    public static HandwritingBatchJob EnqueueHandwriting(IReadOnlyList<long> ids, bool replace = false)
    {
        var job = new HandwritingBatchJob(Catalog, Handwriting, ids, replace);
        job.ItemSaved += id => ItemUpdated?.Invoke(id);
        Jobs.Enqueue(job);
        return job;
    }
}
