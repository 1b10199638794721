/*
 * Holds the preview that ImpactEstimator.Estimate builds for a mode: what would be frozen, calmed
 * and paused, and the power and game settings.
 */
using System.Collections.Generic;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Modes;

/// <summary>
/// BackgroundCpuAfterFreeze is BackgroundCpuNow minus FreezeCpuPercent, floored at zero, so 30
/// minus 40 gives 0. AppsToCalm counts distinct names.
/// </summary>
public sealed record ImpactEstimate(
    ModeId Mode,
    int AppsToFreeze,
    double FreezeCpuPercent,
    long FreezeBytes,
    IReadOnlyList<string> FreezeNames,
    int AppsToCalm,
    double CalmCpuPercent,
    IReadOnlyList<string> ServicesToPause,
    PowerTarget Power,
    ProcessPriority? GamePriority,
    bool GameHighQos,
    bool Max,
    double BackgroundCpuNow,
    double BackgroundCpuAfterFreeze,
    bool BoostForeground = false);
