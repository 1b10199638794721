/*
 * Keeps a rolling 90-second queue of frame times under one lock, which Add fills and Compute or
 * Window read. Frame rates are 1000 divided by a mean in milliseconds, so 16.67 ms gives about 60
 * fps.
 */
using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Metrics;

public sealed class FrameStats
{
    private readonly object _gate = new();
    private readonly Queue<(DateTimeOffset Time, double Ms)> _frames = new();
    private readonly TimeSpan _keep = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan LowWindow = TimeSpan.FromSeconds(10);

    public void Add(DateTimeOffset time, double frameTimeMs)
    {
        // Drops NaN, infinite, zero, negative and over-5000 ms samples; trimming then measures age
        // from this sample's time.
        if (!double.IsFinite(frameTimeMs) || frameTimeMs <= 0 || frameTimeMs > 5000) return;
        lock (_gate)
        {
            _frames.Enqueue((time, frameTimeMs));
            while (_frames.Count > 0 && time - _frames.Peek().Time > _keep) _frames.Dequeue();
        }
    }

    public void Clear() { lock (_gate) _frames.Clear(); }

    public FpsReading? Compute(DateTimeOffset now)
    {
        // Trims against now first, so a stale queue yields null rather than an old reading.
        lock (_gate)
        {
            while (_frames.Count > 0 && now - _frames.Peek().Time > _keep) _frames.Dequeue();
            if (_frames.Count == 0) return null;
            var avgWindow = _frames.Where(f => now - f.Time <= TimeSpan.FromSeconds(1)).Select(f => f.Ms).ToList();
            if (avgWindow.Count == 0) return null;
            var avg = 1000.0 / avgWindow.Average();
            // Never empty here, because every frame from the last second also falls within the
            // ten-second window.
            var low = _frames.Where(f => now - f.Time <= LowWindow).Select(f => f.Ms).ToList();
            return new FpsReading(avg, 1000.0 / SlowestPercentAverage(low), avgWindow.Count);
        }
    }

    public FpsReading? Window(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            var frames = _frames.Where(f => f.Time >= from && f.Time < to).Select(f => f.Ms).ToList();
            if (frames.Count < 10) return null;
            return new FpsReading(1000.0 / frames.Average(), 1000.0 / SlowestPercentAverage(frames), frames.Count);
        }
    }

    private static double SlowestPercentAverage(List<double> frameTimes)
    {
        // Averages the slowest ceil(1%) of frames, at least one: 250 frames average the 3 slowest.
        // Both callers pass non-empty lists.
        return frameTimes.OrderByDescending(x => x)
            .Take(Math.Max(1, (int)Math.Ceiling(frameTimes.Count * 0.01)))
            .Average();
    }
}
