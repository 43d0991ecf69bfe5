namespace PelbeVan.Core.Live;

/// <summary>
/// The time spans the event detector, the alert policy and the history store judge by.
/// </summary>
public static class LiveThresholds
{
    /// <summary>Trailing window of public round trips the spike baseline is the median of.</summary>
    public static readonly TimeSpan BaselineWindow = TimeSpan.FromMinutes(5);

    /// <summary>Age a spike must reach before its alert-eligible Sustained phase.</summary>
    public static readonly TimeSpan SustainedSpike = TimeSpan.FromSeconds(10);

    /// <summary>Quiet time after the last spiking tick that ends a spike.</summary>
    public static readonly TimeSpan SpikeEndQuiet = TimeSpan.FromSeconds(10);

    /// <summary>Trailing window the loss rate is measured over.</summary>
    public static readonly TimeSpan LossWindow = TimeSpan.FromSeconds(60);

    /// <summary>How long per-second samples are kept before only minute rows remain.</summary>
    public static readonly TimeSpan RawRetention = TimeSpan.FromHours(24);

    /// <summary>Grace period after start-up during which no alert is shown.</summary>
    public static readonly TimeSpan AlertQuietAtStart = TimeSpan.FromSeconds(60);

    /// <summary>Minimum time between two alerts of the same kind.</summary>
    public static readonly TimeSpan AlertRepeatWindow = TimeSpan.FromMinutes(15);
}
