/*
 * A disposable frame-rate source that tracks a process by pid and gives either a current reading
 * or one for a time range.
 */
namespace BrileTia.Core.Abstractions;

public interface IFpsSource : IDisposable
{
    bool IsAvailable { get; }
    void Track(int pid);
    void Stop();
    FpsReading Read();
    FpsReading Window(DateTimeOffset from, DateTimeOffset to);
}
