/*
 * Calls Announce.Changed on the banner tag text only when the bound PlayViewModel's combined
 * banner tag key and game actually change while the view is loaded. DataContextChanged detaches
 * from the old view model and attaches to the new one. Unloaded detaches, and Loaded attaches
 * again.
 */
using System.Windows.Controls;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.ViewModels;

namespace PelbeVan.App.Views;

public partial class PlayView : UserControl
{
    private PlayViewModel? _vm;
    private string _lastState = "";
    public PlayView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = e.NewValue as PlayViewModel;
            if (_vm is not null)
            {
                _lastState = State(_vm);
                _vm.PropertyChanged += OnVmChanged;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        };
        Loaded += (_, _) =>
        {
            if (_vm is not null)
            {
                // Removing before adding leaves exactly one subscription even when Loaded runs
                // without a prior Unloaded.
                _vm.PropertyChanged -= OnVmChanged;
                _vm.PropertyChanged += OnVmChanged;
                // Re-taking the snapshot here stops changes made while unloaded from being
                // announced later.
                _lastState = State(_vm);
            }
        };
    }

    /// <summary>
    /// Joins both values into one string so a single comparison detects a change to either one.
    /// </summary>
    private static string State(PlayViewModel vm) => vm.BannerTagKey + "|" + vm.BannerGame;

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm == null || !IsLoaded) return;
        var s = State(_vm);
        // Changes to any other property leave this string unchanged and are ignored.
        if (s == _lastState) return;
        _lastState = s;
        Announce.Changed(BannerTagText);
    }
}
