/*
 * Checks MAX on Gaming end to end through the engine: closing listed apps, pausing services and
 * purging standby memory. MaxMachine turns on Max and standby cleanup, lists three apps to close,
 * and sets up a fullscreen game, a running WSearch service and 512 MiB free against 4 GiB standby.
 * Each test activates Gaming on it and then inspects the StubMachine state and the activity log.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.Tests;

/// <summary>MAX on Gaming: listed apps closed, Windows services paused, the standby list purged.</summary>
public class MaxBoostTests
{
    private static Rig MaxMachine()
    {
        var rig = new Rig();
        var o = rig.Settings.OptionsFor(ModeId.Gaming);
        o.Max = true;
        o.SmartStandbyCleanup = true;
        // Entries differ in case and extension from the process names, so matching is expected to
        // ignore both: "Notepad" closes notepad.exe.
        rig.Settings.CloseList = ["Notepad", "discord.exe", "cs2"];
        var p = rig.M.Processes;
        p.Start(300, "cs2.exe");
        p.Start(400, "notepad.exe");
        // Same name in another session, which the close step is expected to spare.
        p.Start(401, "notepad.exe", sessionId: 2);
        p.Start(500, "discord.exe");
        p.BringToFront(300, fullscreen: true);
        rig.DetectGame();
        rig.M.Services.Add("WSearch");
        rig.M.Memory.FreeAndZeroBytes = 512L << 20;
        rig.M.Memory.StandbyBytes = 4L << 30;
        return rig;
    }

    [Fact]
    public void Max_closes_listed_apps_of_this_session_only_never_protected_names_or_the_game()
    {
        using var rig = MaxMachine();
        rig.Engine.Activate(ModeId.Gaming, "user");

        var alive = rig.M.Processes.Snapshot().Select(p => p.Pid).ToList();
        // Only pid 400 is gone: 401 runs in session 2, while discord.exe and the game cs2.exe are
        // listed yet kept.
        Assert.Equal([300, 401, 500], alive);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.apps.closed" && e.Args[0] == "notepad.exe");
        Assert.Equal(ServiceRunState.Stopped, rig.M.Services.Query("WSearch").State);

        // Deactivation is expected to restart the service paused on activation.
        rig.Engine.Deactivate("user");
        Assert.Equal(ServiceRunState.Running, rig.M.Services.Query("WSearch").State);
    }

    [Fact]
    public void Standby_is_purged_under_the_threshold_at_most_once_a_minute()
    {
        using var rig = MaxMachine();
        rig.Engine.Activate(ModeId.Gaming, "user");
        // The purge moves all standby into free, 512 MiB + 4 GiB, and the log reports the 4096 MiB
        // moved.
        Assert.Equal((512L << 20) + (4L << 30), rig.M.Memory.FreeAndZeroBytes);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.memory.purged" && e.Args[0] == "4096");

        rig.M.Memory.FreeAndZeroBytes = 100L << 20;
        rig.M.Memory.StandbyBytes = 1L << 30;
        // Less than a minute after the first purge, so nothing changes despite fresh standby.
        rig.Engine.Tick();
        Assert.Equal(100L << 20, rig.M.Memory.FreeAndZeroBytes);

        rig.M.Clock.Advance(TimeSpan.FromMinutes(1));
        rig.Engine.Tick();
        Assert.Equal((100L << 20) + (1L << 30), rig.M.Memory.FreeAndZeroBytes);
    }

    [Fact]
    public void Without_admin_rights_services_and_standby_are_left_alone_with_a_note()
    {
        using var rig = MaxMachine();
        rig.M.System.IsElevated = false;
        var state = rig.Engine.Activate(ModeId.Gaming, "user");

        // Without elevation the engine records notes instead of touching services or memory.
        Assert.Equal(ServiceRunState.Running, rig.M.Services.Query("WSearch").State);
        Assert.Equal(512L << 20, rig.M.Memory.FreeAndZeroBytes);
        Assert.Contains("note.services.needadmin", state.Notes);
        Assert.Contains("note.memory.needadmin", state.Notes);
    }
}
