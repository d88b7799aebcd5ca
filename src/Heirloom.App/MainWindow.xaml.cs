using System.Windows;
using Heirloom.App.ViewModels;

namespace Heirloom.App;

/// <summary>The main window: the page rail, the banners and the current page.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm = new MainViewModel();
        Activated += (_, _) => _vm.OnWindowActivated();
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) await _vm.DropAsync(files);
    }
}
