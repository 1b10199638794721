namespace BrileTia.Core.Metrics;

/// <summary>
/// The metrics by how much they say about a mode's effect, most telling first: the frame rate, then
/// what the mode takes away from the background, then the machine's totals. A headline takes the
/// first few that a comparison holds.
/// </summary>
public static class MetricOrdering
{
    public static readonly MetricId[] Ordered =
    [
        MetricId.Fps, MetricId.FpsOnePercentLow, MetricId.BackgroundCpu, MetricId.RamUsed,
        MetricId.Cpu, MetricId.Gpu, MetricId.RamAvailable, MetricId.Vram, MetricId.Disk,
        MetricId.BackgroundProcesses, MetricId.Processes,
    ];
}
