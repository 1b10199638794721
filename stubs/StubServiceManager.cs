// Stands in for Windows: the services of a machine, kept in memory. A stopped service reads as
// stopped; the services a test starts from are put in with Add.
using BrileTia.Core.Abstractions;

namespace BrileTia.Stubs;

public sealed class StubServiceManager : IServiceManager
{
    private readonly Dictionary<string, ServiceInfo> _services = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string name, ServiceRunState state = ServiceRunState.Running, ServiceStartMode startMode = ServiceStartMode.Automatic, bool canStop = true) =>
        _services[name] = new ServiceInfo(name, state, startMode, canStop);

    public ServiceInfo Query(string serviceName) => _services.GetValueOrDefault(serviceName)!;

    public bool Stop(string serviceName, TimeSpan timeout)
    {
        if (!_services.TryGetValue(serviceName, out var s) || !s.CanStop) return false;
        _services[serviceName] = s with { State = ServiceRunState.Stopped };
        return true;
    }

    public bool Start(string serviceName, TimeSpan timeout)
    {
        if (!_services.TryGetValue(serviceName, out var s) || s.StartMode == ServiceStartMode.Disabled) return false;
        _services[serviceName] = s with { State = ServiceRunState.Running };
        return true;
    }
}
