/*
 * Checks that ImpactEstimator's preview of a mode matches what ModeEngine then does on the same
 * machine. Sampled builds a fullscreen game with several background apps and takes two worker
 * passes. Estimate feeds the latest sample, the mode's settings and the running services into the
 * estimator the way the app host does. The Gaming test compares the preview field by field with
 * the activation summary. The second test checks the freezing rules per mode and the clamped
 * after-freeze CPU.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;
using BrileTia.Core.Tweaks;

namespace BrileTia.Tests;

public class ImpactTests
{
    /// <summary>A game in front; a freeze-list app, an ordinary app, a cloud app and a streaming app behind it; two seconds sampled.</summary>
    private static Rig Sampled()
    {
        var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(200, "explorer.exe");
        p.Start(300, "cs2.exe", parentPid: 200);
        // 50L << 20 is 50 MiB of private bytes, the figure later expected as FreezeBytes.
        p.Start(400, "jusched.exe", privateBytes: 50L << 20);
        p.Start(500, "notepad.exe");
        p.Start(600, "onedrive.exe");
        p.Start(700, "obs64.exe");
        p.BringToFront(300, fullscreen: true);
        rig.M.Services.Add("WSearch");
        // Stopped, so the running-service predicate in Estimate leaves it out and only WSearch is
        // expected among the services to pause.
        rig.M.Services.Add("DiagTrack", ServiceRunState.Stopped);
        rig.DetectGame();
        rig.Pass();
        // CPU time is added between the two passes, so the second sample, the one Recorder.Latest
        // returns, carries it: 0.8 s is later expected as 10% and 0.4 s as 5%.
        p.Run(400, TimeSpan.FromSeconds(0.8));
        p.Run(500, TimeSpan.FromSeconds(0.4));
        rig.Pass();
        return rig;
    }

    /// <summary>AppHost.EstimateImpactAsync.</summary>
    private static ImpactEstimate Estimate(Rig rig, ModeId mode, double? backgroundCpuNow = null)
    {
        var latest = rig.Recorder.Latest!;
        var procs = rig.M.Processes;
        var context = new ClassificationContext(procs.CurrentSessionId, procs.CurrentProcessId, rig.Settings.ProtectedNames(),
            rig.Auto.CurrentGames, new HashSet<string>(), rig.Sampler.LastForeground?.Pid);
        return ImpactEstimator.Estimate(mode, rig.Settings.OptionsFor(mode), rig.Sampler.LastSnapshot, latest.ProcessCpu,
            backgroundCpuNow ?? latest.BackgroundCpuPercent, context, rig.Settings.FreezeNames(),
            name => rig.M.Services.Query(name) is { } service && service.State == ServiceRunState.Running);
    }

    [Fact]
    public void The_preview_tells_what_a_mode_would_freeze_calm_pause_and_power_and_the_switch_does_it()
    {
        using var rig = Sampled();
        rig.Settings.OptionsFor(ModeId.Gaming).Max = true;
        var e = Estimate(rig, ModeId.Gaming);

        Assert.Equal(["jusched.exe"], e.FreezeNames);
        Assert.Equal((50L << 20, 10.0), (e.FreezeBytes, Math.Round(e.FreezeCpuPercent, 6)));
        Assert.Equal((2, 5.0), (e.AppsToCalm, Math.Round(e.CalmCpuPercent, 6)));
        Assert.Equal(["WSearch"], e.ServicesToPause);
        Assert.Equal((PowerTarget.Performance, ProcessPriority.High, true), (e.Power, e.GamePriority, e.Max));
        // 15 is the 10% of jusched.exe plus the 5% of notepad.exe; freezing jusched.exe alone
        // leaves 15 − 10 = 5.
        Assert.Equal((15.0, 5.0), (Math.Round(e.BackgroundCpuNow, 6), Math.Round(e.BackgroundCpuAfterFreeze, 6)));

        // The real switch must report the same names, bytes, calmed apps and paused services that
        // the preview promised, and give the game the previewed priority.
        var summary = rig.Engine.Activate(ModeId.Gaming, "user").Summary;
        Assert.Equal(string.Join('|', e.FreezeNames), summary.FrozenNames);
        Assert.Equal(e.FreezeBytes, summary.FrozenBytes);
        Assert.Equal(e.AppsToCalm, summary.AppsThrottled);
        Assert.Equal(e.ServicesToPause.Count, summary.ServicesPaused);
        Assert.Equal(e.GamePriority, rig.M.Processes.Get(300).Priority);
        Assert.Equal(PowerGuids.BrileTiaPerformance, rig.M.Power.Active);
    }

    [Fact]
    public void Only_a_freezing_mode_freezes_never_boost_or_cloud_apps_and_the_after_cpu_never_goes_below_zero()
    {
        using var rig = Sampled();
        rig.Settings.FreezeList = ["onedrive", "notepad"];

        // With notepad also frozen the freeze CPU is 10 + 5 = 15, above the given 12, so the after
        // value is expected at 0 rather than −3; onedrive.exe is listed but not expected among the
        // frozen.
        var streaming = Estimate(rig, ModeId.Streaming, backgroundCpuNow: 12);
        Assert.Equal(["jusched.exe", "notepad.exe"], streaming.FreezeNames.Order());
        Assert.Equal(1, streaming.AppsToCalm);
        Assert.Equal(0, streaming.BackgroundCpuAfterFreeze);
        Assert.Empty(streaming.ServicesToPause);

        // Work is not a freezing mode, so the same freeze list yields nothing to freeze.
        var work = Estimate(rig, ModeId.Work);
        Assert.Empty(work.FreezeNames);
        Assert.Equal((3, true), (work.AppsToCalm, work.BoostForeground));
    }
}
