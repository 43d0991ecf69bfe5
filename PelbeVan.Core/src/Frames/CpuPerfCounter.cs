/*
 * Reads Windows PDH processor counters and turns each reading into a CpuPerfSample. Sample opens
 * one query lazily with a per-instance performance counter and a total processor-time counter,
 * then collects on every call. The first collect after opening only sets a baseline and yields
 * null. Dispose closes the query and clears the primed flag, so the next Sample reopens and starts
 * a new baseline.
 */
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Frames;

/// <summary>One cpu perf reading: MaxCorePerformance = highest per-core "% Processor Performance",
/// BusyPercent = total "% Processor Time".</summary>
public sealed record CpuPerfSample(double MaxCorePerformance, double BusyPercent);

/// <summary>PDH-backed cpu perf counters: per-core processor performance and total processor time.</summary>
public sealed class PdhCpuPerf : ICpuPerf, IDisposable
{
    /// <summary>
    /// Handles for the query and its two counters; a zero query means not opened, which Sample
    /// checks before opening.
    /// </summary>
    nint _query, _perf, _busy;
    bool _primed;
    private const uint PdhFmtDouble = 0x200, PdhFmtNoCap100 = 0x8000;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhOpenQueryW(string? source, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);
    [DllImport("pdh.dll")]
    static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint items);
    [DllImport("pdh.dll")]
    static extern int PdhCloseQuery(nint query);

    public CpuPerfSample? Sample()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (_query == nint.Zero)
            {
                if (PdhOpenQueryW(null, nint.Zero, out _query) != 0) { _query = nint.Zero; return null; }
                // If either counter cannot be added, Dispose closes the half-built query so a
                // later call starts over.
                if (PdhAddEnglishCounterW(_query, @"\Processor Information(*)\% Processor Performance", nint.Zero, out _perf) != 0
                 || PdhAddEnglishCounterW(_query, @"\Processor Information(_Total)\% Processor Time", nint.Zero, out _busy) != 0)
                { Dispose(); return null; }
            }
            if (PdhCollectQueryData(_query) != 0) return null;
            if (!_primed) { _primed = true; return null; } // baseline: rates need two collects
            // Instances named _Total are dropped so the maximum covers single instances only; busy
            // uses its first row, the _Total instance it was added for.
            var perf = Values(_perf).Where(v => !v.name.Contains("_Total", StringComparison.OrdinalIgnoreCase)).Select(v => v.value).ToList();
            var busy = Values(_busy).Select(v => v.value).ToList();
            return perf.Count == 0 || busy.Count == 0 ? null : new CpuPerfSample(perf.Max(), busy[0]);
        }
        catch { return null; }
    }

    /// <summary>Decodes a PDH_FMT_DOUBLE formatted array: PDH_FMT_COUNTERVALUE_ITEM_W = name ptr + PDH_FMT_COUNTERVALUE.</summary>
    static List<(string name, double value)> Values(nint counter)
    {
        var rows = new List<(string, double)>();
        uint size = 0, items = 0;
        // A call with a null buffer only reports the needed byte size and item count.
        PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100, ref size, ref items, nint.Zero);
        if (size == 0) return rows;
        var buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100, ref size, ref items, buf) != 0) return rows;
            // Each item is a name pointer followed by a status int and an 8-byte-aligned double:
            // 24 bytes with value at 16 on 64-bit, 16 bytes with value at 8 on 32-bit.
            int stride = IntPtr.Size == 8 ? 24 : 16, statusOffset = IntPtr.Size, valueOffset = IntPtr.Size == 8 ? 16 : 8;
            for (int i = 0; i < (int)items; i++)
            {
                var it = buf + i * stride;
                if (Marshal.ReadInt32(it, statusOffset) is 1 or 0) // 0 = valid data, 1 = new data
                    rows.Add((Marshal.PtrToStringUni(Marshal.ReadIntPtr(it)) ?? "", BitConverter.Int64BitsToDouble(Marshal.ReadInt64(it, valueOffset))));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return rows;
    }

    public void Dispose()
    {
        if (_query != nint.Zero) { try { PdhCloseQuery(_query); } catch { } }
        _query = _perf = _busy = nint.Zero;
        _primed = false;
    }
}
