/*
 * Code-behind for the network view; it only loads its markup.
 */
using System.Windows.Controls;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
    }
}
