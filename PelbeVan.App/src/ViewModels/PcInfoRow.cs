namespace PelbeVan.App.ViewModels;

/// <summary>Info listing of the PC head (PC NAME, CPU ...).</summary>
public sealed record PcInfoRow(string Label, string Value)
{
    /// <summary>
    /// Label and value joined with a spaced colon, e.g. "CPU : 8 cores".
    /// </summary>
    public override string ToString() => Label + " : " + Value;
}
