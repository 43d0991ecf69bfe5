/*
 * Collects every running process name, with ".exe" appended, into one set that the game detector
 * matches against.
 */
using System.Diagnostics;

namespace PelbeVan.Core.Games;

public sealed class SystemRunningProcesses : IRunningProcesses
{
    public IReadOnlyCollection<string> ExeNames()
    {
        // Ignoring case merges duplicates, so two running "game" processes give one "game.exe"
        // entry.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try { names.Add(p.ProcessName + ".exe"); } catch { /* process exited mid-iteration */ }
            finally { p.Dispose(); }
        }
        return names;
    }
}
