using System.Windows.Controls;

namespace PelbeVan.App.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// The code-behind only loads the markup and holds no logic.
    /// </summary>
    public AboutView() => InitializeComponent();
}
