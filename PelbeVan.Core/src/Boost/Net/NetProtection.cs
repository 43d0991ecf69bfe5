/*
 * Decides whether a process name must be kept from being terminated, using fixed name lists plus
 * an optional caller-supplied list. The six public lists are merged once into one case-insensitive
 * set. IsProtected trims the name and checks it against that set, then a suffix rule, then the
 * extra list, returning true at the first match.
 */
using System.Collections.Generic;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Lista de processos que nunca devem ser encerrados: anti-cheat, launchers,
/// comunicacao, VPNs/tuneis, streaming, processos do Windows e o proprio app.
/// IsProtected retorna true para nome vazio, para qualquer um desses conjuntos,
/// para nomes terminados em `_BE.exe` (clientes BattlEye) e para a lista extra opcional.
/// </summary>
public static class NetProtection
{
    /// <summary>
    /// Entries are whole executable file names with extension, so a bare name without ".exe" or a
    /// full path does not match them.
    /// </summary>
    public static readonly IReadOnlyList<string> AntiCheat = new List<string>
    {
        "vgc.exe", "vgtray.exe",
        "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe", "EasyAntiCheat_Setup.exe", "EasyAntiCheat_EOS_Setup.exe", "BEService.exe", "BEService_x64.exe",
        "FACEIT.exe", "faceitservice.exe", "FACEITClient.exe",
        "EAAntiCheat.GameService.exe", "EAAntiCheat.GameServiceLauncher.exe",
        "PnkBstrA.exe", "PnkBstrB.exe",
        "ESEA Client.exe"
    };

    public static readonly IReadOnlyList<string> Launchers = new List<string>
    {
        "steam.exe", "steamwebhelper.exe", "steamservice.exe",
        "EpicGamesLauncher.exe", "EpicWebHelper.exe", "EOSOverlayRenderer-Win64-Shipping.exe",
        "Battle.net.exe", "Agent.exe",
        "EADesktop.exe", "EABackgroundService.exe", "EALocalHostSvc.exe",
        "UbisoftConnect.exe", "upc.exe", "UplayWebCore.exe",
        "GalaxyClient.exe",
        "RockstarService.exe", "SocialClubHelper.exe",
        "RiotClientServices.exe", "Riot Client.exe", "RiotClientUx.exe", "RiotClientCrashHandler.exe",
        "XboxPcApp.exe", "GamingServices.exe", "GamingServicesNet.exe"
    };

    public static readonly IReadOnlyList<string> Communication = new List<string>
    {
        "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe",
        "ts3client_win64.exe", "ts3client_win32.exe", "TeamSpeak.exe",
        "mumble.exe",
        "Teams.exe", "ms-teams.exe", "Slack.exe", "Zoom.exe",
        "Skype.exe", "Guilded.exe", "Telegram.exe", "WhatsApp.exe",
        "Signal.exe"
    };

    public static readonly IReadOnlyList<string> Tunnels = new List<string>
    {
        "openvpn.exe", "openvpn-gui.exe", "openvpnserv.exe", "wireguard.exe",
        "NordVPN.exe", "nordvpn-service.exe",
        "ProtonVPN.exe", "ProtonVPNService.exe",
        "ExpressVPN.exe", "expressvpnd.exe",
        "Surfshark.exe", "Surfshark.Service.exe",
        "mullvad-daemon.exe", "mullvad-vpn.exe",
        "vpnagent.exe", "vpnui.exe", "PanGPS.exe", "PanGPA.exe", "FortiClient.exe",
        "tailscaled.exe", "tailscale-ipn.exe", "zerotier-one_x64.exe", "hamachi-2.exe", "hamachi-2-ui.exe",
        "ExitLag.exe", "NoPing.exe", "WTFast.exe", "Mudfish.exe",
        "warp-svc.exe", "Cloudflare WARP.exe",
        "pia-service.exe", "pia-client.exe", "WindscribeService.exe", "Windscribe.exe"
    };

    public static readonly IReadOnlyList<string> Streaming = new List<string>
    {
        "obs64.exe", "obs32.exe", "Streamlabs OBS.exe", "Streamlabs Desktop.exe",
        "XSplit.Core.exe", "Twitch Studio.exe", "parsecd.exe", "sunshine.exe"
    };

    /// <summary>
    /// "System" has no extension, so it matches only the exact name System, in any letter case.
    /// </summary>
    public static readonly IReadOnlyList<string> WindowsAndSelf = new List<string>
    {
        "System", "svchost.exe", "lsass.exe", "services.exe", "csrss.exe", "wininit.exe",
        "dwm.exe", "explorer.exe", "MsMpEng.exe",
        "PelbeVan.exe"
    };

    /// <summary>
    /// Static field initializers run in textual order, so this set must stay below the six lists it
    /// concatenates, or Concat would receive null and the type initializer would throw.
    /// </summary>
    private static readonly HashSet<string> All = new(
        AntiCheat.Concat(Launchers).Concat(Communication).Concat(Tunnels).Concat(Streaming).Concat(WindowsAndSelf),
        StringComparer.OrdinalIgnoreCase);

    /// <returns>true para nome vazio, para qualquer um dos conjuntos AntiCheat/Launchers/Communication/Tunnels/Streaming/
    /// WindowsAndSelf, para nomes terminados em `_BE.exe` (clientes BattlEye) ou presentes em <paramref name="extra"/>.</returns>
    public static bool IsProtected(string exe, IEnumerable<string>? extra = null)
    {
        // A null, empty or whitespace-only name counts as protected, so a caller with no usable
        // name leaves the process alone.
        if (string.IsNullOrWhiteSpace(exe)) return true;
        // For example, " STEAM.EXE " becomes "STEAM.EXE", which matches "steam.exe" because the
        // set ignores case.
        var name = exe.Trim();
        if (All.Contains(name)) return true;
        // For example, "Game_BE.exe" and "game_be.EXE" both return true here even though neither
        // appears in any list.
        if (name.EndsWith("_BE.exe", StringComparison.OrdinalIgnoreCase)) return true;
        // When extra is null, only the built-in rules apply. Each extra entry is trimmed before
        // comparing, and a null entry never equals the non-empty name.
        return extra is not null && extra.Any(e => string.Equals(e?.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }
}
