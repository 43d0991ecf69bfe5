/*
 * Holds display records for PC checkup findings and their startup programs; the Has flags let the
 * view test the optional fields, and StepsText turns Steps into a numbered list.
 */
using System.Globalization;
using PelbeVan.Core.Pc;

namespace PelbeVan.App.ViewModels;

/// <summary>Control finding row.</summary>
public sealed record PcFindingRow(
    string Id,
    string Title,
    string Detail,
    string Tag,
    bool IsLever,
    string? Link,
    string SourceText,
    string? SourceUrl,
    IReadOnlyList<string>? Steps = null,
    string StateKey = "Warn",
    string? FixText = null,
    string? ActionLabel = null,
    IReadOnlyList<StartupRow>? Programs = null)
{
    public bool HasLink => Link is not null;
    public bool HasSourceUrl => SourceUrl is not null;
    /// <summary>
    /// An empty list counts as absent, the same as null.
    /// </summary>
    public bool HasSteps => Steps is { Count: > 0 };
    public bool HasFix => FixText is not null;
    public bool HasAction => ActionLabel is not null;
    public bool HasPrograms => Programs is { Count: > 0 };

    /// <summary>
    /// For example, ["Open Settings", "Click Apps"] gives "1. Open Settings" and "2. Click Apps" on
    /// separate lines; null or empty gives "".
    /// </summary>
    public string StepsText => Steps is not { Count: > 0 } s
        ? ""
        : string.Join(Environment.NewLine, s.Select((x, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + x));

    public override string ToString() => Title + " · " + Detail;
}

/// <summary>A startup entry with a friendly name (the "strava.exe" boot run -> "Strava").</summary>
public sealed record StartupRow(string Name, StartupEntry Entry)
{
    /// <summary>
    /// Only entries for all users get the localized wrapper around Name.
    /// </summary>
    public string Label => Entry.ForAllUsers
        ? Core.Localization.Loc.F("Checkup.StartupForAll", Name)
        : Name;

    public string DisableName => Core.Localization.Loc.F("Checkup.StartupDisableNamed", Name);

    public override string ToString() => Label;
}
