using System.Diagnostics;
using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Metrics;

/// <summary>The counter source with the expensive open off the recording thread.</summary>
/// <remarks>Opening the counters enumerates every GPU adapter instance, which can take
/// seconds, so it runs on its own background thread. Until the source arrives the
/// reader returns an empty reading.
/// Reads are throttled by measured cost: the smoothed cost of a read divided by
/// <see cref="BudgetMs"/> gives the number of following reads, at most seven, that
/// repeat the last reading instead of reading the counters again.</remarks>
public sealed class DeferredCounters : ISystemCounters
{
    private ISystemCounters? _opened;
    private bool _disposed;
    /// <summary>The read budget in milliseconds that the smoothed read cost is measured against.</summary>
    public const double BudgetMs = 20;

    private CounterReading? _last;
    private double _costMs;
    private int _skip;

    /// <summary>Gets the exponentially smoothed cost of the opened source's Read, 0 if nothing was read yet.</summary>
    public double ReadCostMs => _costMs;

    private readonly object _gate = new();

    /// <summary>
    /// Begins opening the counters on their own thread and returns at once.
    /// <paramref name="failed"/> receives whatever stopped it — it runs on that
    /// thread, so the caller decides how a failure reaches its own log.
    /// </summary>
    public DeferredCounters(Func<ISystemCounters> open, Action<Exception>? failed = null)
    {
        // Opening can take seconds. A background thread keeps it off the recording thread and does
        // not keep the process alive.
        var thread = new Thread(() =>
        {
            ISystemCounters opened;
            bool disposed;
            try { opened = open(); }
            catch (Exception e) { failed?.Invoke(e); return; }
            // Disposed is checked under the lock. If Dispose ran during the open, the new source
            // is never published and is closed here instead of leaking.
            lock (_gate)
            {
                disposed = _disposed;
                if (!disposed) _opened = opened;
            }
            // Dispose is called outside the lock so a slow close does not block Read or IsOpen.
            if (disposed) opened.Dispose();
        })
        { IsBackground = true, Name = "BrileTiaBoost counters", Priority = ThreadPriority.BelowNormal };
        thread.Start();
    }

    /// <summary>Returns whether the constructor finished opening the underlying counters yet.</summary>
    public bool IsOpen { get { lock (_gate) return _opened is not null; } }

    /// <summary>Returns the current counter reading, repeating the last one while reads are throttled.</summary>
    public CounterReading Read()
    {
        ISystemCounters? src;
        // Only the reference is taken under the lock. _last, _costMs and _skip are touched without
        // it, so Read is meant to be called from one thread.
        lock (_gate) src = _opened;
        if (src is null) return Empty;

        // A skipped read repeats the last reading with the CPU value cleared.
        if (_skip > 0 && _last is { } prev)
        {
            _skip--;
            // CPU is reported as 0 on a repeated reading, so a stale CPU value is not counted
            // again as a fresh one.
            return prev with { CpuPercent = 0 };
        }

        var t0 = Stopwatch.GetTimestamp();
        var r = src.Read();
        var ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // The first measured read seeds the average. After that each read carries 30% weight: 10
        // ms then 40 ms gives 19 ms.
        _costMs = _costMs <= 0 ? ms : _costMs * 0.7 + ms * 0.3;
        // One skipped read is allowed per full budget of cost, capped at 7. A 45 ms cost gives 2
        // repeated readings before the next real read.
        _skip = Math.Clamp((int)(_costMs / BudgetMs), 0, 7);
        _last = r;
        return r;
    }

    /// <summary>Releases owned resources.</summary>
    public void Dispose()
    {
        ISystemCounters? src;
        lock (_gate) { _disposed = true; src = _opened; _opened = null; }
        // Closing the counters can be slow, so it happens off the caller's thread.
        if (src is not null) ThreadPool.QueueUserWorkItem(s => ((ISystemCounters)s!).Dispose(), src);
    }

    private static readonly CounterReading Empty = new(0, 0, 0,
        Array.Empty<GpuEngineReading>(), 0, 0);
}
