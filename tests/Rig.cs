using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Games;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;
using BrileTia.Core.Settings;
using BrileTia.Core.Tweaks;
using BrileTia.Stubs;

namespace BrileTia.Tests;

/// <summary>
/// The Core parts joined as AppHost joins them, on a stand-in machine: the engine on a
/// FileJournalStore (journal.json in the data folder) with AutoModeController as the game tracker
/// and ModePlanner.Build over AppSettings.OptionsFor as the plan factory; the sampler, recorder,
/// comparison and history of the worker's sample pass; the detector fed the settings' lists.
/// </summary>
public sealed class Rig : IDisposable
{
    public StubMachine M { get; } = new();
    public AppSettings Settings { get; } = new();
    public AutoModeController Auto { get; } = new();
    public ActivityLog Log { get; } = new();
    public GameDetector Detector { get; }
    public string DataDir { get; } = Directory.CreateTempSubdirectory("briletia-").FullName;
    public string JournalPath => Path.Combine(DataDir, "journal.json");
    public string HistoryPath => Path.Combine(DataDir, "mode-history.json");
    public ModeEngine Engine { get; private set; }
    public StubFpsSource Fps { get; }
    public MetricsSampler Sampler { get; }
    public MetricsRecorder Recorder { get; } = new();
    public BeforeAfterComparison Comparison { get; }
    public ModeHistory History { get; }

    private (ModeId Mode, IReadOnlySet<string> Names)? _boost;
    private ComparisonPhase _lastPhase;

    public Rig()
    {
        M.Power.AddScheme(PowerGuids.Balanced, "Balanced", active: true);
        M.Power.Mode = new(PowerGuids.ModeBalanced, PowerGuids.ModeBalanced);
        Detector = new GameDetector(M.Processes.TryGetImagePath);
        ApplyLists();
        Engine = NewEngine();
        Fps = new StubFpsSource(M.Clock);
        Sampler = new MetricsSampler(M.Processes, M.Memory, M.Platform.CreateCounters(), M.Clock, M.System.LogicalProcessors) { Fps = Fps };
        Comparison = new BeforeAfterComparison(TimeSpan.FromSeconds(Settings.CompareWindowSeconds), TimeSpan.FromSeconds(Settings.CompareSettleSeconds));
        History = new ModeHistory(HistoryPath);
    }

    /// <summary>A fresh engine on the same journal file, as the next start of the program builds it.</summary>
    public ModeEngine NewEngine() => Engine = new ModeEngine(M.Platform, new FileJournalStore(JournalPath), Log, Auto, BuildPlan);

    private ModePlan BuildPlan(ModeId mode)
    {
        ISystemInfo sys = M.System;
        var hardware = new HardwareProfile(sys.CpuName, sys.LogicalProcessors, sys.HasBattery, sys.IsOnBattery,
            sys.IsElevated, sys.OsBuild, sys.RunsAsInteractiveUser);
        var running = M.Processes.Snapshot().Select(p => p.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var options = Settings.OptionsFor(mode);
        _boost = (mode, options.BoostApps.Select(ProcessLists.NormalizeUserEntry).ToHashSet(StringComparer.OrdinalIgnoreCase));
        return ModePlanner.Build(mode, options, hardware, Settings.ProtectedNames(), Settings.CloseList, running,
            () => Settings.FreezeNames(), () => Settings.ProtectedNames());
    }

    /// <summary>AppHost.ApplyListsToDetector: the user's games, not-games (with dismissed found games), found exes and not-game folders.</summary>
    public void ApplyLists()
    {
        var mine = Settings.UserGames.Select(ProcessLists.NormalizeUserEntry).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Detector.SetUserLists(mine,
            Settings.NotGames.Select(ProcessLists.NormalizeUserEntry)
                .Concat(Settings.FoundGames.Where(Settings.IsNotAGame).SelectMany(g => g.Exes)
                    .Select(ProcessLists.NormalizeUserEntry).Where(e => !mine.Contains(e))),
            Settings.FoundGameExes(), Settings.NotGameDirs);
    }

    /// <summary>AppHost.ActivateAsync for the user: the engine switch bracketed by a comparison.</summary>
    public EngineState UserSwitch(ModeId mode)
    {
        Auto.UserTookControl();
        var previous = Engine.ActiveMode;
        var before = M.Clock.UtcNow;
        var state = mode == ModeId.Normal ? Engine.Deactivate("user") : Engine.Activate(mode, "user");
        if (mode != ModeId.Normal && state.ActiveMode == mode)
            Comparison.Start(mode, before, M.Clock.UtcNow, ComparisonKind.Manual, Auto.CurrentGames, Fps);
        else if (mode == ModeId.Normal && previous != ModeId.Normal)
            Comparison.Start(mode, before, M.Clock.UtcNow, ComparisonKind.Restore, Auto.CurrentGames, Fps);
        return state;
    }

    /// <summary>One pass of the worker, <paramref name="seconds"/> after the last: sample, detect, tick.</summary>
    public AutoAction Pass(double seconds = 1)
    {
        M.Clock.Advance(TimeSpan.FromSeconds(seconds));
        Sample();
        var action = Detect();
        Engine.Tick();
        return action;
    }

    /// <summary>AppHost.SampleOnce: sample, record, update the comparison, record the history on reaching Ready.</summary>
    public MetricSample Sample()
    {
        var boost = _boost is { } b && b.Mode == Engine.ActiveMode ? b.Names : null;
        var sample = Sampler.Sample(Auto.CurrentGames, Settings.ProtectedNames(), boost);
        Recorder.Add(sample);
        var cmp = Comparison.Update(Recorder, sample.Time);
        if (cmp.Phase == ComparisonPhase.Ready && _lastPhase != ComparisonPhase.Ready)
            History.Record(cmp, Auto.CurrentGame?.Name, sample.Time);
        _lastPhase = cmp.Phase;
        return sample;
    }

    /// <summary>AppHost.DetectOnce: detect over the last sample, update the auto controller, carry out its action.</summary>
    public AutoAction Detect()
    {
        var snap = Sampler.LastSnapshot;
        if (snap.Count == 0) return AutoAction.None;
        var perPid = Sampler.LastCounters is { } counters ? GpuMath.PerProcess3D(counters.GpuEngines) : new Dictionary<int, double>();
        var detected = Detector.Detect(snap, Sampler.LastForeground!, perPid, M.Processes.CurrentSessionId);
        var current = Auto.CurrentGame;
        var action = Auto.Update(detected, current is not null && snap.Any(p => p.Key == current.Key), Engine.ActiveMode, M.Clock.UtcNow);
        var track = Auto.CurrentGame ?? Auto.PendingGame;
        if (track is not null && M.System.IsElevated) Fps.Track(track.Key.Pid);
        else if (track is null) Fps.Stop();
        if (action == AutoAction.Activate)
        {
            var target = Settings.AutoModeTarget;
            var before = M.Clock.UtcNow;
            if (Engine.Activate(target, "auto:" + Auto.CurrentGame?.Name).ActiveMode == target)
                Comparison.Start(target, before, M.Clock.UtcNow, ComparisonKind.GameLaunch, Auto.CurrentGames, Fps);
        }
        else if (action == AutoAction.DeactivateClean)
            Engine.Deactivate("game-exit");
        return action;
    }

    /// <summary>Runs detection until the auto controller takes the game in front as the current game.</summary>
    public AutoAction DetectGame()
    {
        var action = AutoAction.None;
        for (var i = 0; i < 2; i++)
        {
            var found = Detector.Detect(M.Processes.Snapshot(), M.Processes.GetForeground(), new Dictionary<int, double>(), M.Processes.CurrentSessionId);
            action = Auto.Update(found, Auto.CurrentGame is { } g && M.Processes.IsAlive(g.Key), Engine.ActiveMode, M.Clock.UtcNow);
            M.Clock.Advance(Auto.StartDelay);
        }
        return action;
    }

    public void Dispose()
    {
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
