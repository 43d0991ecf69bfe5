namespace PelbeVan.Core.Models;

/// <summary>One captured "before" value that undoes a change. Persisted in journal.json under
/// these property names - do not rename. <see cref="Kind"/> says which engine reads it back
/// (reg, dns, nicbind, nettcp, teredo, qos, nicprop, powerplan, schtask, fw, ...).</summary>
public sealed class UndoRecord
{
    public string Kind { get; set; } = "";
    /// <summary>The RegHive enum name (LocalMachine / CurrentUser) for registry records.</summary>
    public string? Hive { get; set; }
    public string? Path { get; set; }
    public string? Name { get; set; }
    /// <summary>Whether the value existed before the change (false: undo deletes it).</summary>
    public bool Existed { get; set; }
    /// <summary>The RegKind enum name of the old value.</summary>
    public string? ValueKind { get; set; }
    /// <summary>The old value: DWORD/QWORD as decimal, strings as is, binary as base64.</summary>
    public string? ValueData { get; set; }
    public string? Target { get; set; }
    public string? Extra { get; set; }
    public string? Extra6 { get; set; }

    /// <summary>True when both records restore the same thing, so only the first captured value
    /// is kept. Created power plans and firewall rules are told apart by <see cref="Extra"/>.</summary>
    public bool SameTargetAs(UndoRecord other) =>
        Kind == other.Kind
        && Same(Hive, other.Hive) && Same(Path, other.Path) && Same(Name, other.Name) && Same(Target, other.Target)
        && (Kind is not ("powerplan-created" or "fw") || Same(Extra, other.Extra));

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
