using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Games;

/// <summary>
/// The crash-safety net of a game session: before the first lever is written, a scheduled task starts
/// this program at the next sign-in of this account, so the startup restore heals a session that never
/// ended cleanly. It is removed once everything is put back. A small record beside the game evidence
/// store says the task is armed. Never throws; a failure only leaves the net off (or on).
/// </summary>
public sealed class GameCleanupTask
{
    public const string TaskName = @"\PelbeVan\PelbeVan Game Cleanup";
    public const string RecordFileName = "game.cleanup.json";

    private static readonly Regex SidPattern = new(@"^S-1-\d+(-\d+)+$", RegexOptions.Compiled);

    private readonly IShell _shell;
    private readonly string _recordPath;
    private readonly string _tmpDir;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public GameCleanupTask(IShell shell, string dataDir, string tmpDir)
    {
        _shell = shell;
        _recordPath = Path.Combine(dataDir, RecordFileName);
        _tmpDir = tmpDir;
    }

    private sealed record Armed(string Exe, string Sid, DateTime ArmedUtc);

    /// <summary>The net is armed (as far as this program knows).</summary>
    public bool IsArmed => File.Exists(_recordPath);

    /// <summary>Registers the task for <paramref name="userSid"/>, starting <paramref name="exePath"/>.
    /// Already armed for the same program and account: nothing to do.</summary>
    public async Task ArmAsync(string? exePath, string userSid, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !SidPattern.IsMatch(userSid ?? "")) return;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Load() is { } a && a.Sid == userSid && string.Equals(a.Exe, exePath, StringComparison.OrdinalIgnoreCase))
                return;
            // The record comes first: a crash before the task exists still leads the next disarm to it.
            DurableFile.WriteAllText(_recordPath, JsonSerializer.Serialize(new Armed(exePath, userSid, DateTime.UtcNow)));
            Directory.CreateDirectory(_tmpDir);
            var xml = Path.Combine(_tmpDir, "game-cleanup-task.xml");
            // schtasks reads the task definition as UTF-16.
            File.WriteAllText(xml, TaskXml(exePath, userSid), Encoding.Unicode);
            try
            {
                var r = await _shell.RunAsync("schtasks", $"/Create /TN \"{TaskName}\" /XML \"{xml}\" /F", ct).ConfigureAwait(false);
                // Not created: the record goes, so nothing claims a net that is not there.
                if (!r.Ok) Delete();
            }
            finally { try { File.Delete(xml); } catch { } }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { }
        finally { _lock.Release(); }
    }

    /// <summary>Removes the task; the record goes once the task is known to be gone.</summary>
    public async Task DisarmAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsArmed) return;
            var del = await _shell.RunAsync("schtasks", $"/Delete /TN \"{TaskName}\" /F", ct).ConfigureAwait(false);
            // A failed delete of a task that is not there has reached the wanted state.
            if (del.Ok || !(await _shell.RunAsync("schtasks", $"/Query /TN \"{TaskName}\"", ct).ConfigureAwait(false)).Ok)
                Delete();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { }
        finally { _lock.Release(); }
    }

    private Armed? Load()
    {
        try { return File.Exists(_recordPath) ? JsonSerializer.Deserialize<Armed>(File.ReadAllText(_recordPath)) : null; }
        catch { return null; }
    }

    private void Delete()
    {
        try { File.Delete(_recordPath); } catch { }
    }

    /// <summary>A logon trigger for this account only, running the program with its highest rights.</summary>
    public static string TaskXml(string exePath, string userSid) =>
        $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers>
            <LogonTrigger>
              <Enabled>true</Enabled>
              <UserId>{SecurityElement.Escape(userSid)}</UserId>
            </LogonTrigger>
          </Triggers>
          <Principals>
            <Principal id="Author">
              <UserId>{SecurityElement.Escape(userSid)}</UserId>
              <LogonType>InteractiveToken</LogonType>
              <RunLevel>HighestAvailable</RunLevel>
            </Principal>
          </Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
          </Settings>
          <Actions Context="Author">
            <Exec>
              <Command>{SecurityElement.Escape(exePath)}</Command>
            </Exec>
          </Actions>
        </Task>
        """;
}
