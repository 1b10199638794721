/*
 * Memory snapshot in bytes, with the used amount derived from it.
 */
namespace BrileTia.Core.Abstractions;

public sealed record MemoryInfo(
    long TotalBytes,
    long AvailableBytes,
    long CommitBytes,
    long CommitLimitBytes)
{
    /// <summary>
    /// Clamped at zero, so Total 8 with Available 10 gives 0 instead of -2.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - AvailableBytes);
}
