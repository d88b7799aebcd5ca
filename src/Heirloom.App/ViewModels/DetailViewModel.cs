/*
 * Backs the detail view for one catalog item. It reads the item, its transcription, translation,
 * uncertain words, people, dates and link from AppServices.Catalog into observable properties and
 * collections, and writes the user's edits back through the same catalog. Load wraps LoadCore in
 * the _loading flag, so setting Title, Kind, Notes and Text during a reload neither saves item
 * fields nor marks the text dirty. Most commands change the catalog, call Load to re-read
 * everything, and then invoke the _changed callback. The image load and handwriting jobs run off
 * the UI thread, and their results come back through awaits or the application dispatcher.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.App;
using Heirloom.Core.Models;

namespace Heirloom.App.ViewModels;

/// <summary>The detail view: the scan, its read text, and its facts.</summary>
public partial class DetailViewModel : ObservableObject
{
    /// <summary>
    /// Callback taking an item id; OpenLinked uses it to move to the linked item.
    /// </summary>
    private readonly Action<long> _navigateToItem;
    /// <summary>
    /// Invoked after most catalog edits so the owner can react; ToggleFavorite,
    /// ToggleDateConfirmed, DismissUncertain and RevertText do not call it.
    /// </summary>
    private readonly Action _changed;

    /// <summary>Raised with the chosen reading when a word chip is clicked.</summary>
    public event Action<string>? SelectRequested;

    /// <summary>The word jump from a search result: outlined on the scan and found in the text.</summary>
    [ObservableProperty] private string? _highlightQuote;

    /// <summary>
    /// Load runs synchronously, so every field is filled before the constructor returns. The image
    /// load is started without being awaited, so Image stays null and ImageLoading stays true until
    /// it completes.
    /// </summary>
    public DetailViewModel(ItemViewModel item, Action<long> navigateToItem, Action changed,
        Action? relinkFolder = null)
    {
        Item = item;
        _navigateToItem = navigateToItem;
        _changed = changed;
        _relinkFolder = relinkFolder;
        Load();
        _ = LoadImageAsync();
    }

    public ItemViewModel Item { get; }
    private readonly Action? _relinkFolder;
    /// <summary>
    /// Forwards to Item.Id, so every catalog call uses the id of the wrapped item.
    /// </summary>
    public long Id => Item.Id;

    [ObservableProperty] private BitmapImage? _image;
    [ObservableProperty] private bool _isFileMissing;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private ItemKind _kind;
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _rawText = "";
    [ObservableProperty] private string _engine = "";
    [ObservableProperty] private double? _confidence;
    [ObservableProperty] private bool _corrected;
    /// <summary>
    /// True when Text differs from the text last read from the catalog; Load resets it to false.
    /// </summary>
    [ObservableProperty] private bool _dirty;
    [ObservableProperty] private OcrStatus _ocrStatus;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private ItemViewModel? _linkedItem;
    [ObservableProperty] private string _fileInfo = "";
    [ObservableProperty] private bool _handwritingAvailable;
    [ObservableProperty] private bool _handwritingBusy;
    [ObservableProperty] private string _handwritingStatus = "";
    [ObservableProperty] private double _handwritingFraction;
    [ObservableProperty] private string _handwritingHint = "";
    [ObservableProperty] private bool _handwritingFailed;

    /// <summary>
    /// True only while Load is running; the change handlers check it so that assignments made while
    /// reading the catalog are not taken as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The transcription text as last read. It is the baseline for Dirty and the text that
    /// LoadTranslation runs language detection on.
    /// </summary>
    private string _savedText = "";
    /// <summary>
    /// The engine id as stored, kept apart from the display label in Engine because RevertText
    /// writes the id back.
    /// </summary>
    private string _engineRaw = "";

    /// <summary>
    /// CanReadScan is computed, so its change notification has to be raised by hand from both of
    /// its inputs.
    /// </summary>
    partial void OnIsFileMissingChanged(bool value) => OnPropertyChanged(nameof(CanReadScan));
    partial void OnHandwritingBusyChanged(bool value) => OnPropertyChanged(nameof(CanReadScan));
    /// <summary>
    /// Each of these three edits goes to SaveItemFields, which ignores it while loading and when
    /// nothing differs from the stored item.
    /// </summary>
    partial void OnTitleChanged(string value) => SaveItemFields();
    partial void OnKindChanged(ItemKind value) => SaveItemFields();
    partial void OnNotesChanged(string value) => SaveItemFields();

    partial void OnTextChanged(string value)
    {
        // Example: with saved text "hello", typing "help" sets Dirty to true, and typing back to
        // "hello" clears it again.
        if (!_loading) Dirty = value != _savedText;
    }

    [RelayCommand]
    private void DismissHighlight() => HighlightQuote = null;

    /// <summary>
    /// Every defined ItemKind value, computed once per instance.
    /// </summary>
    public IReadOnlyList<ItemKind> Kinds { get; } = Enum.GetValues<ItemKind>();

    /// <summary>Translation panel state, loaded alongside the rest.</summary>
    [ObservableProperty] private bool _hasTranslation;
    [ObservableProperty] private string _translationText = "";
    [ObservableProperty] private string _translationFrom = "";
    [ObservableProperty] private bool _translationStale;
    [ObservableProperty] private bool _showTranslateOffer;
    [ObservableProperty] private string _translateOffer = "";
    [ObservableProperty] private bool _translating;
    [ObservableProperty] private string _translateStatus = "";
    [ObservableProperty] private string? _translateError;

    public ObservableCollection<Person> People { get; } = new();
    public ObservableCollection<DateChipViewModel> Dates { get; } = new();
    public ObservableCollection<UncertainChipViewModel> Uncertain { get; } = new();

    // The item may have been updated elsewhere (bulk fix): read fresh.
    public void Load()
    {
        // The finally block resets _loading even if LoadCore throws, so later user edits are still
        // saved.
        _loading = true;
        try { LoadCore(); }
        finally { _loading = false; }
    }

    private void LoadCore()
    {
        var catalog = AppServices.Catalog;
        // If the catalog no longer returns the item, the model already held by Item is shown
        // instead.
        var i = catalog.GetItem(Id) ?? Item.Model;
        Item.Refresh(i);

        Title = i.Title;
        Kind = i.Kind;
        Notes = i.Notes;
        OcrStatus = i.OcrStatus;
        // The size is shown in MB to one decimal; for example, 3,145,728 bytes / 1024 / 1024 gives
        // "3.0 MB".
        FileInfo = $"{i.FileName}  ·  {i.Width}×{i.Height}  ·  {i.FileSize / 1024.0 / 1024.0:0.0} MB";

        var t = catalog.GetTranscription(Id);
        _savedText = t?.Text ?? "";
        // Text is set while _loading is true, so OnTextChanged leaves Dirty alone; Dirty is reset
        // explicitly a few lines below.
        Text = _savedText;
        RawText = t?.RawText ?? "";
        _engineRaw = t?.Engine ?? "";
        // Known engine ids map to labels, and "composite", empty or missing ids show nothing. Any
        // other id is shown as stored; the default arm is reached only when t is not null.
        Engine = t?.Engine switch
        {
            "windows-ocr" => "Windows OCR (printed text)",
            "handwriting-gemma" => "Handwriting read by local AI",
            "user" => "Typed by you",
            "composite" => "",
            "" or null => "",
            _ => t!.Engine
        };
        Confidence = t?.Confidence;
        Corrected = t?.Corrected ?? false;
        Dirty = false;

        // LoadTranslation must run after _savedText is set, because its language detection reads
        // that field.
        LoadTranslation();

        // Words read two different ways.
        Uncertain.Clear();
        // The column holds a JSON list of UncertainWord. A null result becomes an empty list, and
        // a parse failure leaves the chips empty.
        if (!string.IsNullOrWhiteSpace(t?.UncertainJson))
        {
            try
            {
                var list = System.Text.Json.JsonSerializer
                    .Deserialize<List<Heirloom.Core.Ocr.UncertainWord>>(t!.UncertainJson!) ?? new();
                foreach (var u in list) Uncertain.Add(new UncertainChipViewModel(u));
            }
            catch { /* an unreadable column just shows nothing */ }
        }

        var hw = AppServices.Handwriting;
        HandwritingAvailable = hw.IsAvailable;
        // The hint is left as it is while a reading is in progress. For example, an estimate of
        // 150 seconds becomes "about 3 minutes". Without an estimate, the hint says that the first
        // run measures speed.
        if (HandwritingAvailable && !HandwritingBusy)
        {
            var (pieces, estimate) = hw.Estimate(i.Width, i.Height);
            HandwritingHint = $"Reads cursive and old handwriting with a small AI model on this PC. " +
                              $"{pieces} pieces" +
                              (estimate is { } e
                                  ? $" · about {PrettyTime(e)}."
                                  : "; the first run measures how fast this PC is.");
        }
        else if (!HandwritingAvailable)
        {
            // The text chosen here depends on whether AppServices.ActiveDownload is set.
            HandwritingHint = AppServices.ActiveDownload is not null
                ? "The handwriting reader is downloading. You can queue this scan now; it's read as soon as the download finishes."
                : "Reads cursive and old handwriting with a small AI model on this PC. The first time, it needs a one-time download (about 3.1 GB).";
        }

        People.Clear();
        foreach (var p in catalog.PeopleForItem(Id)) People.Add(p);

        Dates.Clear();
        foreach (var d in catalog.DatesForItem(Id)) Dates.Add(new DateChipViewModel(d));

        // LinkedItem is set only when the item has a linked id and the catalog still returns that
        // item; otherwise it is null.
        LinkedItem = i.LinkedItemId is { } otherId && catalog.GetItem(otherId) is { } other
            ? new ItemViewModel(other)
            : null;
        // Dates are fetched fresh from the catalog, and people come from the collection just
        // filled.
        Item.SetFacts(catalog.DatesForItem(Id), People.ToList());

        // Runs last because it needs both Text and People to be filled.
        RefreshSuggestedNames();
    }

    /// <summary>
    /// ImageLoading brackets the whole load. An existing file is loaded from its path; otherwise
    /// the thumbnail is shown, and MissingPath records the path that was not found.
    /// </summary>
    private async Task LoadImageAsync()
    {
        ImageLoading = true;
        var path = Item.Model.Path;
        if (File.Exists(path))
        {
            IsFileMissing = false;
            MissingPath = "";
            Image = await ImageLoader.LoadAsync(path, 2400);
        }
        else
        {
            IsFileMissing = true;
            MissingPath = path;
            Image = await ImageLoader.LoadAsync(Item.Model.ThumbnailPath);
        }
        ImageLoading = false;
    }

    /// <summary>Reload everything after the files moved (folder relinked).</summary>
    public void ReloadAfterRelink()
    {
        // Load runs first so that the item is refreshed from the catalog before the image path is
        // read again.
        Load();
        _ = LoadImageAsync();
    }

    /// <summary>
    /// With no relink callback given, this command does nothing.
    /// </summary>
    [RelayCommand]
    private void RelinkFolder() => _relinkFolder?.Invoke();

    // ---- item fields ----

    private void SaveItemFields()
    {
        // Assignments made by Load trigger this method too; the guard keeps them from being
        // written back.
        if (_loading) return;
        var i = AppServices.Catalog.GetItem(Id);
        if (i is null) return;
        // Re-setting a field to its stored value causes no write and no _changed call.
        if (i.Title == Title && i.Kind == Kind && i.Notes == Notes) return;
        i.Title = Title;
        i.Kind = Kind;
        i.Notes = Notes;
        AppServices.Catalog.UpdateItem(i);
        Item.Refresh(i);
        _changed();
    }

    private void LoadTranslation()
    {
        // When a translation exists, its text, source label and staleness are shown. Language
        // detection runs only when there is none, and the offer appears only if detection names a
        // language.
        var tr = AppServices.Catalog.GetTranslation(Id);
        HasTranslation = tr is not null;
        TranslationText = tr?.Text ?? "";
        TranslationFrom = tr is null ? "" : $"Translated from {tr.LanguageName} on this PC";
        TranslationStale = tr is not null && AppServices.Translator.IsStale(tr);
        var detected = tr is null ? Heirloom.Core.Translate.Translator.Detect(_savedText) : null;
        ShowTranslateOffer = detected is not null;
        TranslateOffer = detected is null ? "" : $"This looks like {detected.Name}.";
    }

    [RelayCommand]
    private async Task TranslateAsync()
    {
        // The Translating flag blocks a second run while one is active.
        if (Translating) return;
        TranslateError = null;
        // Translation uses the handwriting reader's language model, so it
        // needs that reader installed; offer the download otherwise.
        try
        {
            // A missing reader only triggers the download offer and returns without an error. A
            // LicenseException from the write check is shown in TranslateError, while other
            // exceptions from these calls are not caught.
            if (!AppServices.Handwriting.IsAvailable)
            {
                AppServices.OfferHandwritingDownload();
                return;
            }
            Heirloom.Core.Licensing.LicenseAccess.RequireWrite();
        }
        catch (Heirloom.Core.Licensing.LicenseException ex)
        {
            TranslateError = ex.Message;
            return;
        }

        Translating = true;
        TranslateStatus = "Getting the reader ready…";
        // Progress<T> posts its reports to the context it was created on, so updates from Task.Run
        // reach the UI thread. Example: Step 0 of Total 3 shows "part 1 of 3", and Step 3 of 3 is
        // clamped to "part 3 of 3".
        var progress = new Progress<(int Step, int Total)>(p => TranslateStatus = p.Total > 1
            ? $"Translating part {Math.Min(p.Step + 1, p.Total)} of {p.Total}…"
            : "Translating…");
        try
        {
            var tr = AppServices.Translator;
            // Task.Run keeps the translation off the UI thread.
            await Task.Run(() => tr.TranslateAsync(Id, progress));
            Heirloom.Core.Diagnostics.CrashReporter.Crumb("translated a scan");
        }
        catch (Exception ex)
        {
            TranslateError = "Couldn't translate this: " + ex.Message;
        }
        finally
        {
            // Clearing the busy state, reloading the translation and notifying happen on success
            // and on failure alike.
            Translating = false;
            TranslateStatus = "";
            LoadTranslation();
            _changed();
        }
    }

    [RelayCommand]
    private void CopyTranslation()
    {
        // Any failure to set the clipboard is swallowed.
        try { System.Windows.Clipboard.SetText(TranslationText); } catch { /* no clipboard */ }
    }

    [RelayCommand]
    private void RemoveTranslation()
    {
        // On a LicenseException, the message is shown and nothing is reloaded.
        try { AppServices.Catalog.DeleteTranslation(Id); }
        catch (Heirloom.Core.Licensing.LicenseException ex) { TranslateError = ex.Message; return; }
        LoadTranslation();
        _changed();
    }

    // ---- text ----

    [RelayCommand]
    private void SaveText()
    {
        // Saves the edited text, re-extracts dates from it to replace the extracted ones, and
        // reloads, which resets Dirty.
        AppServices.Catalog.SaveCorrectedText(Id, Text);
        var found = Heirloom.Core.Import.DateExtractor.Extract(Text, Id);
        AppServices.Catalog.ReplaceExtractedDates(Id, found);
        Load();
        _changed();
    }

    [RelayCommand]
    private void RevertText()
    {
        // The stored engine id is kept unless it is empty or "user", in which case "windows-ocr"
        // is used. For example, "handwriting-gemma" stays as it is, and "user" becomes
        // "windows-ocr". Dates are re-extracted from the raw text.
        Text = RawText;
        AppServices.Catalog.SaveRecognizedText(Id, RawText,
            _engineRaw is { Length: > 0 } e && e != "user" ? e : "windows-ocr", Confidence);
        AppServices.Catalog.ReplaceExtractedDates(Id, Heirloom.Core.Import.DateExtractor.Extract(RawText, Id));
        Load();
    }

    [RelayCommand]
    private async Task RetranscribeAsync()
    {
        // The status is set to Processing before the pipeline runs. The call passes the default
        // cancellation token and true, and the item is then reloaded from the catalog.
        OcrStatus = OcrStatus.Processing;
        await AppServices.Pipeline.RecognizeOneAsync(Id, default, true);
        Load();
        _changed();
    }

    // ---- handwriting ----

    public bool CanReadScan => !HandwritingBusy && !IsFileMissing;

    [RelayCommand]
    private void ReadHandwriting()
    {
        var hw = AppServices.Handwriting;
        // A second click while a job is running is ignored. If the reader is missing, the method
        // goes on only when OfferHandwritingDownload returns true, so the job can be queued before
        // the download finishes.
        if (HandwritingBusy) return;
        // Reading needs the ~3 GB model; offer the download rather than hiding
        // the feature behind a disabled button.
        if (!hw.IsAvailable && !AppServices.OfferHandwritingDownload()) return;
        var replace = false;
        // A hand-corrected transcription prompts first: Yes replaces the text, No keeps it, and
        // Cancel stops before any job is queued.
        if (Corrected)
        {
            var choice = MessageBox.Show(
                "You've already corrected this transcription by hand. Replace it with the " +
                "handwriting reading?\n\nChoose No to keep your text and only update the words " +
                "to check.",
                "Kindred Ink", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return;
            replace = choice == MessageBoxResult.Yes;
        }
        HandwritingBusy = true;
        HandwritingFailed = false;
        HandwritingFraction = 0;
        // If another AI job is already running, ours waits in line and the
        // panel says so; the estimate in the hint assumes this PC is free.
        HandwritingStatus = AppServices.Jobs.ActiveCount > 0 ? "Waiting for the current job to finish…" : "Starting…";

        // The job is stored before the handler is subscribed, because the handler reads _hwJob.
        _hwJob = AppServices.EnqueueHandwriting([Id], replace);
        _hwJob.PropertyChanged += OnHandwritingJobChanged;
    }

    /// <summary>
    /// The running handwriting job for this item, or null when none is running; FinishHandwriting
    /// sets it back to null.
    /// </summary>
    private Heirloom.Core.Jobs.HandwritingBatchJob? _hwJob;

    // Mirror the job, because its phases report on a worker thread.
    private void OnHandwritingJobChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The job is captured before dispatching, so the queued callback still has it after
        // FinishHandwriting clears the field. If Application.Current is null, the update is
        // dropped.
        var job = _hwJob;
        if (job is null) return;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            switch (job.State)
            {
                case Heirloom.Core.Jobs.JobState.Waiting:
                    // Waiting with a pause request is shown as paused rather than as waiting in
                    // line.
                    HandwritingStatus = job.PauseRequested ? "Paused" : "Waiting for the current job to finish…";
                    break;
                case Heirloom.Core.Jobs.JobState.Paused:
                    HandwritingStatus = "Paused — " + job.Message;
                    break;
                case Heirloom.Core.Jobs.JobState.Running:
                    HandwritingStatus = job.Message;
                    HandwritingFraction = job.Fraction;
                    break;
                case Heirloom.Core.Jobs.JobState.Finished:
                    // A job can reach Finished and still carry an error, so the error decides
                    // whether the run counts as failed; FinishHandwriting names the new reading's
                    // uncertain words once it has reloaded them.
                    FinishHandwriting(job.Error is null
                        ? "Done. Read it through and fix anything that looks off."
                        : "Couldn't read this scan: " + job.Error, job.Error is not null);
                    break;
                case Heirloom.Core.Jobs.JobState.Failed:
                    FinishHandwriting("Couldn't read this scan: " + job.Error, true);
                    break;
                case Heirloom.Core.Jobs.JobState.Cancelled:
                    FinishHandwriting("Stopped.", false);
                    break;
            }
        });
    }

    /// <summary>
    /// Unsubscribes and clears the job, resets progress and reloads, so Uncertain reflects the new
    /// reading. On success, a non-empty Uncertain list replaces the status; for example, 1 gives "1
    /// word" and 3 gives "3 words".
    /// </summary>
    private void FinishHandwriting(string status, bool failed)
    {
        if (_hwJob is not null) _hwJob.PropertyChanged -= OnHandwritingJobChanged;
        _hwJob = null;
        HandwritingBusy = false;
        HandwritingFraction = 0;
        HandwritingFailed = failed;
        Load();
        if (Uncertain.Count > 0 && !failed)
            status = $"Done. {Uncertain.Count} word" + (Uncertain.Count == 1 ? "" : "s") +
                     " read two different ways — they're listed below the text.";
        HandwritingStatus = status;
        _changed();
    }

    [RelayCommand]
    private void CancelHandwriting()
    {
        // Only asks the job list to cancel; the Cancelled state then comes back through
        // OnHandwritingJobChanged.
        if (_hwJob is not null) AppServices.Jobs.Cancel(_hwJob);
    }

    /// <summary>Click one of the two readings: it is passed on through SelectRequested.</summary>
    [RelayCommand]
    private void SelectUncertain(UncertainChipViewModel chip)
    {
        // Passes on the chip's Chosen reading without changing the catalog.
        SelectRequested?.Invoke(chip.Chosen);
    }

    [RelayCommand]
    private void DismissUncertain(UncertainChipViewModel chip)
    {
        // The column is rewritten with the remaining models, so dismissing the last chip stores an
        // empty JSON list.
        Uncertain.Remove(chip);
        var json = System.Text.Json.JsonSerializer
            .Serialize(Uncertain.Select(u => u.Model).ToList());
        AppServices.Catalog.SaveUncertain(Id, json);
    }

    /// <summary>
    /// Examples: 45 s gives "45 seconds", 61.2 min rounds up to "62 minutes", and 100 min gives
    /// "1.7 hours".
    /// </summary>
    private static string PrettyTime(TimeSpan t)
    {
        if (t.TotalSeconds < 60) return $"{t.TotalSeconds:0} seconds";
        if (t.TotalMinutes < 90) return $"{Math.Ceiling(t.TotalMinutes)} minutes";
        return $"{t.TotalHours:0.#} hours";
    }

    // ---- persons ----

    [ObservableProperty] private string _newPersonName = "";

    /// <summary>Names in the text the catalog doesn't know yet: one click tags.</summary>
    public ObservableCollection<string> SuggestedNames { get; } = new();
    [ObservableProperty] private bool _hasSuggestedNames;

    /// <summary>
    /// Names already in the catalog are passed to the extractor. Names already tagged on this item
    /// are dropped using a case-insensitive match. Any exception is swallowed and keeps whatever
    /// was added before it.
    /// </summary>
    private void RefreshSuggestedNames()
    {
        SuggestedNames.Clear();
        if (string.IsNullOrWhiteSpace(Text))
        {
            HasSuggestedNames = false;
            return;
        }
        try
        {
            var known = AppServices.Catalog.ListPeople().Select(p => p.Name).ToList();
            var tagged = new HashSet<string>(People.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var n in Heirloom.Core.Import.NameExtractor.Extract(Text, known))
                if (!tagged.Contains(n)) SuggestedNames.Add(n);
        }
        catch { /* best effort */ }
        HasSuggestedNames = SuggestedNames.Count > 0;
    }

    [RelayCommand]
    private void TagSuggestedName(string? name)
    {
        // Blank names are ignored, and the name is trimmed before EnsurePerson returns the id to
        // tag.
        if (string.IsNullOrWhiteSpace(name)) return;
        var id = AppServices.Catalog.EnsurePerson(name.Trim());
        AppServices.Catalog.TagPerson(Id, id);
        Load();
        _changed();
    }

    [RelayCommand]
    private void AddPerson()
    {
        // Blank input is ignored, and the box is cleared only after tagging succeeds.
        var name = NewPersonName.Trim();
        if (name.Length == 0) return;
        var id = AppServices.Catalog.EnsurePerson(name);
        AppServices.Catalog.TagPerson(Id, id);
        NewPersonName = "";
        Load();
        _changed();
    }

    [RelayCommand]
    private void RemovePerson(Person p)
    {
        AppServices.Catalog.UntagPerson(Id, p.Id);
        Load();
        _changed();
    }

    // ---- dates ----

    [ObservableProperty] private string _newDate = "";

    [RelayCommand]
    private void ToggleDateConfirmed(DateChipViewModel d)
    {
        // The negated value is written to the catalog and then applied to the chip, with no
        // reload.
        AppServices.Catalog.SetDateConfirmed(d.Model.Id, !d.Confirmed);
        d.Confirmed = !d.Confirmed;
    }

    [RelayCommand]
    private void RemoveDate(DateChipViewModel d)
    {
        // The chip is removed locally instead of reloading everything.
        AppServices.Catalog.DeleteDate(d.Model.Id);
        Dates.Remove(d);
        _changed();
    }

    [RelayCommand]
    private void AddDate()
    {
        // The extractor is used here only to parse the typed text, so 0 is passed as the item id.
        // Input with no recognisable date is ignored and stays in the box. Otherwise, the first
        // date found is stored together with the trimmed text.
        var found = Heirloom.Core.Import.DateExtractor.Extract(NewDate, 0);
        if (found.Count == 0) return;
        AppServices.Catalog.AddDate(Id, found[0].Value, NewDate.Trim(), true);
        NewDate = "";
        Load();
        _changed();
    }

    // ---- actions ----

    [RelayCommand]
    private void ToggleFavorite()
    {
        // Reads the item fresh, so the toggle starts from the stored flag.
        var i = AppServices.Catalog.GetItem(Id);
        if (i is null) return;
        i.Favorite = !i.Favorite;
        AppServices.Catalog.UpdateItem(i);
        Item.Refresh(i);
    }

    [RelayCommand]
    private void OpenLinked()
    {
        if (LinkedItem is not null) _navigateToItem(LinkedItem.Id);
    }

    [RelayCommand]
    private void Unlink()
    {
        AppServices.Catalog.UnlinkItem(Id);
        Load();
        _changed();
    }

    /// <summary>Tie this item to another one: a group of items, or one talking to its context.</summary>
    public void LinkTo(long otherId)
    {
        // Linking an item to itself is ignored.
        if (otherId == Id) return;
        AppServices.Catalog.LinkItems(Id, otherId);
        Load();
        _changed();
    }

    [RelayCommand]
    private void ShowInExplorer()
    {
        if (!File.Exists(Item.Model.Path)) return;
        // The /select switch with the quoted path opens Explorer with the file highlighted. A
        // missing file does nothing.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{Item.Model.Path}\"")
        {
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void OpenFile()
    {
        if (!File.Exists(Item.Model.Path)) return;
        Process.Start(new ProcessStartInfo(Item.Model.Path) { UseShellExecute = true });
    }

    [RelayCommand]
    private void ExportPdf()
    {
        // The item is read fresh. A missing scan file shows a warning, and the save dialog
        // suggests the scan's name with a .pdf extension.
        var item = AppServices.Catalog.GetItem(Id) ?? Item.Model;
        if (!File.Exists(item.Path))
        {
            MessageBox.Show("The original scan file could not be found to export.", "Kindred Ink",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var defaultFileName = Path.GetFileNameWithoutExtension(item.FileName) + ".pdf";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Searchable PDF",
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = defaultFileName
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                var transcription = AppServices.Catalog.GetTranscription(Id);
                Heirloom.Core.Export.PdfExporter.ExportSearchablePdf(item, transcription, dialog.FileName);
                // After a successful export, Explorer opens with the new PDF selected; any
                // exception is shown in an error box.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dialog.FileName}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not export PDF: " + ex.Message, "Kindred Ink",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // ---- image zoom ----

    [ObservableProperty] private bool _imageLoading = true;
    [ObservableProperty] private string _missingPath = "";
    /// <summary>
    /// A zoom of 1 fits the image. ZoomIn multiplies by 1.25 up to 6, and ZoomOut divides by 1.25
    /// down to 0.25. For example, 1 becomes 1.25 and then 1.5625, while 5.5 is capped at 6.
    /// </summary>
    [ObservableProperty] private double _zoom = 1.0; // 1 = fit

    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(6.0, Zoom * 1.25);
    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(0.25, Zoom / 1.25);
    [RelayCommand]
    private void ZoomReset() => Zoom = 1.0;
}
