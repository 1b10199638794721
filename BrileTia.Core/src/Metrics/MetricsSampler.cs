using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Metrics;

/// <summary>Samples system metrics and per-process usage.
/// Process CPU% is computed from successive cumulative-CPU-time snapshots (needs two snapshots, and
/// an elapsed gap of at least ~0.2 s).</summary>
public sealed class MetricsSampler
{
    private readonly IProcessManager _processes;
    private readonly IMemoryManager _memory;
    private readonly ISystemCounters? _counters;
    private readonly IClock _clock;
    private readonly int _logicalProcessors;

    private Dictionary<ProcessKey, long> _lastCpu = new();
    private DateTimeOffset _lastTime;

    /// <summary>When true, every process outside the Windows bucket is grouped by executable name
    /// into <see cref="LastApps"/>. System-wide CPU/RAM and the role totals are unaffected.</summary>
    public bool CollectAllApps { get; set; }

    /// <summary>Counter reading from the most recent sample, or null before the first sample / if unavailable.</summary>
    public CounterReading? LastCounters { get; private set; }

    /// <summary>Foreground window info from the most recent sample, or null if there is none.</summary>
    public ForegroundInfo? LastForeground { get; private set; }

    /// <summary>Snapshot taken for the most recent sample.</summary>
    public IReadOnlyList<ProcessEntry> LastSnapshot { get; private set; } = Array.Empty<ProcessEntry>();

    /// <summary>Per-app usage grouped by executable name from the most recent sample; empty unless
    /// <see cref="CollectAllApps"/> is set.</summary>
    public IReadOnlyList<AppUsage> LastApps { get; private set; } = Array.Empty<AppUsage>();

    /// <summary>Foreground frame-time source, or null when unavailable.</summary>
    public IFpsSource? Fps { get; set; }

    public MetricsSampler(IProcessManager processes, IMemoryManager memory, ISystemCounters? counters, IClock clock,
        int logicalProcessors)
    {
        _processes = processes;
        _memory = memory;
        _counters = counters;
        _clock = clock;
        _logicalProcessors = Math.Max(1, logicalProcessors);
    }

    /// <summary>
    /// Take one sample. <paramref name="games"/> is the detected-game key set; protected and boosted
    /// names shape the role each process is counted under.
    /// </summary>
    public MetricSample Sample(IReadOnlySet<ProcessKey> games, IReadOnlySet<string> protectedNames,
                               IReadOnlySet<string>? boostedNames = null)
    {
        var now = _clock.UtcNow;
        var snapshot = _processes.Snapshot();
        var memInfo = _memory.GetMemoryInfo();
        CounterReading? counters = null;
        try { counters = _counters?.Read(); } catch { counters = null; }
        // Against the default _lastTime of the first call this is huge, but havePrev is false then
        // because _lastCpu is empty.
        double elapsed = (now - _lastTime).TotalSeconds;

        // First sample (process baseline) and near-zero elapsed: totals stay 0 rather than being
        // derived from a zero-length window — showing nonzero usage from 0.1 s of CPU time would be wrong.
        bool havePrev = _lastCpu.Count > 0 && elapsed > 0.2;
        // CPU share in [0,100] summing to 100 across all cores: share_i = cpuDelta_i / (elapsed * numCores).
        double denom = elapsed * _logicalProcessors * 1e7; // elapsed seconds, CPU-time units of 100 ns

        var foreground = _processes.GetForeground();
        int? fgPid = foreground?.Pid;
        int selfPid = _processes.CurrentProcessId;
        int selfSession = _processes.CurrentSessionId;
        double totalCpu = 0, bgCpu = 0, gameCpu = 0, selfCpu = 0, windowsCpu = 0;
        long selfMem = 0, selfWs = 0, windowsPriv = 0;
        int windowsCount = 0, gameCount = 0, foregroundCount = 0, protectedCount = 0, boostedCount = 0;

        // Per-name app grouping, only when CollectAllApps is on.
        Dictionary<string, (ProcessKey Key, string Name, double Peak, double Cpu, long Mem, int Pids, ProcessRole Role)>? appsByName =
            CollectAllApps ? new(StringComparer.OrdinalIgnoreCase) : null;
        int backgroundCount = 0;
        int totalThreads = 0;

        // Background apps grouped by executable name, keeping the key of the busiest instance
        // alongside the cpu sum.
        var topCandidates = new List<TopProcess>(snapshot.Count);
        var bgByName = new Dictionary<string, (ProcessKey Key, string Name, double PeakCpu, double SumCpu, long SumMem, int Pids)>(StringComparer.OrdinalIgnoreCase);
        var nextLast = new Dictionary<ProcessKey, long>(snapshot.Count);
        var processCpu = new Dictionary<ProcessKey, double>();
        var ctx = new ClassificationContext(selfSession, selfPid, protectedNames, games,
                                            NoNames, fgPid);
        var boostNames = boostedNames ?? NoNames;
        IReadOnlyDictionary<ProcessKey, ProcessRole> roleMap = ProcessClassifier.Classify(snapshot, ctx);

        foreach (var p in snapshot)
        {
            totalThreads += p.ThreadCount;
            nextLast[p.Key] = p.CpuTime100ns;
            // Pid 0 is counted once as Windows and then skipped, so its idle time never enters any
            // CPU total.
            if (p.Pid == 0) { windowsCount++; continue; } // System Idle Process — counted with Windows, otherwise skipped

            double cpu = 0;
            // A process with no previous reading (new since the last sample) contributes 0 this
            // round; a key that went backwards is floored at 0.
            if (havePrev && _lastCpu.TryGetValue(p.Key, out long prev))
                cpu = Math.Max(0, (p.CpuTime100ns - prev) / denom * 100);
            totalCpu += cpu;
            if (p.Pid == selfPid)
            {
                selfCpu = cpu;
                selfMem = p.PrivateBytes;
                selfWs = p.WorkingSetBytes;
            }

            // Processes the classifier did not map, or left Ignored (system pids, other sessions),
            // fall into the Windows bucket.
            ProcessRole role = roleMap.TryGetValue(p.Key, out var r) && r != ProcessRole.Ignored ? r : ProcessRole.Windows;
            // Self counts as Protected for the role counts.
            if (p.Pid == selfPid) role = ProcessRole.Protected;

            // A boosted name promotes an eligible process to Boosted — never self or an anti-cheat process.
            ProcessRole appRole = (role is ProcessRole.Background or ProcessRole.Boosted
                    || role == ProcessRole.Protected && p.Pid != selfPid && !BrileTia.Core.Processes.ProcessLists.AntiCheat.Contains(p.Name)) &&
                boostNames.Count > 0 &&
                boostNames.Contains(p.Name.ToLowerInvariant()) ? ProcessRole.Boosted : role;
            // A WindowsCore name goes to the Windows bucket whatever its role, so it is kept out
            // of role counts and the all-apps list.
            if (role == ProcessRole.Windows || BrileTia.Core.Processes.ProcessLists.WindowsCore.Contains(p.Name))
            {
                // Windows is one aggregate bucket: exclude it from the ranked Processes list
                // and carry it separately for the Resources table row.
                windowsCount++;
                windowsCpu += cpu;
                windowsPriv += p.PrivateBytes;
            }
            else
            {
                switch (appRole)
                {
                    case ProcessRole.Game: gameCount++; break;
                    case ProcessRole.Foreground: foregroundCount++; break;
                    case ProcessRole.Protected: protectedCount++; break;
                    case ProcessRole.Boosted: boostedCount++; break;
                }

                if (appsByName is not null)
                {
                    // Grouping keeps the key of the busiest instance and the strongest role seen
                    // across instances with the same name.
                    appsByName[p.Name] = appsByName.TryGetValue(p.Name, out var a)
                        ? (cpu > a.Peak ? p.Key : a.Key, a.Name, Math.Max(a.Peak, cpu), a.Cpu + cpu,
                           a.Mem + p.PrivateBytes, a.Pids + 1, Stronger(a.Role, appRole))
                        : (p.Key, p.Name, cpu, cpu, p.PrivateBytes, 1, appRole);
                }
            }

            // Self is dropped from the game and background totals below, although its CPU stays in
            // totalCpu and the top list.
            if (p.Pid == selfPid) role = ProcessRole.Ignored;
            if (role == ProcessRole.Game) gameCpu += cpu;
            else if (role == ProcessRole.Background)
            {
                bgCpu += cpu;
                // Boosted names are excluded from the background attribution: a boosted
                // background target must not be attributed as background to itself.
                if (boostNames.Count == 0 || !boostNames.Contains(p.Name.ToLowerInvariant()))
                {
                    backgroundCount++;
                    bgByName[p.Name] = bgByName.TryGetValue(p.Name, out var a)
                        ? (cpu > a.PeakCpu ? p.Key : a.Key, a.Name, Math.Max(a.PeakCpu, cpu),
                           a.SumCpu + cpu, a.SumMem + p.PrivateBytes, a.Pids + 1)
                        : (p.Key, p.Name, cpu, cpu, p.PrivateBytes, 1);
                }
            }
            else if (role is ProcessRole.Windows or ProcessRole.Foreground)
                bgCpu += cpu;
            // The top list is not limited to background processes; any non-idle process over 0.05%
            // qualifies, including Windows ones.
            if (cpu > 0.05)
                topCandidates.Add(new TopProcess(p.Name, p.Pid, cpu, p.PrivateBytes));
            // Only processes over 0.2% enter the per-process CPU map, keeping small ones out of
            // every stored sample.
            if (cpu > 0.2)
                processCpu[p.Key] = cpu;
        }

        // The new baseline replaces the old one wholesale, so processes that exited drop out of
        // it.
        _lastCpu = nextLast;
        _lastTime = now;
        LastApps = appsByName is null ? new() : appsByName.Values
            .OrderByDescending(a => a.Cpu).ThenByDescending(a => a.Mem)
            .Select(a => new AppUsage(a.Key, a.Name, a.Cpu, a.Mem, a.Pids, a.Role)).ToList();
        LastSnapshot = snapshot;
        LastCounters = counters;
        LastForeground = foreground;

        // GPU% is the busiest engine summed across processes, as Task Manager shows it. The
        // per-engine detail stays on CounterReading for the Resources panel.
        double gpuPercent = counters is not null
            ? GpuMath.TaskManagerStyleUtilization(counters.GpuEngines) : 0;

        // Foreground frame times — null when no reading yet this session
        // or the source is absent.
        FpsReading? fps = null;
        try { fps = Fps?.Read(); } catch { fps = null; }

        var topProcesses = topCandidates
            .OrderByDescending(p => p.CpuPercent)
            .Take(5).ToList();

        return new MetricSample
        {
            Time = now,
            CpuPercent = Clamp(counters is { CpuPercent: > 0 } ? counters.CpuPercent : totalCpu),
            BackgroundCpuPercent = Clamp(bgCpu),
            GameCpuPercent = Clamp(gameCpu),
            RamTotalBytes = memInfo.TotalBytes,
            RamAvailableBytes = memInfo.AvailableBytes,
            RamUsedBytes = memInfo.UsedBytes,
            CommitBytes = memInfo.CommitBytes,
            GpuPercent = Clamp(gpuPercent),
            VramUsedBytes = counters?.GpuDedicatedUsedBytes ?? 0,
            VramTotalBytes = counters?.GpuDedicatedTotalBytes ?? 0,
            DiskActivePercent = Clamp(counters?.DiskActivePercent ?? 0),
            NetworkBytesPerSec = Math.Max(0, counters?.NetworkBytesPerSec ?? 0),
            ProcessCount = snapshot.Count,
            BackgroundProcessCount = backgroundCount,
            BackgroundAppCount = bgByName.Count,
            WindowsProcessCount = windowsCount,
            WindowsCpuPercent = Clamp(windowsCpu),
            WindowsPrivateBytes = windowsPriv,
            GameProcessCount = gameCount,
            ForegroundProcessCount = foregroundCount,
            ProtectedProcessCount = protectedCount,
            BoostedProcessCount = boostedCount,
            ThreadCount = totalThreads,
            TopProcesses = topProcesses,
            ProcessCpu = processCpu,
            Fps = fps is { Frames: > 0 } ? fps.Fps : null,
            FpsOnePercentLow = fps is { Frames: > 0 } ? fps.OnePercentLow : null,
            GameKeys = games.ToHashSet(),
            BackgroundTop = bgByName.Values
                .Where(t => t.SumCpu > 0.05 || t.SumMem > 150L * 1024 * 1024)
                .OrderByDescending(t => t.SumCpu)
                .ThenByDescending(t => t.SumMem)
                .Take(8)
                .Select(t => new AppUsage(t.Key, t.Name, t.SumCpu, t.SumMem, t.Pids, ProcessRole.Background))
                .ToList(),
            SelfCpuPercent = Clamp(selfCpu),
            SelfPrivateBytes = selfMem,
            SelfWorkingSetBytes = selfWs,
        };
    }

    /// <summary>
    /// NaN or infinity, e.g. from a zero denominator, reports as 0 rather than spreading into
    /// charts.
    /// </summary>
    private static double Clamp(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 100) : 0;

    private static readonly System.Collections.Generic.HashSet<string> NoNames = new();

    // Stronger-wins role during same-name grouping (all-apps list).
    // Game>Foreground>Boosted>Protected>Background.
    private static ProcessRole Stronger(ProcessRole a, ProcessRole b)
        => Rank(a) >= Rank(b) ? a : b;

    private static int Rank(ProcessRole r) => r switch
    {
        ProcessRole.Game => 5,
        ProcessRole.Foreground => 4,
        ProcessRole.Boosted => 3,
        ProcessRole.Protected => 2,
        ProcessRole.Background => 1,
        _ => 0
    };
}
