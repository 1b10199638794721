using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;

namespace BrileTia.Core.Metrics;

/// <summary>One metric change between two samples.</summary>
/// <remarks>A metric whose direction is neutral is reported as-is and never colored as good or bad.</remarks>
public sealed record MetricDelta(MetricId Id, double Before, double After, Better Better, string Unit)
{
    /// <summary>After minus before.</summary>
    public double Delta => After - Before;
    /// <summary>Delta relative to the before value, 0 when before is 0.</summary>
    public double DeltaPercent => Math.Abs(Before) > 1e-9 ? 100.0 * (After - Before) / Math.Abs(Before) : 0.0;
    /// <summary>Improved / unchanged / regressed, using the metric noise filter.</summary>
    public int Verdict
    {
        get
        {
            if (Better == Better.Neutral) return 0;
            // Resolution is the smallest change that counts. A frame-rate change of 1 fps, or 2%
            // of the before value if that is more, counts: at 120 fps the threshold is 2.4 fps.
            // Anything below that is reported as unchanged.
            var resolution = Unit switch { "%" => 1.0, "GB" => 0.05, "fps" => Math.Max(1.0, Math.Abs(Before) * 0.02), _ => 0.5 };
            if (Math.Abs(Delta) < resolution) return 0;
            var down = Delta < 0;
            // A fall is an improvement only when lower is better. For example, a background CPU
            // drop gives 1 and a frame-rate drop gives -1.
            return down != (Better == Better.Lower) ? -1 : 1;
        }
    }
}

/// <summary>Phase/progress/deltas of the currently measured mode change.</summary>
public sealed record ComparisonResult(ComparisonPhase Phase, ModeId Mode, double Progress, IReadOnlyList<MetricDelta> Deltas, int BeforeSamples, int AfterSamples)
{
    /// <summary>The idle result with no measurement.</summary>
    public static readonly ComparisonResult Idle = new(ComparisonPhase.Idle, ModeId.Normal, 0, Array.Empty<MetricDelta>(), 0, 0);
}

/// <summary>Compares the samples of 10 s before and after the mode change.</summary>
/// <remarks>The before window ends at the change start, the after window begins after the change plus a settle period. FPS is taken from PresentMon when it is running and sampled within the window, otherwise the median of the samples. Background CPU excludes the known games. Restore deltas are reported as measurements without a verdict.</remarks>
public sealed class BeforeAfterComparison
{
    private DateTimeOffset _beforeEnd;
    private DateTimeOffset _afterStart;
    private ModeId _mode;
    private ComparisonKind _kind;
    private IReadOnlySet<ProcessKey> _games = new HashSet<ProcessKey>();
    private IFpsSource? _fps;
    private bool _running;
    /// <summary>Gets the current result for read-only inspection.</summary>
    public ComparisonResult Last { get; private set; } = ComparisonResult.Idle;

    /// <summary>The measurement windows on both sides of a change.</summary>
    /// <param name="window">The window on both sides of a change, 10 s by default.</param>
    /// <param name="settle">The settle period after a change before the after window begins, 5 s by default.</param>
    public BeforeAfterComparison(TimeSpan? window = null, TimeSpan? settle = null) { Window = window ?? TimeSpan.FromSeconds(10); Settle = settle ?? TimeSpan.FromSeconds(5); }

    /// <summary>The window on both sides of a change.</summary>
    public TimeSpan Window { get; set; }
    /// <summary>The settle period after a change before the after window begins.</summary>
    public TimeSpan Settle { get; set; }

    /// <summary>Starts a change measurement.</summary>
    /// <param name="mode">The mode after the change.</param>
    /// <param name="changeStarted">Begin of the change, the before window ends here.</param>
    /// <param name="changeFinished">End of the change, the after window begins after the settle period.</param>
    /// <param name="kind">What the measured period contained; restore deltas get no verdict.</param>
    /// <param name="games">Known games, never counted as background load.</param>
    /// <param name="fps">Optional PresentMon source, FPS comes from it when running.</param>
    public void Start(ModeId mode, DateTimeOffset changeStarted, DateTimeOffset? changeFinished = null,
                      ComparisonKind kind = ComparisonKind.Manual, IReadOnlySet<ProcessKey>? games = null, IFpsSource? fps = null)
    {
        _mode = mode;
        _beforeEnd = changeStarted;
        // Without a finish time the settle period counts from the change start. The after window
        // then begins Settle after changeStarted.
        _afterStart = (changeFinished ?? changeStarted) + Settle;
        _kind = kind;
        _games = games ?? new HashSet<ProcessKey>();
        _fps = fps;
        _running = true;
        Last = new ComparisonResult(ComparisonPhase.MeasuringAfter, mode, 0, Array.Empty<MetricDelta>(), 0, 0);
    }

    /// <summary>Resets to the idle state.</summary>
    public void Reset()
    {
        _running = false;
        Last = ComparisonResult.Idle;
    }

    /// <summary>Recomputes the result from the recorder. Call once per second.</summary>
    public ComparisonResult Update(MetricsRecorder recorder, DateTimeOffset now)
    {
        if (!_running) return Last;

        // The before window ends exactly where the change began, so no sample taken during the
        // change is counted as "before".
        var before = recorder.Range(_beforeEnd - Window, _beforeEnd);
        var afterEnd = _afterStart + Window; // the after window matches the before window in length
        var after = recorder.Range(_afterStart, afterEnd);
        var span = (afterEnd - _beforeEnd).TotalSeconds;
        // Progress runs from the change start to the end of the after window. With a 10 s window,
        // a 5 s settle and a 2 s change, span is 17 s, so 8.5 s in gives 0.5.
        var progress = span > 0 ? Math.Clamp((now - _beforeEnd).TotalSeconds / span, 0, 1) : 1.0;

        // While the after window is still open, partial deltas are shown, but no final verdict
        // phase is set and the measurement keeps running.
        if (now < afterEnd)
            return Last = new ComparisonResult(ComparisonPhase.MeasuringAfter, _mode, progress,
                after.Count > 0 && before.Count > 0 ? Build(before, after, null, null) : Array.Empty<MetricDelta>(),
                before.Count, after.Count);

        // The measurement ends here whatever the outcome, so later calls return the same final
        // result.
        _running = false;
        // A median of fewer than two samples is too noisy to judge, so the result has no deltas at
        // all.
        if (before.Count < 2 || after.Count < 2)
            return Last = new ComparisonResult(ComparisonPhase.NotEnoughData, _mode, 1, Array.Empty<MetricDelta>(), before.Count, after.Count);

        FpsReading? fpsBefore = null, fpsAfter = null;
        // An FPS source failure must not lose the whole comparison. Both readings stay null, so
        // Compute falls back to the sampled FPS.
        try
        {
            fpsBefore = _fps?.Window(_beforeEnd - Window, _beforeEnd);
            fpsAfter = _fps?.Window(_afterStart, afterEnd);
        }
        catch (Exception) { /* PresentMon gone: FPS from the samples */ }
        return Last = new ComparisonResult(ComparisonPhase.Ready, _mode, 1, Build(before, after, fpsBefore, fpsAfter),
                                           before.Count, after.Count);
    }

    private IReadOnlyList<MetricDelta> Build(IReadOnlyList<MetricSample> before, IReadOnlyList<MetricSample> after,
                                             FpsReading? fpsBefore, FpsReading? fpsAfter)
    {
        // A game launch changes RAM use by itself, so RAM gets no verdict when the measured period
        // was a launch.
        var deltas = Compute(before, after, _games, _kind == ComparisonKind.GameLaunch,
                             fpsBefore, fpsAfter);
        if (_kind != ComparisonKind.Restore) return deltas;
        // A restore boundary holds two modes at once; the outgoing mode's verdict
        // would only ever contradict the incoming one, so the deltas are reported
        // without a verdict.
        return deltas.Select(d => d with { Better = Better.Neutral }).ToList();
    }

    /// <summary>Background CPU without the known games.</summary>
    public static double BackgroundExcludingGames(MetricSample s, IReadOnlySet<ProcessKey> games)
    {
        double gameCpu = 0;
        foreach (var k in games)
            if (!s.GameKeys.Contains(k) && s.ProcessCpu.TryGetValue(k, out var c)) gameCpu += c;
        // The result is clamped at zero because per-process CPU can add up to more than the
        // background total it is subtracted from.
        return Math.Max(0, s.BackgroundCpuPercent - gameCpu);
    }

    /// <summary>Compares the metrics of two sample windows by their medians.</summary>
    /// <param name="before">The previously measured period.</param>
    /// <param name="after">The window to evaluate.</param>
    /// <param name="games">Games whose processes must not count as background load.</param>
    /// <param name="neutralRam">True when RAM changes get no verdict.</param>
    /// <param name="fpsBefore">FPS reading for the measured period: FPS comes from PresentMon when running, otherwise from the recorded samples.</param>
    /// <param name="fpsAfter">FPS reading for the evaluated window.</param>
    public static IReadOnlyList<MetricDelta> Compute(IReadOnlyList<MetricSample> before, IReadOnlyList<MetricSample> after,
                                              IReadOnlySet<ProcessKey>? games = null, bool neutralRam = false,
                                              FpsReading? fpsBefore = null, FpsReading? fpsAfter = null)
    {
        games ??= new HashSet<ProcessKey>();
        var ramBetter = neutralRam ? Better.Neutral : Better.Lower;
        var deltas = new List<MetricDelta>();

        // FPS: PresentMon wins when available, otherwise the median of the samples.
        if (fpsBefore is not null && fpsAfter is not null)
        {
            // The PresentMon readings are used only when both sides have one. Mixing a PresentMon
            // reading with a sampled median would compare two different measurements.
            deltas.Add(new MetricDelta(MetricId.Fps, fpsBefore.Fps, fpsAfter.Fps, Better.Higher, "fps"));
            deltas.Add(new MetricDelta(MetricId.FpsOnePercentLow, fpsBefore.OnePercentLow, fpsAfter.OnePercentLow, Better.Higher, "fps"));
        }
        else
        {
            // Samples with no FPS or a zero FPS are left out, so periods with no game running do
            // not pull the median down.
            var fb = before.Where(s => s.Fps is > 0).ToList();
            var fa = after.Where(s => s.Fps is > 0).ToList();
            // Sampled FPS has no 1% low. The frame-rate delta is added only when each window has
            // at least two frame-rate samples.
            if (fb.Count >= 2 && fa.Count >= 2)
                deltas.Add(new MetricDelta(MetricId.Fps, Median(fb.Select(s => s.Fps!.Value)), Median(fa.Select(s => s.Fps!.Value)), Better.Higher, "fps"));
        }

        MetricDelta D(MetricId id, Func<MetricSample, double> f, Better b, string unit) =>
            new(id, Median(before.Select(f)), Median(after.Select(f)), b, unit);

        // Total CPU and GPU usage are neutral because a game using more of them can be either good
        // or bad.
        deltas.Add(D(MetricId.Cpu, s => s.CpuPercent, Better.Neutral, "%"));
        deltas.Add(D(MetricId.BackgroundCpu, s => BackgroundExcludingGames(s, games), Better.Lower, "%"));
        // 1073741824 is 2^30 bytes, so the figures are in GiB under the unit "GB".
        deltas.Add(D(MetricId.RamUsed, s => s.RamUsedBytes / 1073741824.0, ramBetter, "GB"));
        deltas.Add(D(MetricId.RamAvailable, s => s.RamAvailableBytes / 1073741824.0, neutralRam ? Better.Neutral : Better.Higher, "GB"));
        deltas.Add(D(MetricId.Gpu, s => s.GpuPercent, Better.Neutral, "%"));
        // The VRAM row appears only if the before window ever reported VRAM. This avoids a
        // constant 0 → 0 row on systems that report no VRAM.
        if (before.Any(s => s.VramTotalBytes > 0 || s.VramUsedBytes > 0))
            deltas.Add(D(MetricId.Vram, s => s.VramUsedBytes / 1073741824.0, Better.Neutral, "GB"));
        deltas.Add(D(MetricId.Disk, s => s.DiskActivePercent, Better.Lower, "%"));
        // An empty unit falls to the default resolution of 0.5, so a change of one process already
        // counts. These rows are neutral in any case.
        deltas.Add(D(MetricId.Processes, s => s.ProcessCount, Better.Neutral, ""));
        deltas.Add(D(MetricId.BackgroundProcesses, s => s.BackgroundProcessCount, Better.Neutral, ""));

        return deltas;
    }

    /// <summary>Median of the finite values, 0 when there are none.</summary>
    public static double Median(IEnumerable<double> values)
    {
        // NaN and infinite values are dropped before sorting, so a single bad sample cannot move
        // the median.
        var v = values.Where(double.IsFinite).OrderBy(v => v).ToArray();
        if (v.Length == 0) return 0;
        var mid = v.Length / 2;
        // With an even count the two middle values are averaged: {1, 2, 4, 8} gives 3.
        return v.Length % 2 == 1 ? v[mid] : (v[mid - 1] + v[mid]) / 2.0;
    }
}
