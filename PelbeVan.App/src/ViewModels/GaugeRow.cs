using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>One circular reading, already shaped for its ring.</summary>
public sealed record GaugeRow(string Label, string Value, string Unit, double Fill, string StateKey, string Verdict, string Sub)
{
    /// <summary>What a screen reader announces for it, instead of walking the ring's labels and parsing them together.</summary>
    public string AutomationName => Loc.F("Gauge.Aria", Label, Value, Unit, Verdict);

    /// <summary>What's drawn on the ring below its name.</summary>
    public string Caption => Sub;
}
