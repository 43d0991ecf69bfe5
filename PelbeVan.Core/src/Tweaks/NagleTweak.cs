/*
 * Sets TcpAckFrequency and TCPNoDelay to DWORD 1 under the interface key of each active physical
 * adapter. It reports the tweak as applied only when every such adapter has both values. Turning
 * it off deletes those values. Each write or delete first records the prior value as an undo entry
 * through the context.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// TCP ACK coalescing (<c>TcpAckFrequency</c>) and the Nagle algorithm (<c>TCPNoDelay</c>), which
/// are set in each network adapter's interface GUID key. The adapters are discovered at run time.
/// </summary>
public sealed class NagleTweak : Tweak
{
    private const string Base = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

    public NagleTweak(TweakInfo info) : base(info) { }

    private static string KeyFor(AdapterInfo a) => Base + a.BracedId();

    public override Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var adapters = ctx.Facts.GetAdapters().ActivePhysical().ToList();
        // With no active physical adapters, this returns false because All over an empty list
        // would otherwise return true.
        if (adapters.Count == 0) return Task.FromResult(false);
        return Task.FromResult(adapters.All(a =>
            RegValue.DWord(1).SameAs(ctx.Registry.Get(RegHive.LocalMachine, KeyFor(a), "TcpAckFrequency"))
            && RegValue.DWord(1).SameAs(ctx.Registry.Get(RegHive.LocalMachine, KeyFor(a), "TCPNoDelay"))));
    }

    public override bool CanTurnOff => true;

    /// <summary>
    /// Turning off deletes what we set and lets the adapter revert to its default.
    /// </summary>
    public override Task TurnOffAsync(TweakContext ctx)
    {
        foreach (var a in ctx.Facts.GetAdapters().ActivePhysical())
            foreach (var name in new[] { "TcpAckFrequency", "TCPNoDelay" })
            {
                ctx.Ct.ThrowIfCancellationRequested();
                var prev = ctx.Registry.Get(RegHive.LocalMachine, KeyFor(a), name);
                // A value that is absent has nothing to remove, so it gets no undo entry and is
                // left alone.
                if (prev is null) continue;
                // The undo entry is recorded before the delete. On a read-only context AddUndo
                // throws, which stops the loop before anything is deleted.
                ctx.AddUndo(RegCodec.ToUndo(RegHive.LocalMachine, KeyFor(a), name, prev));
                ctx.Registry.Delete(RegHive.LocalMachine, KeyFor(a), name);
            }
        return Task.CompletedTask;
    }

    public override Task ApplyAsync(TweakContext ctx)
    {
        // ToList fixes the adapter set, so the empty check and the write loop see the same
        // adapters.
        var adapters = ctx.Facts.GetAdapters().ActivePhysical().ToList();
        // IsAppliedAsync quietly reports false when there are no adapters, but applying fails with
        // a localized error instead.
        if (adapters.Count == 0)
            throw new LocalizedException(Text.Of("Net.NoActiveAdapter"));

        foreach (var a in adapters)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // SetRegistry records each previous value before it writes, so each adapter adds two
            // undo entries.
            ctx.SetRegistry(RegHive.LocalMachine, KeyFor(a), "TcpAckFrequency", RegValue.DWord(1));
            ctx.SetRegistry(RegHive.LocalMachine, KeyFor(a), "TCPNoDelay", RegValue.DWord(1));
        }
        return Task.CompletedTask;
    }
}
