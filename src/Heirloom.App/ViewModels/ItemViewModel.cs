/*
 * Wraps an archive item as a bindable library card: the constructor and Refresh copy the model's
 * fields into observable properties, and SetFacts fills the date and people labels from lists
 * passed in separately. Thumbnail is worked out from the model's path on every read, so Refresh
 * raises change notices for it and HasThumbnail to make bindings load it again.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Heirloom.Core.Import;
using Heirloom.Core.Models;

namespace Heirloom.App.ViewModels;

/// <summary>A card in the library grid.</summary>
public partial class ItemViewModel : ObservableObject
{
    public ArchiveItem Model { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTitle))]
    private string _title = "";
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private ItemKind _kind;
    [ObservableProperty] private OcrStatus _ocrStatus;
    [ObservableProperty] private string _dateLabel = "";
    [ObservableProperty] private string _peopleLabel = "";
    [ObservableProperty] private string _snippet = "";
    [ObservableProperty] private bool _favorite;
    [ObservableProperty] private bool _hasLink;
    [ObservableProperty] private bool _isMissing;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Each read calls the loader anew, and HasThumbnail reads it too; nothing here keeps the
    /// result.
    /// </summary>
    public BitmapImage? Thumbnail => ImageLoader.Thumbnail(Model.ThumbnailPath, 360);
    public bool HasThumbnail => Thumbnail is not null;

    public long Id => Model.Id;
    /// <summary>
    /// Falls back to the file name when the title is null, empty or only whitespace.
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? FileName : Title;

    public ItemViewModel(ArchiveItem model)
    {
        Model = model;
        Refresh(model);
    }

    /// <summary>Takes a fresh copy of the model and its fields, and has the thumbnail read again.</summary>
    public void Refresh(ArchiveItem model)
    {
        Model = model;
        Title = model.Title;
        FileName = model.FileName;
        Kind = model.Kind;
        OcrStatus = model.OcrStatus;
        Favorite = model.Favorite;
        HasLink = model.LinkedItemId is not null;
        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(HasThumbnail));
    }

    /// <summary>The book dialog shows the card through a check box's Content.</summary>
    public override string ToString() => DisplayTitle;

    public void SetFacts(IReadOnlyList<ItemDate> dates, IReadOnlyList<Person> people)
    {
        // Shows at most two dates and three names: for example, people Ann, Bo, Cy and Di give
        // "Ann, Bo, Cy", and empty lists give empty labels.
        DateLabel = dates.Count == 0 ? "" : string.Join(" · ", dates.Take(2).Select(d => DateExtractor.Pretty(d.Value)));
        PeopleLabel = people.Count == 0 ? "" : string.Join(", ", people.Take(3).Select(p => p.Name));
    }
}
