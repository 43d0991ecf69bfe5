/*
 * Reads 3D-engine GPU utilization through Windows PDH and returns the busiest listed process's
 * percent, or null when it can't. The query and counter open lazily on the first Sample and are
 * reused across calls. The first successful collection only primes and returns null, so a value
 * needs at least two calls. Dispose closes the query and clears priming, so a later Sample reopens
 * and primes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Frames;

/// <summary>Windows. GPU-bound indicator per monitored session via PDH engine counters (no admin).
/// First sample only primes the counter — OS documentation: first reading has no valid baseline.</summary>
public sealed class PdhGpuLoad : IGpuLoad, IDisposable
{
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhOpenQueryW(string? source, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);
    [DllImport("pdh.dll")] private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint items);
    [DllImport("pdh.dll")] private static extern int PdhCloseQuery(nint query);
    private const uint PdhFmtDouble = 0x200;
    private nint _query, _counter;
    private bool _primed;

    public double? Sample(IReadOnlyCollection<int> pids)
    {
        // Null, not 0, signals no reading off Windows or with no processes to watch.
        if (!OperatingSystem.IsWindows() || pids.Count == 0) return null;
        try
        {
            if (_query == nint.Zero)
            {
                if (PdhOpenQueryW(null, 0, out _query) != 0) return null;
                // Disposing closes the query just opened, so the next call retries both steps from
                // scratch.
                if (PdhAddEnglishCounterW(_query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", 0, out _counter) != 0) { Dispose(); return null; }
            }
            if (PdhCollectQueryData(_query) != 0) return null;
            if (!_primed) { _primed = true; return null; }
            uint size = 0, count = 0;
            // The call with a null buffer only fills in the required size; zero means no instances
            // to read.
            PdhGetFormattedCounterArrayW(_counter, PdhFmtDouble, ref size, ref count, 0);
            if (size == 0) return null;
            var buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArrayW(_counter, PdhFmtDouble, ref size, ref count, buf) != 0) return null;
                // Instance names look like "pid_1234_luid_...": percentages are summed per PID, the busiest PID counts.
                var filters = pids.Select(p => $"pid_{p}_").ToList();
                var byPid = new Dictionary<string, double>();
                for (int i = 0; i < (int)count; i++)
                {
                    // PDH_FMT_COUNTERVALUE_ITEM_W (x64): pointer szName at 0, PDH_CSTATUS dwStatus at 8, padding 12–15, then DOUBLE doubleValue at 16.
                    var item = buf + i * 24;
                    var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                    // Items with a nonzero status are skipped rather than counted as 0.
                    if (Marshal.ReadInt32(item, 8) != 0) continue;
                    var v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16));
                    // The trailing underscore stops "pid_12_" matching "pid_123_"; engines of one
                    // process add up, e.g. 30 and 45 give 75.
                    foreach (var f in filters)
                        if (name.Contains(f, StringComparison.OrdinalIgnoreCase))
                            byPid[f] = byPid.GetValueOrDefault(f) + v;
                }
                // Returns 0 when no watched process has instances, and caps at 100 because summed
                // engines can exceed it.
                return byPid.Count == 0 ? 0 : Math.Min(100, byPid.Values.Max());
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return null; }
    }

    public void Dispose()
    {
        if (_query != nint.Zero)
        {
            try { PdhCloseQuery(_query); } catch { }
        }
        _query = _counter = 0;
        _primed = false;
    }
}
