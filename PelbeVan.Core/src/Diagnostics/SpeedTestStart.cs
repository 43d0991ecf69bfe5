namespace PelbeVan.Core.Diagnostics;

/// <summary>Permission to start a speed test.</summary>
public enum SpeedTestStart
{
    /// <summary>The test may start now.</summary>
    Allowed,
    /// <summary>Uses a public speed test; needs an explicit 'yes'.</summary>
    ConsentNeeded,
    /// <summary>The daily limit is reached.</summary>
    DailyLimitReached,
}
