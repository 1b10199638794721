/*
 * A disposable source that returns a CounterReading from each Read call.
 */
namespace BrileTia.Core.Abstractions;

public interface ISystemCounters : IDisposable
{
    CounterReading Read();
}
