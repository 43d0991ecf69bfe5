namespace PelbeVan.Core.Wifi;

/// <summary>
/// The current Wi-Fi link. <c>AccessLimited</c>: Windows withheld the details (location
/// permission), so the other values are not measured. <c>BandGhz</c> is 2.4, 5 or 6;
/// <c>SameSsidOtherBands</c> lists the other bands the same network is seen on.
/// </summary>
public sealed record WifiSnapshot(bool AccessLimited, int? RssiDbm, int SignalQuality, int Channel, double BandGhz,
    IReadOnlyList<double> SameSsidOtherBands, string? Ssid = null);
