/*
 * Only loads this view's XAML layout; the code-behind adds nothing else.
 */
using System.Windows.Controls;

namespace Heirloom.App.Views;

public partial class LibraryView : UserControl
{
    public LibraryView() => InitializeComponent();
}
