using BrileTia.Core.Modes;

namespace BrileTia.Core.Metrics
{
    /// <summary>
    /// Phases run Idle, then MeasuringAfter, then either Ready or NotEnoughData; only Ready means
    /// the Before and After deltas can be read.
    /// </summary>
    public enum ComparisonPhase
    {
        /// <summary>No metric deltas — no active profile to compare against.</summary>
        Idle,

        /// <summary>Accumulating post-switch samples to compute the <c>After</c> row.</summary>
        MeasuringAfter,

        /// <summary>Both <c>Before</c> and <c>After</c> rows are populated; deltas valid.</summary>
        Ready,

        /// <summary>Session ended before the warmup completed — not enough data.</summary>
        NotEnoughData,
    }
}
