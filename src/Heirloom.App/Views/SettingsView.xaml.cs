/*
 * Loads its markup-defined content through InitializeComponent and adds no behaviour.
 */
using System.Windows.Controls;

namespace Heirloom.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
