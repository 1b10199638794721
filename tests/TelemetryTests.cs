/*
 * Tests for the telemetry sampler, its deferred counter source and the sample recorder. Each
 * sampler test builds a simulated desktop rig and takes a baseline sample. It then charges CPU
 * time to processes, advances the fake clock and asserts the next sample's role totals, counts,
 * rankings and frame-rate figures. The last two tests exercise the deferred counters and the
 * recorder on their own.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;

namespace BrileTia.Tests;

public class TelemetryTests
{
    /// <summary>
    /// Two processes share one 3D engine at 70 and 10, so the GPU figure of 80 in the first test is
    /// that engine's summed load, not the Copy engine's 5.
    /// </summary>
    private static readonly GpuEngineReading[] Engines =
    [
        new(300, "luid_0x1_phys_0_eng_0_engtype_3D", "3D", 70),
        new(500, "luid_0x1_phys_0_eng_0_engtype_3D", "3D", 10),
        new(300, "luid_0x1_phys_0_eng_1_engtype_Copy", "Copy", 5),
    ];

    /// <summary>Self, Windows, a game, an app in front, a background app, a protected one and another user's program.</summary>
    private static Rig Desk()
    {
        // The list starts processes with a session-0 service host, a game parented to the shell, a
        // 50 MiB background app and a foreground notepad.
        var rig = new Rig();
        var p = rig.M.Processes;
        p.Start(100, "zentera.exe");
        p.Start(200, "explorer.exe");
        p.Start(250, "svchost.exe");
        p.Start(260, "searchindexer.exe", sessionId: 0);
        p.Start(300, "cs2.exe", parentPid: 200);
        p.Start(400, "jusched.exe", privateBytes: 50L << 20);
        p.Start(500, "notepad.exe");
        p.Start(600, "discord.exe");
        p.BringToFront(500);
        rig.DetectGame();
        return rig;
    }

    /// <summary>
    /// Charges each (pid, seconds) pair as CPU time on the fake process table, before the clock
    /// advances and the next sample is taken.
    /// </summary>
    private static void Run(Rig rig, params (int Pid, double Seconds)[] cpu)
    {
        foreach (var (pid, seconds) in cpu) rig.M.Processes.Run(pid, TimeSpan.FromSeconds(seconds));
    }

    [Fact]
    public void A_sample_reads_process_cpu_role_buckets_memory_counters_and_fps()
    {
        using var rig = Desk();
        rig.M.Counters.Reading = new(40, 12, 1_000_000, Engines, 2L << 30, 8L << 30);
        // This baseline sample is needed so the next sample has CPU times to subtract from, and it
        // also lands in the recorder.
        rig.Sample();
        Run(rig, (100, 0.16), (250, 0.4), (260, 0.8), (300, 4), (400, 1.6), (500, 0.8));
        rig.Fps.Track(300);
        // The clock advances 900 + 99 × 10 + 110 = 2000 ms in all, so every CPU share in this test
        // is measured over a 2 s window.
        rig.M.Clock.Advance(TimeSpan.FromMilliseconds(900));
        // One 40 ms frame among 99 of 10 ms makes the 1% low 1000 / 40 = 25, while the typical
        // frame gives 100 fps.
        rig.Fps.Present(300, 40);
        for (var i = 0; i < 99; i++)
        {
            rig.M.Clock.Advance(TimeSpan.FromMilliseconds(10));
            rig.Fps.Present(300, 10);
        }
        rig.M.Clock.Advance(TimeSpan.FromMilliseconds(110));
        var s = rig.Sample();

        // Here 4 s of game CPU over 2 s reads as 25, and 0.16 s reads as 1. Each share is CPU
        // seconds ÷ elapsed seconds ÷ 8 × 100.
        Assert.Equal(25, s.GameCpuPercent, 6);
        Assert.Equal(10 + 5 + 5, s.BackgroundCpuPercent, 6);
        Assert.Equal(7.5, s.WindowsCpuPercent, 6);
        Assert.Equal(25, s.ProcessCpu[rig.M.Processes.Get(300).Entry.Key], 6);
        Assert.Equal(40, s.CpuPercent);
        Assert.Equal(1, s.SelfCpuPercent, 6);
        Assert.Equal((1, 1, 2, 1, 3), (s.GameProcessCount, s.ForegroundProcessCount, s.ProtectedProcessCount, s.BackgroundProcessCount, s.WindowsProcessCount));
        Assert.Equal(["cs2.exe", "jusched.exe", "searchindexer.exe", "notepad.exe", "svchost.exe"], s.TopProcesses.Select(t => t.Name));
        Assert.Equal("jusched.exe", s.BackgroundTop.Single().Name);
        Assert.Equal((50.0, 80.0, 25.0, 12.0, 1_000_000.0), (s.RamPercent, s.GpuPercent, s.VramPercent, s.DiskActivePercent, s.NetworkBytesPerSec));
        Assert.Equal((100.0, 25.0), (s.Fps!.Value, s.FpsOnePercentLow!.Value));
        Assert.Same(s, rig.Recorder.Latest);
        // The baseline and this sample are both recorded.
        Assert.Equal(2, rig.Recorder.Count);
    }

    [Fact]
    public void Cpu_needs_a_baseline_and_falls_back_to_the_process_sum_without_a_counter_reading()
    {
        using var rig = Desk();
        Run(rig, (300, 4));
        rig.M.Clock.Advance(TimeSpan.FromSeconds(2));
        // With no earlier sample there is no baseline, so CPU and game CPU read 0 and no FPS is
        // reported.
        var first = rig.Sample();
        Assert.Equal((0.0, 0.0), (first.CpuPercent, first.GameCpuPercent));
        Assert.Null(first.Fps);

        Run(rig, (300, 4), (400, 1.6));
        rig.M.Clock.Advance(TimeSpan.FromSeconds(2));
        // No counter reading is set, so total CPU falls back to the process sum: (4 + 1.6) s ÷ 2 s
        // ÷ 8 = 35%.
        Assert.Equal(35, rig.Sample().CpuPercent, 6);
        Run(rig, (300, 4));
        rig.M.Clock.Advance(TimeSpan.FromMilliseconds(100));
        // Over a 100 ms interval the same 4 s would give 500%, but the sample reports 0 instead.
        Assert.Equal(0, rig.Sample().CpuPercent);
    }

    [Fact]
    public void All_apps_are_grouped_by_name_with_their_strongest_role_and_Windows_left_out()
    {
        using var rig = Desk();
        var p = rig.M.Processes;
        p.Start(510, "notepad.exe");
        p.Start(700, "photoshop.exe");
        // The boost entry omits ".exe" and differs in case from the process name, yet the test
        // expects it to match photoshop.exe.
        rig.Settings.OptionsFor(ModeId.Gaming).BoostApps = ["Photoshop"];
        rig.Engine.Activate(ModeId.Gaming, "user");
        rig.Sampler.CollectAllApps = true;
        rig.Sample();
        Run(rig, (500, 0.8), (510, 0.8));
        rig.M.Clock.Advance(TimeSpan.FromSeconds(2));
        var s = rig.Sample();

        var apps = rig.Sampler.LastApps.ToDictionary(a => a.Name);
        Assert.Equal(["cs2.exe", "discord.exe", "jusched.exe", "notepad.exe", "photoshop.exe", "zentera.exe"], apps.Keys.Order());
        // Both notepad instances fold into one entry, giving 0.8 + 0.8 s over 2 s ÷ 8 = 10%.
        Assert.Equal((ProcessRole.Foreground, 2, 10.0), (apps["notepad.exe"].Role, apps["notepad.exe"].Count, Math.Round(apps["notepad.exe"].CpuPercent, 6)));
        Assert.Equal(ProcessRole.Boosted, apps["photoshop.exe"].Role);
        Assert.Equal(1, s.BoostedProcessCount);
    }

    [Fact]
    public void Deferred_counters_read_empty_until_opened_then_the_source_and_report_a_failed_open()
    {
        var gate = new ManualResetEventSlim();
        var source = new BrileTia.Stubs.StubCounters { Reading = new(40, 12, 0, Engines, 0, 0) };
        using var counters = new DeferredCounters(() => { gate.Wait(); return source; });
        // The factory is still blocked on the gate, so Read returns an empty reading with 0 CPU.
        Assert.Equal(0, counters.Read().CpuPercent);
        gate.Set();
        SpinWait.SpinUntil(() => counters.IsOpen, TimeSpan.FromSeconds(10));
        Assert.Equal(40, counters.Read().CpuPercent);

        Exception? failure = null;
        // When the factory throws, the error goes to the callback and the counters stay closed.
        using var broken = new DeferredCounters(() => throw new InvalidOperationException("no PDH"), ex => failure = ex);
        SpinWait.SpinUntil(() => failure is not null, TimeSpan.FromSeconds(10));
        Assert.Equal("no PDH", failure?.Message);
        Assert.False(broken.IsOpen);
    }

    [Fact]
    public void The_recorder_keeps_the_newest_samples_oldest_first()
    {
        var recorder = new MetricsRecorder(capacity: 3);
        var t0 = DateTimeOffset.UnixEpoch;
        var added = new List<MetricSample>();
        recorder.SampleAdded += added.Add;
        for (var i = 0; i < 5; i++) recorder.Add(new MetricSample { Time = t0.AddSeconds(i) });

        Assert.Equal(5, added.Count);
        // With capacity 3, five adds keep only seconds 2 to 4, oldest first, yet SampleAdded fired
        // for all five.
        Assert.Equal([2, 3, 4], recorder.Last(10).Select(s => (int)(s.Time - t0).TotalSeconds));
        // The range includes its start and excludes its end, so only second 3 is returned.
        Assert.Equal([3], recorder.Range(t0.AddSeconds(3), t0.AddSeconds(4)).Select(s => (int)(s.Time - t0).TotalSeconds));
        Assert.Equal(t0.AddSeconds(4), recorder.Latest!.Time);
    }
}
