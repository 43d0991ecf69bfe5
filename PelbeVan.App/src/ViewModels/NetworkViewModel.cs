/*
 * Backs the network page. It shows network tweaks split into a basic group and an advanced group,
 * applies what the user selected, and benchmarks DNS providers so the fastest can be applied or
 * reverted. OnShownAsync reads network tweak statuses off the UI thread and refreshes both groups
 * from that one snapshot; it also runs whenever the shell raises StateChanged. ApplyAsync checks
 * first for tweaks that drop the connection and offers a restore point, then applies the basic
 * group before the advanced one. BenchmarkAsync fills _results and _ranked, which RebuildRows, the
 * status text and ApplyBestDnsAsync all read afterwards.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;

namespace PelbeVan.App.ViewModels;

public sealed class NetworkViewModel : ObservableObject, IPage
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    private bool _benchmarking;
    private RelayCommand? _verify;

    private bool _showAdvanced;
    private RelayCommand? _toggleAdvanced;
    /// <summary>
    /// Stays false until a before-report exists; ApplyAsync raises it again after applying.
    /// </summary>
    public bool CanVerify => _s.BeforeReport != null;
    public RelayCommand VerifyEffectCommand =>
        _verify ??= new RelayCommand(() =>
        {
            _shell.Selected = _shell.NavItems.First(n => n.Page is DashboardViewModel);
            _shell.Status(Text.Of("Verify.RunCheck"));
        });

    public bool ShowAdvanced
    {
        get => _showAdvanced;
        // The toggle label depends on this flag, so it is re-raised only when the value actually
        // changes.
        set { if (Set(ref _showAdvanced, value)) OnPropertyChanged(nameof(AdvancedToggleText)); }
    }

    public string AdvancedToggleText => Loc.T(_showAdvanced ? "Adv.Hide" : "Adv.Show");

    public RelayCommand ToggleAdvancedCommand =>
        _toggleAdvanced ??= new RelayCommand(() => ShowAdvanced = !ShowAdvanced);

public NetworkViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;

        // The two filters are opposites, so each network item lands in exactly one of Group or
        // Advanced.
        Group = new TweakGroup(services, TweakCategory.Network, hideUnsupported: true,
            filter: i => !i.Advanced);
        // PendingText sums both groups, and the requery lets ApplyCommand re-check whether it can
        // run.
        Group.PendingChanged += () =>
        {
            OnPropertyChanged(nameof(Group));
            OnPropertyChanged(nameof(PendingText));
            CommandManager.InvalidateRequerySuggested();
        };

        Advanced = new TweakGroup(services, TweakCategory.Network, hideUnsupported: true,
            filter: i => i.Advanced);
        Advanced.PendingChanged += () =>
        {
            OnPropertyChanged(nameof(Advanced));
            OnPropertyChanged(nameof(PendingText));
            CommandManager.InvalidateRequerySuggested();
        };

        // With the license locked, Apply stays enabled only while neither group has
        // HasPendingApply set.
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, () =>
            (Group.HasPending || Advanced.HasPending) && _shell.IsAdmin &&
            (!_shell.LicenseLocked || (!Group.HasPendingApply && !Advanced.HasPendingApply)));
        // Recommended selects items only in the basic group.
        RecommendedCommand = new RelayCommand(Group.SelectRecommended);
        ResetSelectionCommand = new RelayCommand(() => { Group.ResetSelection(); Advanced.ResetSelection(); });
        BenchmarkCommand = new AsyncRelayCommand(BenchmarkAsync, () => !_benchmarking);
        // _ranked is empty until a benchmark has found at least one known provider that answered.
        ApplyBestDnsCommand = new AsyncRelayCommand(ApplyBestDnsAsync,
            () => _ranked.Count > 0 && _shell.IsAdmin && !_shell.LicenseLocked);
        RevertDnsCommand = new AsyncRelayCommand(RevertDnsAsync, () => DnsActive && _shell.IsAdmin);
        FlushDnsCommand = new AsyncRelayCommand(FlushDnsAsync);

        // The returned task is discarded, so nothing here waits for the refresh or sees its
        // exceptions.
        _shell.StateChanged += () => _ = OnShownAsync();
    }

    public TweakGroup Group { get; }
    public TweakGroup Advanced { get; }

    protected override void OnLanguageChanged()
    {
        // The DNS rows hold localized text, so they are rebuilt before the base class raises its
        // change notifications.
        RebuildRows();
        base.OnLanguageChanged();
    }

    /// <summary>
    /// For example, two pending items in Group and one in Advanced give Pending.Many with 3.
    /// </summary>
    public string PendingText => (Group.PendingCount + Advanced.PendingCount) switch
    {
        0 => Loc.T("Pending.None"),
        1 => Loc.T("Pending.One"),
        var n => Loc.F("Pending.Many", n),
    };

    public ShellViewModel Shell => _shell;
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand RecommendedCommand { get; }
    public RelayCommand ResetSelectionCommand { get; }

    public AsyncRelayCommand BenchmarkCommand { get; }
    public AsyncRelayCommand ApplyBestDnsCommand { get; }
    public AsyncRelayCommand RevertDnsCommand { get; }
    public AsyncRelayCommand FlushDnsCommand { get; }

    public bool IsBenchmarking
    {
        get => _benchmarking;
        private set { if (Set(ref _benchmarking, value)) OnPropertyChanged(nameof(IsNotBenchmarking)); }
    }
    public bool IsNotBenchmarking => !_benchmarking;

    private Text _dnsStatus = Text.Empty;

    public string DnsStatus => _dnsStatus.ToString();

    private void SetDnsStatus(Text t)
    {
        _dnsStatus = t;
        OnPropertyChanged(nameof(DnsStatus));
    }

    private string _dnsBestText = "";
    public string DnsBestText { get => _dnsBestText; private set => Set(ref _dnsBestText, value); }

    private bool _dnsActive;
    public bool DnsActive { get => _dnsActive; private set => Set(ref _dnsActive, value); }

    public bool HasDnsRows => DnsRows.Count > 0;
    public ObservableCollection<DnsRow> DnsRows { get; } = new();

    private readonly List<(DnsProvider, double)> _ranked = new();
    private readonly List<(DnsProvider?, string, DnsBenchResult)> _results = new();


    public async Task OnShownAsync()
    {
        // Only Network-category statuses are fetched; both groups refresh from this same list.
        var statuses = await Task.Run(() => _s.Tweaks.GetStatusAsync(default, i => i.Category == TweakCategory.Network));
        await Group.RefreshAsync(statuses);
        await Advanced.RefreshAsync(statuses);
        DnsActive = _s.Dns.IsApplied;
    }


    /// <summary>
    /// Any id with the "nic." prefix, plus the five advanced ids listed, counts as one that
    /// interrupts connectivity while it is applied.
    /// </summary>
    public static bool CutsConnection(string id)
    {
        return id.StartsWith("nic.", StringComparison.Ordinal) ||
               id is "adv.rsc" or "adv.lso" or "adv.flow" or "adv.buffers" or "adv.ipv6";
    }

    private async Task ApplyAsync()
    {
        // If any pending item would cut the connection, applying is refused while a game is
        // running; otherwise the user must confirm.
        if (Group.PendingIds.Concat(Advanced.PendingIds).Any(CutsConnection))
        {
            if (GameHost.Instance?.InGame != null)
            {
                _shell.Status(Text.Of("Net.NicInGame"));
                return;
            }

            if (!Dialogs.Confirm(Loc.T("Net.NicCutConfirm"), "PelbeVan"))
                return;
        }
        // Pending advanced applies always go through the automatic restore point; basic-only
        // applies get the proposal instead. A false result from either prompt cancels the whole
        // apply.
        if (Advanced.HasPendingApply)
        {
            if (!await RestorePointPrompt.AutoAsync(_s, _shell)) return;
        }
        else if (Group.HasPendingApply && !await RestorePointPrompt.ProposeAsync(_s, _shell))
        {
            return;
        }

        // Captured before the apply steps run, so it reflects the selection the user confirmed.
        bool changing = Group.HasPendingApply || Advanced.HasPendingApply;

        await _shell.RunBusyAsync(Text.Of("Net.Applying"), async () =>
        {
            var progress = new Progress<Text>(_shell.Status);
            // Both groups report into the shell status through the same progress object.
            // OnShownAsync then re-reads the real state so the rows match what was applied.
            var r = await Group.ApplyPendingAsync(progress);
            var a = await Advanced.ApplyPendingAsync(progress);
            await OnShownAsync();
            bool allOk = r.Success && a.Success;

            bool hasBaseline = _s.LastConnectionReport != null;
            // The baseline is saved only when a connection report exists, applies were pending,
            // and at least one group succeeded.
            if (hasBaseline && changing && (r.Success || a.Success))
                _s.SaveBaseline();

            _shell.Status(allOk
                ? Text.Of(hasBaseline ? "Net.UpdatedVerify" : "Net.UpdatedNoBaseline")
                : r.Messages.Concat(a.Messages).FirstOrDefault() ?? Text.Of("Op.OneFailed"));
            OnPropertyChanged(nameof(CanVerify));
            _shell.NotifyChanged();
        });
    }

    private async Task BenchmarkAsync()
    {
        IsBenchmarking = true;
        DnsRows.Clear();
        _results.Clear();
        _ranked.Clear();
        DnsBestText = "";
        SetDnsStatus(Text.Of("Dns.Measuring"));
        OnPropertyChanged(nameof(HasDnsRows));

        try
        {
            var bench = new DnsBenchmark();

            // Picks the first IPv4 DNS server on the active physical adapters.
            var current = _s.Facts.GetAdapters().ActivePhysical()
                .SelectMany(a => a.DnsServers ?? [])
                .FirstOrDefault(x => System.Net.IPAddress.TryParse(x, out var ip)
                                     && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            // The current server is measured separately only when it is not one of the known
            // providers, so no address is measured twice.
            if (current != null && !DnsProviders.All.Any(p => p.Primary == current || p.Secondary == current))
            {
                var res = await bench.MeasureAsync("Current", System.Net.IPAddress.Parse(current));
                _results.Add((null, current, res));
            }

            // Providers are measured one after another, using their primary address only.
            foreach (var p in DnsProviders.All)
            {
                var res = await bench.MeasureAsync(p.Name, System.Net.IPAddress.Parse(p.Primary));
                _results.Add((p, p.Primary, res));
            }

            // Usable results are sorted fastest first. _ranked takes only known providers, so the
            // unnamed current server can never become the one ApplyBestDns applies.
            var ordered = _results.Where(x => x.Item3.Usable).OrderBy(x => x.Item3.MedianMs).ToList();
            foreach (var r in ordered.Where(x => x.Item1 != null))
                _ranked.Add((r.Item1!, r.Item3.MedianMs));
            RebuildRows();

            if (ordered.Count == 0)
            {
                SetDnsStatus(Text.Of("Dns.NoneAnswered"));
                return;
            }

            var best = _ranked.FirstOrDefault();
            var currentP = _results.FirstOrDefault(x => x.Item1 == null);
            if (best.Item1 != null)
            {
                DnsBestText = best.Item1.Name;
                // The current server counts as fast if it is within 10% of the best: with a best
                // of 20 ms, up to 22 ms qualifies. When the current server was not measured,
                // currentP is the default tuple, and its null Item3 fails the pattern.
                SetDnsStatus(currentP.Item3 is { Usable: true } && currentP.Item3.MedianMs <= best.Item2 * 1.10
                    ? Text.Of("Dns.CurrentIsFast")
                    : Text.Of("Dns.Fastest", best.Item1.Name, best.Item2));
            }
        }
        finally
        {
            // Runs even after an early return or an exception, so the busy flag clears and the
            // Benchmark and ApplyBestDns commands re-check whether they can run.
            IsBenchmarking = false;
            OnPropertyChanged(nameof(HasDnsRows));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void RebuildRows()
    {
        DnsRows.Clear();
        var usable = _results.Where(x => x.Item3.Usable).ToList();
        // The slowest usable median scales the bars; when no result is usable, it is 1, and no bar
        // is computed from it.
        double worst = usable.Count > 0 ? usable.Max(x => x.Item3.MedianMs) : 1;
        var fastest = usable.OrderBy(x => x.Item3.MedianMs).FirstOrDefault();
        // Unreachable results sort last because they use double.MaxValue as their key.
        foreach (var (prov, ip, res) in _results.OrderBy(x => x.Item3.Usable ? x.Item3.MedianMs : double.MaxValue))
        {
            bool ok = res.Usable;
            string ms = !ok
                ? Loc.T("Dns.Unreachable")
                : (res.Failures > 0 ? Loc.F("Dns.RowMsFailures", res.MedianMs, res.Failures)
                    : Loc.F("Dns.RowMs", res.MedianMs));
            DnsRows.Add(new DnsRow(
                prov?.Name ?? Loc.T("Dns.CurrentName"),
                ip,
                ms,
                ok ? Math.Clamp(1 - res.MedianMs / (worst * 1.15) + 0.08, 0.08, 1.0) : 0.0,
                fastest.Item3 != null && ReferenceEquals(res, fastest.Item3),
                ok));
        }
        OnPropertyChanged(nameof(HasDnsRows));
    }

    private async Task ApplyBestDnsAsync()
    {
        // The first ranked entry is the fastest known provider.
        var best = _ranked.FirstOrDefault().Item1;
        if (best == null) return;
        await _shell.RunBusyAsync(Text.Of("Dns.Configuring", best.Name), async () =>
        {
            // The apply runs on the thread pool inside the shell's busy wrapper; DnsActive is then
            // read back from the service.
            var r = await Task.Run(() => _s.Dns.ApplyAsync(best));
            _shell.Status(r.Success ? Text.Of("Dns.Active", best.Name) : r.Messages.FirstOrDefault() ?? Text.Of("Common.Failed"));
            DnsActive = _s.Dns.IsApplied;
            _shell.NotifyChanged();
        });
    }

    private async Task RevertDnsAsync()
    {
        await _shell.RunBusyAsync(Text.Of("Dns.Restoring"), async () =>
        {
            var r = await Task.Run(() => _s.Dns.RevertAsync());
            // Shows the service's first message, or empty text if it has none.
            _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
            DnsActive = _s.Dns.IsApplied;
            _shell.NotifyChanged();
        });
    }

    private async Task FlushDnsAsync()
    {
        // Unlike apply and revert, the flush runs without the busy wrapper and without an admin
        // check in its command.
        var r = await Task.Run(() => _s.Dns.FlushAsync());
        _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
    }
}
