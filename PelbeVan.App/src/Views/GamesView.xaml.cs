/*
 * Gives the games view the same editor behaviour as the apps view: opening the editor scrolls to
 * it and focuses it.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public partial class GamesView : UserControl
{
    public GamesView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is GamesViewModel vm)
            {
                EditorFocus.Attach(Editor, vm.Editor);
            }
        };
    }
}
