/*
 * Queries a named service and stops or starts it within a given timeout. Its start-mode and
 * run-state enums each end in an Unknown member.
 */
namespace BrileTia.Core.Abstractions;

public enum ServiceStartMode
{
    Boot,
    System,
    Automatic,
    Manual,
    Disabled,
    Unknown,
}

public enum ServiceRunState
{
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
    Unknown,
}

public interface IServiceManager
{
    ServiceInfo Query(string serviceName);
    bool Stop(string serviceName, TimeSpan timeout);
    bool Start(string serviceName, TimeSpan timeout);
}
