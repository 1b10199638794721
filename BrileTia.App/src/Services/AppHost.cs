using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Games;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;
using BrileTia.Core.Settings;
using BrileTia.Platform.Windows;

namespace BrileTia.App.Services;

/// <summary>Composition root + coordinator: runs sample → detect → tick on a
/// dedicated BelowNormal worker thread, persists settings and restores the
/// machine on exit. The worker thread is the only mutator of engine state;
/// the UI is notified via events (marshalling is the shell's job).</summary>
public sealed class AppHost : IDisposable
{
    // Cached name sets, rebuilt on every settings save.
    private static readonly HashSet<string> NoNames = [];
    /// <summary>
    /// Written on the worker by SaveSettings and read lazily from other threads. Volatile makes a
    /// rebuilt set visible without a lock. A racing lazy fill builds the same set twice, which is
    /// harmless.
    /// </summary>
    private volatile IReadOnlySet<string>? _protectedNow;
    private volatile IReadOnlySet<string>? _freezeNow;
    private volatile BoostNames? _boostNow;

    /// <summary>The protected names, cached until the next settings save.</summary>
    public IReadOnlySet<string> ProtectedNow =>
        _protectedNow ??= Settings.ProtectedNames();

    public IReadOnlySet<string> FreezeNow =>
        _freezeNow ??= Settings.FreezeNames();

    private IReadOnlySet<string> BoostedNow()
    {
        // The field is read once into a local, so the mode check and the returned names come from
        // the same record even if the worker replaces it meanwhile.
        var boost = _boostNow;
        // The boost list counts only while the mode it was built for is still the active one.
        // After a switch or a deactivate it yields the empty set until the next plan is built.
        return boost is null || boost.Mode != Engine.ActiveMode
            ? NoNames
            : boost.Names;
    }

    /// <summary>The boost list the last plan was built with, together with the
    /// mode it belongs to; it only counts while that mode is active.</summary>
    private sealed record BoostNames(ModeId Mode, IReadOnlySet<string> Names);

    private readonly PlatformServices _platform;
    private readonly ISystemCounters? _counters;
    private readonly SettingsStore _settingsStore;
    private readonly GameDetector _detector;
    private readonly MetricsSampler _sampler;
    private readonly PresentMonFps _fps;
    private readonly BlockingCollection<Action> _queue;
    private readonly CancellationTokenSource _cts;
    private readonly IGameLibrary _library;
    private int _libraryScanning;
    private Thread? _worker;
    private DateTime _nextSample, _nextDetect, _nextTick, _nextRetry;
    private bool _disposed;
    private volatile bool _final;
    private ComparisonPhase _lastPhase;

    /// <summary>One Tick on the queue at a time: a burst of foreground changes
    /// during a restore must not pile up redundant engine runs.</summary>
    private int _tickQueued;

    public string DataDir { get; }
    public ActivityLog Log { get; }
    public AppSettings Settings { get; }
    public ModeEngine Engine { get; }
    public AutoModeController Auto { get; }
    public MetricsRecorder Recorder { get; }
    public ModeHistory History { get; }
    public BeforeAfterComparison Comparison { get; }

    /// <summary>True while something is open on screen. Read on the worker
    /// thread; set by the shell's UI-thread hook.</summary>
    private bool _uiLive;
    private volatile bool _fastSampling;
    private volatile int _intervalSeconds = 4;

    public bool UiLive { get => Volatile.Read(ref _uiLive); set => Volatile.Write(ref _uiLive, value); }

    /// <summary>How long the worker waits before the next sample: one second
    /// while a comparison is learning or a game is on screen, two while the
    /// numbers are up, a boost is live or a game runs, four otherwise.</summary>
    public int SampleIntervalSeconds => _intervalSeconds;


    public bool IsElevated => _platform.System.IsElevated;
    /// <summary>
    /// A failing battery query is reported as mains power.
    /// </summary>
    public bool OnBattery { get { try { return _platform.System.IsOnBattery; } catch (Exception) { return false; } } }
    public bool FpsAvailable => _fps.IsAvailable;
    public string ExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "ZenteRa.exe");

    /// <summary>
    /// Build metadata after '+' is dropped. For example, "2.3.1+abc" gives "2.3.1"; with no
    /// attribute the version is "1.0.0".
    /// </summary>
    public static string Version =>
        typeof(AppHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0] ?? "1.0.0";

    /// <summary>Raised on the RAW worker thread after each sample + comparison.
    /// Subscribers must marshal to the UI thread.</summary>
    public event Action<MetricSample, ComparisonResult>? MetricsUpdated;
    public event Action<EngineState>? EngineChanged;
    public event Action<DetectedGame?>? GameChanged;
    /// <summary>Raised on the worker: true when an activate/deactivate starts,
    /// false when it finishes. The Boost views grey out while it is true.</summary>
    public event Action<bool>? BusyChanged;

    public AppHost(string? dataDir = null)
    {
        DataDir = dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenteRa");
        Directory.CreateDirectory(DataDir);
        // The brand-correct folder is LOCALAPPDATA\ZenteRa; the rename from
        // BrileTia kept the old BrileTia folder as a fallback for two releases, which
        // is sunset: carry an existing settings file and journal over once so
        // nobody's lists or crash-safety arming is lost, then leave it.
        var migrated = MigrateLegacyData(dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileTia"), DataDir);

        // Platform services first - the shell supplies its own so the journal
        // can track and close windows; elevation is a one-time parent-elevation
        // offer at startup, never a per-request relaunch.
        _platform = PlatformFactory.Create(DataDir);
        _platform.Elevation?.EnsureElevated(DataDir);
        _counters = _platform.CreateCounters();

        _settingsStore = new SettingsStore(Path.Combine(DataDir, "settings.json"));
        Log = new ActivityLog(Path.Combine(DataDir, "activity-log.txt"));
        if (migrated) Log.Add(ActivityLevel.Info, "act.app.migrated");
        Settings = _settingsStore.Load(out var settingsOk);
        if (!settingsOk) Log.Add(ActivityLevel.Warning, "act.settings.reset");

        _fps = new PresentMonFps(Log);
        _sampler = new MetricsSampler(_platform.Processes, _platform.Memory, _counters, _platform.Clock,
            _platform.System.LogicalProcessors) { Fps = _fps };
        // The library's found exes reach the detector through ApplyListsToDetector.
        _detector = new GameDetector(_platform.Processes.TryGetImagePath);
        _library = new WindowsGameLibrary();
        ApplyListsToDetector();
        // The engine tracks the games Auto detects, so Auto comes first; auto mode follows its
        // setting from the start.
        Auto = new AutoModeController { Enabled = Settings.AutoModeEnabled };
        Engine = new ModeEngine(_platform, new FileJournalStore(Path.Combine(DataDir, "journal.json")),
            Log, Auto, BuildPlan);
        Comparison = new BeforeAfterComparison() { Window = TimeSpan.FromSeconds(Settings.CompareWindowSeconds),
                                                   Settle = TimeSpan.FromSeconds(Settings.CompareSettleSeconds) };
        Recorder = new MetricsRecorder();
        History = new ModeHistory(Path.Combine(DataDir, "mode-history.json"));

        _cts = new CancellationTokenSource();
        _queue = [];

        Engine.StateChanged += s => EngineChanged?.Invoke(s);
        // Raised only when the machine's state actually changes; called on the
        // UI thread and on the worker, both away from the engine lock.
        Engine.JournalPresenceChanged += armed => RecoveryAutorun.Set(armed, ExePath);
        Auto.GameChanged += g =>
        {
            if (g is not null)
                Log.Add(ActivityLevel.Info, "act.game.detected", g.Name);
            else Log.Add(ActivityLevel.Info, "act.game.exited");
            GameChanged?.Invoke(g);
        };
    }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    public void Start()
    {
        Log.Add(ActivityLevel.Info, "act.app.started", Version);

        // Startup order matters: first recover a previously interrupted session
        // (journal rollback), then clean up orphans only when nothing was
        // recovered and no other session runs the app. Never sweep
        // unconditionally: another interactive user's boost is theirs, not an
        // orphan. The elevation decision was already made before construction.
        var recovered = Engine.RecoverIfNeeded();
        // Only instances in OTHER sessions count - this session's own process
        // always matches the name.
        var anotherInstance = _platform.Processes.Snapshot().Any(
            p => (p.Name.Equals("ZenteRa.exe", StringComparison.OrdinalIgnoreCase)
                || p.Name.Equals("BrileTia.exe", StringComparison.OrdinalIgnoreCase))
                && p.SessionId != _platform.Processes.CurrentSessionId);
        // An orphan sweep runs only when no journal rollback happened and no instance runs in
        // another session. Either case could mean the leftovers belong to someone.
        var cleanPrevious = !recovered && !anotherInstance;

        // The crash-safety autorun follows the machine's actual state: armed
        // for exactly as long as a restore is owed (a boost or a stuck
        // restore), released the instant the desk is back in its own hands.
        var engineState = Engine.State;
        // The autorun is armed when a mode is active or a restore is still owed, and released
        // otherwise.
        RecoveryAutorun.Set(
            engineState.ActiveMode != ModeId.Normal || engineState.PendingRestoreCount > 0, ExePath);

        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "ZenteRa worker",
            Priority = ThreadPriority.BelowNormal,
        };
        _worker.Start();

        // The first scan waits 1 s on a first run and 6 s afterwards, keeping it out of the way of
        // startup.
        ScanLibrary(TimeSpan.FromSeconds(Settings.FirstRunDone ? 6 : 1));

        if (cleanPrevious)
            Enqueue(() => BrileTia.Core.Tweaks.PowerPlanTweak.CleanupOrphans(_platform.Power, Log));

        // Once: migrate a legacy startup entry into the logon task so startup
        // self-heals from now on.
        Enqueue(() =>
        {
            if (StartupTask.MigrateLegacy(ExePath) && !Settings.StartWithWindows)
            {
                Settings.StartWithWindows = true;
                SaveSettings();
            }
        });
    }

    public Task UpdateSettingsAsync(Action<AppSettings> change) => RunAsync(() =>
    {
        change(Settings);
        SaveSettings();
    });

    public event Action? ListsChanged;

    /// <summary>Move an old data folder's settings and journal into the new
    /// one, once: settings only when the new folder has no settings file yet,
    /// so a user who already runs the new app is never overwritten by an old
    /// one's stale state. Best effort - a failed copy leaves the rest where it
    /// was.</summary>
    private static bool MigrateLegacyData(string oldDir, string newDir)
    {
        var moved = false;
        try
        {
            if (!Directory.Exists(oldDir)) return false;

            // Settings ride along: a first-run user's lists, toggles and theme.
            // Carried only into an empty folder - never over newer settings.
            var oldSettings = Path.Combine(oldDir, "settings.json");
            var newSettings = Path.Combine(newDir, "settings.json");
            if (File.Exists(oldSettings) && !File.Exists(newSettings))
            {
                // Settings are copied, so the old file stays. Journal files are moved below, so
                // only one folder holds them.
                File.Copy(oldSettings, newSettings);
                moved = true;
            }

            foreach (var name in new[] { "journal.json", "journal.json.bak" })
            {
                var source = Path.Combine(oldDir, name);
                var target = Path.Combine(newDir, name);
                // Each journal file moves only if the target lacks it; an existing journal in the
                // new folder is never replaced.
                if (File.Exists(source) && !File.Exists(target))
                {
                    File.Move(source, target);
                    moved = true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a locked file stays in the old folder until the
            // next start; nothing user-visible is lost either way.
        }
        return moved;
    }

    public Task ActivateAsync(ModeId mode, bool byUser)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            // ActiveMode + AutoModeController are worker-owned mutable state.
            RunRaised(() =>
            {
                // _final is set by RestoreAllNow. After that, automatic activations complete
                // without doing anything, while a user activation re-opens the host and proceeds.
                if (_final && mode != ModeId.Normal)
                {
                    if (!byUser) { tcs.TrySetResult(); return; }
                    _final = false;
                }
                try
                {
                    BusyChanged?.Invoke(true);
                    if (byUser) Auto.UserTookControl();
                    var previous = Engine.State.ActiveMode;
                    var before = _platform.Clock.UtcNow;
                    // The timestamps before and after the engine call bracket the change. The
                    // comparison uses them to keep its "before" window clear of the switch itself.
                    var state = mode == ModeId.Normal
                        ? Engine.Deactivate(byUser ? "user" : "auto")
                        : Engine.Activate(mode, byUser ? "user" : "auto");
                    var after = _platform.Clock.UtcNow;
                    if (mode != ModeId.Normal && state.ActiveMode == mode)
                        Comparison.Start(mode, before, after, ComparisonKind.Manual,
                            Auto.CurrentGames, _fps);
                    else if (mode == ModeId.Normal && previous != ModeId.Normal)
                        Comparison.Start(mode, before, after, ComparisonKind.Restore,
                            Auto.CurrentGames, _fps);
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    Log.Add(ActivityLevel.Error, "act.app.error", ex.Message);
                    tcs.TrySetException(ex);
                }
                finally { BusyChanged?.Invoke(false); }
            });
        });
        return tcs.Task;
    }

    private static void RunRaised(Action action)
    {
        var worker = Thread.CurrentThread;
        var previous = worker.Priority;
        // Priority is raised only for the action and restored in finally, so the worker returns to
        // BelowNormal even if the action throws.
        worker.Priority = ThreadPriority.Normal; // work that CHANGES the machine outruns the observer
        try { action(); }
        finally { worker.Priority = previous; }
    }

    public Task RetryRestoreAsync() => RunAsync(() =>
    {
        // Worker-owned: the UI never calls this directly.
        RunRaised(() => Engine.RetryRestore());
    });

    /// <summary>Estimate-before is a worker action: it snapshots the engine's
    /// truth and walks the list the worker already holds. Completes null when
    /// there is no sample yet or the plan could not be built.</summary>
    public Task<ImpactEstimate?> EstimateImpactAsync(ModeId mode)
    {
        var tcs = new TaskCompletionSource<ImpactEstimate?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try
            {
                var latest = Recorder.Latest;
                // A null result means there is no sample yet or Normal was asked for. Exceptions are
                // logged and also complete as null.
                if (latest is null || mode == ModeId.Normal) { tcs.TrySetResult(null); return; }
                var procs = _platform.Processes;
                var context = new ClassificationContext(procs.CurrentSessionId,
                    procs.CurrentProcessId, ProtectedNow, Auto.CurrentGames,
                    new HashSet<string>(), _sampler.LastForeground?.Pid);
                // Services count as running only when their query returns a Running state; a
                // missing service counts as not running.
                tcs.TrySetResult(ImpactEstimator.Estimate(
                    mode, Settings.OptionsFor(mode), _sampler.LastSnapshot,
                    latest.ProcessCpu, latest.BackgroundCpuPercent, context, FreezeNow,
                    name => _platform.Services.Query(name) is { } service
                        && service.State == ServiceRunState.Running));
            }
            catch (Exception ex)
            {
                Log.Add(ActivityLevel.Warning, "act.app.error", ex.Message);
                tcs.TrySetResult(null);
            }
        });
        return tcs.Task;
    }

    public bool LibraryScanning => Volatile.Read(ref _libraryScanning) == 1;

    public LibraryScanResult? LastLibraryScan { get; private set; }

    public event Action<LibraryScanResult>? LibraryScanned;

    /// <summary>Scan the installed game libraries on a BelowNormal background
    /// thread, optionally after a delay; the result is merged on the worker.
    /// At most one scan runs at a time.</summary>
    public void ScanLibrary(TimeSpan delay = default)
    {
        // Exchange both claims the flag and tests it. A second call while a scan is pending or
        // running returns at once instead of starting another thread.
        if (Interlocked.Exchange(ref _libraryScanning, 1) == 1) return;
        var cancel = _cts.Token;
        new Thread(() =>
        {
            IReadOnlyList<InstalledGame> games = Array.Empty<InstalledGame>();
            var complete = false;
            try
            {
                // WaitOne returns true when cancellation fires during the delay. The scan is then
                // skipped, and the finally block below still runs.
                if (delay > TimeSpan.Zero && cancel.WaitHandle.WaitOne(delay)) return;
                BackgroundThread.Begin();
                games = _library.Scan(cancel);
                complete = _library.LastScanComplete;
            }
            catch (Exception ex)
            {
                Log.Add(ActivityLevel.Warning, "act.app.error", ex.Message);
            }
            finally
            {
                BackgroundThread.End();
                // On cancellation no merge will be queued, so the flag is cleared here. Otherwise
                // it stays set until MergeLibrary has run on the worker.
                if (cancel.IsCancellationRequested) Volatile.Write(ref _libraryScanning, 0);
            }
            // A cancelled scan, even one that finished, is never merged. The queue may already be
            // completed for adding.
            if (cancel.IsCancellationRequested) return;
            Enqueue(() =>
            {
                try { MergeLibrary(games, complete); }
                finally { Volatile.Write(ref _libraryScanning, 0); }
            });
        })
        {
            IsBackground = true,
            Name = "ZenteRa library scan",
            Priority = ThreadPriority.BelowNormal,
        }.Start();
    }

    /// <summary>A local, fully qualified folder that exists; network paths
    /// are never touched.</summary>
    private static bool FolderExists(string dir)
    {
        try
        {
            // Paths starting with \\ (UNC or device paths) are rejected before Directory.Exists,
            // so no network share is ever probed.
            return dir.Length > 0 && Path.IsPathFullyQualified(dir)
                && !dir.StartsWith(@"\\", StringComparison.Ordinal) && Directory.Exists(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private void MergeLibrary(IReadOnlyList<InstalledGame> games, bool complete)
    {
        var before = Settings.FoundGames.SelectMany(g => g.Exes)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Settings.FoundGames = FoundGameMerge.Merge(Settings.FoundGames, games, complete, FolderExists);
        SaveSettings();
        var found = Settings.FoundGames;
        var added = found.Count(g => g.Exes.Any(e => !before.Contains(e)));
        var result = new LibraryScanResult(found.Count,
            found.GroupBy(g => g.Source)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase),
            before.Count == 0 ? 0 : added);
        LastLibraryScan = result;
        if (found.Count > 0)
            Log.Add(ActivityLevel.Info, "act.games.found", found.Count);
        // Cleared before Tick and the events, so listeners already see LibraryScanning as false.
        // The enqueued finally clears it again if the merge throws.
        Volatile.Write(ref _libraryScanning, 0);
        Engine.Tick();
        ListsChanged?.Invoke();
        LibraryScanned?.Invoke(result);
    }

    /// <summary>Edit the lists on the worker, save once, re-evaluate, and
    /// notify the UI after the write.</summary>
    public Task EditListsAsync(Action<AppSettings> edit) => RunAsync(() =>
    {
        edit(Settings);
        SaveSettings();
        Engine.Tick();
        ListsChanged?.Invoke();
    });

    /// <summary>Running apps of this session for the Boost screen's pickers,
    /// one row per image name, largest private memory first; Windows core and
    /// the system pids are left out.</summary>
    public IReadOnlyList<RunningApp> RunningApps()
    {
        var session = _platform.Processes.CurrentSessionId;
        return _sampler.LastSnapshot
            .Where(p => p.SessionId == session && p.Pid > 4 && !ProcessLists.WindowsCore.Contains(p.Name))
            .GroupBy(p => p.Name.ToLowerInvariant())
            .Select(g => new RunningApp(g.Key,
                g.Sum(p => p.PrivateBytes), g.Count()))
            .OrderByDescending(a => a.PrivateBytes)
            .ToList();
    }

    /// <summary>Freeze one app: off the exclusion and ignore lists, onto the
    /// freeze list; saved once, then the engine re-evaluates and the UI is
    /// notified after the write.</summary>
    public Task FreezeAppAsync(string name) => RunAsync(() =>
    {
        var normalized = ProcessLists.NormalizeUserEntry(name);
        // Names on NeverFreeze are silently ignored; no list changes and nothing is saved.
        if (ProcessLists.NeverFreeze.Contains(normalized)) return;
        Settings.FreezeExclusions = Settings.FreezeExclusions
            .Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), normalized,
                StringComparison.OrdinalIgnoreCase)).ToList();
        if (!Settings.FreezeNames().Contains(normalized))
            Settings.FreezeList = [.. Settings.FreezeList, normalized];
        Settings.ExtraProtected = Settings.ExtraProtected
            .Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), normalized,
                StringComparison.OrdinalIgnoreCase)).ToList();
        SaveSettings();
        Engine.Tick();
        ListsChanged?.Invoke();
    });

    /// <summary>Restore Default is intentionally not a third list. It removes
    /// only manual freeze-on/ignore choices for this ONE name; defaults and file
    /// lists remain policy and evaluate again.</summary>
    public Task UnfreezeAppAsync(string name) => RunAsync(() =>
    {
        var normalized = ProcessLists.NormalizeUserEntry(name);
        Settings.FreezeList = Settings.FreezeList
            .Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), normalized,
                StringComparison.OrdinalIgnoreCase)).ToList();
        // A default-frozen name would freeze again once off the manual list. An exclusion is added
        // only for defaults, and only once.
        if (ProcessLists.FreezeDefaults.Contains(normalized)
            && !Settings.FreezeExclusions.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            Settings.FreezeExclusions = [.. Settings.FreezeExclusions, normalized];
        SaveSettings();
        Engine.Tick();
        ListsChanged?.Invoke();
    });

    /// <summary>Ignore is stronger than Freeze. It also clears Close for the same
    /// normalized name.</summary>
    public Task IgnoreAppAsync(string name) => RunAsync(() =>
    {
        var normalized = ProcessLists.NormalizeUserEntry(name);
        if (!Settings.ExtraProtected.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            Settings.ExtraProtected = [.. Settings.ExtraProtected, normalized];
        Settings.FreezeList = Settings.FreezeList
            .Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), normalized,
                StringComparison.OrdinalIgnoreCase)).ToList();
        Settings.CloseList = Settings.CloseList
            .Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), normalized,
                StringComparison.OrdinalIgnoreCase)).ToList();
        SaveSettings();
        Engine.Tick();
        ListsChanged?.Invoke();
    });

    /// <summary>Ask every currently eligible shown instance of one name to close
    /// gracefully. Protection is rechecked in the action to prevent stale UI data
    /// from targeting an app that became protected between render and click.</summary>
    public Task CloseAppAsync(string name) => RunAsync(() =>
    {
        var normalized = ProcessLists.NormalizeUserEntry(name);
        var procs = _platform.Processes;
        // An empty name, or one that became protected after the UI rendered it, closes nothing and
        // logs nothing.
        if (normalized.Length == 0 || ProtectedNow.Contains(normalized)) return;
        var closed = false;
        foreach (var process in procs.Snapshot())
        {
            // Only same-name processes in this session are asked to close, never this app's own
            // process.
            if (!string.Equals(process.Name, normalized, StringComparison.OrdinalIgnoreCase)
                || process.SessionId != procs.CurrentSessionId
                || process.Pid == procs.CurrentProcessId)
                continue;
            // A detected game is never closed from here.
            if (Auto.CurrentGames.Contains(process.Key)) continue;
            // The close is reported as succeeded if at least one instance accepted the graceful
            // request.
            closed |= procs.TryCloseGracefully(process.Key);
        }
        Log.Add(closed ? ActivityLevel.Info : ActivityLevel.Warning, closed ? "act.apps.closed" : "act.apps.noclose", name);
    });

    public bool CollectAllApps
    {
        get => _sampler.CollectAllApps;
        set
        {
            if (_sampler.CollectAllApps == value) return;
            _sampler.CollectAllApps = value;
            if (value) SampleSoon();
        }
    }

    public IReadOnlyList<AppUsage> LatestApps => _sampler.LastApps;

    /// <summary>Queue an immediate sample (used when the bubble window opens so
    /// the user sees numbers, not a blank, without waiting for the next one).</summary>
    // Coalesced to one queued sample at a time: many DataContext builds calling
    // this used to flood the queue with redundant samples, each burning CPU.
    private int _sampleSoonQueued;
    public void SampleSoon()
    {
        // Only the first caller queues anything. Later calls return until the queued item has run.
        if (Interlocked.Exchange(ref _sampleSoonQueued, 1) == 1) return;
        Enqueue(() =>
        {
            // The flag is cleared before the reschedule, so a request arriving after this point
            // queues a fresh sample rather than being lost.
            Volatile.Write(ref _sampleSoonQueued, 0);
            _nextSample = DateTime.UtcNow;
        });
    }

    /// <summary>A foreground change while a boost is live: run Tick NOW
    /// instead of waiting for the 3 s cadence. Coalesced: at most one Tick
    /// queued, and none at all while nothing is boosted.</summary>
    public void NotifyForegroundChanged()
    {
        // Nothing is queued while no boost is active, since there is nothing for a tick to follow.
        if (Engine.State.ActiveMode == ModeId.Normal) return;
        if (Interlocked.Exchange(ref _tickQueued, 1) == 1) return;
        Enqueue(() =>
        {
            // The flag is cleared before Tick runs, so a foreground change during the tick queues
            // one more.
            Volatile.Write(ref _tickQueued, 0);
            Engine.Tick();
        });
    }

    public void SaveSettings()
    {
        Settings.Normalize();
        // The caches are rebuilt before the write. The new lists take effect in memory even if
        // saving to disk fails.
        _protectedNow = Settings.ProtectedNames();
        _freezeNow = Settings.FreezeNames();
        try { _settingsStore.Save(Settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Add(ActivityLevel.Error, "act.app.error", ex.Message);
        }
        // The settings applied to the running parts follow the in-memory settings, whether or not
        // the file write succeeded.
        Auto.Enabled = Settings.AutoModeEnabled;
        Comparison.Window = TimeSpan.FromSeconds(Settings.CompareWindowSeconds);
        Comparison.Settle = TimeSpan.FromSeconds(Settings.CompareSettleSeconds);
        ApplyListsToDetector();
    }

    public Task<(bool ok, string message)> CreateRestorePointAsync() =>
        Task.Run(() =>
        {
            var result = RestorePoint.Create("ZenteRa - before boosting");
            Log.Add(result.Ok ? ActivityLevel.Success : ActivityLevel.Warning,
                "act.app.restorepoint", result.Ok ? "OK" : result.Note);
            return result;
        });

    /// <summary>The at-logon task. The machine can differ from the
    /// bookkeeping - callers re-read <see cref="IsStartWithWindowsEnabled"/>.</summary>
    public bool SetStartWithWindows(bool enabled)
    {
        try
        {
            return enabled ? StartupTask.Enable(ExePath) : StartupTask.Disable();
        }
        catch (Exception ex)
        {
            Log.Add(ActivityLevel.Error, "act.app.error", ex.Message);
            return false;
        }
    }

    /// <summary>Live read inside try: the trust note picks between this and the
    /// bookkeeping, and must degrade to "ask again" rather than throw.</summary>
    public static bool IsStartWithWindowsEnabled()
    {
        try { return StartupTask.IsEnabled(); }
        catch (Exception) { return false; }
    }

    public void OpenDataFolder()
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{DataDir}\"") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Explorer may refuse to start (policy, missing folder); nothing
            // to roll back.
        }
    }

    /// <summary>Only for explicitly enumerated https destinations; never UI-derived arbitrary URLs.</summary>
    public static void OpenUri(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Default browser missing or blocked; nothing to roll back.
        }
    }

    /// <summary>Must run even from Exit/WM_ENDSESSION, so tolerant of a dead worker.</summary>
    public void RestoreAllNow(string reason, bool urgent = false)
    {
        _final = true;
        try
        {
            var worker = _worker;
            // If this is called on the worker itself, waiting on the queue would block the only
            // thread that drains it. In that case the restore runs inline below.
            if (worker?.IsAlive == true && Thread.CurrentThread != _worker)
            {
                var done = new ManualResetEventSlim();
                Enqueue(() =>
                {
                    try { RunRaised(() => Engine.Deactivate(reason, urgent)); }
                    finally { done.Set(); }
                });
                // A logoff gets 4 s and a normal exit 25 s before the queued restore is given up
                // on.
                if (done.Wait(TimeSpan.FromSeconds(urgent ? 4 : 25))) return;
                // A logoff (urgent) has no time left for a second try; a
                // controlled exit runs the restore here once more.
                if (urgent) return;
            }
            // This is reached when the worker is dead, when the call is already on the worker, or
            // after a non-urgent timeout. The restore then runs on the caller's thread.
            Engine.Deactivate(reason, urgent);
        }
        catch (Exception ex)
        {
            Log.Add(ActivityLevel.Error, "act.app.error", ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Worker queue
    // ------------------------------------------------------------------

    private Task RunAsync(Action action)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try { action(); tcs.TrySetResult(); }
            catch (Exception ex) { Log.Add(ActivityLevel.Error, "act.app.error", ex.Message); tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    private void Enqueue(Action action)
    {
        // Once disposal has completed adding, new work is dropped rather than queued.
        if (_queue.IsAddingCompleted) return;
        _queue.Add(action);
    }

    private ModePlan BuildPlan(ModeId mode)
    {
        var sys = _platform.System;
        var hardware = new HardwareProfile(
            sys.CpuName, sys.LogicalProcessors, sys.HasBattery, sys.IsOnBattery,
            sys.IsElevated, sys.OsBuild, sys.RunsAsInteractiveUser);
        var snapshot = _sampler.LastSnapshot;
        var running = new HashSet<string>(snapshot.Select(p => p.Name.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        var options = Settings.OptionsFor(mode);
        // The boost list is captured here, tagged with its mode, so sampling can mark boosted apps
        // only while that plan's mode is live.
        _boostNow = new BoostNames(mode, new HashSet<string>(options.BoostApps.Select(
            ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase));
        // Freeze and protected names are passed as delegates, so the plan reads the cache current
        // at the moment it uses them.
        return ModePlanner.Build(mode, options, hardware, ProtectedNow, Settings.CloseList, running, () => FreezeNow, () => ProtectedNow);
    }

    // ------------------------------------------------------------------
    // Worker loop: sample every 1-4 s, detect every 2 s, tick every 3 s.
    // The queue is drained first so activation/deactivation stay responsive.
    // ------------------------------------------------------------------

    private void ApplyListsToDetector()
    {
        var mine = Settings.UserGames.Select(ProcessLists.NormalizeUserEntry).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _detector.SetUserLists(
            mine,
            Settings.NotGames.Select(ProcessLists.NormalizeUserEntry)
                // A found game marked "not a game" counts as one too, unless
                // the user listed it as a game.
                .Concat(Settings.FoundGames.Where(Settings.IsNotAGame).SelectMany(g => g.Exes)
                    .Select(ProcessLists.NormalizeUserEntry).Where(e => !mine.Contains(e))),
            // The found library's exes go to the detector as their own list.
            Settings.FoundGameExes(),
            // And not-a-game FOLDERS.
            Settings.NotGameDirs);
    }

    private void WorkerLoop()
    {
        var ct = _cts.Token;
        var now = DateTime.UtcNow;
        _nextSample = now;                       // sample immediately
        // These are staggered so the first detection and the first tick already have a sample to
        // work from.
        _nextDetect = now.AddSeconds(2);
        _nextTick = now.AddSeconds(3);
        // The first retry of a stuck restore comes a minute after start, and then every 60 s while
        // restores are still pending.
        _nextRetry = now.AddSeconds(60);

        while (!ct.IsCancellationRequested)
        {
            while (_queue.TryTake(out var immediate)) SafeRun(immediate);

            var passNow = DateTime.UtcNow;

            if (passNow >= _nextSample)
            {
                SafeRun(SampleOnce);
                // Detect and Tick run only on sample passes. Their 2 s and 3 s cadences are
                // therefore rounded up to the sample interval; with 4 s sampling, both run every 4
                // s.
                if (passNow >= _nextDetect) { SafeRun(DetectOnce); _nextDetect = passNow.AddSeconds(2); }
                if (passNow >= _nextTick) { SafeRun(Engine.Tick); _nextTick = passNow.AddSeconds(3); }
                if (passNow >= _nextRetry)
                {
                    _nextRetry = passNow.AddSeconds(60);
                    if (Engine.State.PendingRestoreCount > 0) SafeRun(() => Engine.RetryRestore());
                }
                // The interval is chosen after this pass's sample and detection, so a newly
                // detected game or boost shortens the very next wait.
                _intervalSeconds = NextInterval();
                _nextSample = passNow.AddSeconds(_intervalSeconds);
            }

            // Wait for either the next work item or the next scheduled sample.
            var wait = _nextSample - DateTime.UtcNow;
            if (wait > TimeSpan.Zero &&
                _queue.TryTake(out var work, wait > TimeSpan.FromSeconds(4) ? TimeSpan.FromSeconds(4) : wait))
                SafeRun(work);
        }
    }

    /// <summary>How long to wait before the next sample, in seconds.</summary>
    private int NextInterval()
    {
        var mode = Engine.State.ActiveMode;
        var boosted = mode != ModeId.Normal;
        var inGame = Auto.CurrentGame is not null;
        // A comparison still learning, or a game on screen while the window is
        // open, samples at 1 s; anything visible or boosted at 2 s.
        if (_fastSampling || UiLive && (inGame || ModeCatalog.IsGameMode(mode))) return 1;
        if (UiLive || boosted || inGame) return 2;
        return 4;
    }

    private void SafeRun(Action a)
    {
        try { a(); }
        catch (Exception ex) { Log.Add(ActivityLevel.Error, "act.app.error", ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>How long the last sample's measurement passes took (ms); a slow
    /// sample is logged once.</summary>
    public double SampleCostMs { get; private set; }
    private bool _slowSampleSaid;

    private void SampleOnce()
    {
        var at = Stopwatch.GetTimestamp();
        var sample = _sampler.Sample(Auto.CurrentGames, ProtectedNow, BoostedNow());
        SampleCostMs = Stopwatch.GetElapsedTime(at).TotalMilliseconds;
        // Said once per run.
        if (SampleCostMs >= 150 && !_slowSampleSaid)
        {
            _slowSampleSaid = true;
            Log.Add(ActivityLevel.Warning, "act.app.slowsample",
                ((int)SampleCostMs).ToString(System.Globalization.CultureInfo.InvariantCulture),
                sample.ProcessCount);
        }
        Recorder.Add(sample);
        var comparison = Comparison.Update(Recorder, sample.Time);
        // A comparison still learning, or a game not yet confirmed, keeps the
        // interval at 1 s.
        _fastSampling = comparison.Phase == ComparisonPhase.MeasuringAfter
            || Auto.PendingGame is not null;
        // The history is written once, on the transition into Ready, not on every sample that
        // stays Ready.
        if (comparison.Phase == ComparisonPhase.Ready && _lastPhase != ComparisonPhase.Ready)
            History.Record(comparison, Auto.CurrentGame?.Name, sample.Time);
        _lastPhase = comparison.Phase;
        MetricsUpdated?.Invoke(sample, comparison);
    }

    private void DetectOnce()
    {
        var snap = _sampler.LastSnapshot;
        // Before the first sample there is nothing to detect from, so auto state is left
        // untouched.
        if (snap.Count == 0) return;
        // Per-process 3D GPU load from the last counter reading helps the
        // detector tell a game from an ordinary window.
        var perPid = _sampler.LastCounters is { } counters
            ? GpuMath.PerProcess3D(counters.GpuEngines)
            : new Dictionary<int, double>();
        var detected = _detector.Detect(snap, _sampler.LastForeground, perPid,
            _platform.Processes.CurrentSessionId);
        var current = Auto.CurrentGame;
        // The current game is live only if its exact process key is still in the snapshot; a new
        // process with the same name does not count.
        var currentLive = current is not null && snap.Any(p => p.Key == current.Key);
        var action = Auto.Update(detected, currentLive, Engine.ActiveMode, _platform.Clock.UtcNow);

        var track = Auto.CurrentGame ?? Auto.PendingGame;
        if (track is not null && _platform.System.IsElevated) _fps.Track(track.Key.Pid);
        else if (track is null) _fps.Stop();
        // After a final restore, detection and FPS tracking still update, but no mode is switched
        // automatically.
        if (_final) return;

        if (action == AutoAction.Activate)
        {
            var target = Settings.AutoModeTarget;
            var before = _platform.Clock.UtcNow;
            BusyChanged?.Invoke(true);
            EngineState state;
            try { state = Engine.Activate(target, "auto:" + Auto.CurrentGame?.Name); }
            finally { BusyChanged?.Invoke(false); }
            // A comparison starts only if the engine actually reached the target mode.
            if (state.ActiveMode == target)
                Comparison.Start(target, before, _platform.Clock.UtcNow,
                    ComparisonKind.GameLaunch, Auto.CurrentGames, _fps);
        }
        else if (action == AutoAction.DeactivateClean)
        {
            Engine.Deactivate("game-exit");
        }
    }

    // ------------------------------------------------------------------

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        _queue.CompleteAdding();
        // The join is bounded at 5 s. Counters and FPS are disposed afterwards even if the worker
        // has not finished.
        _worker?.Join(TimeSpan.FromSeconds(5));
        _counters?.Dispose();
        _fps.Dispose();
        (_platform.Memory as IDisposable)?.Dispose();
    }
}
