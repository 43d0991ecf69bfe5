using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Live;

/// <summary>
/// Decides whether an <see cref="EventChange"/> becomes a notification, independently
/// of the UI.
/// </summary>
/// <remarks>
/// Matrix alert + quiet hours + focus assist + daily cap, and a per-kind repeat window.
/// The cap is durable and held here rather than in the UI so
/// every consumer shares one decision and tests can drive it with a clock; a suppressed
/// change is counted as pending rather than queued to fire later, because a
/// VPN-connected warning arriving during the night would be the kind of surprise this
/// feature exists to remove.
/// <para>
/// A <see cref="LiveEventKind.GatewayChange"/> never produces a decision here: there is
/// no notification for a gateway move.
/// </para>
/// </remarks>
public sealed class AlertPolicy
{
    readonly object _gate = new();
    readonly string? _path;
    readonly Func<DateTime> _utcNow;
    readonly Func<DateTime, DateTime> _toLocal;
    /// <summary>
    /// Fixed at construction; Decide stays silent for AlertQuietAtStart after it, without counting
    /// those changes as pending.
    /// </summary>
    readonly DateTime _sessionStartUtc;
    State _state;

    public AlertPolicy(string? statePath,
        Func<DateTime>? utcNow = null, Func<DateTime, DateTime>? toLocal = null)
    {
        _path = statePath;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Injectable with the clock so tests can pin the local day and quiet hours.
        _toLocal = toLocal ?? (u => u.ToLocalTime());
        _sessionStartUtc = _utcNow();
        _state = Load();
    }

    /// <summary>
    /// Alerts shown today. Rolls the counter on a new day, so it never shows
    /// yesterday's number after midnight.
    /// </summary>
    public int ShownToday { get { lock (_gate) { Roll(); return _state.ShownToday; } } }

    /// <summary>Alerts held back by quiet hours, Windows, the repeat window or the cap.</summary>
    public int Pending { get { lock (_gate) { return _state.Pending; } } }

    /// <summary>The alert a change could become, ignoring the user's switches and cap.</summary>
    public static LiveEventKind? AlertKind(EventChange c) => (c.Event.Kind, c.Phase) switch
    {
        (LiveEventKind.Outage, EventPhase.Ended) => LiveEventKind.Outage,
        (LiveEventKind.Spike, EventPhase.Sustained) => LiveEventKind.Spike,
        (LiveEventKind.Loss, EventPhase.Started) => LiveEventKind.Loss,
        _ => null,
    };

    static bool Enabled(LiveEventKind k, MonitorSettings s) => k switch
    {
        LiveEventKind.Outage => s.AlertOutage,
        LiveEventKind.Spike => s.AlertSpike,
        LiveEventKind.Loss => s.AlertLoss,
        _ => false,
    };

    /// <summary>
    /// Returns the notification to show, or null. A shown notification spends a daily
    /// slot; a suppressed one is counted as pending.
    /// </summary>
    public AlertDecision? Decide(EventChange change, MonitorSettings settings, bool windowsAccepts)
    {
        // Non-alert changes and switched-off kinds return before the lock: not pending, nothing
        // saved.
        if (AlertKind(change) is not { } kind || !Enabled(kind, settings)) return null;

        var now = _utcNow();
        // The startup grace period is neither pending nor saved, unlike the suppressions below.
        if (now - _sessionStartUtc < LiveThresholds.AlertQuietAtStart)
            return null;

        lock (_gate)
        {
            Roll();

            // The repeat window only suppresses when the last show is not in the future, so a
            // clock moved backwards cannot silence a kind indefinitely.
            var suppressed = settings.IsQuietTime(_toLocal(now))
                || !windowsAccepts
                || (_state.LastShownUtc.TryGetValue(kind.ToString(), out var prev)
                    && now - prev < LiveThresholds.AlertRepeatWindow && now >= prev)
                || _state.ShownToday >= settings.Normalized().DailyAlertCap;
            if (suppressed)
            {
                // Saved on every suppression so the pending count survives a restart.
                _state.Pending++;
                Save();
                return null;
            }

            // Everything held back since the last shown alert is folded into this one's body, then
            // cleared.
            var others = _state.Pending;
            _state.Pending = 0;
            _state.ShownToday++;
            // Keyed by the enum name; renaming a LiveEventKind member drops its persisted repeat
            // timestamp.
            _state.LastShownUtc[kind.ToString()] = now;
            Save();
            return Build(kind, change.Event, others, now);
        }
    }

    /// <summary>
    /// Spends a daily slot for a notification the UI already decided to show, so every
    /// path shares one cap. False when the cap is spent.
    /// </summary>
    public bool TryTakeSlot(MonitorSettings settings, bool windowsAccepts)
    {
        lock (_gate)
        {
            // Shares the day cap with Decide but neither checks nor updates the repeat window, and
            // leaves Pending untouched.
            Roll();
            var blocked = settings.IsQuietTime(_toLocal(_utcNow()))
                || !windowsAccepts
                || _state.ShownToday >= settings.Normalized().DailyAlertCap;
            if (blocked) return false;
            _state.ShownToday++;
            Save();
            return true;
        }
    }

    /// <summary>Tells the user about something that already happened, from its typed
    /// fields.</summary>
    public AlertDecision Build(LiveEventKind kind, LiveEvent e, int others, DateTime nowUtc)
    {
        // Local start time is passed as a DateTime and formatted by the pattern under the render
        // culture.
        var start = _toLocal(e.StartUtc);
        var dur = e.Duration(nowUtc);
        Text body = kind switch
        {
            LiveEventKind.Outage => Text.Of("Alert.OutageBody",
                start, Durations.Of(dur), Text.Of($"Scope.{e.Scope}")),
            LiveEventKind.Spike => Text.Of("Alert.SpikeBody",
                start, Math.Round(e.PeakMs ?? 0), Math.Round(e.BaselineMs ?? 0)),
            _ => Text.Of("Alert.LossBody", start, e.LossPct ?? 0),
        };
        // Singular and plural use separate keys; the nested body resolves under the same culture
        // as the wrapper.
        if (others > 0)
            body = Text.Of(others == 1 ? "Alert.WithOneOther" : "Alert.WithOthers", body, others);
        return new(kind, Text.Of($"Alert.Title.{kind}"), body, e.Id);
    }

    /// <summary>Resets the day counter on a new calendar day in the user's local time.</summary>
    void Roll()
    {
        // Compared as a string: a time zone change that moves the local date also resets the
        // counter.
        var day = _toLocal(_utcNow()).ToString("yyyy-MM-dd");
        if (_state.Day != day) { _state.Day = day; _state.ShownToday = 0; }
    }

    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A missing, unreadable or unparsable file starts from zero counts; Day stays empty until the
    /// first Roll.
    /// </summary>
    State Load()
    {
        try
        {
            if (_path is not null && File.Exists(_path))
                return System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new();
        }
        catch { }
        return new();
    }

    void Save()
    {
        if (_path is null) return;
        try
        {
            // Writing to a temp file and moving it over keeps the previous state intact if the
            // write fails; failures leave only the in-memory state.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_state, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Public setters are needed for System.Text.Json to round-trip it.
    /// </summary>
    sealed class State
    {
        public string Day { get; set; } = "";
        public int ShownToday { get; set; }
        public int Pending { get; set; }
        public Dictionary<string, DateTime> LastShownUtc { get; set; } = new();
    }
}
