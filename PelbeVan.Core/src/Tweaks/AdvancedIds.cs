/*
 * Holds the string IDs of the advanced network tweaks, each prefixed "adv."; as const fields their
 * values are compiled into callers.
 */
namespace PelbeVan.Core.Tweaks;

/// <summary>
/// IDs of the advanced network tweaks.
/// </summary>
public static class AdvancedIds
{
    public const string Teredo = "adv.teredo";
    public const string Ipv6 = "adv.ipv6";
    public const string Rsc = "adv.rsc";
    public const string Lso = "adv.lso";
    public const string Flow = "adv.flow";
    public const string Buffers = "adv.buffers";
    public const string Discovery = "adv.discovery";
    /// <summary>
    /// Unlike the others, this value shortens the field name instead of repeating it in lower case.
    /// </summary>
    public const string TcpOptions = "adv.tcpopts";
}
