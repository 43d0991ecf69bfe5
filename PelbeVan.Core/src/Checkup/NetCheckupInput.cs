using PelbeVan.Core.Checkup;

namespace PelbeVan.Core.Checkup;

using System.Collections.Generic;
using PelbeVan.Core.Diagnostics;

/// <summary>
/// OnWifi is nullable, so Wi-Fi state can be unknown; omitting Region leaves it null (no region card).
/// </summary>
public sealed record NetCheckupInput(
    System.DateTimeOffset NowUtc,
    PelbeVan.Core.Diagnostics.ConnectionReport? Report,
    IReadOnlyList<PelbeVan.Core.Diagnostics.SpeedTestRecord> SpeedTests,
    bool? OnWifi,
    PelbeVan.Core.Wifi.WifiSnapshot? Wifi,
    bool NetLevers,
    bool NetDscp,
    WuLimitStatus WindowsUpdate,
    RegionMeasure? Region = null);
