using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Games;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Pc;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// The PC check page: the PC's facts, the findings of the PC and network checkups by priority with
/// their steps, links and sources, what changed since the last fix, the startup programs with their
/// disable action, and "let the game levers do it".
/// </summary>
public sealed class PcCheckViewModel : ObservableObject, IPage
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    private bool _busy;
    private IReadOnlyList<PcInfoRow> _info = [];
    private string _countsText = "";
    private IReadOnlyList<CheckupItem> _items = [];

    public PcCheckViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !_busy);
        OpenLinkCommand = new RelayCommand(p => OpenLink(p as PcFindingRow), p => p is PcFindingRow { HasLink: true });
        OpenSourceCommand = new RelayCommand(p => OpenSource(p as PcFindingRow), p => p is PcFindingRow { HasSourceUrl: true });
        ActionCommand = new AsyncRelayCommand(p => ActAsync(p as PcFindingRow), p => p is PcFindingRow { HasAction: true } && !_busy);
        DisableStartupCommand = new AsyncRelayCommand(p => DisableStartupAsync(p as StartupRow),
            p => p is StartupRow && _s.Facts.IsAdministrator && !_busy);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenLinkCommand { get; }
    public RelayCommand OpenSourceCommand { get; }
    public AsyncRelayCommand ActionCommand { get; }
    public AsyncRelayCommand DisableStartupCommand { get; }

    public Task OnShownAsync() => RefreshAsync();

    public bool IsBusy => _busy;

    /// <summary>PC name, CPU, GPUs, memory, display, Windows.</summary>
    public IReadOnlyList<PcInfoRow> Info { get => _info; private set => Set(ref _info, value); }

    public ObservableCollection<PcFindingRow> Findings { get; } = [];

    /// <summary>"High 2 · Medium 1 · Low 3": what is left to do.</summary>
    public string CountsText { get => _countsText; private set => Set(ref _countsText, value); }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var (profile, items, rows) = await Task.Run(Read);
            _items = items;
            Info = InfoRows(profile);
            var (high, medium, low) = CheckupList.ToDoCounts(items);
            CountsText = Loc.F("Pc.Counts", high, medium, low);
            Findings.Clear();
            foreach (var row in rows) Findings.Add(row);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            _shell.Status(Text.Of("Common.Failed"));
        }
        finally
        {
            _busy = false;
            OnPropertyChanged(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Off the UI thread: probes, both checkups merged, the fix history updated, and the rows with
    /// what changed since each fix (the played games read once for all of them).
    /// </summary>
    private (PcProfile Profile, IReadOnlyList<CheckupItem> Items, List<PcFindingRow> Rows) Read()
    {
        var now = DateTime.UtcNow;
        var profile = _s.PcProbe.ReadQuick();
        var facts = _s.CheckupProbe.Read();
        var plan = PcLeverPlan.Decide(new PcLeverInputs
        {
            Profile = profile,
            OnBattery = profile.OnBattery,
            WindowsBuild = _s.Facts.WindowsBuild,
            IsAdministrator = _s.Facts.IsAdministrator,
            SameAccountAsSession = _s.SessionAccount.SameAsSessionUser(),
            ExePathKnown = true,
        });
        var games = _s.GameSettings;
        // The levers act only where the licence allows the game profile (GameHost.Enabled).
        var licensed = _s.Features.Allows(Feature.GameProfile);
        var pc = PcCheckup.Build(new PcCheckupInputs
        {
            Profile = profile,
            NowUtc = now,
            PcLeversConsent = licensed && games.PcLevers,
            LeverPlan = plan,
            Facts = facts,
            LastGameThrottle = _s.LastThrottle,
            GameConfig = GameConfigAdvice.Builtin().Evaluate(null, _s.GameConfigReader, profile.DedicatedGpu?.Vendor ?? ""),
        });

        IReadOnlyList<CheckupItem> net = [];
        try
        {
            net = NetCheckup.Build(new NetCheckupInput(now, _s.LastConnectionReport, _s.SpeedHistory.Items,
                _s.WifiLever.OnWifi(), _s.Wifi.Read(), licensed && games.NetLevers, games.NetDscp, _s.WuLimit.Status));
        }
        catch (Exception ex) { App.LogError(ex); }

        var items = CheckupList.Merge(pc, net);
        _s.CheckupHistory.Update(items, now);

        IReadOnlyList<StartupRow> programs = [];
        try
        {
            programs = (_s.StartupSource?.List() ?? [])
                .Where(e => e.Enabled && !StartupPrograms.IsWindowsOwn(e.Name))
                .Select(e => new StartupRow(FriendlyName(e), e))
                .ToList();
        }
        catch (Exception ex) { App.LogError(ex); }
        var sessions = new Lazy<IReadOnlyList<GameSummary>>(() => _s.History.GetGameSessions(50));
        return (profile, items, items.Select(i => Row(i, licensed, programs, sessions)).ToList());
    }

    private static string FriendlyName(StartupEntry e)
    {
        var n = System.IO.Path.GetFileNameWithoutExtension(e.Name.Trim());
        return n.Length > 0 ? char.ToUpper(n[0], Loc.Culture) + n[1..] : e.Name;
    }

    private List<PcInfoRow> InfoRows(PcProfile p)
    {
        var rows = new List<PcInfoRow>
        {
            new(Loc.T("Pc.Name"), Environment.MachineName),
            new(Loc.T("About.Cpu"), p.CpuName.Length > 0 ? Loc.F("Pc.CpuValue", p.CpuName, p.LogicalCores) : _s.Facts.CpuName),
        };
        foreach (var g in p.Gpus) rows.Add(new(Loc.T("About.Gpu"), g.Name));
        var ram = p.Ram.Sum(m => m.Bytes);
        rows.Add(new(Loc.T("About.Memory"), Units.Bytes(ram > 0 ? ram : _s.Facts.TotalRamBytes)));
        if (p.Display is { } d)
            rows.Add(new(Loc.T("Pc.Display"), Loc.F("Pc.DisplayValue", d.Width, d.Height, d.CurrentHz, d.MaxHzSameResolution)));
        rows.Add(new(Loc.T("About.System"), _s.Facts.WindowsName + " (" + _s.Facts.WindowsBuild + ")"));
        return rows;
    }

    private PcFindingRow Row(CheckupItem item, bool licensed, IReadOnlyList<StartupRow> programs, Lazy<IReadOnlyList<GameSummary>> sessions)
    {
        var stateKey = item.State switch
        {
            CheckupState.ToDo => item.Impact == CheckupImpact.High ? "Bad" : "Warn",
            CheckupState.AutoInGame => "Accent",
            CheckupState.Ok => "Good",
            _ => "Idle",
        };
        var measured = item.Source == PcCheckup.Measured;
        var sourceUrl = !measured && item.Source is { } src && Uri.TryCreate(src, UriKind.Absolute, out var u)
                        && u.Scheme is "https" or "http" ? src : null;
        var sourceText = measured ? Loc.T("Pc.SourceMeasured") : sourceUrl is not null ? Loc.T("Pc.SourceLink") : "";
        var steps = item.Steps.Select(s => s.ToString()).ToList();
        // The step that hands the fix to the game-mode levers, wherever it stands, becomes a button
        // where the licence allows the game profile.
        var leverStep = licensed && item.Steps.Any(s => s.Key is PcCheckup.UseGameModeKey or "Checkup.Net.Step.EnableNetLevers");
        var tag = Loc.T("Pc.Impact." + item.Impact) + " · " + Loc.T("Pc.Area." + item.Area);
        return new PcFindingRow(item.Id, item.Title.ToString(), item.Detail.ToString(), tag,
            item.State == CheckupState.AutoInGame, item.Link, sourceText, sourceUrl, steps, stateKey,
            FixText(item, sessions), leverStep && item.State == CheckupState.ToDo ? Loc.T("Pc.UseLevers") : null,
            item.Id == PcCheckup.StartupId ? programs : null);
    }

    /// <summary>What changed in the games played since this finding was last fixed; null when never fixed.</summary>
    private string? FixText(CheckupItem item, Lazy<IReadOnlyList<GameSummary>> played)
    {
        if (_s.CheckupHistory.LastFix(item.Id) is not { } fix) return null;
        var date = fix.FixedUtc.ToLocalTime().ToString("d", Loc.Culture);
        try
        {
            var sessions = played.Value;
            var network = item.Area == CheckupArea.Network;
            var values = network
                ? sessions.Where(g => g.MedianMs is not null).Select(g => new SessionValue(g.StartUtc, g.MedianMs!.Value))
                : sessions.Select(g => (g.StartUtc, Low1: _s.FrameStats.SessionAt(g.StartUtc)?.Low1Fps))
                    .Where(x => x.Low1 is not null).Select(x => new SessionValue(x.StartUtc, x.Low1!.Value));
            var cmp = FixImpact.Compare(values.ToList(), fix.FixedUtc, higherIsBetter: !network,
                network ? FixImpact.PingMinPct : FixImpact.Low1MinPct, fix.LastToDoUtc);
            var pct = (cmp.ChangePct ?? 0).ToString("+0.#;−0.#;0", Loc.Culture);
            return Loc.F("Pc.Fix." + cmp.Verdict, date, pct);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return Loc.F("Pc.Fix.TooFewData", date, "");
        }
    }

    private void OpenLink(PcFindingRow? row)
    {
        if (row?.Link is not { } link) return;
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (Exception ex) { App.LogError(ex); _shell.Status(Text.Of("Link.BrowserFailed")); }
    }

    private void OpenSource(PcFindingRow? row)
    {
        try
        {
            var opened = WebLink.TryOpen(row?.SourceUrl, uri =>
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false }));
            if (!opened) _shell.Status(Text.Of("Link.BrowserFailed"));
        }
        catch (Exception ex) { App.LogError(ex); _shell.Status(Text.Of("Link.BrowserFailed")); }
    }

    /// <summary>Turns on the game-mode levers (PC or network, after their consent), then checks again.</summary>
    private async Task ActAsync(PcFindingRow? row)
    {
        if (row is null) return;
        var item = _items.FirstOrDefault(i => i.Id == row.Id);
        var network = item?.Area == CheckupArea.Network;
        var done = network ? GameModeConsent.EnableNet(_s) : GameModeConsent.EnablePc(_s);
        if (!done) { _shell.Status(Text.Of("Limit.Cancelled")); return; }
        _shell.NotifyChanged();
        await RefreshAsync();
    }

    /// <summary>Disables one startup program (journaled, restorable from Backups).</summary>
    private async Task DisableStartupAsync(StartupRow? row)
    {
        if (row is null || _s.StartupControl is not { } control) return;
        var r = await Task.Run(() => control.DisableAsync(row.Entry));
        _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
        _shell.NotifyChanged();
        await RefreshAsync();
    }

    protected override void OnLanguageChanged()
    {
        // Rows are plain text: read again in the new language.
        if (!_busy && Findings.Count > 0) _ = RefreshAsync();
        base.OnLanguageChanged();
    }
}
