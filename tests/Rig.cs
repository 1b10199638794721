using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Games;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;
using BrileTia.Core.Settings;
using BrileTia.Core.Tweaks;
using BrileTia.Stubs;

namespace BrileTia.Tests;

/// <summary>
/// The engine joined as AppHost joins it: a FileJournalStore on journal.json in the data folder,
/// AutoModeController as the game tracker and ModePlanner.Build over AppSettings.OptionsFor as the
/// plan factory, on a stand-in machine.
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
    public ModeEngine Engine { get; private set; }

    public Rig()
    {
        M.Power.AddScheme(PowerGuids.Balanced, "Balanced", active: true);
        M.Power.Mode = new(PowerGuids.ModeBalanced, PowerGuids.ModeBalanced);
        Detector = new GameDetector(M.Processes.TryGetImagePath);
        Engine = NewEngine();
    }

    /// <summary>A fresh engine on the same journal file, as the next start of the program builds it.</summary>
    public ModeEngine NewEngine() => Engine = new ModeEngine(M.Platform, new FileJournalStore(JournalPath), Log, Auto, BuildPlan);

    private ModePlan BuildPlan(ModeId mode)
    {
        ISystemInfo sys = M.System;
        var hardware = new HardwareProfile(sys.CpuName, sys.LogicalProcessors, sys.HasBattery, sys.IsOnBattery,
            sys.IsElevated, sys.OsBuild, sys.RunsAsInteractiveUser);
        var running = M.Processes.Snapshot().Select(p => p.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var protectedNames = Settings.ProtectedNames();
        return ModePlanner.Build(mode, Settings.OptionsFor(mode), hardware, protectedNames, Settings.CloseList, running,
            () => Settings.FreezeNames(), () => protectedNames);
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
