namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// NDT7 istemci ayarlari.
/// </summary>
public sealed record Ndt7Options
{
    /// <summary>
    /// Default asks the public locate service for the nearest ndt7 server; callers can change it
    /// only in an initializer or a with expression.
    /// </summary>
    public Uri LocateUrl      { get; init; } = new("https://locate.measurementlab.net/v2/nearest/ndt/ndt7");
    public bool UseTls        { get; init; } = true;     // wss://

    /// <summary>Download + upload her biri icin beklenen sure.</summary>
    public TimeSpan TestDuration   { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>Websocket el sikma tavan suresi.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>Toplam test suresi siniri.</summary>
    public TimeSpan HardLimit      { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Locate icin bekleme suresi.</summary>
    public TimeSpan LocateTimeout  { get; init; } = TimeSpan.FromSeconds(10);
}
