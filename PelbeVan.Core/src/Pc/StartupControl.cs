using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Turns a startup program off the way Task Manager does: the Run value or shortcut stays, and the
/// matching <c>Explorer\StartupApproved</c> value says "disabled". The value it replaces is journaled
/// (<c>startup.&lt;name&gt;</c>, a <c>reg</c> undo record), so the journal's undo turns it back on.
/// </summary>
public sealed class StartupControl
{
    /// <summary>The only keys this class writes, and the only ones its undo records may name.</summary>
    public static IReadOnlyCollection<string> ApprovedPaths { get; } =
        [WindowsStartupSource.ApprovedRun, WindowsStartupSource.ApprovedRun32, WindowsStartupSource.ApprovedFolder];

    private readonly IRegistry _reg;
    private readonly ChangeJournal _journal;
    private readonly Func<DateTime> _utcNow;
    private readonly ISystemFacts _facts;
    private readonly ISessionAccount _account;

    public StartupControl(IRegistry registry, ChangeJournal journal, Func<DateTime>? utcNow,
        ISystemFacts facts, ISessionAccount account)
    {
        _reg = registry;
        _journal = journal;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _facts = facts;
        _account = account;
    }

    public IOptimizationGate? Gate { get; set; }

    /// <summary>A Run value or file name: 1 to 260 characters, no control characters, no path separators.</summary>
    public static bool IsValidName(string? name) =>
        name is { Length: > 0 and <= 260 } && !name.Any(c => char.IsControl(c) || c is '\\' or '/');

    /// <summary>A StartupApproved value as Windows writes it: 12 bytes, flag 02/06 (on) or 03/07 (off), then
    /// three zero bytes and a FILETIME.</summary>
    public static bool IsApprovedFormat(byte[]? data) =>
        data is { Length: 12 } && data[0] is 0x02 or 0x03 or 0x06 or 0x07 && data[1] == 0 && data[2] == 0 && data[3] == 0;

    /// <summary>Turns the program off at the next sign-in, journaled.</summary>
    public async Task<OperationResult> DisableAsync(StartupEntry entry, CancellationToken ct = default)
    {
        if (Gate?.BlockReason is { } blocked) return OperationResult.Fail(blocked);
        if (!IsValidName(entry.Name) || StartupPrograms.IsWindowsOwn(entry.Name))
            return OperationResult.Fail(Text.Of("Startup.Failed", entry.Name));
        if (entry.ForAllUsers && !_facts.IsAdministrator)
            return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        // The user's own list belongs to the signed-in user; another account's run must not write it.
        if (!entry.ForAllUsers && _account.SameAsSessionUser() != true)
            return OperationResult.Fail(Text.Of("Lever.Reason.OtherAccount"));

        var (hive, path) = WindowsStartupSource.ApprovedKey(entry.Scope);
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var old = _reg.Get(hive, path, entry.Name);
            if (old is { Kind: RegKind.Binary, Data: byte[] b } && IsApprovedFormat(b) && (b[0] & 1) == 1)
                return OperationResult.Ok(Text.Of("Startup.Disabled", entry.Name));
            // A value of a form this class would not write back is left alone.
            if (old is not null && !(old is { Kind: RegKind.Binary, Data: byte[] ob } && IsApprovedFormat(ob)))
                return OperationResult.Fail(Text.Of("Startup.Failed", entry.Name));

            // The old value is journaled before the write, so a failed write is still undoable.
            _journal.Record("startup." + entry.Name, entry.Name, RegCodec.ToUndo(hive, path, entry.Name, old), entry.Name);
            var off = new byte[12];
            off[0] = 0x03;
            BitConverter.GetBytes(_utcNow().ToFileTimeUtc()).CopyTo(off, 4);
            _reg.Set(hive, path, entry.Name, RegValue.Bin(off));
            return RegValue.Bin(off).SameAs(_reg.Get(hive, path, entry.Name))
                ? OperationResult.Ok(Text.Of("Startup.Disabled", entry.Name))
                : OperationResult.Fail(Text.Of("Startup.Failed", entry.Name));
        }
        catch (Exception e) { return OperationResult.Fail(Text.Of("Startup.Failed", e.Message)); }
        finally { _journal.OperationLock.Release(); }
    }
}
