namespace PelbeVan.Core.Diagnostics;

/// <summary>Pure before/after deltas for the compare page (all percent-deltas relative to before).</summary>
public static class Comparison
{
    public const double SignificantPercent = 10.0;

    /// <summary>Percent change, positive = after is higher/bigger. 0 when before is not positive.</summary>
    public static double PercentChange(double before, double after)
        => before > 0 ? (after - before) / before * 100.0 : 0;

    /// <summary>
    /// Both tests must pass. Going from 1 to 2 is 100%, but with minAbsolute 5 it is not
    /// significant.
    /// </summary>
    public static bool IsSignificant(double before, double after, double minAbsolute = 0)
        => Math.Abs(PercentChange(before, after)) >= SignificantPercent
           && Math.Abs(after - before) >= minAbsolute;
}
