using System.Windows.Controls;

namespace PelbeVan.App.Views;

/// <summary>The live monitor's options, shown on the Live page and on the Settings page.</summary>
public partial class LiveOptions : UserControl
{
    public LiveOptions() => InitializeComponent();
}
