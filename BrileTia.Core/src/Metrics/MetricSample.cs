using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Metrics;

/// <summary>
/// Immutable snapshot from one sample tick.
/// </summary>
public sealed record MetricSample
{
    /// <summary>
    /// The tick this snapshot was taken at. Samples are immutable, so each tick needs a new
    /// instance.
    /// </summary>
    public DateTimeOffset Time { get; init; }

    public double CpuPercent { get; init; }          // 0..100 (Win32_PerfFormattedData)
    public double BackgroundCpuPercent { get; init; } // 0..100, aggregated non-game processes CPU
    public double GameCpuPercent { get; init; }      // 0..100, aggregated game processes CPU

    public long RamUsedBytes { get; init; }
    public long RamTotalBytes { get; init; }         // total physical memory (OS)
    public long RamAvailableBytes { get; init; }
    public long CommitBytes { get; init; }

    public double GpuPercent { get; init; }          // 0..100
    public long VramUsedBytes { get; init; }
    public long VramTotalBytes { get; init; }

    public double DiskActivePercent { get; init; }   // 0..100
    public double NetworkBytesPerSec { get; init; }  // send+recv, bytes/sec

    public int ProcessCount { get; init; }
    public int BackgroundProcessCount { get; init; } // processes after process rules
    public int BackgroundAppCount { get; init; }     // apps after grouping & exclusions
    public int WindowsProcessCount { get; init; }    // processes whose path is under %WINDIR%
    /// <summary>
    /// This value is on the same 0..100 whole-machine scale as CpuPercent, so the two can be
    /// compared directly.
    /// </summary>
    public double WindowsCpuPercent { get; init; }   // CPU used by those Windows processes (0..100)
    /// <summary>RAM (bytes) actually held by the system's own processes (Private Bytes).</summary>
    public long WindowsPrivateBytes { get; init; }

    public int GameProcessCount { get; init; }
    public int ForegroundProcessCount { get; init; } // processes owning foreground UI
    public int ProtectedProcessCount { get; init; } // processes protected by allow-list
    public int BoostedProcessCount { get; init; }
    public int ThreadCount { get; init; }

    /// <summary>
    /// Empty by default, so a sample built without process data still enumerates safely.
    /// </summary>
    public IReadOnlyList<TopProcess> TopProcesses { get; init; } = Array.Empty<TopProcess>();

    /// <summary>Per-process raw CPU for the current tick (for trim rule evaluation).</summary>
    public IReadOnlyDictionary<ProcessKey, double> ProcessCpu { get; init; } =
        new Dictionary<ProcessKey, double>();

    /// <summary>Keys of currently-detected game processes (set only when AutoStopOnGame is on).</summary>
    public IReadOnlySet<ProcessKey> GameKeys { get; init; } = new HashSet<ProcessKey>();

    /// <summary>Measured game frame rate from PresentMon (null when unavailable).</summary>
    public double? Fps { get; init; }

    /// <summary>1% low frame rate — the 99th-percentile frame time (FrameView-style), the stutter metric.</summary>
    public double? FpsOnePercentLow { get; init; }

    /// <summary>
    /// Like the other collections, it defaults to an empty list rather than null, so consumers can
    /// enumerate a sample that never set it.
    /// </summary>
    public IReadOnlyList<AppUsage> BackgroundTop { get; init; } = Array.Empty<AppUsage>();

    /// <summary>CPU used by RAMClean's own process (0..100, of total machine).</summary>
    public double SelfCpuPercent { get; init; }
    /// <summary>
    /// The process's own private bytes, kept apart from SelfWorkingSetBytes.
    /// </summary>
    public long SelfPrivateBytes { get; init; }
    public long SelfWorkingSetBytes { get; init; }

    /// <summary>
    /// Falls back to 0 when the total memory is unknown (0 or less), so an unset total never
    /// divides by zero. For example, 8 GiB used of 16 GiB gives 50.
    /// </summary>
    public double RamPercent => RamTotalBytes > 0 ? 100.0 * RamUsedBytes / RamTotalBytes : 0;
    /// <summary>
    /// Uses the same zero-total guard as RamPercent, so a sample with no VRAM total reports 0
    /// instead of NaN or infinity.
    /// </summary>
    public double VramPercent => VramTotalBytes > 0 ? 100.0 * VramUsedBytes / VramTotalBytes : 0;
}
