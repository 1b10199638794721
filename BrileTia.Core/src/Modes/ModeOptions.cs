/*
 * Holds the per-mode settings that ModeCatalog.Defaults seeds. ModePlanner.Build clones them
 * before adjusting them, and those adjustments decide which tweaks, actions and notes a plan gets.
 */
using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Modes;

public sealed class ModeOptions
{
    public PowerTarget Power { get; set; } = PowerTarget.Unchanged;

    public int EfficiencyMaxProcessorPercent { get; set; } = 100;

    public ProcessPriority? GamePriority { get; set; }
    public bool GameHighQos { get; set; }

    public bool ThrottleBackground { get; set; }
    public bool LowerBackgroundPriority { get; set; }
    public bool LowerBackgroundMemoryPriority { get; set; }
    public bool RestoreForegroundApp { get; set; } = true;
    public List<string> BoostApps { get; set; } = new();

    public bool BoostForeground { get; set; }

    public bool EnsureWindowsGameMode { get; set; }
    public bool DisableBackgroundRecording { get; set; }

    public List<string> PauseServices { get; set; } = new();

    public bool SmartStandbyCleanup { get; set; }
    public int StandbyThresholdMb { get; set; } = 1024;

    public bool CloseListedApps { get; set; }

    public bool FreezeBackground { get; set; }

    /// <summary>
    /// When set, Build forces High game priority, turns on recording disable and app closing, and
    /// unions in the extra service pauses.
    /// </summary>
    public bool Max { get; set; }

    /// <summary>
    /// MemberwiseClone shares the reference-type lists, so both lists are copied. Without this,
    /// Build's PauseServices union would alter the caller's options.
    /// </summary>
    public ModeOptions Clone()
    {
        var copy = (ModeOptions)MemberwiseClone();
        copy.BoostApps = [.. BoostApps];
        copy.PauseServices = [.. PauseServices];
        return copy;
    }
}
