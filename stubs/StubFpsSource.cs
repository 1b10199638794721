// Stands in for Windows: PresentMon's frame times for the tracked process, kept in memory. Only
// frames the tracked process presents count; tracking another process or stopping forgets them.
using BrileTia.Core.Abstractions;
using BrileTia.Core.Metrics;

namespace BrileTia.Stubs;

public sealed class StubFpsSource(IClock clock) : IFpsSource
{
    private readonly FrameStats _frames = new();

    public bool IsAvailable => true;
    public int? TrackedPid { get; private set; }

    public void Track(int pid)
    {
        if (TrackedPid != pid) _frames.Clear();
        TrackedPid = pid;
    }

    public void Stop()
    {
        TrackedPid = null;
        _frames.Clear();
    }

    /// <summary>Process <paramref name="pid"/> presents a frame that took <paramref name="frameTimeMs"/>, now.</summary>
    public void Present(int pid, double frameTimeMs)
    {
        if (pid == TrackedPid) _frames.Add(clock.UtcNow, frameTimeMs);
    }

    public FpsReading Read() => _frames.Compute(clock.UtcNow)!;
    public FpsReading Window(DateTimeOffset from, DateTimeOffset to) => _frames.Window(from, to)!;
    public void Dispose() => Stop();
}
