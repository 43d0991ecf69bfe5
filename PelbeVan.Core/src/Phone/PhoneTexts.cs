/*
 * Bundles a language value with its display labels into one immutable record.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Security.Cryptography;

namespace PelbeVan.Core.Phone
{
    /// <summary>
    /// The first seven labels must be supplied, the rest default to empty, and record equality
    /// compares every string.
    /// </summary>
    public sealed record PhoneTexts(
        string Lang, string Title, string Ping, string Jitter, string Loss, string Offline, string Footer,
        string History = "", string Levers = "", string Down = "", string Up = "",
        string Options = "", string OptGraph = "", string OptLevers = "", string OptTraffic = "", string OptLarge = "", string Close = ""
    );
}
