using System.Runtime.InteropServices;

namespace PelbeVan.Core.Traffic;

/// <summary>Wraps INetworkCostManager::GetCost in-process: one CoCreateInstance plus one
/// virtual call, no subprocess. On any error: Unknown — no false asserting about metered.</summary>
public static class ConnectionCost
{
    /// <summary>
    /// The COM result is cast directly to this enum, so these values must match the bits GetCost
    /// returns.
    /// </summary>
    [Flags]
    public enum Cost : uint
    {
        Unknown = 0,
        Unrestricted = 0x1,
        Fixed = 0x2,
        Variable = 0x4,
        OverDataLimit = 0x10000,
        Congested = 0x20000,
        Roaming = 0x40000,
        ApproachingDataLimit = 0x80000,
    }

    // from NetworkingCost.h
    private static readonly Guid Manager = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        /// <summary>
        /// Vtable order matters, so no method may be declared before this one.
        /// </summary>
        void GetCost(out uint cost, nint destIPAddr); // only slot 3 (after the three IUnknown ones)
    }

    /// <summary>
    /// Congested, ApproachingDataLimit or Unrestricted alone do not count as metered.
    /// </summary>
    public static bool IsMetered(Cost c) =>
        (c & (Cost.Fixed | Cost.Variable | Cost.OverDataLimit | Cost.Roaming)) != 0;

    public static Cost Current()
    {
        if (!OperatingSystem.IsWindows()) return Cost.Unknown;
        object? obj = null;
        try
        {
            var t = Type.GetTypeFromCLSID(Manager);
            if (t is null) return Cost.Unknown;
            obj = Activator.CreateInstance(t);
            if (obj is not INetworkCostManager m) return Cost.Unknown;
            m.GetCost(out var cost, nint.Zero); // NULL = general, not specific to one destination
            return (Cost)cost;
        }
        catch { return Cost.Unknown; }
        finally
        {
            // Releases the COM object at once instead of at finalization; runs on every path,
            // including the early returns.
            if (obj is not null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
        }
    }
}
