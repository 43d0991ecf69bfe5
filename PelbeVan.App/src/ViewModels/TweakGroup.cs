/*
 * Shows the tweaks of one category as toggle rows and applies the user's changes. TweakGroup reads
 * tweak statuses, creates one TweakItemViewModel per matching tweak on its first refresh, and from
 * then on only updates those items. Each item keeps the state reported by the system (Supported,
 * Applied, InJournal, whether it can be turned off) apart from the user's toggle IsOn. An item is
 * pending when IsOn differs from that reported baseline. Item PendingChanged events feed the
 * group's pending counters. ApplyPendingAsync sorts pending items into revert, turn-off and apply
 * work, runs them off the UI thread and then refreshes so the items show the new state.
 */
using System.Collections.ObjectModel;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// The system is never changed from here: the group reads IsOn and the pending flags when it
/// applies changes.
/// </summary>
public sealed class TweakItemViewModel : ObservableObject
{
    private bool _applied;
    private bool _inJournal;
    private bool _isOn;
    private TweakAdvice? _advice;

    private readonly bool _hideUnsupported;

    /// <summary>
    /// Only Update sets this, and it raises no notification itself, so Update raises every property
    /// that depends on it afterwards.
    /// </summary>
    private bool _canTurnOff;

    /// <summary>
    /// Starts true, so a new item counts as supported and shown until its first Update.
    /// </summary>
    private bool _supported = true;

    public TweakItemViewModel(TweakInfo info, bool hideUnsupported = false)
    {
        Info = info;
        _hideUnsupported = hideUnsupported;
    }

    public TweakInfo Info { get; }

    /// <summary>
    /// Advice from the latest status overrides the static recommendation; before any advice
    /// arrives, Info.Recommended is used.
    /// </summary>
    public bool IsRecommended => _advice?.Recommended ?? Info.Recommended;
    public bool HasAdvice => _advice is not null;
    public string AdviceText => _advice is null ? ""
        : Loc.F(_advice.Recommended ? "Advice.Recommended" : "Advice.NotRecommended", _advice.Reason.ToString());

    /// <summary>
    /// With hideUnsupported false every item is shown; with it true, only supported items are
    /// shown.
    /// </summary>
    public bool IsShown => Supported || !_hideUnsupported;

    public string Title => Info.Title;

    public string Description => Info.Description;

    public bool NeedsReboot => Info.NeedsReboot;

    public bool ShowEffect => Info.Effect == Effect.Low;
    public string EffectText => Loc.T(Info.EffectKey);
    public string EffectTip => Loc.T(Info.EffectKey + ".Tip");

    public string RiskText => Loc.T(Info.RiskKey);
    public string RiskTip => Loc.T(Info.RiskKey + ".Tip");
    /// <summary>
    /// Any risk other than None or Low gets the muted colour.
    /// </summary>
    public string RiskColorKey => Info.Risk switch { Risk.None => "Good", Risk.Low => "Warn", _ => "Muted" };

    // tweak enabled outside + toggling is not available - show badge instead
    public bool IsExternal => Supported && Applied && !InJournal && !_canTurnOff;

    public string ExternalShort => Loc.T(Info.Repair ? "TweakState.CorrectShort" : "TweakState.ExternalShort");

    public string ExternalTip => Loc.T(Info.Repair ? "TweakState.CorrectTip" : "TweakState.ExternalTip");

    /// <summary>
    /// Example: the system reports the tweak applied (Applied true, InJournal false), _canTurnOff
    /// is true and the user switches it off. IsPending and IsPendingTurnOff are then true, so the
    /// group sends it to TurnOffAsync rather than RevertAsync.
    /// </summary>
    public bool IsPendingTurnOff => IsPending && !IsOn && Applied && !InJournal;

    public bool ShowToggle => !IsExternal;

    public event Action? PendingChanged;

    public bool Supported
    {
        get => _supported;
        private set
        {
            // Dependent properties are raised only when Set reports a change.
            if (Set(ref _supported, value))
            {
                OnPropertyChanged(nameof(CanToggle));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(IsExternal));
                OnPropertyChanged(nameof(ShowToggle));
                OnPropertyChanged(nameof(IsShown));
            }
        }
    }

    public bool Applied
    {
        get => _applied;
        private set
        {
            if (Set(ref _applied, value))
            {
                OnPropertyChanged(nameof(CanToggle));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(IsPending));
                OnPropertyChanged(nameof(IsExternal));
                OnPropertyChanged(nameof(ShowToggle));
            }
        }
    }

    public bool InJournal
    {
        get => _inJournal;
        private set
        {
            if (Set(ref _inJournal, value))
            {
                OnPropertyChanged(nameof(CanToggle));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(IsPending));
                OnPropertyChanged(nameof(IsExternal));
                OnPropertyChanged(nameof(ShowToggle));
            }
        }
    }

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // An unchanged value raises nothing and does not notify the group.
            if (!Set(ref _isOn, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPending));
            // Lets the owning group recount its pending items and update the button text.
            PendingChanged?.Invoke();
        }
    }

    /// <summary>
    /// A tweak applied without a journal entry can only be toggled when the status allows turning
    /// it off. Otherwise the toggle is hidden and the badge is shown.
    /// </summary>
    public bool CanToggle => Supported && (!Applied || InJournal || _canTurnOff);

    /// <summary>
    /// The baseline the toggle is compared against: on if the system reports the tweak applied or
    /// the journal holds it.
    /// </summary>
    public bool InitialOn => Applied || InJournal;

    /// <summary>
    /// Example: Applied false, InJournal false and IsOn true give InitialOn false, so IsPending is
    /// true.
    /// </summary>
    public bool IsPending => Supported && CanToggle && IsOn != InitialOn;

    public string StateText => !Supported ? Loc.T("TweakState.Unsupported")
        : Applied && !InJournal
            // tweak enabled outside - show that, can stay on without journal (the OS already has the change)
            ? Loc.T(_canTurnOff ? "TweakState.ExternalSwitchable" : Info.Repair ? "TweakState.Correct" : "TweakState.External")
            : Loc.T(Applied ? "TweakState.On" : "TweakState.Off");

    /// <summary>
    /// The state fields are set first, so InitialOn is already computed from the new values when
    /// IsOn is reset to it. This discards any unapplied toggle. _advice and _canTurnOff change
    /// without notification, so the dependent properties are raised at the end, even where their
    /// own setters did not fire.
    /// </summary>
    public void Update(TweakStatus s)
    {
        _canTurnOff = s.CanTurnOff;
        Supported = s.Supported;
        Applied = s.Applied;
        InJournal = s.InJournal;
        IsOn = InitialOn;
        _advice = s.Advice;
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(IsExternal));
        OnPropertyChanged(nameof(ShowToggle));
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(IsRecommended));
        OnPropertyChanged(nameof(HasAdvice));
        OnPropertyChanged(nameof(AdviceText));
    }

    /// <summary>
    /// Raises the texts that depend on the advice or on Info.Repair, then runs the base handling.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(AdviceText));
        OnPropertyChanged(nameof(ExternalShort));
        OnPropertyChanged(nameof(ExternalTip));
        base.OnLanguageChanged();
    }

}

// result of ApplyPendingAsync
public sealed record GroupResult(bool Success, IReadOnlyList<Text> Messages, bool RebootRecommended);

/// <summary>
/// Holds the items of one category, narrowed further by the optional filter.
/// </summary>
public sealed class TweakGroup : ObservableObject
{
    private readonly AppServices _services;
    private readonly TweakCategory _category;
    private readonly bool _hideUnsupported;
    private readonly Func<TweakInfo, bool>? _filter;

    /// <summary>
    /// After the first refresh the item list is fixed. A status for a tweak that was not in the
    /// first list is ignored later.
    /// </summary>
    private bool _built;

    public ObservableCollection<TweakItemViewModel> Items { get; } = [];

    public TweakGroup(AppServices services, TweakCategory category, bool hideUnsupported = false,
        Func<TweakInfo, bool>? filter = null)
    {
        _services = services;
        _category = category;
        _hideUnsupported = hideUnsupported;
        _filter = filter;
    }

    public bool HasShown => Items.Any(i => i.IsShown);

    public IEnumerable<string> PendingIds => Items.Where(i => i.IsPending).Select(i => i.Info.Id);

    public bool HasPending => Items.Any(i => i.IsPending);

    // something has to be changed/applied (not only reverted), the button says "Apply" only then
    public bool HasPendingApply => Items.Any(i => i.IsPending && (i.IsOn || i.IsPendingTurnOff));

    public int PendingCount => Items.Count(i => i.IsPending);

    /// <summary>
    /// Example: three pending items give Loc.F("Pending.Many", 3).
    /// </summary>
    public string PendingText => PendingCount switch
    {
        0 => Loc.T("Pending.None"),
        1 => Loc.T("Pending.One"),
        var n => Loc.F("Pending.Many", n)
    };

    public event Action? PendingChanged;

    /// <summary>
    /// Runs both when an item's toggle changes and after every refresh.
    /// </summary>
    private void RaisePending()
    {
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(PendingText));
        PendingChanged?.Invoke();
    }

    // statuses are passed when they were already read for a shared parent
    // (tweaks are in several groups at once, otherwise changes get lost)
    public async Task RefreshAsync(IReadOnlyList<TweakStatus>? statuses = null)
    {
        // Without shared statuses, reads them on a thread-pool thread with this group's own
        // filter. Shared statuses may cover other categories, so the next line filters them again.
        statuses ??= await Task.Run(() => _services.Tweaks.GetStatusAsync(filter: Matches));
        var filtered = statuses.Where(s => Matches(s.Info)).ToList();

        if (!_built)
        {
            foreach (var status in filtered)
            {
                var item = new TweakItemViewModel(status.Info, _hideUnsupported);
                item.PendingChanged += RaisePending;
                Items.Add(item);
            }
            _built = true;
        }

        foreach (var status in filtered)
        {
            Items.FirstOrDefault(i => i.Info.Id == status.Info.Id)?.Update(status);
        }

        RaisePending();
        // Update may have changed Supported, and HasShown depends on it.
        OnPropertyChanged(nameof(HasShown));
    }

    // toggle only switches what is shown on the screen - the change is made by the button (execute)
    public void SelectRecommended()
    {
        // Only turns items on and never off, so selections the user has already made stay.
        foreach (var item in Items.Where(i => i.Supported && i.CanToggle && i.IsRecommended))
        {
            item.IsOn = true;
        }
    }

    public void ResetSelection()
    {
        // Items that cannot toggle are left unchanged.
        foreach (var item in Items.Where(i => i.CanToggle))
        {
            item.IsOn = item.InitialOn;
        }
    }

    public async Task<GroupResult> ApplyPendingAsync(IProgress<Text>? progress, bool refresh = true)
    {
        // Each pending item falls into exactly one list: on goes to apply, off goes to revert, and
        // an externally applied item switched off goes to turn-off.
        var toApply = Items.Where(i => i.IsPending && i.IsOn).Select(i => i.Info.Id).ToList();
        var toRevert = Items.Where(i => i.IsPending && !i.IsOn && !i.IsPendingTurnOff).Select(i => i.Info.Id).ToList();
        // toggled off but they were on without a journal (from outside): do the real one-way turn-off
        var toTurnOff = Items.Where(i => i.IsPendingTurnOff).Select(i => i.Info.Id).ToList();

        var messages = new List<Text>();
        var success = true;
        var reboot = false;
        // Runs reverts, then turn-offs, then the apply, each awaited in turn. A failure does not
        // stop the remaining work; success is combined with AND, and messages keep the order of
        // the calls.
        foreach (var id in toRevert)
        {
            var result = await Task.Run(() => _services.Tweaks.RevertAsync(id));
            success &= result.Success;
            messages.AddRange(result.Messages);
            // revert reboot not tracked - per tweak flag is used in the UI
        }

        foreach (var id in toTurnOff)
        {
            var result = await Task.Run(() => _services.Tweaks.TurnOffAsync(id));
            success &= result.Success;
            reboot |= result.RebootRecommended;
            messages.AddRange(result.Messages);
        }

        // All ids go to ApplyAsync in one call with the progress reporter. The call is skipped
        // when the list is empty.
        if (toApply.Count > 0)
        {
            var result = await Task.Run(() => _services.Tweaks.ApplyAsync(toApply, progress));
            success &= result.Success;
            reboot |= result.RebootRecommended;
            messages.AddRange(result.Messages);
        }

        // With refresh false, the items keep their toggles and stay pending until the caller
        // refreshes them, for example with statuses read once and shared between groups.
        if (refresh)
        {
            await RefreshAsync();
        }

        return new GroupResult(success, messages, reboot);
    }

    /// <summary>
    /// A null filter accepts every tweak of the category.
    /// </summary>
    private bool Matches(TweakInfo info) =>
        info.Category == _category && (_filter?.Invoke(info) ?? true);
}
