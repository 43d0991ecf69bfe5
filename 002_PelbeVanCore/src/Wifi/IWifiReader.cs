namespace PelbeVan.Core.Wifi;

/// <summary>
/// Reads the state of the Wi-Fi connection.
/// </summary>
public interface IWifiReader
{
    /// <summary>
    /// Current Wi-Fi connection state.
    /// </summary>
    WifiSnapshot Read();
}
