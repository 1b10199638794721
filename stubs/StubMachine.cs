// Stands in for Windows: memory, system facts, counters and the clock of a machine, kept in
// memory, and the PlatformServices that bundle them as the Windows platform does.
using BrileTia.Core.Abstractions;

namespace BrileTia.Stubs;

public sealed class StubMemoryManager : IMemoryManager
{
    public long TotalBytes { get; set; } = 16L << 30;
    /// <summary>Null when the free-and-zero count cannot be read.</summary>
    public long? FreeAndZeroBytes { get; set; } = 8L << 30;
    public long StandbyBytes { get; set; }
    public long LowPriorityStandbyBytes { get; set; }
    public long CommitBytes { get; set; } = 6L << 30;

    public MemoryInfo GetMemoryInfo() =>
        new(TotalBytes, (FreeAndZeroBytes ?? 0) + StandbyBytes, CommitBytes, TotalBytes * 2);

    public long? GetFreeAndZeroBytes() => FreeAndZeroBytes;

    /// <summary>A purge turns standby pages into free ones.</summary>
    public bool PurgeStandbyList(bool lowPriorityOnly = false)
    {
        var purged = lowPriorityOnly ? LowPriorityStandbyBytes : StandbyBytes;
        FreeAndZeroBytes += purged;
        StandbyBytes -= purged;
        LowPriorityStandbyBytes = lowPriorityOnly ? 0 : Math.Min(LowPriorityStandbyBytes, StandbyBytes);
        return true;
    }
}

public sealed class StubSystemInfo : ISystemInfo
{
    public bool IsElevated { get; set; } = true;
    public int OsBuild { get; set; } = 22631;
    public string CpuName { get; set; } = "Test CPU";
    public int LogicalProcessors { get; set; } = 8;
    public bool HasBattery { get; set; }
    public bool IsOnBattery { get; set; }
}

public sealed class StubCounters : ISystemCounters
{
    public CounterReading Reading { get; set; } = new(0, 0, 0, Array.Empty<GpuEngineReading>(), 0, 0);
    public CounterReading Read() => Reading;
    public void Dispose() { }
}

public sealed class StubClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    public void Advance(TimeSpan by) => UtcNow += by;
}

/// <summary>One stand-in machine: its parts, and the PlatformServices that hand them to Core.</summary>
public sealed class StubMachine
{
    public StubProcessManager Processes { get; } = new();
    public StubPowerManager Power { get; } = new();
    public StubServiceManager Services { get; } = new();
    public StubRegistryStore Registry { get; } = new();
    public StubMemoryManager Memory { get; } = new();
    public StubSystemInfo System { get; } = new();
    public StubClock Clock { get; } = new();

    public PlatformServices Platform => new(Processes, Power, Services, Registry, Memory, System, Clock);
}
