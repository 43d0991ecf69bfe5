namespace PelbeVan.Core.Tweaks;

/// <summary>Which network adapters a tweak applies to.</summary>
public enum NicMedium
{
    /// <summary>Wired adapters only.</summary>
    Wired,
    /// <summary>Any adapter, Wi-Fi included.</summary>
    Any,
}
