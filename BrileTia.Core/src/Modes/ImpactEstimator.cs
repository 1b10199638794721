using System;
using System.Collections.Generic;
using System.Linq;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;
using BrileTia.Core.Tweaks;

namespace BrileTia.Core.Modes;

/// <summary>
/// Turns a ModeOptions plan + a snapshot into a human preview — "which apps will be
/// frozen, how much CPU/RAM comes back, what gets paused" — without touching any process.
/// Shares the Classifier with the Orchestrator so the preview matches the real action.
/// </summary>
public static class ImpactEstimator
{
    /// <summary>
    /// Pure preview with no side effects on processes. options is cloned, so Max-mode overrides
    /// never leak back into the caller's plan.
    /// </summary>
    public static ImpactEstimate Estimate(
        ModeId mode,
        ModeOptions options,
        IReadOnlyList<ProcessEntry> snapshot,
        IReadOnlyDictionary<ProcessKey, double> cpuByKey,
        double backgroundCpuNow,
        ClassificationContext context,
        IReadOnlySet<string> freezeNames,
        Func<string, bool> isServiceRunning)
    {
        // The clone lets Max force High priority and extra services without mutating the shared
        // options.
        var plan = options.Clone();
        if (plan.Max)
        {
            plan.GamePriority = ProcessPriority.High;
            // The union is case-insensitive, so a service the user already listed under different
            // casing is not duplicated.
            plan.PauseServices = [.. plan.PauseServices.Union(ServicePauseTweak.MaxServices, StringComparer.OrdinalIgnoreCase)];
        }

        // Apply the same Boost Apps the orchestrator would, so the preview reflects them too.
        var boosted = new HashSet<string>(plan.BoostApps.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
        // Boosted names flow into classification, so a boosted app should not come back as
        // Background and be frozen in the preview.
        var ctx = context with { BoostedNames = boosted };

        var roles = ProcessClassifier.Classify(snapshot, ctx);
        // Any one of the three background-lowering options is enough to count the remaining
        // background apps as calmed.
        var throttle = plan.ThrottleBackground || plan.LowerBackgroundPriority || plan.LowerBackgroundMemoryPriority;
        var freezeBackground = plan.FreezeBackground;

        var freezeNamesOut = new List<string>();
        var calmNamesOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        double freezeCpu = 0, calmCpu = 0;
        long freezeBytes = 0;

        foreach (var p in snapshot)
        {
            // Only processes classified Background are counted. A process missing from the role
            // map is skipped rather than treated as background.
            if (!roles.TryGetValue(p.Key, out var role) || role != ProcessRole.Background) continue;
            // A missing CPU sample leaves cpu at 0, so the process still counts by name and memory
            // but adds no CPU.
            cpuByKey.TryGetValue(p.Key, out var cpu);
            var normalized = p.Name.ToLowerInvariant();

            // Freezing needs all three conditions: the mode freezes, the name is a target, and it
            // is not on the cloud NeverFreeze list. A target that fails any check falls through to
            // calm when throttling is on.
            if (freezeBackground && freezeNames.Contains(normalized) && !ProcessLists.NeverFreeze.Contains(normalized))
            {
                freezeCpu += cpu;
                // Private bytes sum per process, so several instances of one name all add their
                // memory.
                freezeBytes += p.PrivateBytes;
                // The name list is deduplicated case-insensitively while CPU and bytes still sum
                // over every instance. For example, three foo.exe at 2% each give one name and 6%.
                if (!freezeNamesOut.Contains(p.Name, StringComparer.OrdinalIgnoreCase)) freezeNamesOut.Add(p.Name);
            }
            else if (throttle)
            {
                // Throttle / lower-priority touches every remaining background process. Count
                // each name uniquely: several background entries can share one name (every
                // browser tab is a "chrome.exe").
                calmNamesOut.Add(p.Name);
                calmCpu += cpu;
            }
        }

        // Only services the probe reports as running are listed. A probe that throws counts as not
        // running.
        var servicesOut = plan.PauseServices.Where(s => SafeRunning(isServiceRunning, s)).ToList();

        // After-freeze CPU is floored at zero. Per-process samples can add up to more than the
        // separately measured total, for example 5 − 7 gives 0 rather than −2.
        return new ImpactEstimate(
            mode,
            freezeNamesOut.Count, freezeCpu, freezeBytes, freezeNamesOut,
            calmNamesOut.Count, calmCpu,
            servicesOut, plan.Power, plan.GamePriority, plan.GameHighQos, plan.Max,
            backgroundCpuNow, Math.Max(0, backgroundCpuNow - freezeCpu), plan.BoostForeground);
    }

    /// <summary>
    /// Swallows every exception, so one failing service lookup cannot abort the whole preview.
    /// </summary>
    private static bool SafeRunning(Func<string, bool> probe, string name)
    {
        try { return probe(name); }
        catch (Exception) { return false; }
    }
}
