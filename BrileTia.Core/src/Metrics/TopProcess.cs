/*
 * Immutable snapshot of one process's name, id, CPU share and private bytes.
 */
namespace BrileTia.Core.Metrics;

public sealed record TopProcess(string Name, int Pid, double CpuPercent, long PrivateBytes);
