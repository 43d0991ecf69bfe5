using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// One preset rate chip (checkbox semantics).
/// </summary>
public sealed class RateOption : ObservableObject
{
    private bool _selected;

    public RateOption(ulong bps, Action<RateOption> toggle)
    {
        Bps = bps;
        // The chip does not flip itself; the picker decides its state through Toggle.
        ToggleCommand = new RelayCommand(() => toggle(this));
    }

    public ulong Bps { get; }
    public string Text => LimitRate.Of(Bps).ToString();

    public bool IsSelected
    {
        get => _selected;
        // The accessible name depends on IsSelected, so it is raised with it.
        set { if (Set(ref _selected, value)) OnPropertyChanged(nameof(AutomationName)); }
    }

    public string AutomationName => Loc.F(IsSelected ? "Limit.ChipOn" : "Limit.ChipOff", Text);

    public RelayCommand ToggleCommand { get; }
    public override string ToString() => Text;
}

/// <summary>
/// One rate limit: preset chips plus a custom value.
/// </summary>
public sealed class RatePicker : ObservableObject
{
    private readonly ulong _min;
    private readonly ulong _max;
    private ulong? _selected;
    private Choice _unit;
    private string _customText = "";
    private string _customError = "";

    public RatePicker(IEnumerable<ulong> presets, ulong min, ulong max, ulong? initial = null)
    {
        _min = min;
        _max = max;
        Options = presets.Select(p => new RateOption(p, Toggle)).ToArray();
        Units = new[]
        {
            new Choice((int)RateUnit.Kbps, "Unit.KbpsName"),
            new Choice((int)RateUnit.Mbps, "Unit.MbpsName"),
        };
        // Units order must match the RateUnit values, since Select indexes Units by (int)unit;
        // index 1 makes Mbps the default.
        _unit = Units[1];
        UseCustomCommand = new RelayCommand(UseCustom);
        Select(initial);
    }

    public IReadOnlyList<RateOption> Options { get; }
    public IReadOnlyList<Choice> Units { get; }

    /// <summary>Selected limit in bit per second, or null when nothing is selected.</summary>
    public ulong? SelectedBps => _selected;

    public event Action? Changed;

    public string StatusText => _selected is { } b ? Loc.F("Limit.Selected", LimitRate.Of(b))
        : Loc.T("Limit.NoneSelected");

    /// <summary>Free-form value of the custom input row.</summary>
    public string CustomText { get => _customText; set => Set(ref _customText, value ?? ""); }

    /// <summary>
    /// Null is ignored so the custom row always has a unit.
    /// </summary>
    public Choice CustomUnit { get => _unit; set { if (value != null) Set(ref _unit, value); } }

    /// <summary>Validation hint under the custom row; empty while the input is untouched.</summary>
    public string CustomError { get => _customError; private set => Set(ref _customError, value); }

    public string RangeText => Loc.F("Limit.Range", LimitRate.Of(_min), LimitRate.Of(_max));

    public RelayCommand UseCustomCommand { get; }

    /// <summary>Set (null = no limit) and keep the custom row in sync.</summary>
    public void Select(ulong? bps)
    {
        // Out-of-range values clear the selection instead of clamping: with min 100 and max 1000,
        // 5000 selects nothing.
        _selected = bps is { } b && b >= _min && b <= _max ? b : null;
        foreach (var o in Options)
            o.IsSelected = _selected == o.Bps;

        // Only values without a matching chip are copied into the custom row; a chip match leaves
        // the row as it was.
        if (_selected is {} s && !Options.Any(o => o.Bps == s))
        {
            var (text, unit) = LimitRate.ToInput(s);
            CustomText = text;
            CustomUnit = Units[(int)unit];
        }
        CustomError = "";

        OnPropertyChanged(nameof(SelectedBps));
        OnPropertyChanged("HasSelection");
        OnPropertyChanged(nameof(StatusText));
        // Fires on every call, even when the value did not change.
        Changed?.Invoke();
    }

    /// <summary>A rate is chosen (a chip or a valid custom value).</summary>
    public bool HasSelection => _selected is not null;

    /// <summary>
    /// Clicking the selected chip clears the limit; any other chip replaces the selection.
    /// </summary>
    private void Toggle(RateOption o) => Select(o.IsSelected ? (ulong?)null : o.Bps);

    private void UseCustom()
    {
        // Invalid input keeps the previous selection and only shows the hint.
        if (!LimitRate.TryParse(_customText, (RateUnit)_unit.Value, _min, _max, out var bps))
        {
            CustomError = Loc.F("Limit.CustomInvalid", LimitRate.Of(_min), LimitRate.Of(_max));
            return;
        }

        Select(bps);
    }

    protected override void OnLanguageChanged()
    {
        // The hint is rebuilt in the new language only while it is showing.
        if (_customError.Length > 0)
            CustomError = Loc.F("Limit.CustomInvalid", LimitRate.Of(_min), LimitRate.Of(_max));
        base.OnLanguageChanged();
    }
}

/// <summary>
/// One application dropdown entry. <see cref="ImagePath"/> is only used for the icon
/// (<see cref="AppIcons"/>).
/// </summary>
public sealed record AppChoice(string Exe, string Name, string ImagePath)
{
    /// <summary>Icon of the application; null when none is available.</summary>
    public System.Windows.Media.ImageSource? Icon => AppIcons.For(ImagePath);

    /// <summary>Whether an icon is available.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>
    /// The name is shown only when it is non-empty and differs from the exe ignoring case: "Editor
    /// (ed.exe)", but "ED.EXE" gives just "ed.exe".
    /// </summary>
    public string Label => !string.Equals(Name, Exe, StringComparison.OrdinalIgnoreCase) && Name.Length > 0
        ? Name + " (" + Exe + ")"
        : Exe;

    public override string ToString() => Label;
}
