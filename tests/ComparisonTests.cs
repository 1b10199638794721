/*
 * Checks BeforeAfterComparison, which judges a mode switch by comparing samples from before T0
 * with samples taken after a 5 s settle, and ModeHistory, which keeps one result per mode on disk.
 * Recorded builds a recorder with samples on both sides. Compare starts a comparison at T0 and
 * reads it at T0 + 15 s, after the last sample. Update moves through MeasuringAfter to Ready or
 * NotEnoughData. Each MetricDelta carries a verdict of 1 for better, -1 for worse and 0 for no
 * judgement.
 */
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Stubs;

namespace BrileTia.Tests;

public class ComparisonTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Ten samples a second before T0 and ten after the 5 s settle, each side as the function gives it.</summary>
    private static MetricsRecorder Recorded(Func<bool, MetricSample> side, int afterCount = 10)
    {
        var recorder = new MetricsRecorder();
        // Before-samples fall at T0 - 10 s to T0 - 1 s and after-samples from T0 + 5 s on; with
        // replaces only Time.
        for (var i = -10; i < 0; i++) recorder.Add(side(false) with { Time = T0.AddSeconds(i) });
        for (var i = 0; i < afterCount; i++) recorder.Add(side(true) with { Time = T0.AddSeconds(5 + i) });
        return recorder;
    }

    private static ComparisonResult Compare(MetricsRecorder recorder, ComparisonKind kind, StubFpsSource? fps = null)
    {
        var cmp = new BeforeAfterComparison();
        cmp.Start(ModeId.Gaming, T0, T0, kind, fps: fps);
        return cmp.Update(recorder, T0.AddSeconds(15));
    }

    private static int Verdict(ComparisonResult r, MetricId id) => r.Deltas.Single(d => d.Id == id).Verdict;

    [Fact]
    public void A_switch_is_measured_before_and_after_to_a_verdict_and_kept_in_the_history()
    {
        using var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(200, "explorer.exe");
        p.Start(300, "cs2.exe", parentPid: 200);
        p.Start(400, "jusched.exe");
        p.Start(500, "notepad.exe");
        p.BringToFront(300, fullscreen: true);
        rig.DetectGame();
        // Each simulated second, the game, jusched.exe and notepad.exe use 2.0, 0.8 and 0.4 s of
        // CPU unless suspended, then one pass takes a sample.
        void Second()
        {
            foreach (var (pid, cpu) in new[] { (300, 2.0), (400, 0.8), (500, 0.4) })
                if (!p.Get(pid).IsSuspended) p.Run(pid, TimeSpan.FromSeconds(cpu));
            rig.Pass();
        }
        for (var i = 0; i < 12; i++) Second();

        rig.UserSwitch(ModeId.Gaming);
        for (var i = 0; i < 14; i++) Second();
        // Fourteen seconds into the 15 s after the switch give progress 14/15; the fifteenth
        // completes it.
        Assert.Equal((ComparisonPhase.MeasuringAfter, 14.0 / 15), (rig.Comparison.Last.Phase, rig.Comparison.Last.Progress));
        Second();

        var result = rig.Comparison.Last;
        // Ten samples are counted on each side, although twelve seconds passed before the switch.
        Assert.Equal((ComparisonPhase.Ready, 10, 10), (result.Phase, result.BeforeSamples, result.AfterSamples));
        var bg = result.Deltas.Single(d => d.Id == MetricId.BackgroundCpu);
        // Background CPU falls from 1.2 to 0.4 s a second once jusched.exe is frozen, so 15
        // becomes 5, judged better.
        Assert.Equal((15, 5, 1), (Math.Round(bg.Before, 6), Math.Round(bg.After, 6), bg.Verdict));
        // A fresh ModeHistory reading the file shows the result was saved with the game's name and
        // no FPS change, since no FPS was sampled.
        var stored = new ModeHistory(rig.HistoryPath).Last(ModeId.Gaming)!;
        Assert.Equal(("cs2.exe", 15, 5, null), (stored.Game, Math.Round(stored.BackgroundCpuBefore!.Value, 6), Math.Round(stored.BackgroundCpuAfter!.Value, 6), stored.FpsDelta));
    }

    [Fact]
    public void A_game_launch_leaves_ram_without_a_verdict_and_a_restore_judges_nothing()
    {
        // RAM used rises from 8 to 10 GiB and available RAM falls from 8 to 6 GiB, while
        // background CPU drops from 20 to 5.
        var recorder = Recorded(after => new MetricSample
        {
            RamUsedBytes = (after ? 10L : 8L) << 30, RamAvailableBytes = (after ? 6L : 8L) << 30, BackgroundCpuPercent = after ? 5 : 20,
        });

        var manual = Compare(recorder, ComparisonKind.Manual);
        // Manual judges both RAM changes worse; a game launch leaves RAM unjudged but still judges
        // background CPU; a restore judges nothing.
        Assert.Equal((-1, -1, 1), (Verdict(manual, MetricId.RamUsed), Verdict(manual, MetricId.RamAvailable), Verdict(manual, MetricId.BackgroundCpu)));
        var launch = Compare(recorder, ComparisonKind.GameLaunch);
        Assert.Equal((0, 0, 1), (Verdict(launch, MetricId.RamUsed), Verdict(launch, MetricId.RamAvailable), Verdict(launch, MetricId.BackgroundCpu)));
        Assert.All(Compare(recorder, ComparisonKind.Restore).Deltas, d => Assert.Equal(0, d.Verdict));
    }

    [Fact]
    public void Too_few_samples_give_no_deltas()
    {
        // Only one sample falls after the settle.
        var recorder = Recorded(after => new MetricSample { BackgroundCpuPercent = 10 }, afterCount: 1);
        var cmp = new BeforeAfterComparison();
        cmp.Start(ModeId.Gaming, T0, T0);

        var measuring = cmp.Update(recorder, T0.AddSeconds(8));
        Assert.Equal((ComparisonPhase.MeasuringAfter, 10, 1), (measuring.Phase, measuring.BeforeSamples, measuring.AfterSamples));
        // While still measuring, partial deltas are already given.
        Assert.NotEmpty(measuring.Deltas);
        var done = cmp.Update(recorder, T0.AddSeconds(15));
        // When the window closes with one after-sample, the result is NotEnoughData with no
        // deltas, and later updates return that same object.
        Assert.Equal(ComparisonPhase.NotEnoughData, done.Phase);
        Assert.Empty(done.Deltas);
        Assert.Same(done, cmp.Update(recorder, T0.AddSeconds(20)));
    }

    [Fact]
    public void Fps_comes_from_presentmon_when_both_windows_have_frames_else_from_the_samples()
    {
        static (double, double) Fps(ComparisonResult r) => r.Deltas.Single(d => d.Id == MetricId.Fps) is var d ? (Math.Round(d.Before, 6), Math.Round(d.After, 6)) : default;
        var n = 0;
        // n grows only on after-samples, so they cycle 90, 91, 92. Their mean is 90.9, so the
        // expected 91 shows the after value is not a plain average.
        var recorder = Recorded(after => new MetricSample { Fps = after ? 90 + n++ % 3 : 60 });
        Assert.Equal((60, 91), Fps(Compare(recorder, ComparisonKind.Manual)));

        // Presents come every 50 ms but carry frame times of 50 ms before T0 and 25 ms after. FPS
        // from frame times is therefore 20 and 40, replacing the sampled 60 and 91.
        var clock = new StubClock { UtcNow = T0.AddSeconds(-10) };
        var fps = new StubFpsSource(clock);
        fps.Track(300);
        for (; clock.UtcNow < T0.AddSeconds(15); clock.Advance(TimeSpan.FromMilliseconds(50)))
            fps.Present(300, clock.UtcNow < T0 ? 50 : 25);
        var fromPresentMon = Compare(recorder, ComparisonKind.Manual, fps);
        Assert.Equal((20, 40), Fps(fromPresentMon));
        // Only with PresentMon frames is a one-percent-low delta expected.
        Assert.Contains(fromPresentMon.Deltas, d => d.Id == MetricId.FpsOnePercentLow);

        // Samples without any FPS give no FPS delta.
        Assert.DoesNotContain(Compare(Recorded(after => new MetricSample(), afterCount: 10), ComparisonKind.Manual).Deltas, d => d.Id == MetricId.Fps);
    }

    [Fact]
    public void A_change_under_the_metrics_resolution_is_no_change()
    {
        // FPS rising by 2 from 120 is under resolution, while 2.5 is not; falling by 1.1 from 30
        // is worse; background CPU falling 0.9 points is no change; 0.05 GB more RAM is worse; a
        // Neutral metric is never judged.
        Assert.Equal(0, new MetricDelta(MetricId.Fps, 120, 122, Better.Higher, "fps").Verdict);
        Assert.Equal(1, new MetricDelta(MetricId.Fps, 120, 122.5, Better.Higher, "fps").Verdict);
        Assert.Equal(-1, new MetricDelta(MetricId.Fps, 30, 28.9, Better.Higher, "fps").Verdict);
        Assert.Equal(0, new MetricDelta(MetricId.BackgroundCpu, 10, 9.1, Better.Lower, "%").Verdict);
        Assert.Equal(-1, new MetricDelta(MetricId.RamUsed, 8, 8.05, Better.Lower, "GB").Verdict);
        Assert.Equal(0, new MetricDelta(MetricId.Cpu, 10, 90, Better.Neutral, "%").Verdict);
    }

    [Fact]
    public void The_history_keeps_the_last_ready_result_per_mode_and_survives_a_broken_file()
    {
        // This class has no Dispose, so the test makes and deletes its own folder.
        var dir = Directory.CreateTempSubdirectory("briletia-").FullName;
        var path = Path.Combine(dir, "history.json");
        var history = new ModeHistory(path);
        MetricDelta Bg(double after) => new(MetricId.BackgroundCpu, 20, after, Better.Lower, "%");

        history.Record(new(ComparisonPhase.Ready, ModeId.Gaming, 1, [Bg(8)], 10, 10), "cs2.exe", T0);
        // The later Gaming result replaces the earlier one, its null game included.
        history.Record(new(ComparisonPhase.Ready, ModeId.Gaming, 1, [Bg(6)], 10, 10), null, T0.AddHours(1));
        // A NotEnoughData result is not stored, nor is a result for Normal even when Ready.
        history.Record(new(ComparisonPhase.NotEnoughData, ModeId.Work, 1, [], 1, 1), null, T0);
        history.Record(new(ComparisonPhase.Ready, ModeId.Normal, 1, [Bg(1)], 10, 10), null, T0);
        // An Eco result without a background-CPU delta is stored with that value null.
        history.Record(new(ComparisonPhase.Ready, ModeId.Eco, 1, [], 10, 10), null, T0);

        var reloaded = new ModeHistory(path);
        Assert.Equal((6.0, null), (reloaded.Last(ModeId.Gaming)!.BackgroundCpuAfter, reloaded.Last(ModeId.Gaming)!.Game));
        Assert.Null(reloaded.Last(ModeId.Work));
        Assert.Null(reloaded.Last(ModeId.Normal));
        Assert.Null(reloaded.Last(ModeId.Eco)!.BackgroundCpuBefore);

        // A truncated file loads as an empty history instead of failing.
        File.WriteAllText(path, "[{\"Mode\": \"Bogus\"");
        Assert.Null(new ModeHistory(path).Last(ModeId.Gaming));
        Directory.Delete(dir, recursive: true);
    }
}
