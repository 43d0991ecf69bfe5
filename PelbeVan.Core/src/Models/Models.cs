using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Models;

/// <summary>Static registry description of a tweak (id + display strings). Ids are the exact
/// serialized keys (<see cref="JournalEntry.TweakId"/>) — do not rename.</summary>
/// <param name="Repair">True for an action that removes what a previous run broke.</param>
/// <param name="Advanced">True for a tweak that stays out of the recommended baseline and is
/// opted into one by one.</param>
public sealed record TweakInfo(string Id, TweakCategory Category, Effect Effect, Risk Risk,
    bool NeedsReboot, bool Recommended, int MinBuild = 0, bool Repair = false, bool Advanced = false)
{
    /// <summary>The tweak's display title as a localizable <see cref="Text"/> value.</summary>
    public Text TitleText => Text.Of("Tweak." + Id + ".Title");

    /// <summary>The tweak's display description as a localizable <see cref="Text"/> value.</summary>
    public Text DescriptionText => Text.Of("Tweak." + Id + ".Desc");

    /// <summary>The tweak's display title (via its localization key).</summary>
    public string Title => TitleText.ToString();

    /// <summary>The tweak's display description (via its localization key).</summary>
    public string Description => DescriptionText.ToString();

    /// <summary>The localization key for this tweak's effect type (Effect.*).</summary>
    public string EffectKey => "Effect." + this.Effect;

    /// <summary>The localization key for this tweak's risk level (Risk.*).</summary>
    public string RiskKey => "Risk." + this.Risk;
}

/// <summary>State reported by the tweak engine UI: support, scanned state, and journal membership.</summary>
public sealed record TweakStatus(TweakInfo Info, bool Supported, bool Applied, bool InJournal,
    Tweaks.TweakAdvice? Advice = null, bool CanTurnOff = false);

/// <summary>Result of a user-initiated operation: success flag, status messages, and
/// whether a reboot is recommended.</summary>
public sealed record OperationResult(bool Success, IReadOnlyList<Text> Messages, bool RebootRecommended = false)
{
    /// <summary>
    /// A single-message failure with no reboot recommendation. A result that needs several messages
    /// or a reboot flag must use the constructor.
    /// </summary>
    public static OperationResult Fail(Text message) => new(false, [message], false);
    /// <summary>
    /// The success counterpart of Fail: one message, reboot flag false.
    /// </summary>
    public static OperationResult Ok(Text message) => new(true, [message], false);
}
