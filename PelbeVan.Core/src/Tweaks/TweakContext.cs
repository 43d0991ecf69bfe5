using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Handed to a tweak. It carries the OS, the shell, and an undo log, so that when a tweak changes
/// something it can record it and be rolled back. A read-only probe gets a context with no tweak
/// id; it is allowed to inspect, and never to change (see <see cref="AddUndo"/>).
/// </summary>
public sealed class TweakContext
{
    private readonly string _tweakId;
    private readonly string _title;

    public TweakContext(IRegistry registry, IShell shell, ISystemFacts facts,
        ChangeJournal journal, CancellationToken ct = default, string tweakId = "", string title = "")
    {
        Registry = registry;
        Shell = shell;
        Facts = facts;
        Journal = journal;
        Ct = ct;
        _tweakId = tweakId;
        _title = title;
    }

    public IRegistry Registry { get; }

    public IShell Shell { get; }

    public ISystemFacts Facts { get; }

    public ChangeJournal Journal { get; }

    public CancellationToken Ct { get; }

    /// <summary>One set of tweaks reads each other's probe on the same page turn; results land here.</summary>
    public Dictionary<string, object?> Memo { get; } = new();

    /// <summary>Network adapters to restart once, after the batch.</summary>
    public HashSet<string> AdaptersToRestart { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the current value, records it, and then writes. Every registry mutation in a tweak
    /// must go through here so that each change can be put back.
    /// </summary>
    public void SetRegistry(RegHive hive, string path, string name, RegValue value)
    {
        // The prior value, null when absent, is journaled before the write, so on a read-only
        // context AddUndo throws and nothing is written.
        AddUndo(RegCodec.ToUndo(hive, path, name, Registry.Get(hive, path, name)));
        Registry.Set(hive, path, name, value);
    }

    /// <summary>
    /// Records an undo entry for a change the tweak made outside the registry helper (for example a
    /// service state change). Throws on a read-only context (one without a tweak id).
    /// </summary>
    public void AddUndo(UndoRecord record)
    {
        // An empty tweak id marks a read-only probe; any change attempt throws before the journal
        // is touched.
        if (_tweakId.Length == 0)
            throw new InvalidOperationException("Read-only context: no change allowed.");
        Journal.Record(_tweakId, _title, record);
    }
}
