using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Heirloom.App.ViewModels;

namespace Heirloom.App.Views;

/// <summary>Selects in the text the word a chip asks for, and the quote a search result opened at.</summary>
public partial class DetailView : UserControl
{
    public DetailView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => FindQuote();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is DetailViewModel old)
        {
            old.SelectRequested -= Find;
            old.PropertyChanged -= OnViewModelChanged;
        }
        if (e.NewValue is DetailViewModel vm)
        {
            vm.SelectRequested += Find;
            vm.PropertyChanged += OnViewModelChanged;
            FindQuote();
        }
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DetailViewModel.HighlightQuote)) FindQuote();
    }

    private void FindQuote()
    {
        if (DataContext is DetailViewModel { HighlightQuote: { Length: > 0 } quote }) Find(quote);
    }

    /// <summary>Waits for the text binding to settle, then selects the first match and scrolls to it.</summary>
    private void Find(string words) => Dispatcher.InvokeAsync(() =>
    {
        var index = Transcript.Text.IndexOf(words, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return;
        Transcript.BringIntoView();
        Transcript.Focus();
        Transcript.Select(index, words.Length);
        var line = Transcript.GetLineIndexFromCharacterIndex(index);
        if (line >= 0) Transcript.ScrollToLine(line);
    }, DispatcherPriority.Loaded);
}
