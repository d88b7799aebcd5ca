/*
 * Handles keys in the people panel's text boxes by running commands on a PeopleViewModel data
 * context; if the data context is any other type, the keys are left alone.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Heirloom.App.ViewModels;

namespace Heirloom.App.Views;

/// <summary>Enter adds/commits; Esc cancels.</summary>
public partial class PeopleView : UserControl
{
    public PeopleView() => InitializeComponent();

    private void OnAddKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is PeopleViewModel vm)
        {
            vm.AddCommand.Execute(null);
            // Marking the key handled stops it from travelling on to other handlers once the add
            // has run.
            e.Handled = true;
        }
    }

    private void OnRenameKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PeopleViewModel vm)
            return;
        if (e.Key == Key.Enter)
        {
            vm.CommitRenameCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.CancelRenameCommand.Execute(null);
            e.Handled = true;
        }
    }
}
