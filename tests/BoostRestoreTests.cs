/*
 * Checks what the engine does to the machine for Gaming and Eco, and that both ways back undo it.
 * The first way is Deactivate. The second is RecoverIfNeeded on a second engine, which works from
 * the journal the first engine left as if it had crashed. AssertMachineAsItWas holds the state
 * every restore must reach, for the game, the freeze-list app and the ordinary app alike.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;
using BrileTia.Core.Tweaks;

namespace BrileTia.Tests;

public class BoostRestoreTests
{
    /// <summary>A game in front, a freeze-list app and an ordinary app behind it.</summary>
    private static Rig GameMachine()
    {
        var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(200, "explorer.exe");
        // 4 GiB for the game and 50 MiB for jusched.exe; only the frozen app's bytes appear in
        // FrozenBytes.
        p.Start(300, "cs2.exe", parentPid: 200, privateBytes: 4L << 30);
        p.Start(400, "jusched.exe", privateBytes: 50L << 20);
        p.Start(500, "notepad.exe");
        p.BringToFront(300, fullscreen: true);
        // The game is detected before Activate, so Gaming knows which process to favour.
        rig.DetectGame();
        return rig;
    }

    private static void AssertMachineAsItWas(Rig rig)
    {
        var p = rig.M.Processes;
        Assert.Equal(PowerGuids.Balanced, rig.M.Power.Active);
        // The plans the engine adds must be deleted again, not just left inactive.
        Assert.DoesNotContain(rig.M.Power.GetSchemes(), s => PowerGuids.BrileTiaPlans.Contains(s.Id));
        foreach (var pid in new[] { 300, 400, 500 })
        {
            Assert.Equal(ProcessPriority.Normal, p.Get(pid).Priority);
            Assert.Equal(ThrottleMasks.SystemDefault, p.Get(pid).Throttle);
            Assert.Equal(5, p.Get(pid).MemoryPriority);
            Assert.False(p.Get(pid).IsSuspended);
        }
    }

    [Fact]
    public void Boost_applies_the_gaming_plan_and_journals_it()
    {
        using var rig = GameMachine();
        var state = rig.Engine.Activate(ModeId.Gaming, "user");

        var p = rig.M.Processes;
        Assert.Equal(ModeId.Gaming, state.ActiveMode);
        Assert.Equal(PowerGuids.BrileTiaPerformance, rig.M.Power.Active);
        Assert.Equal((2u, (uint?)null), rig.M.Power.ValueOf(PowerGuids.BrileTiaPerformance, PowerGuids.SubProcessor, PowerGuids.ProcessorBoostMode));
        // The game is raised and given high QoS, the ordinary app is lowered to EcoQoS, and only
        // the freeze-list app is suspended.
        Assert.Equal(ProcessPriority.AboveNormal, p.Get(300).Priority);
        Assert.Equal(ThrottleState.HighQos, p.Get(300).Throttle.Kind);
        Assert.Equal(ProcessPriority.BelowNormal, p.Get(500).Priority);
        Assert.Equal(ThrottleState.EcoQos, p.Get(500).Throttle.Kind);
        Assert.True(p.Get(400).IsSuspended);
        Assert.False(p.Get(500).IsSuspended);
        Assert.Equal("jusched.exe", state.Summary.FrozenNames);
        Assert.Equal(50L << 20, state.Summary.FrozenBytes);

        // The journal names each kind of change made, so the crash test can undo them from it.
        var journal = File.ReadAllText(rig.JournalPath);
        Assert.Contains("power.plan", journal);
        Assert.Contains("process.policy", journal);
        Assert.Contains("process.freeze", journal);
    }

    [Fact]
    public void Restore_puts_the_machine_back_and_removes_the_journal()
    {
        using var rig = GameMachine();
        rig.Engine.Activate(ModeId.Gaming, "user");

        var state = rig.Engine.Deactivate("user");

        Assert.Equal(ModeId.Normal, state.ActiveMode);
        // Nothing waits for a retry, so the journal is removed.
        Assert.Equal(0, state.PendingRestoreCount);
        AssertMachineAsItWas(rig);
        Assert.False(File.Exists(rig.JournalPath));
    }

    [Fact]
    public void A_crash_is_recovered_from_the_journal_at_the_next_start()
    {
        using var rig = GameMachine();
        rig.Engine.Activate(ModeId.Gaming, "user");

        // The first engine is never deactivated, as after a crash; the second must find its
        // journal.
        var next = rig.NewEngine();
        Assert.True(next.RecoverIfNeeded());

        AssertMachineAsItWas(rig);
        Assert.False(File.Exists(rig.JournalPath));
        // Recovery deletes the journal, so a second call finds nothing to do.
        Assert.False(next.RecoverIfNeeded());
    }

    [Fact]
    public void Eco_switches_to_a_temporary_plan_with_turbo_off_and_a_game_mode_folds_efficiency_to_performance()
    {
        using var rig = new Rig();
        rig.Engine.Activate(ModeId.Eco, "user");
        Assert.Equal(PowerGuids.BrileTiaEfficiency, rig.M.Power.Active);
        // Eco activates a temporary efficiency plan; the pair read back here is 0 and 0, where the
        // performance plan above has no second value.
        Assert.Equal((0u, (uint?)0u), rig.M.Power.ValueOf(PowerGuids.BrileTiaEfficiency, PowerGuids.SubProcessor, PowerGuids.ProcessorBoostMode));

        // Asking Gaming for the efficiency plan still yields the performance plan with the note
        // note.power.gpusafe, and leaving Eco deletes its temporary plan.
        rig.Settings.OptionsFor(ModeId.Gaming).Power = PowerTarget.Efficiency;
        var state = rig.Engine.Activate(ModeId.Gaming, "user");
        Assert.Equal(PowerGuids.BrileTiaPerformance, rig.M.Power.Active);
        Assert.Contains("note.power.gpusafe", state.Notes);
        Assert.DoesNotContain(rig.M.Power.GetSchemes(), s => s.Id == PowerGuids.BrileTiaEfficiency);
    }
}
