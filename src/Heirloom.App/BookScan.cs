using CommunityToolkit.Mvvm.ComponentModel;
using Heirloom.App.ViewModels;

namespace Heirloom.App;

/// <summary>A scan in the keepsake book dialog, ticked at first.</summary>
public sealed partial class BookScan(ItemViewModel item) : ObservableObject
{
    public ItemViewModel Item { get; } = item;

    [ObservableProperty] private bool _chosen = true;
}
