using BrileTia.Core.Abstractions;
using BrileTia.Core.Metrics;

namespace BrileTia.Platform.Windows;

/// <summary>The Windows side of every Core abstraction, as the program uses it.</summary>
public static class PlatformFactory
{
    public static PlatformServices Create(string dataDir)
    {
        var system = new WindowsSystemInfo();
        return new PlatformServices(
            new WindowsProcessManager(),
            new WindowsPowerManager(),
            new WindowsServiceManager(),
            new WindowsRegistryStore(),
            new WindowsMemoryManager(),
            system,
            SystemClock.Instance)
        {
            Elevation = new WindowsElevation(system),
            // Opening PDH enumerates every GPU adapter and can take seconds, so it happens on
            // DeferredCounters' own thread; until then reads are empty.
            Counters = () => new DeferredCounters(() => new PdhCounters()),
        };
    }
}
