namespace PelbeVan.App.ViewModels;

/// <summary>One selectable time range, in seconds, with the title shown for it.</summary>
public sealed record RangeOption(int Seconds, string Title)
{
    // ComboBox renders the selected item through ToString
    public override string ToString() => Title;
}
