using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Metrics;

/// <summary>
/// Aggregated usage for one background application.
/// </summary>
public sealed record AppUsage(
    ProcessKey Key,
    string Name,
    double CpuPercent,
    long PrivateBytes,
    int Count = 1,
    ProcessRole Role = ProcessRole.Background);
