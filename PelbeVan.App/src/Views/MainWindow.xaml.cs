using System.ComponentModel;
using System.Windows;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

/// <summary>
/// The shell window over <see cref="ShellViewModel"/>. Closing it hides it to the tray (the live
/// work of the page stops); only the tray's Quit lets it close.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        _shell = shell;
        InitializeComponent();
        DataContext = shell;
        WindowCorners.Attach(this, 2);

        Activated += (_, _) => RenderGate.Update();
        Deactivated += (_, _) => RenderGate.Update();
        StateChanged += (_, _) => RenderGate.Update();
        // A list whose items were just swapped (another hub's tabs) loses its selection; it is
        // put back on the current page once the swap is done.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ShellViewModel.CurrentHub) or nameof(ShellViewModel.Selected))
                Dispatcher.BeginInvoke(() =>
                {
                    Tabs.SelectedItem = _shell.Selected;
                    FooterMenu.SelectedItem = _shell.SettingsOpen ? _shell.Selected : null;
                });
        };
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) _shell.ResumeLive();
            else _shell.SuspendLive();
            RenderGate.Update();
        };
    }

    /// <summary>Set on exit, so Close really closes.</summary>
    public bool AllowClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
