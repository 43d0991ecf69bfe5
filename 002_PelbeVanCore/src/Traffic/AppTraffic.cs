using PelbeVan.Core.Models;

namespace PelbeVan.Core.Traffic;

/// <summary>Kind of application in the traffic view.</summary>
public enum AppKind
{
    /// <summary>A normal program.</summary>
    Program,
    /// <summary>Service host process (<c>svchost.exe</c>).</summary>
    Service,
    /// <summary>The system itself (<c>System</c>, drivers).</summary>
    System,
}

/// <summary>Unit for displaying rates.</summary>
public enum RateUnit { Kbps, Mbps }
