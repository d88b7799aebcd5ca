using System.Windows;
using System.Windows.Controls;
using Heirloom.App.ViewModels;

namespace Heirloom.App.Views;

/// <summary>The drop target lights up while files are dragged over it and imports what is dropped.</summary>
public partial class ImportView : UserControl
{
    public ImportView() => InitializeComponent();

    private ImportViewModel? ViewModel => DataContext as ImportViewModel;

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (ViewModel is { } vm) vm.DragOver = e.Data.GetDataPresent(DataFormats.FileDrop);
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        if (ViewModel is { } vm) vm.DragOver = false;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Handled here, so the main window's own drop handler doesn't import the same files again.
        e.Handled = true;
        if (ViewModel is not { } vm) return;
        vm.DragOver = false;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) await vm.ImportAsync(files);
    }
}
