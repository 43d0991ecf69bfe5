using System.Diagnostics;
using System.Text;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Services;

/// <summary>
/// Runs processes and always drains stdout/stderr on background tasks — filling a redirected
/// pipe while calling <c>WaitForExit</c> deadlocks on large output.
/// Scripts go through <c>-EncodedCommand</c> as base64 UTF-16LE, and output is read as UTF-8: no quoting bugs.
/// </summary>
public sealed class WindowsShell : IShell
{
    private readonly TimeSpan _timeout;

    public WindowsShell(TimeSpan? timeout = null)
    {
        // The limit applies to each process separately.
        _timeout = timeout ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Resolves a bare executable name to its absolute path under the system directory, so an
    /// elevated process never picks up a same-named binary planted in another searched folder.
    /// Names that already carry a path pass through untouched.
    /// </summary>
    public static string Resolve(string fileName)
    {
        // Only bare names are looked up. Any backslash or slash means the name is used as given.
        if (!OperatingSystem.IsWindows() || fileName.IndexOfAny(['\\', '/']) >= 0) return fileName;
        // "schtasks" becomes "schtasks.exe", which is then looked for in the system directory.
        var exe = fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? fileName : fileName + ".exe";
        var dir = Environment.SystemDirectory; // CSIDL_SYSTEM, not a hard-coded %SystemRoot%

        // Windows PowerShell lives in its own folder under the system directory. When that folder is
        // absent, the lookup falls back to the system directory itself.
        if (exe.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase))
        {
            var ps = Path.Combine(dir, "WindowsPowerShell", "v1.0", exe);
            if (File.Exists(ps)) return ps;
        }

        var full = Path.Combine(dir, exe);
        // A name not found there is returned bare and left to the normal search.
        return File.Exists(full) ? full : fileName;
    }

    /// <inheritdoc />
    public async Task<ShellResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(Resolve(fileName), arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            // Without this the child inherits whatever directory the host was launched from, and a tool
            // that resolves anything relative ends up depending on where the user double-clicked from.
            WorkingDirectory = Environment.SystemDirectory
        };

        Process? p = null;
        try
        {
            p = Process.Start(psi) ?? throw new LocalizedException(Text.Of("Shell.ProcessFailed", psi.FileName));

            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer covers only the wait for exit. The output read afterwards is not bounded
            // by it.
            limit.CancelAfter(_timeout);
            try
            {
                await p.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The child is killed on both paths, so neither a cancel nor a timeout leaves it
                // running.
                Kill(p);
                // Two different reasons land here, and they must not be reported as the same failure:
                //   - the caller cancelled — that is a cancellation, so it propagates and callers
                //     treat it as "stopped", not "failed".
                //   - the per-process guard fired, meaning this child genuinely hung — a real failure.
                if (ct.IsCancellationRequested) throw;
                // Exit code -1 marks a result produced here rather than by the child. With the
                // default limit the message reads "within 300 s".
                return new ShellResult(-1, "", $"{Path.GetFileName(psi.FileName)} did not finish within {_timeout.TotalSeconds:0} s and was stopped.");
            }

            return new ShellResult(p.ExitCode, (await outTask.ConfigureAwait(false)).Trim(), (await errTask.ConfigureAwait(false)).Trim());
        }
        catch (OperationCanceledException)
        {
            // not a failure — let the caller treat it as a clean stop
            throw;
        }
        catch (Exception ex)
        {
            // Start failures, such as a missing executable, become a failed result instead of an
            // exception, so callers only need to check Ok.
            return new ShellResult(-1, "", ex.Message);
        }
        finally { p?.Dispose(); }
    }

    /// <summary>
    /// Kills a process tree and waits up to five seconds for it to go away. <c>Process.Kill</c> only
    /// <i>requests</i> termination and never waits. Failures because the process is already gone
    /// are ignored.
    /// </summary>
    private static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* already gone */ }
        // WaitForExit(5000) bounds how long a timed-out call can still block here.
        try { p.WaitForExit(5000); } catch { /* already gone, or handle already closed */ }
    }

    /// <inheritdoc />
    public Task<ShellResult> RunPowerShellAsync(string script, CancellationToken ct = default)
    {
        // Stop turns non-terminating cmdlet errors into failures that end the script with a
        // nonzero exit code, so Ok reflects them. The UTF-8 console encoding matches the UTF-8
        // decoding of the redirected streams.
        var prefixed = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; " +
                       "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8; " + script;
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(prefixed));
        // -NoProfile keeps profile scripts from running ahead of the command.
        return RunAsync("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, ct);
    }
}
