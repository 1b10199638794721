/*
 * Puts the current process into or out of efficiency mode by setting power throttling and memory
 * priority through native calls, and reports success from the throttling call alone.
 */
using System.Runtime.InteropServices;
using BrileTia.Core.Abstractions;
using BrileTia.Platform.Windows.Native;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Efficiency mode for the app's own process: power throttling plus a lowered memory priority.
/// </summary>
public static class SelfPolicy
{
    public static bool SetEfficiencyMode(bool on)
    {
        try // entry points may be absent on older Windows
        {
            nint process = NativeMethods.GetCurrentProcess();

            // ControlMask names both throttling bits, so a StateMask of zero when off clears them
            // explicitly instead of leaving them to the system's default choice.
            var throttle = new NativeMethods.PROCESS_POWER_THROTTLING_STATE
            {
                Version = 1,
                ControlMask = ThrottleMasks.ExecutionSpeed | ThrottleMasks.IgnoreTimerResolution,
                StateMask = on ? ThrottleMasks.ExecutionSpeed | ThrottleMasks.IgnoreTimerResolution : 0,
            };
            bool throttleSet = NativeMethods.SetProcessInformationRaw(
                process, NativeMethods.ProcessPowerThrottling,
                ref throttle, (uint)Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>());

            var memory = new NativeMethods.MEMORY_PRIORITY_INFORMATION
            {
                MemoryPriority = (uint)(on ? 4 : 5), // below normal : normal
            };
            NativeMethods.SetProcessMemoryPriorityRaw(
                process, 0, // ProcessMemoryPriority
                ref memory, (uint)Marshal.SizeOf<NativeMethods.MEMORY_PRIORITY_INFORMATION>());

            // The memory-priority call's result is not checked, so true means only that throttling
            // was applied.
            return throttleSet;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }
    }
}
