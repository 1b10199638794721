/*
 * Builds a machine with Gaming on and the game in front. The tests then change the front window,
 * the settings lists, the mode or a process's access, and call Tick, Activate, Deactivate or
 * RetryRestore to show how the engine follows. Freezing and the lowered priority of other apps
 * last only while the game is in front. A revert that fails still turns the mode off but counts a
 * pending restore, which blocks new activations until a retry succeeds.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;

namespace BrileTia.Tests;

/// <summary>Boost follows the front window: Engine.Tick refreshes the dynamic tweaks of the mode that is on.</summary>
public class FrontWindowTests
{
    private static Rig GamingOn()
    {
        var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(200, "explorer.exe");
        p.Start(300, "cs2.exe", parentPid: 200);
        p.Start(400, "jusched.exe");
        p.Start(500, "notepad.exe");
        p.Start(600, "obs64.exe");
        p.BringToFront(300, fullscreen: true);
        rig.DetectGame();
        rig.Engine.Activate(ModeId.Gaming, "user");
        return rig;
    }

    [Fact]
    public void Freeze_list_apps_sleep_while_the_game_is_in_front_and_wake_when_another_window_is()
    {
        using var rig = GamingOn();
        var p = rig.M.Processes;
        Assert.True(p.Get(400).IsSuspended);
        Assert.Equal(ProcessPriority.BelowNormal, p.Get(500).Priority);

        // With notepad.exe in front, one tick thaws jusched.exe, returns notepad.exe to Normal
        // priority and system-managed throttling, and logs a thaw count of 1.
        p.BringToFront(500);
        rig.Engine.Tick();
        Assert.False(p.Get(400).IsSuspended);
        Assert.Equal(ProcessPriority.Normal, p.Get(500).Priority);
        Assert.Equal(ThrottleState.SystemManaged, p.Get(500).Throttle.Kind);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.freeze.thawed" && e.Args[0] == "1");
        Assert.Equal("", rig.Engine.State.Summary.FrozenNames);

        p.BringToFront(300, fullscreen: true);
        rig.Engine.Tick();
        Assert.True(p.Get(400).IsSuspended);
        // SuspendCount stays 1, so refreezing after a thaw does not stack suspensions.
        Assert.Equal(1, p.Get(400).SuspendCount);
        Assert.Equal(ProcessPriority.BelowNormal, p.Get(500).Priority);
        Assert.Equal("jusched.exe", rig.Engine.State.Summary.FrozenNames);
    }

    [Fact]
    public void List_edits_and_new_processes_take_effect_at_the_next_tick()
    {
        using var rig = GamingOn();
        var p = rig.M.Processes;
        p.Start(700, "googleupdate.exe");
        // The list is replaced by "Notepad" alone, without its extension, yet the test expects
        // googleupdate.exe to be frozen as well.
        rig.Settings.FreezeList = ["Notepad"];
        rig.Engine.Tick();
        Assert.True(p.Get(700).IsSuspended);
        Assert.True(p.Get(500).IsSuspended);

        // A protected name wins over the freeze list: notepad.exe is thawed and back at Normal,
        // and the exited process leaves the summary.
        rig.Settings.ExtraProtected = ["notepad.exe"];
        p.Exit(700);
        rig.Engine.Tick();
        Assert.False(p.Get(500).IsSuspended);
        Assert.Equal(ProcessPriority.Normal, p.Get(500).Priority);
        Assert.Equal("jusched.exe", rig.Engine.State.Summary.FrozenNames);
    }

    [Fact]
    public void Switching_to_another_mode_reverts_the_first_before_applying_the_second()
    {
        using var rig = GamingOn();
        var p = rig.M.Processes;
        // Switching logs a restore with reason "switch"; under Streaming, notepad.exe keeps Normal
        // priority but gets EcoQoS, and obs64.exe is raised.
        var state = rig.Engine.Activate(ModeId.Streaming, "user");

        Assert.Equal(ModeId.Streaming, state.ActiveMode);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.engine.restored" && e.Args[0] == "switch");
        Assert.Equal(ProcessPriority.Normal, p.Get(500).Priority);
        Assert.Equal(ThrottleState.EcoQos, p.Get(500).Throttle.Kind);
        Assert.Equal(ProcessPriority.AboveNormal, p.Get(600).Priority);
        // jusched.exe is frozen in Streaming too, still with a single suspension.
        Assert.Equal(1, p.Get(400).SuspendCount);
        // The journal now records Streaming.
        Assert.Contains("\"Streaming\"", File.ReadAllText(rig.JournalPath));

        rig.Engine.Deactivate("user");
        Assert.Equal(ProcessPriority.Normal, p.Get(600).Priority);
        Assert.False(p.Get(400).IsSuspended);
    }

    [Fact]
    public void A_revert_that_fails_leaves_a_pending_restore_that_RetryRestore_finishes()
    {
        using var rig = GamingOn();
        var jusched = rig.M.Processes.Get(400);
        // With access denied, resuming jusched.exe fails.
        jusched.Denied = true;

        // The mode still goes to Normal, but one restore is pending and the failure is logged with
        // its error key.
        var state = rig.Engine.Deactivate("user");
        Assert.Equal(ModeId.Normal, state.ActiveMode);
        Assert.Equal(1, state.PendingRestoreCount);
        Assert.True(jusched.IsSuspended);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.engine.tweakfailed" && e.Args[1] == "err.freeze.pending:1");
        // Activation is refused while a restore is pending.
        Assert.Equal(1, rig.Engine.Activate(ModeId.Gaming, "user").PendingRestoreCount);
        Assert.Contains(rig.Log.Entries, e => e.Key == "act.engine.blocked");

        jusched.Denied = false;
        // Once access works again, RetryRestore resumes the process and removes the journal.
        state = rig.Engine.RetryRestore();
        Assert.Equal(0, state.PendingRestoreCount);
        Assert.False(jusched.IsSuspended);
        Assert.False(File.Exists(rig.JournalPath));
    }
}
