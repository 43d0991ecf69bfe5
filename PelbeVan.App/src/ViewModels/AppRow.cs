using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// A running application in the list. The bound properties are all strings and numbers that are
/// already finished for display — the view needs no converters and the row can be re-filled in
/// place on every refresh without replacing it (which would push it to a different position).
/// </summary>
public sealed class AppRow : ObservableObject
{
    public AppRow(AppIdentity app) => App = app;

    /// <summary>
    /// The identity can be replaced only through Update, which raises the notifications that go
    /// with it.
    /// </summary>
    public AppIdentity App { get; private set; }

    /// <summary>The row's identity in the list — subsequent samples fill the same row.</summary>
    public string Key => App.Key;

    public string Name => App.DisplayName;
    /// <summary>
    /// The icon is looked up on each read, so it follows the image path after Update.
    /// </summary>
    public System.Windows.Media.ImageSource? Icon => AppIcons.For(App.ImagePath);

    /// <summary>
    /// The display strings stay empty until the row's first fill.
    /// </summary>
    private string _up = "";
    public string Up { get => _up; set => Set(ref _up, value); }

    private string _down = "";
    public string Down { get => _down; set => Set(ref _down, value); }

    private string _volume = "";
    public string Volume { get => _volume; set => Set(ref _volume, value); }

    private double _share;
    /// <summary>The share of total traffic, 0..1 — the row is drawn proportionally to it.</summary>
    public double Share { get => _share; set => Set(ref _share, value); }

    private bool _isTop;
    public bool IsTop { get => _isTop; set => Set(ref _isTop, value); }

    private bool _exited;
    /// <summary>
    /// The process has gone but its traffic totals are kept. Visible in the list so the value
    /// is never mistaken for traffic still happening.
    /// </summary>
    public bool Exited { get => _exited; set => Set(ref _exited, value); }

    private string _note = "";
    /// <summary>Small marker next to the name.</summary>
    public string Note { get => _note; set => Set(ref _note, value); }

    /// <summary>Whether this application can be limited — the running program's name is required for that.</summary>
    public bool CanLimit => App.ExeName is not null;
    public string LimitButtonName => Loc.F("Apps.LimitButtonName", Name);

    /// <summary>The current total rate of the application.</summary>
    public double TotalBps { get; set; }

    /// <summary>Total since the app appeared in this session.</summary>
    public long SessionTotal { get; set; }

    /// <summary>The app's current rate in each direction.</summary>
    public double UpBps { get; set; }
    /// <summary>
    /// These raw numbers raise no change notification; the view binds the formatted strings.
    /// </summary>
    public double DownBps { get; set; }

    /// <summary>Takes the newest facts about the application.</summary>
    public void Update(AppIdentity app)
    {
        // An unchanged identity raises no notification, so a refresh with the same facts costs the
        // view nothing.
        if (app == App) return;
        App = app;
        // Key, Icon, CanLimit and LimitButtonName all come from App, so they refresh as well.
        OnPropertyChanged(string.Empty); // everything: the name and image may change
    }

    /// <summary>
    /// The note is appended only when it is set; it ends up as a trailing " · note".
    /// </summary>
    public override string ToString() => $"{Name} · {Down} ↓ · {Up} ↑ · {Volume}" +
                                         (Note.Length > 0 ? " · " + Note : "");
}
