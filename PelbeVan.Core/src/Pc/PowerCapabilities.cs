using System.Runtime.InteropServices;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Capacidad de standby del sistema vía powrprof!GetPwrCapabilities
/// (SYSTEM_POWER_CAPABILITIES).
/// </summary>
public static class PowerCapabilities
{
    private const int Size = 76;
    private const int AoAcOffset = 20; // AoAc (Modern Standby)

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern byte GetPwrCapabilities([Out] byte[] caps);

    /// <summary>Modern Standby (AoAc) disponible; null si la API falla o no es Windows.</summary>
    public static bool? ReadModernStandby()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The buffer is larger than the structure, so the call has room to write all of it.
            var buf = new byte[128]; // holgura sobre el tamaño de la estructura
            // A zero return means the call failed, which gives null. Otherwise, any nonzero AoAc
            // byte counts as supported.
            return GetPwrCapabilities(buf) == 0 ? null : buf[AoAcOffset] != 0;
        }
        catch { return null; }
    }
}
