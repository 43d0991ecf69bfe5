using System.Diagnostics;

namespace PelbeVan.Core.Frames;

/// <summary>
/// PIDs of running game processes, looked up by exe name.
/// </summary>
public static class GamePids
{
    public static IReadOnlyList<int> Of(string exe)
    {
        try
        {
            // The name is matched without its extension, and any failure yields an empty list
            // rather than an exception.
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
            var pids = procs.Select(p => p.Id).ToList();
            // Process handles are released once the ids are copied.
            foreach (var p in procs) p.Dispose();
            return pids;
        }
        catch { return Array.Empty<int>(); }
    }
}
