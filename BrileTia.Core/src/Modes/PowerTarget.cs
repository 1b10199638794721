/*
 * Power plan choices; Unchanged comes first, so it is the default value.
 */
namespace BrileTia.Core.Modes
{
    public enum PowerTarget { Unchanged, BestPerformanceMode, Performance, HighPerformance, UltimatePerformance, Efficiency, Balanced, PowerSaver, BestPerformanceModeIfAvailable }
}
