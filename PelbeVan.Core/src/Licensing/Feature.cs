/*
 * Names the application's features; members take default values from zero in declaration order, so
 * reordering or inserting one changes their numbers.
 */
namespace PelbeVan.Core.Licensing;

/// <summary>Features of the application.</summary>
public enum Feature
{
    Optimizations,
    LiveMonitoring,
    LiveHistoryFull,
    LiveAlerts,
    IspReport,
    StartWithWindows,
    SpeedTest,
    ConnectionCheck,
    DnsBenchmark,
    AppTraffic,
    DataUsage,
    AppLimiter,
    GameProfile,
    PhonePage,
    Regions,
    Wifi,
    RestoreAll,
}
