/*
 * Backs the library screen of scan cards. It rebuilds the visible Items list from the catalogue
 * using, in order of precedence, the search text, a person or year scope, or a kind filter. It
 * reuses one ItemViewModel per item id from _byId, so ticks and loaded facts survive reloads.
 * Search edits are debounced before reloading, while filter and scope changes reload at once.
 * Background pipeline and update events are moved onto the UI dispatcher, where they refresh one
 * card or reload the list. Ticked cards drive bulk handwriting reading and confirmed removal, and
 * removal hands what was removed to the main view model's undo.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core.Catalog;
using Heirloom.Core.Models;

namespace Heirloom.App.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Supplies missing-file ids, undo, navigation and folder relinking.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// The pending search delay, if any; cancelling it stops a stale reload from running.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Cache of card view models keyed by item id. It can hold cards that are not in Items, such as
    /// ones from an earlier filtered view, so selection counting and clearing reach hidden cards
    /// too.
    /// </summary>
    private readonly Dictionary<long, ItemViewModel> _byId = new();

    /// <summary>
    /// Not backed by a field, so UpdateSelection raises its change by hand for bindings to re-read
    /// it.
    /// </summary>
    public bool HandwritingAvailable => AppServices.Handwriting.IsAvailable;

    public ObservableCollection<ItemViewModel> Items { get; } = new();

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private LibraryFilter _filter = LibraryFilter.All;
    [ObservableProperty] private DetailViewModel? _selected;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _resultLabel = "";
    [ObservableProperty] private double _cardWidth = 196;

    [ObservableProperty] private bool _linkMode;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private string _selectedLabel = "";
    [ObservableProperty] private string? _scopeLabel;
    /// <summary>
    /// A catalogue query run again on every Reload, so a person or year view picks up catalogue
    /// changes; null means no scope is active.
    /// </summary>
    private Func<IReadOnlyList<ArchiveItem>>? _scope;

    public LibraryViewModel(MainViewModel main)
    {
        _main = main;
        // Pipeline events can arrive off the UI thread, so each is posted to the dispatcher. If
        // there is no current Application, nothing is posted.
        AppServices.Pipeline.ItemRecognized += id => Application.Current?.Dispatcher.BeginInvoke(() => OnItemRecognized(id));
        // A name-only relink repoints paths and marks the card — the catalogue is
        // unchanged, so the generic library refresh below would never run.
        AppServices.ItemUpdated += id => Application.Current?.Dispatcher.BeginInvoke(() => OnItemRecognized(id));
        // New items go through the main view model rather than reloading here directly.
        AppServices.ItemsArrived += _ => Application.Current?.Dispatcher.BeginInvoke(_main.OnLibraryChanged);
        // Fills Items for the first time using the empty query and the All filter.
        Reload();
    }

    // ==================== Selection ====================

    [RelayCommand]
    private void ToggleSelect(ItemViewModel? item)
    {
        if (item is null) return;
        item.IsSelected = !item.IsSelected;
        // Recounts across every cached card, not only the visible ones.
        UpdateSelection();
    }

    [RelayCommand]
    private void SelectAllVisible()
    {
        foreach (var card in Items) card.IsSelected = true;
        UpdateSelection();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Clears ticks on every cached card, hidden ones included, whereas SelectAllVisible ticks
        // only the cards now in Items.
        foreach (var card in _byId.Values) card.IsSelected = false;
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // A ticked card stays counted after a filter or search hides it.
        SelectedCount = _byId.Values.Count(i => i.IsSelected);
        SelectedLabel = SelectedCount == 1 ? "1 selected" : $"{SelectedCount} selected";
        OnPropertyChanged(nameof(HandwritingAvailable));
    }

    /// <summary>
    /// The set of items whose original file is missing is computed once on the main
    /// window and handed over — it never changes between reloads, and asking the disk
    /// once per card on every keystroke would scale with the size of the library.
    /// </summary>
    public void ApplyMissingSet(IReadOnlySet<long> missingIds)
    {
        // Only cards already cached are updated; cards created later get their flag in Reload from
        // the main view model's missing set.
        foreach (var (id, card) in _byId) card.IsMissing = missingIds.Contains(id);
    }

    [RelayCommand]
    private void ReadHandwritingSelected()
    {
        // Collects ticks from all cached cards, so scans hidden by the current view are read as
        // well.
        var ids = _byId.Values.Where(i => i.IsSelected).Select(i => i.Id).ToList();
        if (ids.Count == 0) return;

        if (!AppServices.Handwriting.IsAvailable)
        {
            // If the download is declined, nothing is queued and the ticks stay in place.
            if (!AppServices.OfferHandwritingDownload()) return;
            AppServices.EnqueueHandwriting(ids);
            ClearSelection();
            return;
        }

        // Real numbers from the model itself: how many pieces, and how long the first
        // run will take on this machine.
        double seconds = 0;
        int pieces = 0;
        foreach (var id in ids)
        {
            // The lookup cannot miss, because the ids were just taken from _byId.
            var item = _byId[id].Model;
            var (count, first) = AppServices.Handwriting.Estimate(item.Width, item.Height);
            pieces += count;
            // Falls back to 20 seconds per piece when the model has no first-run timing. For
            // example, 3 scans of 4 pieces with no timing give 12 pieces and 240 seconds, which
            // becomes "about 4 minutes".
            seconds += first?.TotalSeconds ?? count * 20;
        }
        // Under 90 s, the floor is 10 s, so 5 s shows "about 10 seconds". Under 5400 s, the
        // minutes are rounded up. At 7200 s it shows "about 2 hours".
        var took = seconds < 90 ? $"about {Math.Max(10, (int)seconds)} seconds"
                 : seconds < 5400 ? $"about {Math.Ceiling(seconds / 60)} minutes"
                 : $"about {seconds / 3600:0.#} hours";

        var r = MessageBox.Show(
            $"Read handwriting on {ids.Count} scan{(ids.Count == 1 ? "" : "s")}?\n\n" +
            $"That's {pieces} pieces for the AI model to read — {took} on this PC. " +
            "It runs in the background; you can keep working, pause it, or close Kindred Ink and it picks up where it left off.\n\n" +
            "Text you've corrected by hand is kept.",
            "Kindred Ink", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Cancelling keeps the ticks, so the user can retry.
        if (r != MessageBoxResult.OK) return;

        AppServices.EnqueueHandwriting(ids);
        ClearSelection();
    }

    [RelayCommand]
    private void RemoveChecked()
    {
        var ids = _byId.Values.Where(i => i.IsSelected).Select(i => i.Id).ToList();
        if (ids.Count == 0) return;
        // A null reopen id means an undo puts the items back without reopening a detail pane.
        ConfirmAndRemove(ids, null);
    }

    // ==================== Loading ====================

    public void Reload()
    {
        // A query of only whitespace trims to empty and counts as no search.
        var q = Query.Trim();
        IReadOnlyList<ArchiveItem> items;
        Dictionary<long, string>? snippets = null;

        if (q.Length > 0)
        {
            // Up to 200 hits; snippets are keyed by item id so the card loop can attach them.
            var hits = AppServices.Catalog.Search(q, 200);
            items = hits.Select(h => h.Item).ToList();
            snippets = hits.ToDictionary(h => h.Item.Id, h => h.Snippet);
        }
        else if (_scope is not null)
        {
            items = _scope();
        }
        else
        {
            // Each catalogue call is capped at 5000. Photos and Documents merge two kinds, then
            // re-sort by AddedUtc newest first. Needs Review keeps unreadable or blank scans, plus
            // done scans with an uncorrected transcription; a done scan with no transcription
            // fails the property pattern and is left out.
            items = Filter switch
            {
                LibraryFilter.Letters    => AppServices.Catalog.ListItems(kind: ItemKind.Letter, limit: 5000),
                LibraryFilter.Photos     => AppServices.Catalog.ListItems(kind: ItemKind.Photograph, limit: 5000).Concat(
                                            AppServices.Catalog.ListItems(kind: ItemKind.Found, limit: 5000))
                                            .OrderByDescending(i => i.AddedUtc).ToList(),
                LibraryFilter.Documents  => AppServices.Catalog.ListItems(kind: ItemKind.Document, limit: 5000).Concat(
                                            AppServices.Catalog.ListItems(kind: ItemKind.Newspaper, limit: 5000))
                                            .OrderByDescending(i => i.AddedUtc).ToList(),
                LibraryFilter.Cards      => AppServices.Catalog.ListItems(kind: ItemKind.Card, limit: 5000),
                LibraryFilter.Favorites  => AppServices.Catalog.ListItems(favourite: true, limit: 5000),
                LibraryFilter.NeedsReview => AppServices.Catalog.ListItems(limit: 5000)
                                            .Where(i => i.OcrStatus is OcrStatus.Unreadable or OcrStatus.Blank
                                                        || (i.OcrStatus == OcrStatus.Done
                                                            && AppServices.Catalog.GetTranscription(i.Id) is { Corrected: false }))
                                            .ToList(),
                _ => AppServices.Catalog.ListItems(limit: 5000),
            };
        }

        // Pruning runs only when the full unfiltered list is shown. A search, scope or filter
        // lists a subset, and pruning against it would drop cards still in the catalogue.
        if (q.Length == 0 && _scope is null && Filter == LibraryFilter.All)
        {
            var liveIds = items.Select(i => i.Id).ToHashSet();
            foreach (var gone in _byId.Keys.Where(k => !liveIds.Contains(k)).ToList())
                _byId.Remove(gone);
        }

        Items.Clear();
        var missingIds = _main.MissingItemIds;
        foreach (var i in items)
        {
            // Reusing the cached card keeps its tick; Refresh only pushes in the newer catalogue
            // data.
            if (!_byId.TryGetValue(i.Id, out var vm)) _byId[i.Id] = vm = new ItemViewModel(i);
            else vm.Refresh(i);
            vm.IsMissing = missingIds.Contains(i.Id);
            vm.SetFacts(AppServices.Catalog.DatesForItem(i.Id), AppServices.Catalog.PeopleForItem(i.Id));
            // Newlines are flattened so a multi-line search snippet reads as one line on the card.
            vm.Snippet = snippets is not null && snippets.TryGetValue(i.Id, out var sn) ? sn.Replace('\n', ' ') : "";
            Items.Add(vm);
        }

        // Recounts after pruning, because removed cards may have been ticked.
        UpdateSelection();
        // The whole catalogue's item count, whatever the view shows.
        TotalCount = AppServices.Catalog.Stats().Items;
        // For example, one hit for "mum" gives "1 result for “mum”", and the Letters filter with
        // 12 items gives "12 letters", using the enum name lower-cased.
        ResultLabel = q.Length > 0
            ? $"{Items.Count} result{(Items.Count == 1 ? "" : "s")} for “{q}”"
            : ScopeLabel is not null ? $"{Items.Count} in {ScopeLabel}"
            : Filter == LibraryFilter.All ? $"{Items.Count} item{(Items.Count == 1 ? "" : "s")}"
            : $"{Items.Count} {Filter.ToString().ToLowerInvariant()}";
        // IsEmpty is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
        // Closes the detail pane when its item no longer exists in the catalogue.
        if (Selected is not null && AppServices.Catalog.GetItem(Selected.Id) is null) Selected = null;   // it was just removed
    }

    /// <summary>
    /// True only when nothing narrows the view, which tells an empty library apart from a search or
    /// filter with no results.
    /// </summary>
    public bool IsEmpty => Items.Count == 0 && string.IsNullOrWhiteSpace(Query) && _scope is null && Filter == LibraryFilter.All;

    /// <summary>Show every scan connected to a person.</summary>
    public void ShowPerson(Person p)
    {
        Query = "";
        // Setting Filter fires OnFilterChanged when the value changes, and that clears the scope.
        // _scope must therefore be assigned after this line, or it would be wiped.
        Filter = LibraryFilter.All;
        _scope = () => AppServices.Catalog.ItemsForPerson(p.Id);
        ScopeLabel = p.Name;
        Reload();
    }

    /// <summary>Show every scan dated in a year — from a date the AI read, or one you set.</summary>
    public void ShowYear(int year)
    {
        Query = "";
        Filter = LibraryFilter.All;
        _scope = () => AppServices.Catalog.ItemsForYear(year);
        ScopeLabel = year.ToString();
        Reload();
    }

    [RelayCommand]
    private void ClearScope() => ClearScope(reload: true);

    private void ClearScope(bool reload)
    {
        // Returns early when nothing is scoped, which avoids a needless reload.
        if (_scope is null && ScopeLabel is null) return;
        _scope = null;
        ScopeLabel = null;
        if (reload) Reload();
    }

    [RelayCommand]
    private void Select(ItemViewModel? item)
    {
        if (item is null) return;

        // Holding shift or control always means "select", whatever mode we're in.
        if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0
            || SelectedCount > 0)
        {
            ToggleSelect(item);
            return;
        }

        if (LinkMode && Selected is not null)
        {
            // Links the open item to the clicked one, leaves link mode and reloads so the cards
            // show the new link.
            Selected.LinkTo(item.Id);
            LinkMode = false;
            Reload();
            return;
        }
        Open(item.Id);
    }

    public void Open(long id)
    {
        // Open is also handed to the detail pane as its navigation callback, so the id may not be
        // cached. The item is then fetched, and nothing happens if it is gone.
        if (!_byId.TryGetValue(id, out var vm))
        {
            var item = AppServices.Catalog.GetItem(id);
            if (item is null) return;
            vm = new ItemViewModel(item);
            _byId[id] = vm;
        }

        // The callbacks let the detail pane open another item, refresh its own card, and start a
        // folder relink on the main window.
        Selected = new DetailViewModel(vm, Open,
            () => RefreshCard(vm.Id),
            () => _main.RelinkFolderAsync());
    }

    /// <summary>
    /// The scans a new book should be made from, and what to call them.
    ///
    /// Scans you have ticked win. Otherwise it is whatever the library is showing —
    /// a search, a person, a year, a filter, or the whole library.
    /// </summary>
    public (IReadOnlyList<ItemViewModel> Items, string Description) BookCandidates()
    {
        // Only ticked cards in the current view count here, unlike the bulk commands, which use
        // every cached card.
        var ticked = Items.Where(i => i.IsSelected).ToList();
        if (ticked.Count > 0)
            return (ticked, ticked.Count == 1 ? "the scan you ticked" : $"the {ticked.Count} scans you ticked");
        var q = Query.Trim();
        // For example, a Favorites filter with no ticks is described as "your favorites".
        var described = q.Length > 0 ? $"your search for “{q}”" : ScopeLabel ?? (Filter == LibraryFilter.All ? "your whole library" : $"your {Filter.ToString().ToLowerInvariant()}");

        return (Items.ToList(), described);
    }
        

    /// <summary>The label of the person or year the library is narrowed to, or null when it is not.</summary>
    public string? PersonScope => _scope is null ? null : ScopeLabel;

    // ==================== Detail ====================

    [RelayCommand] private void CloseDetail() { Selected = null; LinkMode = false; }
    /// <summary>
    /// Pressing again while link mode is on turns it off; with no open item, link mode is forced
    /// off.
    /// </summary>
    [RelayCommand] private void StartLink() => LinkMode = Selected is not null && !LinkMode;

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Selected is null) return;
        // Passes the open item's id so an undo can reopen its detail.
        ConfirmAndRemove(new[] { Selected.Id }, Selected.Id);
    }

    /// <summary>
    /// Confirms once for any number, removes them together, and offers a 
    /// single undo that puts all of them back.
    /// </summary>
    private void ConfirmAndRemove(IReadOnlyList<long> ids, long? reopenIdOnUndo)
    {
        var catalog = AppServices.Catalog;
        // Ids that no longer resolve in the catalogue are dropped before confirming.
        var items = ids.Select(catalog.GetItem).Where(i => i is not null).Cast<ArchiveItem>().ToList();
        if (items.Count == 0) return;

        // What is written on them beyond the file name — used only to say what will go.
        var withWork = 0;
        foreach (var i in items)
        {
            var t = catalog.GetTranscription(i.Id);
            // Any one of these counts the scan as carrying user work. The count only changes the
            // wording of the message.
            bool hasWork = (t?.Corrected ?? false)
                        || !string.IsNullOrWhiteSpace(i.Notes)
                        || catalog.PeopleForItem(i.Id).Count > 0
                        || catalog.DatesForItem(i.Id).Any(d => d.Confirmed);
            if (hasWork) withWork++;
        }

        string msg;
        if (items.Count == 1)
        {
            var item = items[0];
            var name = string.IsNullOrWhiteSpace(item.Title) ? item.FileName : item.Title;
            var extra = withWork > 0 ? "\n\nYour transcription edits, notes, people and dates on this scan will also be removed from Heirloom." : "";
            msg = $"Remove “{name}” from your library?{extra}\n\n" +
                  $"The original file on disk ({item.FileName}) is never touched, and you can undo right after.";
        }
        else
        {
            // N0 groups thousands, so 1200 shows as "1,200".
            var extra = withWork > 0
                ? $"\n\n{withWork:N0} of them {(withWork == 1 ? "has" : "have")} transcription edits, notes, people or confirmed dates that will also be removed from Heirloom."
                : "";
            msg = $"Remove {items.Count:N0} scans from your library?{extra}\n\n" +
                  $"Their original files on disk are never touched, and you can undo right after.";
        }

        if (MessageBox.Show(msg, "Remove from library", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // What RemoveItems returns is passed to the main view model's undo.
        var removed = catalog.RemoveItems(items.Select(i => i.Id));
        foreach (var i in items) _byId.Remove(i.Id);
        // Closes the detail pane if it showed one of the removed items.
        if (Selected is not null && items.Any(i => i.Id == Selected.Id)) { Selected = null; LinkMode = false; }
        UpdateSelection();
        _main.PushUndo(removed, reopenIdOnUndo);
    }

    [RelayCommand] private void GoImport() => _main.Navigate(NavPage.Import);
    [RelayCommand] private void MakeBook() => _main.MakeBook();
    /// <summary>
    /// The command parameter must exactly match a LibraryFilter name, or Enum.Parse throws.
    /// </summary>
    [RelayCommand] private void SetFilter(string name) => Filter = Enum.Parse<LibraryFilter>(name);

    private void RefreshCard(long id)
    {
        if (!_byId.TryGetValue(id, out var vm)) return;
        var latest = AppServices.Catalog.GetItem(id);
        if (latest is null) return;
        // Drops the cached thumbnail so the refreshed card reads the image from disk again.
        ImageLoader.Forget(latest.ThumbnailPath);
        vm.Refresh(latest);
        vm.SetFacts(AppServices.Catalog.DatesForItem(id), AppServices.Catalog.PeopleForItem(id));
    }

    private void OnItemRecognized(long id)
    {
        // A scan the library already shows changed in place — a new one reloads
        // the library, unless a search or a scope is showing.
        if (_byId.ContainsKey(id))
            RefreshCard(id);
        else if (string.IsNullOrWhiteSpace(Query) && _scope is null)
            Reload();

        // An open detail pane for this item reloads its own data as well.
        if (Selected?.Id == id) Selected.Load();
    }

    partial void OnQueryChanged(string value)
    {
        // A non-blank search drops the scope without reloading, because the delayed reload below
        // does that.
        if (!string.IsNullOrWhiteSpace(value)) ClearScope(false);
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        // Debounce: each keystroke cancels the previous delay. With keys typed 100 ms apart, only
        // the last one reloads, 160 ms after it.
        Task.Delay(160, cts.Token).ContinueWith(t =>
        {
            // The continuation runs on the thread pool, so Reload is posted back to the UI
            // dispatcher.
            if (!t.IsCanceled) Application.Current?.Dispatcher.BeginInvoke(new Action(Reload));
        }, TaskScheduler.Default);
    }

    partial void OnFilterChanged(LibraryFilter value)
    {
        // Any filter change drops the person or year scope, while a search text still takes
        // precedence in Reload.
        ClearScope(false);
        Reload();
    }
}
