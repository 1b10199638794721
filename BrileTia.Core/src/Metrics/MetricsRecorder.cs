namespace BrileTia.Core.Metrics;

/// <summary>Thread-safe ring buffer — the source of truth for history/reports. Holds roughly
/// <paramref name="capacity"/> samples (10 minutes at 1 s by default). Raises
/// <see cref="SampleAdded"/> on the writing thread; consumers marshal.</summary>
public sealed class MetricsRecorder
{
    private readonly object _gate = new();
    private readonly MetricSample[] _buffer;
    private int _start; // index of oldest
    private int _count;

    public MetricsRecorder(int capacity = 600)
    {
        // Capacity is at least 2 so the ring always has room to wrap; a requested 0 or negative
        // capacity still yields a two-slot buffer.
        _buffer = new MetricSample[Math.Max(2, capacity)];
    }

    public event Action<MetricSample>? SampleAdded;

    public int Count { get { lock (_gate) return _count; } }

    public MetricSample? Latest
    {
        // Newest sits one slot before the write position; with 600 slots, _start 10 and _count 600
        // it is (10+599)%600 = 9.
        get { lock (_gate) return _count == 0 ? null : _buffer[(_start + _count - 1) % _buffer.Length]; }
    }

    public void Add(MetricSample sample)
    {
        lock (_gate)
        {
            // Until full, samples append after the oldest; once full, the slot at _start holds the
            // oldest and is overwritten, then _start moves on so order stays oldest first.
            if (_count < _buffer.Length)
            {
                _buffer[(_start + _count) % _buffer.Length] = sample;
                _count++;
            }
            else
            {
                _buffer[_start] = sample;
                _start = (_start + 1) % _buffer.Length;
            }
        }

        // Raised outside the lock so handlers that call back into the recorder do not deadlock;
        // handlers run on the caller's thread.
        SampleAdded?.Invoke(sample);
    }

    /// <summary>Snapshot of samples with <c>from &lt;= Time &lt; to</c>, oldest first.</summary>
    public IReadOnlyList<MetricSample> Range(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            var list = new List<MetricSample>();
            for (int i = 0; i < _count; i++)
            {
                var s = _buffer[(_start + i) % _buffer.Length];
                if (s.Time >= from && s.Time < to) list.Add(s);
            }
            return list;
        }
    }

    /// <summary>The most recent <paramref name="n"/> samples (fewer if not enough have been recorded).</summary>
    public IReadOnlyList<MetricSample> Last(int n)
    {
        lock (_gate)
        {
            // A negative n makes the list constructor throw; n larger than Count is cut down to
            // Count.
            n = Math.Min(n, _count);
            var list = new List<MetricSample>(n);
            for (int i = _count - n; i < _count; i++)
                list.Add(_buffer[(_start + i) % _buffer.Length]);
            return list;
        }
    }
}
