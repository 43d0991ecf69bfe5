using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Advice for the adapter-setting tweaks, from the machine's traits. Reads only what the status
/// pass already probed (the memo), never the shell.
/// </summary>
public static class NicAdvice
{
    /// <summary>Cores from which moving receive work across CPUs (RSS) pays and the extra
    /// interrupts of turning moderation off are affordable.</summary>
    public const int ManyCores = 4;

    /// <summary>Energy saving on the link: worth keeping on a laptop that runs on battery.</summary>
    public static TweakAdvice? Eee(PcNetContext pc, TweakContext _) =>
        pc.IsLaptop == true
            ? new TweakAdvice(false, Text.Of("Advice.Eee.Laptop"))
            : new TweakAdvice(true, Text.Of("Advice.Eee"));

    public static TweakAdvice? InterruptModeration(PcNetContext pc, TweakContext _) =>
        pc.LogicalCores >= ManyCores
            ? new TweakAdvice(true, Text.Of("Advice.IntMod.Cores", pc.LogicalCores))
            : new TweakAdvice(false, Text.Of("Advice.IntMod.FewCores", pc.LogicalCores));

    /// <summary>Suspend pauses matter most on a USB adapter; a laptop keeps them for its battery.</summary>
    public static TweakAdvice? SelectiveSuspend(PcNetContext pc, TweakContext ctx) =>
        ctx.Memo.TryGetValue(NicReader.MemoKey, out var o) && o is IReadOnlyList<NicState> states && states.Any(s => s.Usb)
            ? new TweakAdvice(true, Text.Of("Advice.Suspend.Usb"))
            : pc.IsLaptop == true
                ? new TweakAdvice(false, Text.Of("Advice.Suspend.Laptop"))
                : new TweakAdvice(true, Text.Of("Advice.Suspend"));

    public static TweakAdvice? Rss(PcNetContext pc, TweakContext _) =>
        pc.LogicalCores >= ManyCores
            ? new TweakAdvice(true, Text.Of("Advice.Rss.Cores", pc.LogicalCores))
            : new TweakAdvice(false, Text.Of("Advice.Rss.FewCores", pc.LogicalCores));
}
