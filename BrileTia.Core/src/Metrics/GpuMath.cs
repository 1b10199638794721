using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Metrics;

/// <summary>Engine name → utilization helpers. Kept free of monitor internals so it stays unit-testable.
/// No Windows dependency: the parser takes the perf-counter /INSTANCE_NAME here.</summary>
public static class GpuMath
{
    /// <summary>
    /// Task Manager mirror: for each engine key, it's the sum of
    /// instances across all pids and the adapters, then the MAX over engines. The result is clamped to
    /// ≤ 100 only at the end.
    /// </summary>
    public static double TaskManagerStyleUtilization(System.Collections.Generic.IReadOnlyList<GpuEngineReading> engines)
    {
        if (engines.Count == 0) return 0;
        var byKey = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in engines)
        {
            // A missing key leaves sum at 0, so the first instance starts the sum.
            byKey.TryGetValue(e.EngineKey, out var sum);
            // Negative readings are floored at 0 before summing so they cannot cancel real load.
            byKey[e.EngineKey] = sum + System.Math.Max(0, e.UtilizationPercent);
        }
        // Sums can exceed 100, e.g. two pids at 60% on one engine give 120, reported as 100.
        return System.Math.Min(100, byKey.Values.DefaultIfEmpty(0).Max());
    }

    /// <summary>
    /// Per-process 3D demand — the utilization of each process's 3D engines, summed per pid.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<int, double> PerProcess3D(
        System.Collections.Generic.IReadOnlyList<GpuEngineReading> engines)
    {
        var map = new System.Collections.Generic.Dictionary<int, double>();
        foreach (var e in engines)
        {
            // Only engines whose parsed type is 3D count toward per-process demand.
            if (!e.EngineType.Equals("3D", System.StringComparison.OrdinalIgnoreCase)) continue;
            map.TryGetValue(e.Pid, out var sum);
            map[e.Pid] = sum + System.Math.Max(0, e.UtilizationPercent);
        }
        return map;
    }

    public static bool TryParseEngineInstance(string instance, out int pid, out string engineKey, out string engineType)
    {
        pid = 0; engineKey = ""; engineType = "";
        // Expected form is pid_<number>_<engine key>; anything else is rejected with the outputs
        // left empty.
        if (!instance.StartsWith("pid_", System.StringComparison.OrdinalIgnoreCase)) return false;
        var rest = instance.AsSpan(4);
        int underscore = rest.IndexOf('_');
        // An underscore right after the prefix means an empty pid and fails.
        if (underscore <= 0) return false;
        if (!int.TryParse(rest.Slice(0, underscore), out pid)) return false;
        engineKey = rest.Slice(underscore + 1).ToString();
        // The last engtype_ marker is used, so the type is whatever follows it to the end of the
        // name; with no marker the type is empty.
        int marker = instance.LastIndexOf("engtype_", System.StringComparison.OrdinalIgnoreCase);
        engineType = marker >= 0 ? instance.Substring(marker + "engtype_".Length) : "";
        return engineKey.Length > 0;
    }
}

public sealed class ModeResult
{
    public BrileTia.Core.Modes.ModeId Mode { get; set; }
    public DateTimeOffset At { get; set; }
    public string? Game { get; set; }
    public double? FpsDelta { get; set; }
    public double? LowDelta { get; set; }
    public double? BackgroundCpuBefore { get; set; }
    public double? BackgroundCpuAfter { get; set; }
}
