/*
 * Maps each mode to its starting option set and classifies modes. All lists the five defined
 * modes; Defaults builds a fresh ModeOptions for a mode; IsGameMode marks Gaming and Streaming,
 * which ModePlanner.Build uses to lift Efficiency or PowerSaver targets to Performance.
 */
using System.Collections.Generic;
using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Modes;

public static class ModeCatalog
{
    /// <summary>
    /// Ordinal 2 is absent here because it is a legacy value that the converter reads as Gaming.
    /// </summary>
    public static readonly IReadOnlyList<ModeId> All = new[]
        { ModeId.Normal, ModeId.Gaming, ModeId.Streaming, ModeId.Work, ModeId.Eco };

    /// <summary>
    /// Each call returns a new instance, so callers may mutate it freely. Normal and any unlisted
    /// id get the property initializers: power Unchanged, foreground restore on, everything else
    /// off.
    /// </summary>
    public static ModeOptions Defaults(ModeId id) => id switch
    {
        ModeId.Gaming => new()
        {
            Power = PowerTarget.Performance,
            GamePriority = ProcessPriority.AboveNormal,
            GameHighQos = true,
            ThrottleBackground = true,
            LowerBackgroundPriority = true,
            LowerBackgroundMemoryPriority = true,
            RestoreForegroundApp = true,
            FreezeBackground = true
        },
        ModeId.Streaming => new()
        {
            Power = PowerTarget.Performance,
            GamePriority = ProcessPriority.AboveNormal,
            GameHighQos = true,
            ThrottleBackground = true,
            // The encoder does its work on a LOW-priority thread: dropping the OBS background
            // under Streaming would starve the encode exactly while the game is loading.
            LowerBackgroundPriority = false,
            LowerBackgroundMemoryPriority = true,
            RestoreForegroundApp = true,
            BoostApps = ["obs64.exe", "streamlabs desktop.exe", "streamlabs obs.exe", "xsplit.core.exe"],
            DisableBackgroundRecording = true,
            FreezeBackground = true
        },
        ModeId.Work => new()
        {
            Power = PowerTarget.Performance,
            ThrottleBackground = false,
            LowerBackgroundPriority = true,
            RestoreForegroundApp = true,
            BoostForeground = true
        },
        ModeId.Eco => new()
        {
            Power = PowerTarget.Efficiency,
            EfficiencyMaxProcessorPercent = 100,
            ThrottleBackground = true,
            RestoreForegroundApp = true
        },
        _ => new()
    };

    public static bool IsGameMode(ModeId id) => id is ModeId.Gaming or ModeId.Streaming;
}
