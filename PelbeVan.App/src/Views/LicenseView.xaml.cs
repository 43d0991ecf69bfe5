/*
 * Code-behind for the license view; it only loads its markup.
 */
using System.Windows.Controls;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
