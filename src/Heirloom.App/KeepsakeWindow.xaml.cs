/*
 * Runs a dialog that collects the user's chosen scans and book options and writes them as a PDF
 * through KeepsakeBook.Make on a worker thread. The nested BookModel is the DataContext. Changes
 * on each BookScan feed into its Changed method, which refreshes the count, the All/None label,
 * CanMake and the status text. OnMake takes a save path and runs the build, with progress posted
 * back into the model. On success it stores Result and closes with a true DialogResult.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Heirloom.App.ViewModels;
using Heirloom.Core.Diagnostics;
using Heirloom.Core.Export.Book;
using Microsoft.Win32;

namespace Heirloom.App;

/// <summary>The keepsake book dialog: pick the scans, set the options, and save them as a PDF book.</summary>
public partial class KeepsakeWindow : Window
{
    /// <summary>
    /// Created once in the constructor and set as DataContext, so the bindings and the handlers
    /// below share this one instance.
    /// </summary>
    private readonly BookModel _m;

    /// <summary>
    /// Path is the file chosen in the save dialog; Summary is what KeepsakeBook.Make returned for
    /// it.
    /// </summary>
    public record Made(string Path, KeepsakeSummary Summary);

    /// <summary>Set once a book has been written.</summary>
    public Made? Result { get; private set; }

    public KeepsakeWindow(IReadOnlyList<ItemViewModel> items, string source)
    {
        InitializeComponent();
        _m = new BookModel(items, source);
        DataContext = _m;
    }

    private void OnAllNone(object sender, RoutedEventArgs e) => _m.ToggleAll();

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // While a book is being written, Cancel does nothing, so the window cannot close under the
        // running task.
        if (!_m.Working) DialogResult = false;
    }

    private async void OnMake(object sender, RoutedEventArgs e)
    {
        // Guards against a click the model would refuse: no scan ticked, a blank title, or work
        // already running.
        if (!_m.CanMake) return;
        // Splitting on invalid file-name characters and joining the pieces drops those characters,
        // e.g. "Letters: 1900/1910" becomes "Letters 19001910"; an empty result falls back to
        // "Keepsake book".
        var defaultName = string.Concat(_m.Title.Trim().Split(Path.GetInvalidFileNameChars()));
        var save = new SaveFileDialog
        {
            Title = "Save the keepsake book",
            FileName = (defaultName.Length > 0 ? defaultName : "Keepsake book") + ".pdf",
            Filter = "PDF document (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (save.ShowDialog(this) != true) return;

        // The ids and options are read here on the UI thread, before Task.Run, so the worker does
        // not touch the collection or the model.
        var ids = _m.Scans.Where(s => s.Chosen).Select(s => s.Item.Id).ToList();
        var options = _m.Options();
        var path = save.FileName;
        // Working turns CanMake off and makes Cancel a no-op, and it stops Changed from
        // overwriting this status line.
        _m.Working = true;
        _m.Status = "Laying out the pages…";
        var progress = new Progress<double>(p => _m.Progress = p);
        try
        {
            var summary = await Task.Run(() => KeepsakeBook.Make(
                AppServices.Catalog, ids, options, path, KeepsakeImages.Load, progress));
            CrashReporter.Crumb($"made a keepsake book ({summary.Entries} scans, {summary.Pages} pages)");
            Result = new Made(path, summary);
            // Setting DialogResult closes the window; the caller reads Result afterwards.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the message, and the finally block clears
            // Working so the user can retry or cancel.
            _m.Status = "Couldn't make the book: " + ex.Message;
        }
        finally
        {
            _m.Working = false;
        }
    }

    // The window's state; the command bar reads CanMake and the counts.
    public sealed partial class BookModel : ObservableObject
    {
        public BookModel(IReadOnlyList<ItemViewModel> items, string source)
        {
            SourceLabel = "From " + source;
            foreach (var item in items)
            {
                var scan = new BookScan(item);
                // Any property change on a scan, not only its tick, refreshes the counts and the
                // status.
                scan.PropertyChanged += (_, _) => Changed();
                Scans.Add(scan);
            }
            // This is null when the main window or its DataContext is not a MainViewModel, and
            // then the default title is used.
            var scope = (System.Windows.Application.Current.MainWindow?.DataContext
                as MainViewModel)?.Library.PersonScope; // a bare number is an id, not a name
            // A non-empty, non-numeric scope gives "Letters of " plus that scope; an empty or
            // numeric scope gives "Our Family Letters".
            Title = scope is { Length: > 0 } && !int.TryParse(scope, out _)
                ? "Letters of " + scope
                : "Our Family Letters";
            var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // Index 0 becomes Letter in Options(), and 1 becomes A4.
            PaperIndex = region is "US" or "CA" or "MX" or "PH" ? 0 : 1; // North-America papers, else A4
            Changed();
        }

        public string SourceLabel { get; }
        public System.Collections.ObjectModel.ObservableCollection<BookScan> Scans { get; } = new();

        [ObservableProperty] private string _title;
        [ObservableProperty] private string _subtitle = "";
        [ObservableProperty] private string _compiledBy = "";
        [ObservableProperty] private string _dedication = "";
        [ObservableProperty] private bool _includeText = true;
        [ObservableProperty] private bool _includeTranslations = true;
        [ObservableProperty] private bool _includeNotes = true;
        [ObservableProperty] private bool _peopleIndex = true;
        [ObservableProperty] private int _orderIndex;
        [ObservableProperty] private int _paperIndex;
        [ObservableProperty] private bool _working;
        [ObservableProperty] private double _progress;
        [ObservableProperty] private string _status = "";

        /// <summary>
        /// Title feeds CanMake, so the Make button's state is re-checked on each edit.
        /// </summary>
        partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(CanMake));

        partial void OnWorkingChanged(bool value) => OnPropertyChanged(nameof(CanMake));

        public int ChosenCount => Scans.Count(s => s.Chosen);
        public string AllNoneLabel => ChosenCount == Scans.Count ? "None" : "All";
        public bool CanMake => !Working && ChosenCount > 0 && Title.Trim().Length > 0;

        public void ToggleAll()
        {
            // When every scan is ticked this unticks them all; otherwise it ticks them all,
            // matching what AllNoneLabel shows.
            var keep = ChosenCount != Scans.Count;
            foreach (var scan in Scans) scan.Chosen = keep;
        }

        private void Changed()
        {
            OnPropertyChanged(nameof(ChosenCount));
            OnPropertyChanged(nameof(AllNoneLabel));
            OnPropertyChanged(nameof(CanMake));
            if (!Working)
            {
                var n = ChosenCount;
                // The estimate is two pages per scan plus four, e.g. 3 scans gives about 10 pages.
                Status = n == 0 ? "Tick at least one scan."
                    : $"{n} {(n == 1 ? "scan" : "scans")} · about {(n * 2) + 4} pages";
            }
        }

        /// <summary>
        /// OrderIndex 0 maps to Chronological and any other value to AsShown; PaperIndex 0 maps to
        /// Letter and any other value to A4. Text fields are trimmed.
        /// </summary>
        public KeepsakeOptions Options() => new()
        {
            Title = Title.Trim(), Subtitle = Subtitle.Trim(), CompiledBy = CompiledBy.Trim(),
            Dedication = Dedication.Trim(), IncludeText = IncludeText,
            IncludeTranslations = IncludeTranslations, IncludeNotes = IncludeNotes, PeopleIndex = PeopleIndex,
            Order = OrderIndex == 0 ? KeepsakeOrder.Chronological : KeepsakeOrder.AsShown,
            PageSize = PaperIndex == 0 ? KeepsakePageSize.Letter : KeepsakePageSize.A4,
        };
    }
}
