using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>A registry entry which we care about, and what we should set it to when it is turned ON.</summary>
public sealed record RegSet(RegHive Hive, string Path, string Name, RegValue Value);

/// <summary>What we put back when an ON tweak is turned back OFF (its "rollback"). Not every tweak has one.</summary>
public sealed record RegOff(RegHive Hive, string Path, string Name, RegValue? Value = null);

/// <summary>A tweak that is nothing but registry values.</summary>
public sealed class RegistryTweak : Tweak
{
    private readonly IReadOnlyList<RegSet> _sets;

    public RegistryTweak(TweakInfo info, params RegSet[] sets) : base(info) => _sets = sets;

    /// <summary>The registry values to set when this tweak is ON.</summary>
    public IReadOnlyList<RegSet> Sets => _sets;

    /// <summary>How to turn it OFF; <c>null</c> if simply being OFF is the normal state.</summary>
    public IReadOnlyList<RegOff>? Off { get; init; }

    /// <summary>
    /// An empty rollback list counts the same as none, so OFF is offered only when at least one
    /// entry exists.
    /// </summary>
    public override bool CanTurnOff => Off is { Count: > 0 };

    /// <summary>
    /// Writes the rollback values (a null value deletes the entry), recording what was there first.
    /// </summary>
    public override Task TurnOffAsync(TweakContext ctx)
    {
        // Callers must check CanTurnOff first; with Off null this loop throws.
        foreach (var (hive, path, name, value) in Off!)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // The prior value, absent or not, is journaled before the write or delete, so it is
            // recorded even if that write then throws.
            ctx.AddUndo(RegCodec.ToUndo(hive, path, name, ctx.Registry.Get(hive, path, name)));
            if (value is null)
                ctx.Registry.Delete(hive, path, name);
            else
                ctx.Registry.Set(hive, path, name, value);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only if every entry matches; a tweak with no entries would report applied, since All on
    /// an empty list is true.
    /// </summary>
    public override Task<bool> IsAppliedAsync(TweakContext ctx)
        => Task.FromResult(_sets.All(s => s.Value.SameAs(ctx.Registry.Get(s.Hive, s.Path, s.Name))));

    public override Task ApplyAsync(TweakContext ctx)
    {
        foreach (var (hive, path, name, value) in _sets)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            ctx.SetRegistry(hive, path, name, value);
        }
        return Task.CompletedTask;
    }
}
