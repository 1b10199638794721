namespace BrileTia.Core.Abstractions;

/// <summary>
/// Bundles every platform dependency so tweaks and actions receive one object through TweakContext.
/// </summary>
public sealed record PlatformServices(
    IProcessManager Processes,
    IPowerManager Power,
    IServiceManager Services,
    IRegistryStore Registry,
    IMemoryManager Memory,
    ISystemInfo System,
    IClock Clock)
{
    public IElevation? Elevation { get; init; }

    /// <summary>Opens the machine's counters; null where the platform has none.</summary>
    public Func<ISystemCounters>? Counters { get; init; }

    public ISystemCounters? CreateCounters() => Counters?.Invoke();
}
