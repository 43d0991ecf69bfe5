/*
 * Links the editor panel to the view model's limit editor, so opening the editor scrolls the panel
 * into view and focuses its first control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public partial class AppsView : UserControl
{
    public AppsView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is AppsViewModel vm)
            {
                EditorFocus.Attach(Editor, vm.Editor);
            }
        };
    }
}

internal static class EditorFocus
{
    public static void Attach(FrameworkElement host, LimitEditor editor)
    {
        // Deferred to Loaded priority so the just-opened editor is laid out before focus moves.
        editor.Opened += () => host.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            host.BringIntoView();
            host.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        });
    }
}
