// Stands in for Windows: the processes of a machine, kept in memory. Each call changes and reads
// back this state; the processes a test starts from are put in with Start.
using BrileTia.Core.Abstractions;

namespace BrileTia.Stubs;

public sealed class StubProcess
{
    public required ProcessEntry Entry { get; set; }
    public string? ImagePath { get; set; }
    public ProcessPriority Priority { get; set; } = ProcessPriority.Normal;
    public ThrottleMasks Throttle { get; set; } = ThrottleMasks.SystemDefault;
    public int MemoryPriority { get; set; } = 5;
    public int SuspendCount { get; set; }
    public bool HasWindow { get; set; } = true;
    /// <summary>A process the caller may not open (another user's, or protected).</summary>
    public bool Denied { get; set; }

    public bool IsSuspended => SuspendCount > 0;
}

public sealed class StubProcessManager : IProcessManager
{
    private readonly List<StubProcess> _processes = new();

    public int CurrentSessionId { get; set; } = 1;
    public int CurrentProcessId { get; set; } = 100;
    public ForegroundInfo? Foreground { get; set; }

    public StubProcess Start(int pid, string name, int parentPid = 0, int? sessionId = null, long createTime = 0,
        long privateBytes = 0, string? path = null)
    {
        var p = new StubProcess
        {
            Entry = new ProcessEntry(pid, parentPid, name, sessionId ?? CurrentSessionId, createTime == 0 ? pid * 1000L : createTime,
                0, privateBytes, privateBytes, 1, 1),
            ImagePath = path,
        };
        _processes.Add(p);
        return p;
    }

    public void Exit(int pid)
    {
        _processes.RemoveAll(p => p.Entry.Pid == pid);
        if (Foreground?.Pid == pid) Foreground = null;
    }

    /// <summary>Brings a running process's window to the front.</summary>
    public void BringToFront(int pid, bool fullscreen = false) => Foreground = new ForegroundInfo(pid, fullscreen, Get(pid).Entry.Name);

    /// <summary>Lets a process run on the CPU for the given time.</summary>
    public void Run(int pid, TimeSpan cpu)
    {
        var p = Get(pid);
        p.Entry = p.Entry with { CpuTime100ns = p.Entry.CpuTime100ns + cpu.Ticks };
    }

    public StubProcess Get(int pid) => _processes.Single(p => p.Entry.Pid == pid);

    private StubProcess? Find(ProcessKey key) => _processes.FirstOrDefault(p => p.Entry.Key == key);

    private StubProcess? Open(ProcessKey key) => Find(key) is { Denied: false } p ? p : null;

    public IReadOnlyList<ProcessEntry> Snapshot() => _processes.Select(p => p.Entry).ToList();
    public string? TryGetImagePath(ProcessKey key) => Open(key)?.ImagePath;
    public ProcessPriority? TryGetPriority(ProcessKey key) => Open(key)?.Priority;

    public bool TrySetPriority(ProcessKey key, ProcessPriority priority)
    {
        if (Open(key) is not { } p) return false;
        p.Priority = priority;
        return true;
    }

    public ThrottleMasks? TryGetThrottle(ProcessKey key) => Open(key)?.Throttle;

    public bool TrySetThrottle(ProcessKey key, ThrottleMasks masks)
    {
        if (Open(key) is not { } p) return false;
        p.Throttle = masks;
        return true;
    }

    public int? TryGetMemoryPriority(ProcessKey key) => Open(key)?.MemoryPriority;

    public bool TrySetMemoryPriority(ProcessKey key, int priority)
    {
        if (Open(key) is not { } p) return false;
        p.MemoryPriority = priority;
        return true;
    }

    public bool IsAlive(ProcessKey key) => Find(key) is not null;

    /// <summary>Only a process with a window can be asked to close; it then exits.</summary>
    public bool TryCloseGracefully(ProcessKey key)
    {
        if (Open(key) is not { HasWindow: true } p) return false;
        // Here the process is gone at once, while on Windows asking a window to close only sends a
        // request, and the process may take time to end or not end at all.
        Exit(p.Entry.Pid);
        return true;
    }

    public bool TrySuspend(ProcessKey key)
    {
        if (Open(key) is not { } p) return false;
        p.SuspendCount++;
        return true;
    }

    public bool TryResume(ProcessKey key)
    {
        if (Open(key) is not { } p) return false;
        if (p.SuspendCount > 0) p.SuspendCount--;
        return true;
    }

    public ForegroundInfo GetForeground() => Foreground!;
}
