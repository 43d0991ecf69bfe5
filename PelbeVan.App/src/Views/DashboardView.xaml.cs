/*
 * Code-behind for the dashboard view; it only loads its markup.
 */
using System.Windows.Controls;

namespace PelbeVan.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
