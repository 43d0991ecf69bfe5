namespace PelbeVan.Core.Wifi;

/// <summary>
/// Reads the state of the Wi-Fi connection.
/// </summary>
public interface IWifiReader
{
    /// <summary>
    /// Current Wi-Fi connection state; <c>null</c> when not on Wi-Fi.
    /// </summary>
    WifiSnapshot? Read();
}
