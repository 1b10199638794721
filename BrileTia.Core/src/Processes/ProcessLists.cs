using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTia.Core.Processes;

/// <summary>
/// The curated data BrileTia's intelligence is built on: a protect-list (the "never freeze"
/// safety rails) and a per-mode background blacklist. Everything here is data, so it is
/// auditable and easy to extend. Lower-cased for case-insensitive matching.
/// </summary>
public static class ProcessLists
{
    /// <summary>
    /// Normalizes a user-typed entry so it matches the process-name domain: trims,
    /// strips quotes, lowercases, drops any path, and appends .exe when the entry has
    /// no extension. "Dropbox" / "DROPBOX.EXE" / "D:\Apps\Foo" all become .exe names.
    /// </summary>
    public static string NormalizeUserEntry(string name)
    {
        // Trim runs before the quote strip, so a quoted entry with spaces inside the quotes ("
        // \"Foo\" ") keeps those inner spaces. An all-blank entry comes back as "" and is not
        // given .exe.
        var s = name.Trim().Trim('"').ToLowerInvariant();
        if (s.Length == 0) return s;

        // Only the last segment survives, so "D:\Apps\Foo" becomes "foo" and then "foo.exe". Both
        // slash kinds count as separators.
        var slash = s.LastIndexOfAny(['\\', '/']);
        if (slash >= 0) s = s[(slash + 1)..];
        // Any dot blocks the suffix, so "foo.bar" stays as typed and "v1.2 tool" never gains .exe.
        // Names such as "gameguard.des" pass through unchanged.
        if (!s.Contains('.')) s += ".exe";
        return s;
    }

    /// <summary>
    /// The explicit lowercase is redundant for lookups, because the comparer already ignores case.
    /// It does keep enumerated names lower-cased for display and copying.
    /// </summary>
    private static HashSet<string> Set(params string[] names) =>
        new(names.Select(n => n.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The result is a fresh mutable set with its own ordinal-ignore-case comparer. Duplicates
    /// across the inputs, such as explorer.exe, collapse to one entry.
    /// </summary>
    private static HashSet<string> Union(params IReadOnlySet<string>[] sets)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sets) result.UnionWith(s);
        return result;
    }

    /// <summary>Windows core — never, ever freeze. Freezing these instantly destabilizes the OS.</summary>
    public static readonly IReadOnlySet<string> WindowsCore = Set(
        "system", "registry", "idle", "secure system", "memory compression",
        "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe",
        "lsass.exe", "lsaiso.exe", "svchost.exe", "fontdrvhost.exe", "dwm.exe",
        "audiodg.exe", "explorer.exe", "sihost.exe", "ctfmon.exe", "taskhostw.exe",
        "runtimebroker.exe", "shellexperiencehost.exe", "shellhost.exe",
        "startmenuexperiencehost.exe", "searchhost.exe", "searchapp.exe",
        "searchui.exe", "textinputhost.exe", "applicationframehost.exe", "conhost.exe",
        "dllhost.exe", "lockapp.exe", "userinit.exe", "systemsettings.exe",
        "systemsettingsbroker.exe", "securityhealthsystray.exe", "securityhealthservice.exe",
        "msmpeng.exe", "nissrv.exe", "mpdefendercoreservice.exe", "smartscreen.exe",
        "wudfhost.exe", "dashost.exe", "werfault.exe", "wermgr.exe", "consent.exe",
        "logonui.exe", "widgets.exe", "widgetservice.exe", "phoneexperiencehost.exe",
        "crossdeviceresume.exe", "taskmgr.exe", "osk.exe", "magnify.exe", "narrator.exe",
        "atbroker.exe", "useroobebroker.exe", "wmiprvse.exe", "spoolsv.exe",
        "unsecapp.exe", "sgrmbroker.exe", "mousocoreworker.exe");

    /// <summary>Anti-cheat — freezing or deprioritizing these gets the user banned.</summary>
    public static readonly IReadOnlySet<string> AntiCheat = Set(
        "easyanticheat.exe", "easyanticheat_eos.exe", "easyanticheat_setup.exe",
        "beservice.exe", "beservice_x64.exe", "battleye.exe", "vgc.exe", "vgtray.exe",
        "vgm.exe", "faceit.exe", "faceitservice.exe", "faceitclient.exe",
        "eaanticheat.gameservice.exe", "eaanticheat.installer.exe", "gamemon.exe",
        "gamemon64.exe", "gameguard.des", "npggnt.exe", "npggsvc.exe", "xigncode.exe",
        "zakynthos.exe", "esportal.exe", "esea.exe", "eseaclient.exe", "javelin.exe",
        "anticheatexpert.exe", "ace-tray.exe", "sguard64.exe", "sguardsvc64.exe");

    /// <summary>Launchers, platform clients and overlays — freezing these severs the game.</summary>
    public static readonly IReadOnlySet<string> LaunchersAndOverlays = Set(
        "steam.exe", "steamservice.exe", "steamwebhelper.exe", "gameoverlayui.exe",
        "gameoverlayui64.exe", "epicgameslauncher.exe", "epicwebhelper.exe",
        "eosoverlayrenderer-win64-shipping.exe", "eosoverlayrenderer-win32-shipping.exe",
        "battle.net.exe", "agent.exe", "riotclientservices.exe", "riotclientux.exe",
        "riotclientuxrender.exe", "riotclientcrashhandler.exe", "leagueclient.exe",
        "leagueclientux.exe", "leagueclientuxrender.exe", "eadesktop.exe",
        "eabackgroundservice.exe", "ealocalhostsvc.exe", "origin.exe",
        "originwebhelperservice.exe", "ubisoftconnect.exe", "upc.exe", "uplaywebcore.exe",
        "ubisoftgamelauncher.exe", "ubisoftgamelauncher64.exe", "galaxyclient.exe",
        "galaxyclient helper.exe", "gogalaxycommunication.exe", "xboxpcapp.exe",
        "xboxapp.exe", "gamingservices.exe", "gamingservicesnet.exe", "gamebar.exe",
        "gamebarftserver.exe", "gamebarpresencewriter.exe", "xboxgamebarwidgets.exe",
        "rockstarservice.exe", "socialclubhelper.exe", "playnite.desktopapp.exe",
        "playnite.fullscreenapp.exe", "rainbowsix_be.exe", "playgtav.exe", "fivem.exe",
        "launcher.exe", "rockstar games launcher.exe", "launcherpatcher.exe",
        "eldenring_launcher.exe", "start_protected_game.exe", "valorant.exe");

    /// <summary>Voice / chat / streaming / media — freezing these drops audio, mic or stream.</summary>
    public static readonly IReadOnlySet<string> CommsAndStreaming = Set(
        "discord.exe", "discordptb.exe", "discordcanary.exe", "ts3client_win64.exe",
        "ts3client_win32.exe", "teamspeak.exe", "mumble.exe", "zoom.exe", "ms-teams.exe",
        "teams.exe", "skype.exe", "whatsapp.exe", "obs64.exe", "obs32.exe",
        "obs-ffmpeg-mux.exe", "obs-browser-page.exe", "streamlabs obs.exe",
        "streamlabs desktop.exe", "xsplit.core.exe", "nvidia broadcast.exe", "medal.exe",
        "voicemeeter.exe", "voicemeeterpro.exe", "voicemeeter8.exe", "voicemeeter8x64.exe",
        "voicemeeterpro_x64.exe", "voicemeeter_x64.exe", "spotify.exe", "applemusic.exe",
        "itunes.exe");

    /// <summary>GPU control / monitoring — freezing these crashes drivers or kills OC monitoring.</summary>
    public static readonly IReadOnlySet<string> GpuAndHardware = Set(
        "nvcontainer.exe", "nvidia app.exe", "nvidia share.exe", "nvidia overlay.exe",
        "nvdisplay.container.exe", "nvsphelper64.exe", "nvcplui.exe", "nvbackend.exe",
        "radeonsoftware.exe", "amdrsserv.exe", "amdow.exe", "atieclxx.exe", "atiesrxx.exe",
        "amdrssrcext.exe", "cncmd.exe", "amdfendrsr.exe", "igfxem.exe", "igfxhk.exe",
        "igfxtray.exe", "igcc.exe", "intelgraphicssoftware.exe", "arccontrol.exe",
        "msiafterburner.exe", "rtss.exe", "rtsshooksloader64.exe", "rtsshooksloader.exe",
        "encoderserver.exe", "encoderserver64.exe", "hwinfo64.exe", "hwinfo32.exe",
        "fancontrol.exe", "librehardwaremonitor.exe", "openhardwaremonitor.exe",
        "processlasso.exe", "processgovernor.exe", "presentmon.exe", "capframex.exe",
        "ryzenmaster.exe", "amdryzenmasterdriver.exe", "xtucli.exe", "xtu3service.exe");

    /// <summary>Peripheral / RGB control — freezing these makes the peripheral unresponsive until reboot.</summary>
    public static readonly IReadOnlySet<string> Peripherals = Set(
        "icue.exe", "corsair.service.exe", "lghub.exe", "lghub_agent.exe",
        "lghub_system_tray.exe", "logioptionsplus_agent.exe", "razer synapse 3.exe",
        "razer synapse service process.exe", "razercentralservice.exe", "rzsdkserver.exe",
        "steelseriesgg.exe", "steelseriesengine.exe", "armourycrate.usersessionhelper.exe",
        "armourysocketserver.exe", "lightingservice.exe", "msi.centralserver.exe",
        "signalrgb.exe", "openrgb.exe", "ds4windows.exe", "dsx.exe", "joytokey.exe",
        "antimicrox.exe", "wootility.exe", "hyperx ngenuity.exe");

    /// <summary>Default background-app freeze targets for Freeze and Max Power. Personal cloud sync
    /// is deliberately excluded from this default set.</summary>
    public static readonly IReadOnlySet<string> FreezeDefaults = Set(
        "creative cloud.exe", "adobe desktop service.exe", "ccxprocess.exe", "acrotray.exe",
        "adobeupdateservice.exe", "googleupdate.exe", "software_reporter_tool.exe",
        "jusched.exe", "itunes helper.exe");

    /// <summary>Personal cloud/process roots that can never be frozen.</summary>
    public static readonly IReadOnlySet<string> NeverFreeze = Set(
        "onedrive.exe", "dropbox.exe", "box.exe", "boxsync.exe", "megasync.exe",
        "googledrivesync.exe", "googledrivefs.exe", "icloudservices.exe",
        "icloudphotos.exe", "iclouddrive.exe", "nextcloud.exe", "pcloud.exe",
        "synologydrive.exe");

    /// <summary>Non-game roots that should never be treated as games, even when the game-library
    /// launch path heuristic sees them on disk: browsers, video players, creative tools and
    /// VR/metaverse clients.</summary>
    public static readonly IReadOnlySet<string> NeverGames = Set(
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "opera_gx.exe",
        "brave.exe", "vivaldi.exe", "arc.exe", "iexplore.exe", "zen.exe",
        "thorium.exe", "vlc.exe", "mpc-hc64.exe", "mpc-hc.exe", "mpc-be64.exe",
        "potplayermini64.exe", "potplayermini.exe", "mpv.exe", "wmplayer.exe",
        "video.ui.exe", "microsoft.media.player.exe", "netflix.exe",
        "explorer.exe", "applicationframehost.exe", "powerpnt.exe",
        "mstsc.exe", "msrdc.exe", "obs64.exe", "devenv.exe", "code.exe",
        "lockapp.exe", "photos.exe", "microsoft.photos.exe", "dwm.exe",
        "briletia.exe", "neoxboost.exe", "steamwebhelper.exe", "discord.exe",
        "spotify.exe", "photoshop.exe", "premiere pro.exe", "afterfx.exe",
        "resolve.exe", "blender.exe", "unity.exe", "unrealeditor.exe",
        "wallpaper32.exe", "wallpaper64.exe", "webwallpaper32.exe", "ui32.exe",
        "losslessscaling.exe", "vrmonitor.exe", "vrserver.exe", "vrcompositor.exe",
        "vrdashboard.exe", "vrwebhelper.exe", "soundpad.exe", "rivatuner.exe",
        "steamvr.exe", "oculusclient.exe", "virtualdesktop.streamer.exe");

    /// <summary>Known game executables — CS2, Valorant, Fortnite, Apex, Warzone, etc.</summary>
    public static readonly IReadOnlySet<string> KnownGames = Set(
        "cs2.exe", "csgo.exe", "valorant-win64-shipping.exe", "fortniteclient-win64-shipping.exe",
        "r5apex.exe", "r5apex_dx12.exe", "cod.exe", "cod24-cod.exe", "blackops6.exe",
        "modernwarfare.exe", "overwatch.exe", "rainbowsix.exe", "rainbowsix_vulkan.exe",
        "league of legends.exe", "dota2.exe", "gta5.exe", "gta5_enhanced.exe",
        "eldenring.exe", "nightreign.exe", "cyberpunk2077.exe", "rocketleague.exe",
        "tslgame.exe", "destiny2.exe", "warframe.x64.exe", "witcher3.exe", "bg3.exe",
        "bg3_dx11.exe", "hogwartslegacy.exe", "rustclient.exe", "deadbydaylight-win64-shipping.exe",
        "escapefromtarkov.exe", "palworld-win64-shipping.exe", "helldivers2.exe",
        "marvel-win64-shipping.exe", "bf2042.exe", "bf6.exe", "fc25.exe", "fc26.exe",
        "eafc25.exe", "eafc26.exe", "robloxplayerbeta.exe", "minecraft.windows.exe",
        "fivem_gtaprocess.exe", "fivem_b3258_gtaprocess.exe", "rdr2.exe", "starfield.exe",
        "forzahorizon5.exe", "forzahorizon6.exe", "thefinals.exe", "deltaforceclient-win64-shipping.exe",
        "arena-win64-shipping.exe", "pathofexile.exe", "pathofexile_x64.exe", "pathofexile2.exe",
        "diablo iv.exe", "wow.exe", "ffxiv_dx11.exe", "genshinimpact.exe", "zenlesszonezero.exe",
        "starrail.exe", "wutheringwaves-win64-shipping.exe", "monsterhunterwilds.exe",
        "eft.exe", "pubg.exe", "squadgame.exe", "hunt.exe", "ac6.exe", "tekken8.exe",
        "streetfighter6.exe", "mk1.exe", "nba2k26.exe", "efootball.exe", "tf_win64.exe",
        "hl2.exe", "hl2_win64.exe", "cstrike_win64.exe", "dod_win64.exe",
        "left4dead2.exe", "portal2.exe");

    /// <summary>Game library launch-path fragments already lowercased for fast matching.</summary>
    public static readonly IReadOnlyList<string> GameLibraryFragments =
    [
        @"\steamapps\common\", @"\epic games\", @"\gog galaxy\games\", @"\gog games\",
        @"\xboxgames\", @"\riot games\", @"\ea games\", @"\ubisoft game launcher\games\",
        @"\rockstar games\", @"\origin games\", @"\amazon games\library\", @"\battle.net\games\",
        @"\call of duty\", @"\overwatch\", @"\world of warcraft\", @"\diablo iv\", @"\escape from tarkov\",
    ];

    /// <summary>Short tokens that usually mean updater/helper/report tooling, not the thing the
    /// player is actively using. Lowercased.</summary>
    public static readonly IReadOnlyList<string> HelperNameFragments =
    [
        "crash", "report", "setup", "install", "unins", "update", "redist",
        "dxsetup", "launcher", "helper", "service", "webhelper", "overlay",
        "anticheat", "easyanticheat", "beservice", "cefsharp", "subprocess",
        "bootstrap", "prereq", "vc_redist",
    ];

    /// <summary>
    /// Everything the background engine must never touch: core + anti-cheat + launchers +
    /// comms/streaming + GPU/hardware + peripherals. This is the default protect-list.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultProtected =
        Union(WindowsCore, AntiCheat, LaunchersAndOverlays, CommsAndStreaming, GpuAndHardware, Peripherals);
}
