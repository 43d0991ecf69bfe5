/*
 * Shows a report for one recent game session, along with the row types that the game, region and
 * lever lists display. Load reads up to 50 sessions from history and clamps the requested
 * position. Fill then combines the session's network figures with the frame report that FrameStats
 * returns for the session start. Load finishes by raising a change notification for every property
 * and rechecking command availability, so the view updates in a single pass. BackgroundRow and
 * LeverToggleRow keep no state of their own; they read and write it through GamesViewModel.
 */
using System.Windows;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Games;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;
using FrameLimit = PelbeVan.Core.Frames.GameLimit;

namespace PelbeVan.App.ViewModels;

// Один столбик плотности кадров.
public sealed record SpreadBar(double Height, bool Slow);

public sealed class GameReportViewModel : ObservableObject
{
    private readonly AppServices _s;
    /// <summary>
    /// Reloaded on every Load, and the command CanExecute checks read it, so navigation limits
    /// follow the latest history.
    /// </summary>
    private IReadOnlyList<GameSummary> _games = Array.Empty<GameSummary>();
    private int _index;

    public string Crumb { get; private set; } = "";
    public System.Windows.Media.ImageSource? Icon { get; private set; }
    public bool HasIcon => Icon is not null;
    public string Game { get; private set; } = "";
    public string Meta { get; private set; } = "";
    /// <summary>
    /// Upper-cases the first character in Loc.Culture; an empty Game gives an empty string.
    /// </summary>
    public string Initial => Game.Length > 0 ? Game[..1].ToUpper(Loc.Culture) : "";

    // Вердикт: число-герой + подпись + строка рядом + ключ оформления.
    public bool HasVerdict { get; private set; }
    public string VerdictValue { get; private set; } = "";
    public string VerdictTitle { get; private set; } = "";
    public string VerdictText { get; private set; } = "";
    public string VerdictKey { get; private set; } = "Idle";

    public bool HasFrames { get; private set; }
    public string AvgFps { get; private set; } = "—";
    public string AvgRef { get; private set; } = "";
    public string AvgDelta { get; private set; } = "";
    public string Low1 { get; private set; } = "—";
    public string Low1Ref { get; private set; } = "";
    public string Low1Delta { get; private set; } = "";
    public bool Low1Up { get; private set; }
    public string FrameMs { get; private set; } = "—";
    public string FrameRef { get; private set; } = "";
    public string FrameDelta { get; private set; } = "";
    public IReadOnlyList<SpreadBar> Spread { get; private set; } = Array.Empty<SpreadBar>();
    // Подписи под гистограммой: время кадра по корзинам.
    public IReadOnlyList<string> SpreadAxis { get; private set; } = Array.Empty<string>();
    public bool HasSpread { get; private set; }
    public string SpreadNote { get; private set; } = "";
    public bool HasLimit { get; private set; }
    public string LimitTitle { get; private set; } = "";
    public string LimitText { get; private set; } = "";

    public string PingMedian { get; private set; } = "—";
    public string PingP95 { get; private set; } = "—";
    public string LossText { get; private set; } = "—";
    public bool LossGood { get; private set; }
    public string NetEvents { get; private set; } = "";

    public bool LeversPosed { get; private set; }
    public string LeversWhen { get; private set; } = "";
    public string LeversText { get; private set; } = "";

    public GameReportViewModel(AppServices services, Action close)
    {
        _s = services;
        BackCommand = new RelayCommand(close);
        // Previous raises the index and Next lowers it. Each is enabled only while a neighbouring
        // entry exists, and Load clamps the index anyway.
        PreviousCommand = new RelayCommand(() => Load(_index + 1), () => _index + 1 < _games.Count);
        NextCommand = new RelayCommand(() => Load(_index - 1), () => _index > 0);
    }

    public RelayCommand BackCommand { get; }
    public RelayCommand PreviousCommand { get; }
    public RelayCommand NextCommand { get; }

    public void Load(int index)
    {
        try
        {
            // The history is fetched again on every call, so the entry at a given index can change
            // between navigations.
            _games = _s.History.GetGameSessions(50);
            if (_games.Count == 0)
            {
                // With no sessions, this returns before the notifications below, so every property
                // keeps its earlier value.
                return;
            }
            // Clamping keeps any request in range; for example, index 7 with 5 sessions loads
            // index 4.
            _index = Math.Clamp(index, 0, _games.Count - 1);
            Fill(_games[_index]);
        }
        catch (Exception ex)
        {
            // After a failure, the notification below still runs, so the view shows whatever Fill
            // managed to set before it threw.
            App.LogError(ex);
        }
        // An empty property name tells bindings that all properties have changed.
        OnPropertyChanged(string.Empty);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 becomes "2" and 3.5 becomes "4".
    /// </summary>
    private static string N(double v) => Math.Round(v).ToString("0", Loc.Culture);
    /// <summary>
    /// The sign is an explicit plus or a minus sign, and zero has no sign; for example, 12.34
    /// becomes "+12.3 %".
    /// </summary>
    private static string Pct(double v) =>
        (v > 0 ? "+" : v < 0 ? "−" : "") + Math.Abs(v).ToString("0.#", Loc.Culture) + " %";

    private void Fill(GameSummary g)
    {
        Game = g.Game;
        Icon = GameIcons.For(g.Game, null);
        // The date text from When gets a lower-case first letter so it reads as part of the
        // phrase. If When returns empty text, only the name and comma remain.
        Crumb = $"{g.Game}, {(PlayViewModel.When(g.StartUtc) is { Length: > 0 } w ? char.ToLower(w[0], Loc.Culture) + w[1..] : "")}";
        // Any outage, loss of 1 % or more, or at least 3 spikes marks the session as having
        // network trouble, and this flag is passed on to the frame report.
        var networkTrouble = g.Outages > 0 || g.LossPct >= 1 || g.Spikes >= 3;
        var rep = _s.FrameStats.ReportAt(g.StartUtc, networkTrouble);
        // The lever session number is added only when it is positive, and a value of 1 uses its
        // own singular text.
        Meta = Loc.F("Report.Meta", Durations.Of(g.Duration))
            + (rep?.LeversSessionNumber > 0
                ? " · " + (rep.LeversSessionNumber == 1 ? Loc.T("Report.MetaLevers1") : Loc.F("Report.MetaLevers", rep.LeversSessionNumber))
                : "");

        (HasVerdict, VerdictValue, VerdictTitle, VerdictText, VerdictKey) = VerdictParts(rep);

        HasFrames = rep is not null;
        if (rep is not null)
        {
            var s = rep.Session;
            AvgFps = N(s.AvgFps);
            Low1 = N(s.Low1Fps);
            FrameMs = s.AvgFrameMs.ToString("0.00", Loc.Culture);
            AvgRef = rep.RefAvgFps is { } ra ? Loc.F("Report.RefValue", N(ra)) : Loc.T("Report.NoRef");
            Low1Ref = rep.RefLow1Fps is { } rl ? Loc.F("Report.RefValue", N(rl)) : Loc.T("Report.NoRef");
            FrameRef = rep.RefFrameMs is { } rm ? Loc.F("Report.RefValue", rm.ToString("0.00", Loc.Culture) + " ms") : Loc.T("Report.NoRef");
            // Deltas appear only when levers were on during the session and a reference exists;
            // for example, 110 fps against a reference of 100 gives "+10 %".
            AvgDelta = rep.RefAvgFps is { } rAvg && s.Levers
                ? Pct(Math.Round((s.AvgFps - rAvg) / rAvg * 100, 1))
                : "";
            Low1Delta = rep.RefLow1Fps is { } rLow && s.Levers
                ? Pct(Math.Round((s.Low1Fps - rLow) / rLow * 100, 1))
                : "";
            // The Low1Up flag follows the verdict outcome, not the sign of Low1Delta.
            Low1Up = rep.Verdict.Outcome == Verdict.Gain;
            FrameDelta = rep.RefFrameMs is { } rMs && s.Levers
                ? Pct(Math.Round((s.AvgFrameMs - rMs) / rMs * 100, 1))
                : "";

            HasSpread = s.Spread is { IsValid: true };
            if (s.Spread is { IsValid: true } sp)
            {
                // The maximum is at least 1, which avoids dividing by zero when every bin is 0.
                // Bars are scaled so the tallest is 1, and any non-empty bin gets a height of at
                // least 0.02. For example, permille values of 0, 5 and 500 give heights of 0, 0.02
                // and 1.
                var max = Math.Max(1, sp.Permille.Max());
                Spread = sp.Permille.Select((p, i) => new SpreadBar(
                    Math.Max(p > 0 ? 0.02 : 0, (double)p / max),
                    i >= sp.SlowFrom)).ToList();
                string MsOf(double m) => m.ToString(m < 10 ? "0.#" : "0", Loc.Culture) + " ms";
                // There are five labels, at bins 0, 4, 8 and 12 and a final "more" label at bin
                // 15. For example, with FromMs 4 and StepMs 2, the labels are 4, 12, 20 and 28 ms,
                // then 34 ms.
                SpreadAxis = new[]
                {
                    MsOf(sp.FromMs),
                    MsOf(sp.FromMs + sp.StepMs * 4),
                    MsOf(sp.FromMs + sp.StepMs * 8),
                    MsOf(sp.FromMs + sp.StepMs * 12),
                    Loc.F("Report.SpreadMore", MsOf(sp.FromMs + sp.StepMs * 15)),
                };
            }
            else
            {
                Spread = Array.Empty<SpreadBar>();
                SpreadAxis = Array.Empty<string>();
            }
            // The note is set to the same text whether or not a spread exists.
            SpreadNote = Loc.T("Report.SpreadNone");

            var bound = rep.Verdict.Limit;
            // A missing GPU load is shown as "—" inside the limit text.
            var gpu = s.GpuLoad is { } gl ? gl.ToString("0", Loc.Culture) : "—";
            (HasLimit, LimitTitle, LimitText) = bound switch
            {
                FrameLimit.Gpu => (true, Loc.T("Report.LimitGpu"), Loc.F("Report.LimitGpuText", gpu)),
                FrameLimit.CpuOrGame => (true, Loc.T("Report.LimitCpu"), Loc.F("Report.LimitCpuText", gpu)),
                FrameLimit.Connection => (true, Loc.T("Report.LimitNet"), Loc.T("Report.LimitNetText")),
                _ => (false, "", ""),
            };
        }
        else
        {
            // Values that are not reset here, such as the averages and SpreadAxis, keep what the
            // previous Fill set.
            HasSpread = false;
            HasLimit = false;
            Spread = Array.Empty<SpreadBar>();
        }

        PingMedian = g.MedianMs is { } m ? N(m) + " ms" : "—";
        PingP95 = g.P95Ms is { } p ? N(p) + " ms" : "—";
        // MedianMs decides whether network data is present, so loss is shown only when a median
        // ping exists.
        LossText = g.MedianMs is null ? "—" : g.LossPct.ToString("0.#", Loc.Culture) + " %";
        // The 1 % loss threshold matches the one used for networkTrouble above.
        LossGood = g.MedianMs is not null && g.LossPct < 1;
        NetEvents = g.MedianMs is null ? Loc.T("Report.NetNone")
            : Loc.F("Report.NetEvents", g.Spikes, g.Outages);
        LeversPosed = rep?.Session.Levers ?? false;
        LeversWhen = Loc.F("Report.LeversWhen", g.EndUtc.ToLocalTime().ToString("t", Loc.Culture));
        // There are three cases: restored when levers were on in the session, unknown when there
        // is no frame report, and none otherwise.
        LeversText = Loc.T(LeversPosed ? "Report.LeversRestored" : rep is null ? "Report.LeversUnknown" : "Report.LeversNone");
    }

    /// <summary>
    /// Returns the visibility, the large value, the title, the subtitle and a style key. NoChange
    /// is shown only when a Low1 delta exists; otherwise it falls through to the plain average-fps
    /// result. Gain and Worse use 0 when the delta is missing. The baseline count is capped at
    /// BaselineNeeded, so extra sessions still show the count as needed/needed.
    /// </summary>
    internal static (bool Show, string Value, string Title, string Text, string Key) VerdictParts(FrameReport? rep)
    {
        if (rep is null)
        {
            return (false, "", "", "", "Idle");
        }
        var v = rep.Verdict;
        return v.Outcome switch
        {
            Verdict.Gain => (true, Pct(v.DeltaLow1Pct ?? 0), Loc.T("Report.Gain"), Loc.F("Report.GainSub", v.BaselineCount), "Good"),
            Verdict.Worse => (true, Pct(v.DeltaLow1Pct ?? 0), Loc.T("Report.Worse"), Loc.F("Report.GainSub", v.BaselineCount), "Bad"),
            Verdict.NoChange when v.DeltaLow1Pct is { } d => (true, Pct(d), Loc.T("Report.NoChange"),
                Loc.F("Report.NoChangeSub", v.MarginPct.ToString("0.#", Loc.Culture)), "Text"),
            Verdict.Baseline => (true,
                $"{Math.Min(v.BaselineCount, GameStatsStore.BaselineNeeded)}/{GameStatsStore.BaselineNeeded}",
                Loc.T("Report.Baseline"), Loc.T("Report.BaselineSub"), "Accent"),
            _ => (true, N(rep.Session.AvgFps), Loc.T("Report.Measured"), Loc.T("Report.MeasuredSub"), "Text"),
        };
    }
}

/// <summary>
/// ToString repeats every column and appends a star for the best region, giving a single text form
/// of the row.
/// </summary>
public sealed record RegionRow(string Region, string Median, string Jitter, string Loss, bool IsBest, string Key)
{
    public string BestMark => IsBest ? "★ " : "";
    public override string ToString() => $"{Region} · {Median} · {Jitter} · {Loss}{(IsBest ? " · ★" : "")}";
}

public sealed record GameRow(string Name, string Exe, string Measure, bool UserAdded)
{
    public string RemoveName => Loc.F("Games.RemoveName", Name);
    public override string ToString() => $"{Name} ({Exe}) · {Measure}";
}

/// <summary>
/// Slowed is read from and written to the page each time. Refresh re-raises it when the page's
/// state has changed through some other path.
/// </summary>
public sealed class BackgroundRow : ObservableObject
{
    private readonly GamesViewModel _page;

    public BackgroundRow(string exe, GamesViewModel page)
    {
        Exe = exe;
        _page = page;
    }

    public string Exe { get; }
    public bool Slowed
    {
        get => _page.IsSlowed(Exe);
        set { _page.SetSlowed(Exe, value); OnPropertyChanged(nameof(Slowed)); }
    }

    public void Refresh() => OnPropertyChanged(nameof(Slowed));
    public override string ToString() => Exe;
}

/// <summary>
/// Title and What come from localization keys built from Id, such as "Lever.&lt;Id&gt;.Title".
/// Refresh raises an empty name, so every property, including Advice and CanChange, is read again
/// from the page.
/// </summary>
public sealed class LeverToggleRow : ObservableObject
{
    private readonly GamesViewModel _page;

    public LeverToggleRow(string id, GamesViewModel page)
    {
        Id = id;
        _page = page;
    }

    public string Id { get; }
    public string Title => Loc.T("Lever." + Id + ".Title");
    public string What => Loc.T("Lever." + Id + ".What");
    public string Advice => _page.AdviceFor(Id);
    public bool HasAdvice => Advice.Length > 0;
    public bool IsOn
    {
        get => _page.IsLeverOn(Id);
        set { _page.SetLeverOn(Id, value); OnPropertyChanged(nameof(IsOn)); }
    }
    public bool CanChange => _page.LeverSectionOn(Id);

    public void Refresh() => OnPropertyChanged(string.Empty);
    public override string ToString() => Title + (IsOn ? " · on" : " · off");
}
