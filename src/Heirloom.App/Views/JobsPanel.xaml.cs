/*
 * Only loads this panel's XAML layout; the code-behind adds nothing else.
 */
using System.Windows.Controls;

namespace Heirloom.App.Views;

public partial class JobsPanel : UserControl
{
    public JobsPanel() => InitializeComponent();
}
