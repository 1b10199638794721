/*
 * Immutable records carrying one sample of CPU, disk, network and dedicated GPU memory figures.
 */
namespace BrileTia.Core.Abstractions;

public sealed record CounterReading(
    double CpuPercent,
    double DiskActivePercent,
    double NetworkBytesPerSec,
    IReadOnlyList<GpuEngineReading> GpuEngines,
    long GpuDedicatedUsedBytes,
    long GpuDedicatedTotalBytes);

/// <summary>
/// Holds one utilization value for each process and engine key.
/// </summary>
public sealed record GpuEngineReading(
    int Pid,
    string EngineKey,
    string EngineType,
    double UtilizationPercent);
