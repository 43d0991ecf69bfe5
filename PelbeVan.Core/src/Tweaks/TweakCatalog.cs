/*
 * Builds the tweak catalogue as a list of Tweak objects. Registry tweaks pair RegSet writes with
 * RegOff entries used to turn them back off. NIC tweaks are given as lists of adapter
 * keyword/value pairs. Teredo, IPv6 binding, TCP options, Nagle, auto-tuning and the power plan
 * each have their own tweak type. Create assembles the full list, taking four entries by index
 * from each of AdvancedNicSettings and NicSettings, while Adv fills in the metadata shared by the
 * advanced network entries. RetiredRegistryValues is kept outside the catalogue: it lists registry
 * values that no catalogue entry writes.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Holds no state. Create and both NIC list properties build new objects on every read, while
/// RetiredRegistryValues is built once and shared.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// Short aliases for the two hives so that each RegSet and RegOff entry fits on fewer lines.
    /// </summary>
    private const RegHive HKLM = RegHive.LocalMachine, HKCU = RegHive.CurrentUser;

    /// <summary>
    /// Used by net.throttle and by SystemResponsiveness in sys.mmcss. The Tasks\Games paths below
    /// are written out in full rather than built from this constant, so changing it does not move
    /// them.
    /// </summary>
    private const string MmcssProfile =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// Returns a new list with new tweak objects on each call. AdvancedNicSettings and NicSettings
    /// are expression-bodied, so each indexed read builds that whole four-item list and keeps one
    /// element. Reordering either list therefore silently changes which NIC tweak lands at these
    /// positions, and the trailing comments name the expected one.
    /// </summary>
    public static IReadOnlyList<Tweak> Create() =>
    [
        new TeredoTweak(Adv("adv.teredo", Risk.Moderate)),
        new Ipv6BindingTweak(Adv("adv.ipv6", Risk.Moderate)),
        AdvancedNicSettings[0], // RSC
        AdvancedNicSettings[1], // LSO
        AdvancedNicSettings[2], // Flow Control
        AdvancedNicSettings[3], // Receive Buffers
        // mDNS / multicast névfeloldás kikapcsolása.
        new RegistryTweak(Adv("adv.discovery", Risk.Moderate, reboot: true),
            new RegSet(HKLM, @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
                "EnableMulticast", RegValue.DWord(0)),
            new RegSet(HKLM, @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters",
                "EnableMDNS", RegValue.DWord(0)))
        {
            // Off names the same two values as the set step but gives no value. This differs from
            // entries such as net.throttle, which give an explicit value to write back.
            Off =
            [
                new RegOff(HKLM, @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
                    "EnableMulticast"),
                new RegOff(HKLM, @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters",
                    "EnableMDNS"),
            ],
        },
        new TcpOptionsTweak(Adv("adv.tcpopts", Risk.Low)),
        new NagleTweak(new TweakInfo("net.nagle", TweakCategory.Network, Effect.ToMeasure,
            Risk.Low, NeedsReboot: false, Recommended: true))
        {
            Advisor = NetAdvice.Nagle,
        },
        new TcpAutoTuningTweak(new TweakInfo("net.autotuning", TweakCategory.Network,
            Effect.ToMeasure, Risk.None, NeedsReboot: false, Recommended: true,
            MinBuild: 0, true)),
        new RegistryTweak(new TweakInfo("net.throttle", TweakCategory.Network, Effect.Low,
            Risk.None, NeedsReboot: true, Recommended: true),
            new RegSet(HKLM, MmcssProfile, "NetworkThrottlingIndex", RegValue.DWord(0xFFFFFFFF)))
        {
            // Advisor attaches NetAdvice.Throttle. Off writes 10 to NetworkThrottlingIndex rather
            // than the 0xFFFFFFFF written by the set step, and this entry also shares MmcssProfile
            // with sys.mmcss.
            Advisor = NetAdvice.Throttle,
            Off = [new RegOff(HKLM, MmcssProfile, "NetworkThrottlingIndex", RegValue.DWord(10))],
        },
        NicSettings[0], // Energy-Efficient Ethernet
        NicSettings[1], // Interrupt Moderation
        NicSettings[2], // Selective Suspend
        NicSettings[3], // RSS
        new PowerPlanTweak(new TweakInfo("sys.powerplan", TweakCategory.System, Effect.ToMeasure,
            Risk.Moderate, NeedsReboot: false, Recommended: true)),
        new RegistryTweak(new TweakInfo("sys.gamedvr", TweakCategory.System, Effect.Low,
            Risk.Low, NeedsReboot: false, Recommended: true),
            new RegSet(HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
                "HistoricalCaptureEnabled", RegValue.DWord(0)))
        {
            // Off covers only HistoricalCaptureEnabled. The other GameDVR values listed in
            // RetiredRegistryValues are neither set nor reversed by this entry.
            Off = [new RegOff(HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
                "HistoricalCaptureEnabled")],
        },
        new RegistryTweak(new TweakInfo("sys.gamemode", TweakCategory.System, Effect.Low,
            Risk.None, NeedsReboot: false, Recommended: true),
            new RegSet(HKCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegValue.DWord(1)),
            new RegSet(HKCU, @"Software\Microsoft\GameBar", "AllowAutoGameMode", RegValue.DWord(1)))
        {
            // Off gives both GameBar values an explicit 0, the opposite of the 1 the set step
            // writes, rather than listing them without a value.
            Off =
            [
                new RegOff(HKCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled",
                    RegValue.DWord(0)),
                new RegOff(HKCU, @"Software\Microsoft\GameBar", "AllowAutoGameMode",
                    RegValue.DWord(0)),
            ],
        },
        new RegistryTweak(new TweakInfo("sys.mmcss", TweakCategory.System, Effect.Unknown,
            Risk.Low, NeedsReboot: false, Recommended: true),
            new RegSet(HKLM, MmcssProfile, "SystemResponsiveness", RegValue.DWord(10)),
            new RegSet(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                "GPU Priority", RegValue.DWord(8)),
            new RegSet(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                "Priority", RegValue.DWord(6)),
            new RegSet(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                "Scheduling Category", RegValue.Str("High")),
            new RegSet(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                "SFIO Priority", RegValue.Str("High")))
        {
            // Each of the five set values has an Off entry with an explicit value, in the same
            // order. For example, Priority is 6 on set and 2 on Off, and Scheduling Category is
            // "High" on set and "Medium" on Off.
            Off =
            [
                new RegOff(HKLM, MmcssProfile, "SystemResponsiveness", RegValue.DWord(20)),
                new RegOff(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                    "GPU Priority", RegValue.DWord(8)),
                new RegOff(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                    "Priority", RegValue.DWord(2)),
                new RegOff(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                    "Scheduling Category", RegValue.Str("Medium")),
                new RegOff(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                    "SFIO Priority", RegValue.Str("Normal")),
            ],
        },
        new RegistryTweak(new TweakInfo("sys.prioritysep", TweakCategory.System,
            Effect.Low, Risk.None, NeedsReboot: true, Recommended: true),
            new RegSet(HKLM, @"SYSTEM\CurrentControlSet\Control\PriorityControl",
                "Win32PrioritySeparation", RegValue.DWord(38)))
        {
            // Off writes 2 back where the set step writes 38. Like net.throttle, sys.hags,
            // sys.timer and adv.discovery, this entry is marked NeedsReboot.
            Off = [new RegOff(HKLM, @"SYSTEM\CurrentControlSet\Control\PriorityControl",
                "Win32PrioritySeparation", RegValue.DWord(2))],
        },
        // HAGS: legalább 19041-es build kell, újraindítás szükséges.
        new RegistryTweak(new TweakInfo("sys.hags", TweakCategory.System, Effect.Unknown,
            Risk.Moderate, NeedsReboot: true, Recommended: false,
            MinBuild: 19041),
            new RegSet(HKLM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                "HwSchMode", RegValue.DWord(2)))
        {
            // The 19041 build floor is carried by MinBuild in TweakInfo above, not by this list.
            // Off writes HwSchMode 1 in place of the 2 written on set.
            Off = [new RegOff(HKLM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                "HwSchMode", RegValue.DWord(1))],
        },
        // Globális timer-felbontás kérések (Windows 11).
        new RegistryTweak(new TweakInfo("sys.timer", TweakCategory.System, Effect.Unknown,
            Risk.Low, NeedsReboot: true, Recommended: false,
            MinBuild: 22000),
            new RegSet(HKLM, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
                "GlobalTimerResolutionRequests", RegValue.DWord(1)))
        {
            // This is the only entry gated at MinBuild 22000. As with adv.discovery and
            // sys.gamedvr, its Off entry carries no value.
            Off = [new RegOff(HKLM, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
                "GlobalTimerResolutionRequests")],
        },
    ];

    /// <summary>NIC-beállítás tweakek: EEE, Interrupt Moderation, Selective Suspend, RSS.</summary>
    public static IReadOnlyList<NicTweak> NicSettings =>
    [
        new NicTweak(new TweakInfo("nic.eee", TweakCategory.Network, Effect.Low, Risk.None,
            NeedsReboot: false, Recommended: true),
            Medium: NicMedium.Wired, Baseline: false,
            // EEE / Green Ethernet kikapcsolása.
            [("*EEE", "0"), ("EEELinkAdvertisement", "0"), ("AdvancedEEE", "0"),
                ("EnableGreenEthernet", "0")],
            NicAdvice.Eee,
            "1"),
        new NicTweak(new TweakInfo("nic.intmod", TweakCategory.Network, Effect.Low, Risk.Low,
            NeedsReboot: false, Recommended: false),
            Medium: NicMedium.Any, Baseline: false,
            // Interrupt Moderation kikapcsolása.
            [("*InterruptModeration", "0")],
            NicAdvice.InterruptModeration,
            "1"),
        new NicTweak(new TweakInfo("nic.suspend", TweakCategory.Network, Effect.ToMeasure, Risk.None,
            NeedsReboot: false, Recommended: true),
            Medium: NicMedium.Any, Baseline: true,
            // Selective Suspend kikapcsolása.
            [("*SelectiveSuspend", "0")], NicAdvice.SelectiveSuspend, "1"),
        new NicTweak(new TweakInfo("nic.rss", TweakCategory.Network, Effect.Low, Risk.None,
            NeedsReboot: false, Recommended: true, MinBuild: 0, true),
            Medium: NicMedium.Any, Baseline: false,
            // Receive-Side Scaling bekapcsolása.
            [("*RSS", "1")], NicAdvice.Rss, "1"),
    ];

    /// <summary>
    /// Shared metadata for the adv.* entries: Network category, Effect.Unknown, not recommended,
    /// and Advanced set to true. Reboot defaults to false, and only adv.discovery passes true.
    /// </summary>
    private static TweakInfo Adv(string id, Risk risk, bool reboot = false) =>
        new(id, TweakCategory.Network, Effect.Unknown, risk,
            NeedsReboot: reboot, Recommended: false, Advanced: true);

    /// <summary>Haladó NIC-beállítások: RSC, LSO, Flow Control, Receive Buffers.</summary>
    public static IReadOnlyList<NicTweak> AdvancedNicSettings =>
    [
        new NicTweak(Adv("adv.rsc", Risk.Low), NicMedium.Any, Baseline: false,
            [("*RscIPv4", "0"), ("*RscIPv6", "0")], null,
            "1"),
        new NicTweak(Adv("adv.lso", Risk.Low), NicMedium.Any, Baseline: false,
            [("*LsoV2IPv4", "0"), ("*LsoV2IPv6", "0")], null,
            "1"),
        new NicTweak(Adv("adv.flow", Risk.Moderate), NicMedium.Wired, Baseline: false,
            [("*FlowControl", "0")], null,
            "3"),
        new NicTweak(Adv("adv.buffers", Risk.Low), NicMedium.Any, Baseline: false,
            [("*ReceiveBuffers", "max")], null,
            null),
    ];

    /// <summary>Korábban beállított, már nem használt registry-értékek.</summary>
    public static readonly IReadOnlyList<RegSet> RetiredRegistryValues =
    [
        new RegSet(HKCU, @"System\GameConfigStore", "GameDVR_Enabled", RegValue.DWord(0)),
        new RegSet(HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
            "AppCaptureEnabled", RegValue.DWord(0)),
        new RegSet(HKLM, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR",
            "AllowGameDVR", RegValue.DWord(0)),
    ];
}
