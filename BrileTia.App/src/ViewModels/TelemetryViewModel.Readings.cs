using System.Globalization;
using BrileTia.Core.Metrics;

namespace BrileTia.App.ViewModels;

public sealed partial class TelemetryViewModel
{
    /// <summary>Bytes in one GiB, the unit the GB texts are written in.</summary>
    internal const long Gib = 1L << 30;

    /// <summary>
    /// The frame-rate and CPU split readings of a sample. A reading the sample lacks shows as a
    /// dash: the frame rate while nothing measures it, the game's CPU while no game runs.
    /// </summary>
    private void ShowReadings(MetricSample s)
    {
        _hasGame = s.GameProcessCount > 0;
        HasFps = s.Fps is not null;
        FpsText = s.Fps?.ToString("0", CultureInfo.InvariantCulture) ?? "—";
        LowText = s.FpsOnePercentLow?.ToString("0", CultureInfo.InvariantCulture) ?? "—";
        GameCpuText = _hasGame ? Pct(s.GameCpuPercent) : "—";
        BgCpuText = Pct(s.BackgroundCpuPercent);
    }
}
