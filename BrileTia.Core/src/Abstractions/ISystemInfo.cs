/*
 * Read-only facts about the host: elevation, OS build, CPU and battery state.
 */
namespace BrileTia.Core.Abstractions;

public interface ISystemInfo
{
    bool IsElevated { get; }
    bool RunsAsInteractiveUser => true;
    int OsBuild { get; }
    /// <summary>
    /// Derived from OsBuild, so build 22000 or above gives true and 19045 gives false.
    /// </summary>
    bool IsWindows11 => OsBuild >= 22000;

    string CpuName { get; }
    int LogicalProcessors { get; }
    bool HasBattery { get; }
    bool IsOnBattery { get; }
}
