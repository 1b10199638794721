/*
 * Defines process identity, priority and throttling types, and the process-management contract
 * built on them. Every per-process operation takes a ProcessKey rather than a bare pid, and the
 * entries that Snapshot returns supply those keys through ProcessEntry.Key. The Try-prefixed
 * getters return nullable values, and the setters return bool.
 */
namespace BrileTia.Core.Abstractions;

/// <summary>
/// Pairs the pid with its creation time, so a reused pid with a different start time compares
/// unequal. ToString gives, for example, 1234@5678.
/// </summary>
public readonly record struct ProcessKey(int Pid, long CreateTimeTicks)
{
    public override string ToString() => $"{Pid}@{CreateTimeTicks}";
}

public enum ProcessPriority
{
    Idle,
    BelowNormal,
    Normal,
    AboveNormal,
    High,
}

public enum ThrottleState
{
    SystemManaged,
    EcoQos,
    HighQos,
}

public readonly record struct ThrottleMasks(uint Control, uint State)
{
    public const uint ExecutionSpeed = 0x1;
    public const uint IgnoreTimerResolution = 0x4;

    public static readonly ThrottleMasks SystemDefault = new(0u, 0u);

    /// <summary>
    /// Only the ExecutionSpeed bit is read. With Control 0x1 and State 0x1 the result is EcoQos,
    /// with Control 0x1 and State 0 it is HighQos, and whenever the Control bit is clear it is
    /// SystemManaged, whatever State holds.
    /// </summary>
    public ThrottleState Kind =>
        (Control & ExecutionSpeed) == 0 ? ThrottleState.SystemManaged
        : (State & ExecutionSpeed) != 0 ? ThrottleState.EcoQos
        : ThrottleState.HighQos;

    /// <summary>
    /// Starting from (0,0), HighQos yields (0x5,0x0). Applying SystemManaged after that yields
    /// (0x4,0x0), because the default branch clears only ExecutionSpeed and leaves the
    /// IgnoreTimerResolution bit set in Control.
    /// </summary>
    public ThrottleMasks With(ThrottleState kind) => kind switch
    {
        ThrottleState.EcoQos => new(Control | ExecutionSpeed, State | ExecutionSpeed),
        ThrottleState.HighQos => new(Control | ExecutionSpeed | IgnoreTimerResolution, State & ~(ExecutionSpeed | IgnoreTimerResolution)),
        _ => new(Control & ~ExecutionSpeed, State & ~ExecutionSpeed),
    };
}

public sealed record ProcessEntry(
    int Pid, int ParentPid, string Name, int SessionId,
    long CreateTimeTicks, long CpuTime100ns,
    long PrivateBytes, long WorkingSetBytes,
    int ThreadCount, int HandleCount)
{
    public ProcessKey Key => new(Pid, CreateTimeTicks);
}

/// <summary>
/// IsOnPrimaryMonitor is true whenever the constructor call omits it.
/// </summary>
public sealed record ForegroundInfo(int Pid, bool IsFullscreen, string WindowTitle, bool IsOnPrimaryMonitor = true);

public interface IProcessManager
{
    int CurrentSessionId { get; }
    int CurrentProcessId { get; }
    IReadOnlyList<ProcessEntry> Snapshot();
    string? TryGetImagePath(ProcessKey key);
    ProcessPriority? TryGetPriority(ProcessKey key);
    bool TrySetPriority(ProcessKey key, ProcessPriority priority);
    ThrottleMasks? TryGetThrottle(ProcessKey key);
    bool TrySetThrottle(ProcessKey key, ThrottleMasks masks);
    int? TryGetMemoryPriority(ProcessKey key);
    bool TrySetMemoryPriority(ProcessKey key, int priority);
    bool IsAlive(ProcessKey key);
    bool TryCloseGracefully(ProcessKey key);
    bool TrySuspend(ProcessKey key);
    bool TryResume(ProcessKey key);
    ForegroundInfo GetForeground();
}
