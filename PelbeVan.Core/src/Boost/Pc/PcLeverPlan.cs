using System.Runtime.InteropServices;
using System.Security.Principal;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Pc;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>The lever holder's inputs that are not per-lane.</summary>
/// <remarks>
/// The nullable inputs mean "did not check"; the decisions read them with safe defaults.
/// </remarks>
public sealed record PcLeverInputs
{
    public PcProfile Profile { get; init; } = new();
    /// <summary><c>null</c> when the power source is unknown; a laptop then counts as power unknown.</summary>
    public bool? OnBattery { get; init; }
    public int WindowsBuild { get; init; }
    public bool IsAdministrator { get; init; }
    public bool? SameAccountAsSession { get; init; }

    /// <summary>Whether the game's executable path is known.</summary>
    public bool ExePathKnown { get; init; }

    /// <summary>Ids the user has switched off.</summary>
    public IReadOnlyCollection<string> Disabled { get; init; } = [];
}

/// <summary>One lever's decision: whether it sits in the formula right now.</summary>
public sealed record PcLeverDecision(string Id, bool Applies, LeverStatus Status, Text Reason);

/// <summary>The optimiser's lever list for Windows, decided by one pure static holder like BoostMath.</summary>
public static class PcLeverPlan
{
    /// <summary>Windows 10 1703, the first build with GameMode; older builds have no such key and lose nothing by skipping.</summary>
    public const int GameModeMinBuild = 15063;
    /// <summary>1803, when per-app GPU preference arrived.</summary>
    public const int GpuPrefMinBuild = 17134;

    public static IReadOnlyList<PcLeverDecision> Decide(PcLeverInputs i)
        => [.. PcLevers.All.Select(id => DecideOne(id, i))];

    /// <summary>Ids that would not apply even if the user had switched nothing off.</summary>
    public static IReadOnlyList<string> RecommendedOff(PcLeverInputs i)
    {
        // Clearing Disabled keeps the user's own switches out of the recommendation.
        var decisions = Decide(i with { Disabled = [] });
        return [.. decisions.Where(d => !d.Applies).Select(d => d.Id)];
    }

    /// <summary>Tweak ids (<see cref="PcLevers.TweakOf"/>) of the decisions that apply.</summary>
    public static IReadOnlyList<string> SessionTweaks(IEnumerable<PcLeverDecision> decisions)
        => [.. decisions.Where(d => d.Applies).Select(d => PcLevers.TweakOf(d.Id)).OfType<string>()];

    /// <summary>
    /// Checks run in order, and the first one that fails gives the reason, so reordering changes
    /// what the user sees. A user switch-off outranks every other reason. An id with no case comes
    /// out NotApplicable.
    /// </summary>
    public static PcLeverDecision DecideOne(string id, PcLeverInputs i)
    {
        PcLeverDecision Yes() => new(id, true, LeverStatus.Applied, Text.Of($"Lever.{id}.Desc"));
        PcLeverDecision No(string reason) => new(id, false, LeverStatus.NotApplicable, Text.Of(reason));
        PcLeverDecision Refuse(string reason) => new(id, false, LeverStatus.Refused, Text.Of(reason));

        var p = i.Profile;
        var onBattery = i.OnBattery ?? false;
        // An unknown power source blocks the power-sensitive levers only on a laptop. A desktop,
        // or a machine whose laptop flag is null, is treated as on mains.
        var powerUnknown = i.OnBattery is null && (p.IsLaptop ?? false);

        if (i.Disabled.Contains(id)) return No("Lever.Reason.UserOff");
        switch (id)
        {
            case "pc.power":
                // Admin comes first here, so a non-admin user on battery sees Refused rather than
                // NotApplicable.
                if (!i.IsAdministrator) return Refuse("Lever.Reason.NeedsAdmin");
                if (onBattery) return No("Lever.Reason.OnBattery");
                if (powerUnknown) return No("Lever.Reason.PowerUnknown");
                if (p.IsX3DDualCcd) return No("Lever.Reason.X3dBalanced");
                if (p.ModernStandby == true) return No("Lever.Reason.ModernStandby");
                return Yes();

            case "pc.gamedvr":
            case "pc.gamemode":
                if (!i.IsAdministrator) return Refuse("Lever.Reason.NeedsAdmin");
                // A null account check passes here; only a known different account refuses.
                if (i.SameAccountAsSession == false) return Refuse("Lever.Reason.OtherAccount");
                // A build of 0 or below does not count as old, so the lever still applies when the
                // build was not read.
                if (id == "pc.gamemode" && i.WindowsBuild is > 0 and < GameModeMinBuild)
                    return No("Lever.Reason.OldWindows");
                return Yes();

            case "pc.display":
                if (onBattery) return No("Lever.Reason.OnBattery");
                if (powerUnknown) return No("Lever.Reason.PowerUnknown");
                return Yes();

            case "pc.background":
                return Yes();

            case "pc.nvidia":
                if (!p.HasNvidiaGpu) return No("Lever.Reason.NoNvidia");
                // Only a confirmed laptop is excluded; a null laptop flag passes.
                if (p.IsLaptop == true) return No("Lever.Reason.LaptopNvidia");
                if (onBattery) return No("Lever.Reason.OnBattery");
                if (powerUnknown) return No("Lever.Reason.PowerUnknown");
                // Admin is checked last for this lever, so hardware and power reasons are reported
                // before NeedsAdmin.
                if (!i.IsAdministrator) return Refuse("Lever.Reason.NeedsAdmin");
                return Yes();

            case "pc.gpupref":
                if (i.WindowsBuild is > 0 and < GpuPrefMinBuild) return No("Lever.Reason.OldWindows");
                // A null count gives GpuUnknown rather than SingleGpu.
                if (p.RealGpuCount is null) return No("Lever.Reason.GpuUnknown");
                if (p.RealGpuCount < 2) return No("Lever.Reason.SingleGpu");
                if (onBattery) return No("Lever.Reason.OnBattery");
                if (powerUnknown) return No("Lever.Reason.PowerUnknown");
                // Unlike GameDVR and GameMode, a null account check refuses here; only a confirmed
                // same account passes.
                if (i.SameAccountAsSession != true) return Refuse("Lever.Reason.OtherAccount");
                if (!i.ExePathKnown) return No("Lever.Reason.PathUnknown");
                return Yes();
        }
        return No("Lever.Reason.Unknown");
    }
}

/// <summary>Compares the current account with the user signed in to this process's session.</summary>
public sealed class WindowsSessionAccount : ISessionAccount
{
    /// <summary>
    /// Returns null whenever the answer cannot be settled: off Windows, when the session id or user
    /// name is unavailable, or on any exception, including an account name that does not map to a
    /// SID.
    /// </summary>
    public bool? SameAsSessionUser()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session)) return null;
            var user = Query(session, WtsUserName);
            var domain = Query(session, WtsDomainName);
            if (string.IsNullOrEmpty(user)) return null;   // no user signed in to this session
            var sessionSid = (SecurityIdentifier)(string.IsNullOrEmpty(domain) ? new NTAccount(user) : new NTAccount(domain, user))
                .Translate(typeof(SecurityIdentifier));
            using var mine = WindowsIdentity.GetCurrent();
            // SIDs are compared rather than names, so different spellings of the same account
            // still match.
            return mine.User is null ? null : mine.User.Equals(sessionSid);
        }
        catch { return null; }
    }

    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(
        nint server, uint session, int infoClass, out nint buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    private static string? Query(uint session, int infoClass)
    {
        // nint.Zero is the current-server handle. The buffer is freed in finally, even if
        // marshalling throws.
        if (!WTSQuerySessionInformationW(nint.Zero, session, infoClass, out var p, out _) || p == nint.Zero)
            return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { WTSFreeMemory(p); }
    }
}
