/*
 * Lists metric identifiers; values are implicit, so Cpu is 0 and reordering members renumbers
 * them.
 */
namespace BrileTia.Core.Metrics
{
    public enum MetricId
    {
        Cpu,
        BackgroundCpu,
        RamUsed,
        RamAvailable,
        Gpu,
        Vram,
        Disk,
        Processes,
        BackgroundProcesses,
        Fps,
        FpsOnePercentLow,
    }
}
