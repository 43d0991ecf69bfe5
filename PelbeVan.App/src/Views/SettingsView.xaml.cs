/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
