using System.Text.RegularExpressions;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Net;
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
            if (LeverStateFile.Load<Armed>(_recordPath, out _) is { } a && a.Sid == userSid && string.Equals(a.Exe, exePath, StringComparison.OrdinalIgnoreCase))
                return;
            // The record comes first: a crash before the task exists still leads the next disarm to it.
            LeverStateFile.Save(_recordPath, new Armed(exePath, userSid, DateTime.UtcNow));
            // A logon trigger for this account only, running the program with its highest rights.
            var r = await StartupTask.CreateAsync(_shell, TaskName, exePath, userSid, _tmpDir, "game-cleanup-task.xml", ct)
                .ConfigureAwait(false);
            // Not created: the record goes, so nothing claims a net that is not there.
            if (!r.Ok) LeverStateFile.Delete(_recordPath);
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
            // A failed delete of a task that is not there has reached the wanted state.
            if ((await StartupTask.DeleteAsync(_shell, TaskName, ct).ConfigureAwait(false)).Gone)
                LeverStateFile.Delete(_recordPath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { }
        finally { _lock.Release(); }
    }
}
