using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BrileTia.App.Services;
using BrileTia.Core.Metrics;

namespace BrileTia.App.ViewModels;

/// <summary>
/// The monitor: CPU, GPU, RAM, VRAM and Disk as simple rows with a live reading and one line of
/// recent history, plus the Result vs Comparison table.
/// </summary>
public sealed partial class TelemetryViewModel : ObservableObject
{
    /// <summary>
    /// This is the number of readings each history ring keeps; at a one-second rate, that is the
    /// last minute.
    /// </summary>
    private const int History = 60;
    private readonly bool _fpsAvailable;
    private bool _hasFps, _hasGame;

    // The headline subset.
    private static readonly MetricId[] HeadlineOrder = MetricOrdering.Ordered;

    public ObservableCollection<ComparisonRowViewModel> Comparison { get; } = new();
    public ObservableCollection<ComparisonRowViewModel> Headline { get; } = new();

    public TelemetryViewModel(bool fpsAvailable)
    {
        _fpsAvailable = fpsAvailable;
        Cpu = new MetricRowViewModel("mon.cpu");
        Gpu = new MetricRowViewModel("mon.gpu");
        Ram = new MetricRowViewModel("mon.ram");
        Vram = new MetricRowViewModel("mon.vram");
        Disk = new MetricRowViewModel("mon.disk");
        Rows = [Cpu, Gpu, Ram, Vram, Disk];
        // Row labels are captions, not measurements — a language switch has to refresh them.
        Loc.I.LanguageChanged += RefreshTexts;
    }

    public MetricRowViewModel Cpu { get; }
    public MetricRowViewModel Gpu { get; }
    public MetricRowViewModel Ram { get; }
    public MetricRowViewModel Vram { get; }
    public MetricRowViewModel Disk { get; }
    public IReadOnlyList<MetricRowViewModel> Rows { get; }

    // Rebuilt only when the picked rows actually change.
    private void RebuildHeadline()
    {
        // Walks MetricOrdering.Ordered and keeps the first four ids that have a comparison row.
        // Ids without a row are skipped rather than left as gaps.
        var picked = HeadlineOrder.Select(id => Comparison.FirstOrDefault(r => r.Id == id))
                                  .Where(r => r != null).Cast<ComparisonRowViewModel>().Take(4);
        var target = picked.ToList();
        // SequenceEqual compares row references, so an unchanged pick raises no collection events.
        if (target.SequenceEqual(Headline)) return;
        Headline.Clear();
        foreach (var row in target) Headline.Add(row);
    }

    public string FpsText { get => _fps; private set => SetProperty(ref _fps, value); }
    private string _fps = "—";
    public string LowText { get => _low; private set => SetProperty(ref _low, value); }
    private string _low = "—";
    public string GameCpuText { get => _gameCpu; private set => SetProperty(ref _gameCpu, value); }
    private string _gameCpu = "—";
    public string BgCpuText { get => _bgCpu; private set => SetProperty(ref _bgCpu, value); }
    private string _bgCpu = "—";
    public string SelfText { get => _self; private set => SetProperty(ref _self, value); }
    private string _self = "—";

    private int _rateSeconds = 1;
    public string RateText => Loc.Format("t.rate", _rateSeconds);

    /// <summary>The caller tells us the rate it set the sampler to — the badge always shows the truth.</summary>
    public void SetRate(int seconds)
    {
        // An unchanged rate raises no notification.
        if (_rateSeconds == seconds) return;
        _rateSeconds = seconds;
        OnPropertyChanged(nameof(RateText));
    }
    public bool HasFps
    {
        get => _hasFps;
        // FpsHint is derived from HasFps, so it is raised only when HasFps really changes.
        private set { if (SetProperty(ref _hasFps, value)) OnPropertyChanged(nameof(FpsHint)); }
    }

    /// <summary>Why the FPS slot is empty, in words — a dash with no reason read as a bug ("what about my games?").</summary>
    public string FpsHint => HasFps ? ""
        : Loc.Get(_fpsAvailable ? "t.waitgame" : "t.nofps");
    public string FpsHintTip => Loc.Get("t.nofps.tip");

    public bool IsMeasuring => _cmp.Phase == ComparisonPhase.MeasuringAfter;
    public ComparisonResult Current => _cmp;
    public MetricSample? Latest { get; private set; }
    public bool HasComparison => Comparison.Count > 0;
    public double ComparisonProgress => _cmp.Progress * 100d;
    public string ComparisonStatus => _cmp.Phase switch
    {
        ComparisonPhase.MeasuringAfter => Loc.Format("cmp.measuring", (int)Math.Round(_cmp.Progress * 100d)),
        ComparisonPhase.Ready     => Loc.Format("cmp.ready", Loc.Get("big." + _cmp.Mode)),
        ComparisonPhase.NotEnoughData => Loc.Get("cmp.nodata"),
        _                         => Loc.Get("cmp.idle"),
    };

    /// <summary>
    /// With rowsVisible false, the history rings still fill and nothing row-related is published.
    /// The self line and the comparison update on every call regardless.
    /// </summary>
    public void Update(MetricSample s, ComparisonResult cmp, bool rowsVisible = true)
    {
        Latest = s;
        Push(s, rowsVisible);
        if (rowsVisible) ShowReadings(s);

        SelfText = SelfLine(s);
        UpdateComparison(cmp);
    }

    /// <summary>
    /// The rows reveal their VALUES only now. The history rings fill meanwhile, so the reveal shows
    /// a line already rather than watching one grow.
    /// </summary>
    public void ShowRows()
    {
        foreach (var r in Rows) r.Publish();
        if (Latest is { } s) ShowReadings(s);
    }

    public void LoadHistory(IReadOnlyList<MetricSample> samples)
    {
        // Rows are emptied first, so the replay replaces the history instead of extending it.
        // Nothing is published until ShowRows.
        foreach (var r in Rows) r.Clear();
        foreach (var s in samples) Push(s, publish: false);
    }

    private void Push(MetricSample s, bool publish)
    {
        Cpu.Push(s.CpuPercent, Pct(s.CpuPercent), History, publish);
        Gpu.Push(s.GpuPercent, Pct(s.GpuPercent), History, publish);
        // A zero RAM total yields 0% instead of a division by zero.
        Ram.Push(s.RamTotalBytes > 0 ? 100d * s.RamUsedBytes / s.RamTotalBytes : 0,
                 $"{Gb(s.RamUsedBytes)}/{Gb(s.RamTotalBytes)} GB", History, publish);
        // Without a VRAM total, the bar stays at 0 and the text shows the used amount alone, or a
        // dash when none is reported.
        if (s.VramTotalBytes > 0)
            Vram.Push(100d * s.VramUsedBytes / s.VramTotalBytes,
                      $"{Gb(s.VramUsedBytes)}/{Gb(s.VramTotalBytes)} GB", History, publish);
        else
            Vram.Push(0, s.VramUsedBytes > 0 ? $"{Gb(s.VramUsedBytes)} GB" : "—", History, publish);
        Disk.Push(s.DiskActivePercent, Pct(s.DiskActivePercent), History, publish);
    }

    private ComparisonResult _cmp = ComparisonResult.Idle;
    internal static string Pct(double v) => v.ToString("0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// One GiB is 2^30 bytes, so 17179869184 bytes shows as "16.0".
    /// </summary>
    internal static string Gb(long bytes) => (bytes / (double)Gib).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>The telemetry compares itself at every sample now. Two guards: the same result object
    /// is skipped OUTRIGHT (not even touching the collections), and the count is validated before
    /// any per-row work, so a shape mismatch rebuilds the rows while a matching shape only updates them.</summary>
    private void UpdateComparison(ComparisonResult cmp)
    {
        if (ReferenceEquals(cmp, _cmp)) return; // same object → same delta list; rebuilding it is pure waste
        _cmp = cmp;
        // A different delta count rebuilds the rows. HasComparison can only change with the count,
        // so it is raised only on this path.
        if (cmp.Deltas.Count != Comparison.Count) { Comparison.Clear(); foreach (var d in cmp.Deltas) Comparison.Add(new ComparisonRowViewModel(d)); OnPropertyChanged(nameof(HasComparison)); }
        else for (int i = 0; i < cmp.Deltas.Count; i++) Comparison[i].Set(cmp.Deltas[i]);
        // The headline is re-picked after both paths, since a rebuild replaces the row objects it
        // holds.
        RebuildHeadline();
        OnPropertyChanged(nameof(IsMeasuring)); OnPropertyChanged(nameof(ComparisonProgress)); OnPropertyChanged(nameof(ComparisonStatus));
    }

    private static string SelfLine(MetricSample s)
    {
        return Loc.Format("w.self.fmt", s.SelfCpuPercent.ToString("0.0", CultureInfo.InvariantCulture),
                                       (s.SelfPrivateBytes / 1048576d).ToString("0", CultureInfo.InvariantCulture));
    }
    private void RefreshTexts()
    {
        foreach (var r in Rows) r.RefreshLabel();
        foreach (var d in Comparison) d.RefreshLabel();
        OnPropertyChanged(nameof(ComparisonStatus));
        OnPropertyChanged(nameof(RateText));
        if (Latest is { } s) SelfText = SelfLine(s); // re-baked from the last raw values
        OnPropertyChanged(nameof(FpsHint)); OnPropertyChanged(nameof(FpsHintTip));
    }
}

/// <summary>One live bar + its recent history, as plain percentages.</summary>
public sealed class MetricRowViewModel : ObservableObject
{
    private readonly string _key;
    public MetricRowViewModel(string key) { _key = key; }
    public string Label => Loc.Get(_key);

    private double _percent;
    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }

    private string _value = "—";
    public string ValueText { get => _value; private set => SetProperty(ref _value, value); }

    private readonly Queue<double> _history = new();
    private IReadOnlyList<double> _historyView = Array.Empty<double>();
    public IReadOnlyList<double> HistoryValues { get => _historyView; private set => SetProperty(ref _historyView, value); }

    // Pushes land once a second, but the sparkline only repaints when a row BECOMES visible. So every
    // push updates the queue (charts ready on time) and keeps the newest reading aside, and Publish
    // copies that to the live properties. publish:false during loads (history replay, startup). The
    // queue-then-reassign pattern keeps SetProperty reference-equality change detection intact.
    private double _lastPercent;
    private string _lastText = "—";

    public void Push(double percent, string text, int capacity, bool publish)
    {
        // Readings are clamped to 0..100, so 104.3 becomes 100, and NaN or infinity becomes 0.
        _lastPercent = double.IsFinite(percent) ? Math.Clamp(percent, 0, 100) : 0;   // non-finite readings count as 0
        _lastText = text;
        _history.Enqueue(_lastPercent);
        while (_history.Count > capacity) _history.Dequeue();
        if (publish) Publish();
    }

    public void Publish()
    {
        Percent = _lastPercent;
        ValueText = _lastText;
        // ToArray makes a new array each time, so SetProperty sees a new reference and raises the
        // change.
        HistoryValues = _history.ToArray();
    }

    /// <summary>
    /// Only the history is emptied; the last reading and the published values stay until the next
    /// push.
    /// </summary>
    public void Clear() => _history.Clear();

    // Label is computed from Loc.Get; re-read it on a language pulse (Gb/Pct carry no text).
    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

/// <summary>One line of the Result vs Comparison table.</summary>
public sealed class ComparisonRowViewModel : ObservableObject
{
    private MetricDelta _d;
    public ComparisonRowViewModel(MetricDelta d) => _d = d;

    public MetricId Id => _d.Id;
    public double Delta => _d.Delta;

    // Label is looked up on every read; RefreshLabel re-raises it on a language pulse.
    public string Label => Loc.Get("metric." + _d.Id);
    public string BeforeText => Fmt(_d.Before);
    public string AfterText => Fmt(_d.After);
    /// <summary>
    /// Verdict 1 shows an up arrow, -1 a down arrow, and any other value a dot.
    /// </summary>
    public int Verdict => _d.Verdict;
    public string DeltaText => _d.Unit switch
    {
        "%"  => ModeItemViewModel.Signed(_d.Delta, "0.#") + " " + ModeItemViewModel.PointWord(_d.Delta, 1),
        "GB" => ModeItemViewModel.Signed(_d.Delta, "0.0", " GB"),
        _    => ModeItemViewModel.Signed(_d.Delta, "0"),
    };
    // The symbol is graphic, so it stays; the words are Loc.
    public string Arrow => Verdict == 1 ? "↑" : Verdict == -1 ? "↓" : "·";
    public string Flow => Loc.Get("sym.arrow");

    public void Set(MetricDelta d)
    {
        _d = d;
        // An empty property name makes every bound cell of the row re-read the new delta.
        OnPropertyChanged(string.Empty); // whole row changed
    }

    public void RefreshLabel() => OnPropertyChanged(string.Empty);

    private string Fmt(double v) => _d.Unit switch
    {
        "fps" => v.ToString("0", CultureInfo.InvariantCulture),
        "%"  => v.ToString("0", CultureInfo.InvariantCulture) + "%",
        "GB" => v.ToString("0.0", CultureInfo.InvariantCulture) + " GB",
        _    => v.ToString("0", CultureInfo.InvariantCulture),
    };
}
