using CommunityToolkit.Mvvm.ComponentModel;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.App.ViewModels;

/// <summary>
/// One uncertain word as a chip: the chosen reading and its alternative.
/// </summary>
public sealed class UncertainChipViewModel
{
    public UncertainWord Model { get; }
    public string Chosen => Model.Chosen;
    public string Alternative => Model.Alternative;

    public UncertainChipViewModel(UncertainWord m) => Model = m;
}

/// <summary>One date suggestion as a chip in the header.</summary>
public partial class DateChipViewModel : ObservableObject
{
    public ItemDate Model { get; }
    public string Label => DateExtractor.Pretty(Model.Value);
    public string Source => Model.Source;

    [ObservableProperty]
    private bool _confirmed;

    public DateChipViewModel(ItemDate m)
    {
        Model = m;
        // Set through the field, not the property, so building the chip raises no change
        // notification.
        _confirmed = m.Confirmed;
    }
}
