/*
 * Code-behind for the live view; it only loads its markup.
 */
using System.Windows.Controls;

namespace PelbeVan.App.Views;

public partial class LiveView : UserControl
{
    public LiveView()
    {
        InitializeComponent();
    }
}
