namespace PelbeVan.Core.Live;

/// <summary>Phase of a live event.</summary>
public enum EventPhase { Started, Sustained, Updated, Ended }

/// <summary>Kind of a live event.</summary>
public enum LiveEventKind
{
    /// <summary>
    /// Starts at 1, so the default 0 matches no kind.
    /// </summary>
    Outage = 1,
    Spike = 2,
    Loss = 3,
    GatewayChange = 4,
}

/// <summary>State of the live monitor.</summary>
public enum MonitorState { Stopped, Running, Paused, NoNetwork, Settling }

/// <summary>Where an outage happened.</summary>
public enum OutageScope { Unknown, Link, Router, BeyondRouter }

/// <summary>Why the monitor is paused.</summary>
[Flags]
public enum PauseReason
{
    /// <summary>
    /// Powers of two so reasons combine, e.g. User | Sleep = 5; None means no reason.
    /// </summary>
    None = 0,
    User = 1,
    Battery = 2,
    Sleep = 4,
    Disabled = 8,
    Locked = 16,
}

/// <summary>Role of a monitored target.</summary>
public enum TargetRole { Gateway, Public }

/// <summary>Flags of a monitor tick.</summary>
[Flags]
public enum TickFlags
{
    None = 0,
    NoNetwork = 1,
    Settling = 2,
}
