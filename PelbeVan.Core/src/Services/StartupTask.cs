using System.IO;
using System.Security;
using System.Text;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Services;

/// <summary>
/// "Start with Windows": a scheduled task that starts the app at logon. Created
/// through schtasks and journaled (kind <c>schtask</c>), so Backups can undo it; the task name
/// is the one UndoEngine and UndoPolicy accept.
/// </summary>
public sealed class StartupTask
{
    public const string TaskName = @"\PelbeVan\PelbeVan Live";
    public const string JournalId = "live.startup";

    private readonly IShell _shell;
    private readonly ChangeJournal _journal;
    private readonly string _tmpDir;

    public StartupTask(IShell shell, ChangeJournal journal, string tmpDir)
    { _shell = shell; _journal = journal; _tmpDir = tmpDir; }

    /// <summary>Whether the task exists.</summary>
    public async Task<bool> IsEnabledAsync(CancellationToken ct = default) =>
        (await _shell.RunAsync("schtasks", $"/Query /TN \"{TaskName}\"", ct).ConfigureAwait(false)).Ok;

    /// <summary>Task Scheduler XML: at this user's logon, as this user with the highest rights the user has, no time limit.</summary>
    public static string TaskXml(string exePath, string userId) => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{SecurityElement.Escape(userId)}</UserId></LogonTrigger></Triggers>
          <Principals><Principal id="Author"><UserId>{SecurityElement.Escape(userId)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
          </Settings>
          <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(exePath)}</Command></Exec></Actions>
        </Task>
        """;

    /// <summary>Registers (or replaces) a logon task from <see cref="TaskXml"/>: schtasks reads it as UTF-16 from
    /// <paramref name="xmlName"/> in <paramref name="tmpDir"/>, deleted afterwards.</summary>
    internal static async Task<ShellResult> CreateAsync(IShell shell, string taskName, string exePath, string userId,
        string tmpDir, string xmlName, CancellationToken ct)
    {
        var xml = Path.Combine(tmpDir, xmlName);
        try
        {
            Directory.CreateDirectory(tmpDir);
            File.WriteAllText(xml, TaskXml(exePath, userId), Encoding.Unicode);
            return await shell.RunAsync("schtasks", $"/Create /TN \"{taskName}\" /XML \"{xml}\" /F", ct).ConfigureAwait(false);
        }
        finally { try { File.Delete(xml); } catch { } }
    }

    /// <summary>Deletes a task; it is gone when deleted or when a failed delete finds it not there.</summary>
    internal static async Task<(bool Gone, ShellResult Delete)> DeleteAsync(IShell shell, string taskName, CancellationToken ct)
    {
        // /F deletes without the confirmation prompt schtasks otherwise shows.
        var del = await shell.RunAsync("schtasks", $"/Delete /TN \"{taskName}\" /F", ct).ConfigureAwait(false);
        return (del.Ok || !(await shell.RunAsync("schtasks", $"/Query /TN \"{taskName}\"", ct).ConfigureAwait(false)).Ok, del);
    }

    /// <summary>Creates (or replaces) the task. Throws a LocalizedException when schtasks fails.</summary>
    public async Task EnableAsync(string exePath, CancellationToken ct = default)
    {
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var existed = _journal.Contains(JournalId);
            // Journal first: a task that gets created is always recorded.
            _journal.Replace(JournalId, "Start with Windows",
                new UndoRecord { Kind = "schtask", Target = TaskName, Existed = false }, TaskName);
            var r = await CreateAsync(_shell, TaskName, exePath, Environment.UserDomainName + "\\" + Environment.UserName,
                _tmpDir, "pelbevan-live-task.xml", ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (!existed) _journal.Remove(JournalId);
                throw new LocalizedException(Text.Of("Startup.CreateFailed", r.ErrorSummary));
            }
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Deletes the task; a task already gone counts as deleted. Then forgets the journal entry.</summary>
    public async Task DisableAsync(CancellationToken ct = default)
    {
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (gone, del) = await DeleteAsync(_shell, TaskName, ct).ConfigureAwait(false);
            if (!gone)
                throw new LocalizedException(Text.Of("Startup.RemoveFailed", del.ErrorSummary));
            _journal.Remove(JournalId);
        }
        finally { _journal.OperationLock.Release(); }
    }
}
