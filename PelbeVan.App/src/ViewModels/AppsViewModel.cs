/*
 * Drives a page that lists per-application traffic from each snapshot the traffic engine
 * publishes. It also keeps a list of per-executable bandwidth caps plus a separate WuLimit cap,
 * and reports data used against a quota. Snapshots arrive through the Updated event and the latest
 * is kept in _last, so showing the page, changing sort or search, a resumed render gate or the end
 * of a change can redraw without waiting for the next tick. Every cap change runs inside Busy,
 * which blocks the commands while it works and afterwards rebuilds the limit list, the row notes
 * and the shell. Rows live in _rows by application key and are never removed, so the visible Rows
 * is only a sorted, filtered view of at most 60 of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.Views;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Live;
using PelbeVan.Core.Models;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.ViewModels;

public sealed class AppsViewModel : ObservableObject, IPage, IPageVisibility
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Every application seen since construction, keyed by App.Key. Refresh adds entries and
    /// nothing removes them, so an exited app stays in the table, flagged Exited, and each AppRow
    /// keeps its identity from one snapshot to the next.
    /// </summary>
    private readonly Dictionary<string, AppRow> _rows = [];
    private bool _visible;
    private Choice _sort;
    private string _search = "";
    /// <summary>
    /// Latest snapshot, written by the Updated handler and by Refresh. It is null until the first
    /// tick; while null, TotalsText is empty and the sort and search setters skip redrawing.
    /// </summary>
    private PelbeVan.Core.Traffic.TrafficSnapshot? _last;

    public ObservableCollection<AppRow> Rows { get; } = [];
    public ObservableCollection<LimitRowViewModel> LimitRows { get; } = [];

    public AppsViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;
        SortOptions = [
            new Choice(0, "Apps.SortTotal"), new Choice(1, "Apps.SortDown"), new Choice(2, "Apps.SortUp"),
            new Choice(3, "Apps.SortVolume"), new Choice(4, "Apps.SortName")];
        _sort = SortOptions[0];
        // The editor saves through AddToListAsync, so picking a rate edits the list and asks for
        // confirmation only when it would change an active lasting cap.
        Editor = new LimitEditor(LimitRate.AppPresets, LimitRate.AppMin,
            LimitRate.AppMax, AddToListAsync);
        // The picker starts on the current cap only when this app set it; a cap set elsewhere
        // shows in WuStateText but is not preselected. The first value of Current() is preferred
        // over the second.
        var (background, foreground) = _s.WuLimit.Current();
        var bps = _s.WuLimit.IsSetByPelbeVan ? (background ?? foreground) : null;
        // A missing or zero value leaves the picker without a selection, so SetWuAsync will report
        // that a value is needed.
        WuPicker = new RatePicker(LimitRate.WuPresets,
            LimitRate.WuMin,
            LimitRate.WuMax,
            bps is > 0 ? LimitRate.FromKilobytesPerSecond(bps.Value) : null);
        // Each picker change reruns RefreshWu, so the apply-new button and the toggle label follow
        // the selection.
        WuPicker.Changed += RefreshWu;
        // A quota of zero means no quota and shows as an empty box; ApplyQuota turns an empty box
        // back into 0.
        _quotaText = _s.MonitorSettings.DataQuotaGb > 0
            ? _s.MonitorSettings.DataQuotaGb.ToString("0.##", Loc.Culture) : "";
        _resetDayText = _s.MonitorSettings.DataResetDay.ToString(Loc.Culture);
        // Limiting needs a row whose CanLimit is set, plus administrator rights and the Games
        // feature (CanModify).
        LimitCommand = new RelayCommand(value => OpenEditorFor(value as AppRow),
            value => value is AppRow row && row.CanLimit && CanModify);
        // Removing all caps needs administrator rights but not the feature, so caps can still come
        // off when the license no longer allows setting them.
        RemoveAllLimitsCommand = new AsyncRelayCommand(RemoveAllAsync,
            () => LimitRows.Count > 0 && !_busy && _s.Facts.IsAdministrator);
        // Turning the WuLimit cap off needs only administrator rights, while turning it on needs
        // CanModify, as for any other cap.
        WuToggleCommand = new AsyncRelayCommand(WuToggleAsync,
            () => !_busy && (_s.WuLimit.IsSetByPelbeVan ? _s.Facts.IsAdministrator : CanModify));
        WuApplyNewCommand = new AsyncRelayCommand(() => SetWuAsync(), () => !_busy && CanModify);
        ResetSessionCommand = new RelayCommand(() =>
        {
            _s.Traffic.ResetSession();
            _shell.Status(Text.Of("Apps.SessionReset"));
        });
        ApplyQuotaCommand = new RelayCommand(ApplyQuota);
        // The snapshot is always stored, even while the page is hidden, so OnShownAsync can draw
        // at once. A redraw is requested only while the page is visible and skipped while
        // RenderGate is paused; the Resumed handler below catches up.
        _s.Traffic.Updated += snap =>
        {
            _last = snap;
            // invoked on the engine thread: keep it, don't draw from it.
            if (_visible)
                Ui.Post(() => { if (!RenderGate.Paused) Refresh(snap); });
        };
        // When the gate reopens, repaint from the last snapshot rather than wait for the next tick.
        RenderGate.Resumed += () => { if (_visible && _last is { } s) Refresh(s); };
        LiveHost.TrafficStateChanged += () => Ui.Post(() => OnPropertyChanged(nameof(StatusText)));
        // A license change can alter Locked, LockText and every command condition, so the
        // properties are re-raised and the commands are requeried.
        _s.License.StatusChanged += (_, _) => Ui.Post(() => { OnPropertyChanged(nameof(Locked)); OnPropertyChanged(nameof(LockText)); Requery(); });
    }

    /// <summary>
    /// Makes WPF re-evaluate every command's CanExecute. This is needed because _busy, the limit
    /// count and the license state are plain values that raise no change event.
    /// </summary>
    private static void Requery() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// Re-formats the stored rows and rebuilds the derived texts in the new language. Each row's
    /// Note is composed only in Refresh, so it switches language on the next snapshot.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        foreach (var row in _rows.Values) Format(row);
        RefreshLimits();
        RefreshData();
        base.OnLanguageChanged();
    }

    /// <summary>
    /// Hidden pages skip drawing, so showing the page redraws from the kept snapshot. It also
    /// reloads the limit list and the data figures, which snapshots never refresh.
    /// </summary>
    public Task OnShownAsync()
    {
        _visible = true;
        if (_last is { } s) Refresh(s);
        RefreshLimits();
        RefreshData();
        OnPropertyChanged(nameof(StatusText));
        return Task.CompletedTask;
    }
    public void OnHidden() => _visible = false;

    /// <summary>
    /// Locked checks the AppTraffic feature while CanModify checks AppLimiter; the two are independent of
    /// each other.
    /// </summary>
    public bool Locked => !_s.Features.Allows(Feature.AppTraffic);
    public string LockText => Loc.F("Live.Locked", _s.License.Status.Message);

    private bool CanModify => _s.Facts.IsAdministrator && _s.Features.Allows(Feature.AppLimiter);

    /// <summary>
    /// Checks run in priority order: lock first, then a refused trace, then an engine that is not
    /// running, then lost events. TrafficAvailable counts as refused only when it is exactly false,
    /// so a null value falls through to the next check.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (Locked) return Loc.T("Tray.Locked");
            if (LiveHost.TrafficAvailable == false) return Loc.T("Apps.EtwRefused");
            if (!_s.Traffic.IsRunning) return Loc.T("Apps.Starting");
            // A gap in the Windows log means the figures below miss traffic: say so, instead of
            // making them look trustworthy.
            var lost = _last?.EventsLost ?? 0L;
            return lost > 0 ? Loc.F("Apps.RunningLost", lost) : Loc.T("Apps.Running");
        }
    }

    public bool HasRows => Rows.Count > 0;
    public string TotalsText => _last is null ? "" : Loc.F("Apps.Totals",
        Units.Rate(_last.TotalRecvBps), Units.Rate(_last.TotalSendBps));

    public IReadOnlyList<Choice> SortOptions { get; }
    /// <summary>
    /// A null choice or an unchanged one does nothing; a real change redraws from the last
    /// snapshot.
    /// </summary>
    public Choice SortBy { get => _sort; set { if (value is not null && Set(ref _sort, value) && _last is not null) Refresh(_last); } }
    public string Search
    {
        get => _search;
        // Null is stored as empty, so Refresh can trim the filter without a null check.
        set { if (Set(ref _search, value ?? "") && _last is not null) Refresh(_last); }
    }

    /// <summary>
    /// Merges the snapshot into _rows, updating each app's figures, then filters, sorts and
    /// truncates the stored rows into Rows. Share is an app's total divided by the largest total in
    /// the snapshot, so the busiest app gets a Share of 1. An empty snapshot makes max 0, and the
    /// guard keeps every Share at 0 rather than dividing.
    /// </summary>
    internal void Refresh(PelbeVan.Core.Traffic.TrafficSnapshot snap)
    {
        _last = snap;
        var limited = _s.Limiter.Current().ToDictionary(l => l.ExeName, StringComparer.OrdinalIgnoreCase);
        var max = snap.Apps.Select(a => a.TotalBps).DefaultIfEmpty(0).Max();
        // At most three apps are marked top, and only those whose total reaches 1_000_000, so a
        // quiet machine marks none.
        var top = snap.Apps.Where(a => a.TotalBps >= 1_000_000).OrderByDescending(a => a.TotalBps).Take(3)
            .Select(a => a.App.Key).ToHashSet();

        foreach (var app in snap.Apps)
        {
            // A new key gets its row once; every later snapshot updates that same object.
            if (!_rows.TryGetValue(app.App.Key, out var row)) _rows[app.App.Key] = row = new AppRow(app.App);
            row.Update(app.App);
            row.UpBps = app.SendBps;
            row.DownBps = app.RecvBps;
            row.TotalBps = app.TotalBps;
            row.SessionTotal = app.SessionTotal;
            row.Share = max > 0 ? app.TotalBps / max : 0;
            row.IsTop = top.Contains(app.App.Key);
            row.Exited = app.Exited;
            // Only the non-empty parts are joined with a middle dot. For example, an exited
            // service shows two parts, and an uncapped standard app that is running gets an empty
            // Note.
            row.Note = string.Join(" · ", new[]
            {
                app.App.Kind == AppKind.Service ? Loc.T("Apps.KindService") : app.App.Kind == AppKind.System ? Loc.T("Apps.KindSystem") : "",
                app.Exited ? Loc.T("Apps.Exited") : "",
                app.App.ExeName is not null && limited.TryGetValue(app.App.ExeName, out var l) ? Loc.F("Apps.Limited", LimitRate.Of(l.BitsPerSecond)) : "",
            }.Where(x => x.Length > 0));
            Format(row);
        }

        // Filtering and sorting run over every stored row, including apps absent from this
        // snapshot, whose figures keep their last values.
        IEnumerable<AppRow> rows = _rows.Values;
        var filter = _search.Trim();
        // The display name is matched with the current culture and the key with ordinal
        // comparison, both ignoring case.
        if (filter.Length > 0)
            rows = rows.Where(r => r.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                   || r.Key.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // Values match the SortOptions built in the constructor. Ties on a rate fall back to
        // session volume, and any other value sorts by total rate.
        rows = _sort.Value switch
        {
            1 => rows.OrderByDescending(r => r.DownBps).ThenByDescending(r => r.SessionTotal),
            2 => rows.OrderByDescending(r => r.UpBps).ThenByDescending(r => r.SessionTotal),
            3 => rows.OrderByDescending(r => r.SessionTotal),
            4 => rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderByDescending(r => r.TotalBps).ThenByDescending(r => r.SessionTotal),
        };
        // Only the first 60 rows are shown. The collection is rebuilt only when membership or
        // order differs, so an unchanged order causes no collection changes on a tick.
        var ordered = rows.Take(60).ToList();
        if (!ordered.SequenceEqual(Rows))
        {
            Rows.Clear();
            foreach (var row in ordered) Rows.Add(row);
        }

        // Newly seen apps become selectable in the editor.
        Editor.Picker.SetApps(DetectedApps());
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(TotalsText));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Derives the display strings from the numbers; it runs after every update and on a language
    /// change.
    /// </summary>
    private static void Format(AppRow r)
    {
        r.Up = Units.Rate(r.UpBps);
        r.Down = Units.Rate(r.DownBps);
        r.Volume = Units.Bytes(r.SessionTotal);
    }

    public RelayCommand ResetSessionCommand { get; }

    public bool HasLimitRows => LimitRows.Count > 0;
    public LimitEditor Editor { get; }
    public RelayCommand LimitCommand { get; }
    public AsyncRelayCommand RemoveAllLimitsCommand { get; }

    /// <summary>Rebuilds what this page owns at rest: the limit list, and the wu.limit panel.</summary>
    private void RefreshLimits()
    {
        // Caps are grouped per exe so one exe can carry both a lasting cap and a session cap.
        var applied = _s.Limiter.Current().GroupBy(l => l.ExeName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var configured = _s.LimitList.Items;
        // Rows are the configured entries plus exes with a lasting cap that are not in the list.
        // An exe with only a session cap and no list entry gets no row.
        var exes = configured.Select(i => i.Exe)
            .Concat(applied.Where(a => a.Value.Any(l => !l.Session)).Select(a => a.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var rows = new List<(string Exe, string Name, string? Path, ulong Bps, bool On, string Subtitle)>();
        foreach (var exe in exes)
        {
            var item = configured.FirstOrDefault(i => string.Equals(i.Exe, exe, StringComparison.OrdinalIgnoreCase));
            applied.TryGetValue(exe, out var list);
            // The lasting cap alone sets the switch state (On); a session cap appears in the
            // subtitle only when no lasting cap exists.
            var lasting = list?.FirstOrDefault(l => !l.Session);
            var temporary = list?.FirstOrDefault(l => l.Session);
            var bps = item?.Bps ?? lasting!.BitsPerSecond;   // list item missing => an active limit exists
            // The channel actually carrying the limit, not what the user wants.
            var subtitle = lasting is not null
                ? lasting.BitsPerSecond == bps
                    ? Loc.F("Limit.PcActive", LimitRate.Of(bps))
                    : Loc.F("Limit.PcDiffers", LimitRate.Of(lasting.BitsPerSecond), LimitRate.Of(bps))
                : temporary is not null ? Loc.F("Limit.PcSession", LimitRate.Of(temporary.BitsPerSecond))
                : Loc.T("Limit.PcNone");
            var (name, path) = Identity(exe, item?.DisplayName, item?.ImagePath);
            rows.Add((exe, name, path, bps, lasting is not null, subtitle));
        }
        // Rows are sorted by display name, then Sync brings LimitRows in line, with a factory that
        // wires ToggleAsync and RemoveRowAsync into each new row.
        rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        LimitRowViewModel.Sync(LimitRows, rows,
            exe => new LimitRowViewModel(exe, ToggleAsync, RemoveRowAsync));

        OnPropertyChanged(nameof(HasLimitRows));
        Editor.Picker.SetApps(DetectedApps());
        RefreshWu();
        Requery();
    }

    private (string Name, string? Path) Identity(string exe, string? savedName, string? savedPath)
    {
        // Only stored rows are searched, so an app not seen since start falls back to the saved
        // values.
        var detected = _rows.Values.Select(r => r.App).FirstOrDefault(a => string.Equals(a.ExeName, exe, StringComparison.OrdinalIgnoreCase));
        // What is detected right now wins; the saved name, then the file name, are the fallbacks.
        return (detected?.DisplayName ?? savedName ?? Path.GetFileNameWithoutExtension(exe),
                detected?.ImagePath ?? savedPath);
    }

    /// <summary>
    /// Only standard apps with a known exe name are offered; services and system entries cannot be
    /// picked.
    /// </summary>
    private IEnumerable<AppChoice> DetectedApps() => _rows.Values.Select(r => r.App)
        .Where(a => a.ExeName is not null && a.Kind == AppKind.Program).Select(a => new AppChoice(a.ExeName!, a.DisplayName, a.ImagePath));

    private bool _busy;
    /// <summary>
    /// When set, it replaces ConnectionCost.Current in RefreshData.
    /// </summary>
    internal static Func<PelbeVan.Core.Traffic.ConnectionCost.Cost>? CostOverride;

    /// <summary>
    /// Wraps every cap change. _busy blocks the commands that test it until the work ends. The
    /// finally block runs even when the work fails or is cancelled, so the page always re-reads
    /// what is applied and the shell is notified.
    /// </summary>
    private async Task Busy(Func<Task> work)
    {
        _busy = true;
        Requery();
        try { await work(); }
        finally { _busy = false; RefreshLimits(); if (_last is not null) Refresh(_last); _shell.NotifyChanged(); }
    }

    /// <summary>
    /// Shows a recap of the cap and returns whether the user chose Apply; every path that sets a
    /// cap passes through it first.
    /// </summary>
    private static bool ConfirmLimit(string name, string exe, ulong bps) => Dialogs.Recap(new RecapContent(
        Loc.F("Limit.ConfirmTitle", name, LimitRate.Of(bps)), Loc.T("Limit.ConfirmIntro"),
        [new RecapSection(Loc.T("Limit.ConfirmHeader"),
            [Loc.F("Limit.Line1", exe, LimitRate.Of(bps)), Loc.T("Limit.Line2"),
             Loc.T("Limit.Line3"), Loc.T("Limit.Line4")])],
        Loc.T("Limit.ConfirmNote"), ConfirmText: Loc.T("Limit.Apply")));

    /// <summary>
    /// Switching a row off removes its cap with no confirmation and no CanModify check. Switching
    /// it on needs CanModify and a confirmation, then applies the row's rate. Limiter calls run
    /// through Task.Run, off the calling thread.
    /// </summary>
    private Task ToggleAsync(LimitRowViewModel row) => Busy(async () =>
    {
        if (row.IsOn)
        {
            var result = await Task.Run(() => _s.Limiter.RemoveAsync(row.Exe));
            _shell.Status(result.Messages.FirstOrDefault() ?? Text.Empty);
            return;  // removing only takes the caps off: the entry stays in the list
        }
        if (!CanModify) return;
        if (!ConfirmLimit(row.Name, row.Exe, row.Bps)) { _shell.Status(Text.Of("Limit.Cancelled")); return; }
        var set = await Task.Run(() => _s.Limiter.SetAsync(row.Exe, row.Bps));
        _shell.Status(set.Messages.FirstOrDefault() ?? Text.Empty);
    });

    private Task RemoveRowAsync(LimitRowViewModel row) => Busy(async () =>
    {
        // Gone from the list means gone from the computer: this has to take the cap off what
        // is applied, otherwise the row would vanish and the limit would carry on silently.
        if (_s.Limiter.Current().Any(l => !l.Session && string.Equals(l.ExeName, row.Exe, StringComparison.OrdinalIgnoreCase)))
        {
            var removed = await Task.Run(() => _s.Limiter.RemoveAsync(row.Exe));
            if (!removed.Success) { _shell.Status(removed.Messages.FirstOrDefault() ?? Text.Empty); return; }
        }
        // The list is cloned, edited and saved whole. If a lasting cap exists and removing it
        // fails, the method returns before this point, so the entry stays and still matches what
        // is applied.
        var list = _s.LimitList.Clone();
        list.Items.RemoveAll(i => string.Equals(i.Exe, row.Exe, StringComparison.OrdinalIgnoreCase));
        _s.SaveLimitList(list);
        _shell.Status(Text.Of("Limit.RowRemoved", row.Name));
    });

    private Task AddToListAsync(AppChoice app, ulong bps) => Busy(async () =>
    {
        var active = _s.Limiter.Current().FirstOrDefault(l => !l.Session
            && string.Equals(l.ExeName, app.Exe, StringComparison.OrdinalIgnoreCase));
        // Changing the value of what is already limited is a change of behaviour: it gets asked.
        // Adding a new entry to the list isn't -- nothing changes until the user presses the switch.
        if (active is not null && active.BitsPerSecond != bps)
        {
            if (!ConfirmLimit(app.Name, app.Exe, bps)) { _shell.Status(Text.Of("Limit.Cancelled")); return; }
            var set = await Task.Run(() => _s.Limiter.SetAsync(app.Exe, bps));
            if (!set.Success) { _shell.Status(set.Messages.FirstOrDefault() ?? Text.Empty); return; }
        }
        // Any existing entry for the exe is replaced, so the list holds at most one entry per exe.
        // A new entry is saved without applying anything.
        var list = _s.LimitList.Clone();
        list.Items.RemoveAll(i => string.Equals(i.Exe, app.Exe, StringComparison.OrdinalIgnoreCase));
        list.Items.Add(new ConfiguredLimit { Exe = app.Exe, Bps = bps, DisplayName = app.Name, ImagePath = app.ImagePath });
        _s.SaveLimitList(list);
        // The status says Updated whenever a lasting cap existed, even when its rate already
        // equalled bps and nothing was reapplied.
        _shell.Status(active is not null ? Text.Of("Limit.Updated", app.Name, LimitRate.Of(bps))
            : Text.Of("Limit.AddedInactive", app.Name, LimitRate.Of(bps)));
    });

    private void OpenEditorFor(AppRow? row)
    {
        // A row without an exe name does nothing; otherwise the editor opens preselected on the
        // saved rate, if there is one.
        if (row?.App.ExeName is not { } exe) return;
        var item = _s.LimitList.Items.FirstOrDefault(i => string.Equals(i.Exe, exe, StringComparison.OrdinalIgnoreCase));
        Editor.Picker.SetApps(DetectedApps());
        Editor.Open(new AppChoice(exe, row.Name, row.App.ImagePath), item?.Bps);
    }

    private Task RemoveAllAsync() => Busy(async () =>
    {
        var result = await Task.Run(() => _s.Limiter.RemoveAllAsync());
        // The list is cleared only when every cap came off, so a partial failure leaves the
        // entries to retry.
        if (result.Success) _s.SaveLimitList(new LimitList());
        _shell.Status(result.Messages.FirstOrDefault() ?? Text.Empty);
    });

    public RatePicker WuPicker { get; }
    public string WuStateText { get; private set; } = "";
    public bool WuIsOn => _s.WuLimit.IsSetByPelbeVan;
    public string WuSwitchText => Loc.T(WuIsOn ? "Limit.On" : "Limit.Off");
    public string WuToggleName => Loc.F("WuLimit.ToggleName",
        WuPicker.SelectedBps is { } b ? LimitRate.Of(b).ToString() : Loc.T("Limit.NoneSelected"), WuSwitchText);
    private string _wuError = "";
    public string WuError { get => _wuError; private set => Set(ref _wuError, value); }
    /// <summary>
    /// The comparison is made in kilobytes per second, the unit in which the cap is set and read.
    /// Two rates that round to the same kilobyte count therefore do not enable apply.
    /// </summary>
    public bool WuCanApplyNew => WuIsOn && WuPicker.SelectedBps is { } bps
        && (WuActiveBps is not { } active || LimitRate.ToKilobytesPerSecond(bps) != LimitRate.ToKilobytesPerSecond(active));
    public string WuApplyNewText => WuPicker.SelectedBps is { } b ? Loc.F("WuLimit.ApplyNew", LimitRate.Of(b)) : "";
    public AsyncRelayCommand WuToggleCommand { get; }
    public AsyncRelayCommand WuApplyNewCommand { get; }

    /// <summary>
    /// Reads the cap whoever set it; the first value wins over the second, and a missing or
    /// non-positive value means none.
    /// </summary>
    private ulong? WuActiveBps
    {
        get
        {
            var (background, foreground) = _s.WuLimit.Current();
            if ((background ?? foreground) is not { } kb || kb <= 0) return null;
            return LimitRate.FromKilobytesPerSecond(kb);
        }
    }

    /// <summary>
    /// The WuLimit properties are computed getters that raise nothing themselves, so each one is
    /// re-raised here. Having a selection clears a pending need-a-value error.
    /// </summary>
    private void RefreshWu()
    {
        WuStateText = WuActiveBps is { } bps
            ? Loc.F(_s.WuLimit.IsSetByPelbeVan ? "WuLimit.StatePelbeVan" : "WuLimit.StateOther", LimitRate.Of(bps))
            : Loc.T("WuLimit.StateNone");
        if (WuPicker.HasSelection) WuError = "";
        OnPropertyChanged(nameof(WuStateText));
        OnPropertyChanged(nameof(WuIsOn));
        OnPropertyChanged(nameof(WuSwitchText));
        OnPropertyChanged(nameof(WuToggleName));
        OnPropertyChanged(nameof(WuCanApplyNew));
        OnPropertyChanged(nameof(WuApplyNewText));
    }

    /// <summary>
    /// When on, it reverts the wu.limit tweak; when off, it sets a cap from the picker. RefreshWu
    /// runs in finally, so the switch shows the real state even after an error or a cancel.
    /// </summary>
    private async Task WuToggleAsync()
    {
        try
        {
            if (WuIsOn) await Busy(async () =>
            {
                var result = await Task.Run(() => _s.Tweaks.RevertAsync("wu.limit"));
                _shell.Status(result.Success ? Text.Of("WuLimit.Removed") : result.Messages.FirstOrDefault() ?? Text.Empty);
            });
            else await SetWuAsync();
        }
        finally { RefreshWu(); }
    }

    private Task SetWuAsync()
    {
        // With nothing selected it sets the error and returns without Busy, so no dialog appears
        // and no refresh happens.
        if (WuPicker.SelectedBps is not { } bps) { WuError = Loc.T("Limit.NeedValue"); RefreshWu(); return Task.CompletedTask; }
        WuError = "";
        return Busy(async () =>
        {
            // The cap is applied as a kilobyte count; the recap shows both that count and the rate
            // it came from.
            var kb = LimitRate.ToKilobytesPerSecond(bps);
            if (!Dialogs.Recap(new RecapContent(
                    Loc.F("WuLimit.ConfirmTitle", LimitRate.Of(bps)), Loc.T("WuLimit.ConfirmIntro"),
                    [new RecapSection(Loc.T("Limit.ConfirmHeader"),
                        [Loc.F("WuLimit.Line1", kb, LimitRate.Of(bps)), Loc.T("WuLimit.Line2"), Loc.T("WuLimit.Line3")])],
                    Loc.T("WuLimit.ConfirmNote"), ConfirmText: Loc.T("Limit.Apply"))))
            {
                _shell.Status(Text.Of("Limit.Cancelled")); return;
            }
            // The earlier steps are exclusions: a step must not undo what another has done.
            if (_s.Delivery.Pending) await Task.Run(() => _s.Delivery.RestoreAsync());
            var result = await Task.Run(() => _s.WuLimit.SetAsync(kb));
            _shell.Status(result.Messages.FirstOrDefault() ?? Text.Empty);
        });
    }

    private string _dataToday = "", _dataPeriod = "", _dataPeriodLabel = "", _meteredText = "";
    public string DataTodayText { get => _dataToday; private set => Set(ref _dataToday, value); }
    public string DataPeriodText { get => _dataPeriod; private set => Set(ref _dataPeriod, value); }
    public string DataPeriodLabel { get => _dataPeriodLabel; private set => Set(ref _dataPeriodLabel, value); }
    public string MeteredText { get => _meteredText; private set => Set(ref _meteredText, value); }
    public bool DataLocked => !_s.Features.Allows(Feature.DataUsage);
    private string _quotaText = "", _resetDayText = "1", _quotaError = "";
    public string QuotaText { get => _quotaText; set => Set(ref _quotaText, value); }
    public string ResetDayText { get => _resetDayText; set => Set(ref _resetDayText, value); }
    public string QuotaError { get => _quotaError; private set => Set(ref _quotaError, value); }
    public ObservableCollection<string> DataByAdapter { get; } = [];
    public RelayCommand ApplyQuotaCommand { get; }

    /// <summary>
    /// Rebuilds the data texts from the usage summary. Any exception is logged and leaves the
    /// earlier texts in place, though the adapter lines may already be cleared. The quota percent
    /// is 100 times the period total over the quota in bytes: for example, 25_000_000_000 against a
    /// quota of 50 gives 50.
    /// </summary>
    private void RefreshData()
    {
        try
        {
            var settings = _s.MonitorSettings;
            var summary = _s.DataUsage.Summarize(settings.DataResetDay);
            DataTodayText = Loc.F("Data.Today", Units.Bytes(summary.TodayReceived), Units.Bytes(summary.TodaySent));
            DataPeriodLabel = Loc.F("Data.PeriodSince", summary.PeriodStart.ToString("d", Loc.Culture));
            DataPeriodText = settings.DataQuotaGb > 0
                ? Loc.F("Data.PeriodQuota", Units.Bytes(summary.PeriodTotal), settings.DataQuotaGb,
                        100L * summary.PeriodTotal / (settings.DataQuotaGb * 1_000_000_000.0))
                : Loc.F("Data.Period", Units.Bytes(summary.PeriodTotal), Units.Bytes(summary.PeriodReceived), Units.Bytes(summary.PeriodSent));
            DataByAdapter.Clear();
            foreach (var (name, received, sent) in summary.PeriodByAdapter)
                DataByAdapter.Add(Loc.F("Data.AdapterLine", name, Units.Bytes(received + sent)));
            // Metered wins, Unknown gets its own text, and only a known unmetered cost shows
            // NotMetered.
            var cost = (CostOverride ?? ConnectionCost.Current)();
            MeteredText = Loc.T(ConnectionCost.IsMetered(cost) ? "Data.Metered"
                : cost == ConnectionCost.Cost.Unknown ? "Data.CostUnknown" : "Data.NotMetered");
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>
    /// A blank quota saves 0, meaning no quota. Otherwise it must parse in the UI culture and lie
    /// between 0 and 100_000, so "2,5" is 2.5 under a comma-decimal culture. The reset day must be
    /// 1 to 28, a day every month has. Nothing is saved unless both values pass.
    /// </summary>
    private void ApplyQuota()
    {
        double quota = 0;
        var text = (_quotaText ?? "").Trim();
        if (text.Length > 0 && (!double.TryParse(text, System.Globalization.NumberStyles.Float, Loc.Culture, out quota) || quota is < 0 or > 100_000))
        { QuotaError = Loc.T("Data.QuotaInvalid"); return; }
        if (!int.TryParse((_resetDayText ?? "").Trim(), out var day) || day is < 1 or > 28)
        { QuotaError = Loc.T("Data.ResetDayInvalid"); return; }
        QuotaError = "";
        var settings = _s.MonitorSettings.Clone();
        settings.DataQuotaGb = quota;
        settings.DataResetDay = day;
        _s.SaveMonitorSettings(settings);
        RefreshData();
        _shell.Status(Text.Of("Data.Saved"));
    }
}
