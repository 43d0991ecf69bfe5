using System.Net.NetworkInformation;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// A ping destination whose display name is either literal text or a translation key.
/// </summary>
public sealed class PingTarget : ObservableObject
{
    private readonly string? _nameKey;
    private readonly string _name;

    public PingTarget(string name, string host, bool translate = false)
    {
        _name = name;
        _nameKey = translate ? name : null;   // a word in its own language only if told to
        Host = host;
    }

    // Resolved every time it is read, so the same row reads right in either language.
    public string Name => _nameKey is null ? _name : Loc.T(_nameKey);
    public string Host { get; }
    public override string ToString() => Name;
}

/// <summary>
/// One gauge whose value and state are also spoken as words.
/// </summary>
public sealed class StatItem : ObservableObject
{
    private readonly string _labelKey;
    private double _fill;
    private string _value = "—";
    private string _caption = "";
    private string _stateKey = "Idle";
    public StatItem(string labelKey, string unit) { _labelKey = labelKey; Unit = unit; }
    public string Label => Loc.T(_labelKey);
    public string Unit { get; }

    // What a sighted gauge tells by colour and position alone, a reader needs in so
    // many words, the same words the picture is showing.
    public string Value { get => _value; set { if (Set(ref _value, value)) NotifyVerdict(); } }
    public string Caption { get => _caption; set => Set(ref _caption, value); }
    /// <summary>
    /// Caption is not part of AutomationName, so changing it does not refresh the spoken text.
    /// </summary>
    public string StateKey { get => _stateKey; set { if (Set(ref _stateKey, value)) NotifyVerdict(); } }

    /// <summary>
    /// Any state not listed, including the starting "Idle", reads as waiting.
    /// </summary>
    public string Verdict => Loc.T(StateKey switch
    {
        "Good" => "Gauge.Good",
        "Warn" => "Gauge.Watch",
        "Bad" => "Gauge.Bad",
        _ => "Gauge.Waiting"
    });

    // The verdict it has to speak must say what it is about, or it says nothing.
    public string AutomationName => Loc.F("Gauge.Aria", Label, Value, Unit, Verdict);

    private void NotifyVerdict()
    {
        OnPropertyChanged(nameof(Verdict));
        OnPropertyChanged(nameof(AutomationName));
    }
    /// <summary>
    /// NaN counts as 0, then the value is held to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public double Fill { get => _fill; set => Set(ref _fill, Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 1)); }
}
