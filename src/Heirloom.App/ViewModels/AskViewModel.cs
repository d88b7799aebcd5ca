using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core.Ask;
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;

namespace Heirloom.App.ViewModels;

/// <summary>
/// One card in an answer: where it came from, opened at the quote.
/// </summary>
public sealed class AskSourceViewModel
{
    public AskSource Model { get; }
    public string Number => $"[{Model.Number}]";
    public string Title => Model.Title;

    /// <summary>
    /// Empty when the source has no date, so the separator dot never shows alone.
    /// </summary>
    public string DateLabel
        => Model.Date is { } d ? "· " + DateExtractor.Pretty(d) : "";

    public string Quote => "“" + Model.Quote + "”";

    /// <summary>The thumbnail of the source item, if it has one.</summary>
    public string? Thumbnail { get; }

    public AskSourceViewModel(AskSource s)
    {
        Model = s;
        var item = AppServices.Catalog.GetItem(s.ItemId);
        // A stale thumbnail path whose file is gone falls back to no thumbnail rather than a
        // broken image.
        Thumbnail = item?.ThumbnailPath is { } p && File.Exists(p) ? p : null;
    }
}

/// <summary>One question and its (eventual) answer, for the history list.</summary>
public partial class AskEntryViewModel : ObservableObject
{
    public string Question { get; }
    public ObservableCollection<AskSourceViewModel> Sources { get; } = new();

    [ObservableProperty]
    private string _answer = "";

    [ObservableProperty]
    private bool _working = true;

    [ObservableProperty]
    private bool _found;

    [ObservableProperty]
    private bool _notFound;

    [ObservableProperty]
    private string _status = "Finding the letters that mention it…";

    /// <summary>Set if the reader or the finder failed outright.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// A check on the model's reasoning: a number it points to that isn't on
    /// the source it names. Softer than Error — an answer was produced.
    /// </summary>
    [ObservableProperty]
    private string? _unsupported;

    /// <summary>
    /// An entry starts in the working state, with Found and NotFound both false until the answer
    /// arrives.
    /// </summary>
    public AskEntryViewModel(string question) => Question = question;
}

/// <summary>
/// Ask — the shelf, asked questions. Everything runs here on the machine.
/// </summary>
public partial class AskViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskCommand))]
    private string _question = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskCommand))]
    private bool _asking;

    [ObservableProperty]
    private bool _readerInstalled;

    /// <summary>Asked questions, newest first.</summary>
    public ObservableCollection<AskEntryViewModel> History { get; } = new();

    /// <summary>
    /// The examples show on a shelf with a reader, until the first question —
    /// and they're only clickable then, because asking one runs through the
    /// reader. Gone from here on; fresh from the next visit to the shelf.
    /// </summary>
    public bool ShowExamples => History.Count == 0 && ReaderInstalled;

    public IReadOnlyList<string> Examples { get; } = new[]
    {
        "Where did the family live in 1931?",
        "Who got married, and when?",
        "What ship did they sail on?",
    };

    public AskViewModel(MainViewModel main)
    {
        _main = main;
        // ShowExamples depends on History's count, which raises no property change itself, so
        // every add, insert or clear re-announces it.
        History.CollectionChanged +=
            (_, _) => OnPropertyChanged(nameof(ShowExamples));
        Refresh();
    }

    /// <summary>Re-checks the reader — after a model finishes downloading.</summary>
    public void Refresh()
    {
        ReaderInstalled = AppServices.Handwriting.IsAvailable;
        OnPropertyChanged(nameof(ShowExamples));
    }

    /// <summary>
    /// A question of only whitespace cannot be asked, and neither can a second one while one is
    /// still running.
    /// </summary>
    private bool CanAsk() => !Asking && Question.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task AskAsync()
    {
        var q = Question.Trim();
        // Checked again here because AskExample calls this directly, bypassing the command's
        // CanExecute.
        if (q.Length == 0 || Asking)
            return;
        // Without a reader the question text is kept and no entry is added, so the user can ask
        // again after the download.
        if (!AppServices.Handwriting.IsAvailable)
        {
            try { AppServices.OfferHandwritingDownload(); }
            catch (LicenseException le)
            {
                MessageBox.Show(le.Message, "Kindred Ink",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // Clearing the box and setting Asking both refresh CanAsk, disabling the command before
        // the await.
        Question = "";
        var entry = new AskEntryViewModel(q);
        History.Insert(0, entry);
        Asking = true;

        // Progress is created on the UI thread, so status reports from the background task are
        // posted back there before touching the entry.
        var progress = new Progress<string>(s => entry.Status = s);
        try
        {
            var asker = new ArchiveAsk(AppServices.Catalog,
                AppServices.Handwriting, progress);
            // The asking runs on a pool thread so the reader's work does not block the window.
            var answer = await Task.Run(() => asker.AskAsync(q));

            entry.Answer = answer.Text;
            entry.Found = answer.Found;
            entry.NotFound = !answer.Found;
            // For example, Unsupported of 1923 and 40 gives "Check this: 1923, 40 isn't in the
            // letters this answer came from."
            entry.Unsupported = answer.Unsupported.Count == 0
                ? null
                : "Check this: " + string.Join(", ", answer.Unsupported)
                  + " isn't in the letters this answer came from.";
            // Source cards are built after the await, back on the UI thread, since the collection
            // is bound to the view.
            foreach (var s in answer.Sources)
                entry.Sources.Add(new AskSourceViewModel(s));
        }
        catch (Exception ex)
        {
            // Any failure ends up on the entry itself; earlier entries in the history are left as
            // they were.
            entry.Error = "Couldn't answer that: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the spinner stops and a new question can be
            // asked.
            entry.Working = false;
            Asking = false;
        }
    }

    [RelayCommand]
    private Task AskExample(string? example)
    {
        // A null example clears the question, and AskAsync then returns without asking.
        Question = example ?? "";
        return AskAsync();
    }

    [RelayCommand]
    private void DownloadReader()
    {
        try { AppServices.OfferHandwritingDownload(); }
        catch (LicenseException le)
        {
            MessageBox.Show(le.Message, "Kindred Ink",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Opens a source where the quote is highlighted.</summary>
    [RelayCommand]
    private void OpenSource(AskSourceViewModel? s)
    {
        if (s is null)
            return;
        _main.OpenSource(s.Model.ItemId, s.Model.Quote);
    }

    [RelayCommand]
    private void Clear() => History.Clear();
}
