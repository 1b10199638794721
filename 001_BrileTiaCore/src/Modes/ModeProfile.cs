namespace BrileTia.Core.Modes
{
    /// <summary>
    /// Streaming is pinned to 3, so no member has the value 2, and Work and Eco follow as 4 and 5.
    /// </summary>
    public enum ModeId { Normal, Gaming, Streaming = 3, Work, Eco }
    public enum PowerTarget { Unchanged, BestPerformanceMode, Performance, HighPerformance, UltimatePerformance, Efficiency }
}
