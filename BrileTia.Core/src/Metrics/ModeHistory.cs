using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTia.Core.Modes;

namespace BrileTia.Core.Metrics;

/// <summary>
/// The outcome of each mode's last activation: what it saved, and when.
///
/// Stored as a small map keyed by mode rather than the last comparison
/// tried — switching to another mode and back should not erase the value
/// measured for the first one.
///
/// Stored
/// sparsely: two or three numbers per mode, so JSON earns its readability here.
/// </summary>
public sealed class ModeHistory
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// The mode id needs its own converter; other enums in the stored record are written as names
    /// rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new ModeIdJsonConverter(), new JsonStringEnumConverter() },
    };

    private Dictionary<ModeId, ModeResult> _results = [];

    public ModeHistory(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path))
            {
                // A missing file leaves the history empty, and a JSON null body reads as an empty
                // list.
                var stored = JsonSerializer.Deserialize<List<ModeResult>>(File.ReadAllText(path), Options) ?? [];

                // Drop entries whose mode is no longer defined (for example,
                // deleted ids). Keep the most recent entry per valid mode, so a bad
                // file cannot throw or pivot the whole history off garbage data.
                _results = stored
                    .Where(r => Enum.IsDefined(r.Mode) && r.Mode != ModeId.Normal)
                    .GroupBy(r => r.Mode)
                    .ToDictionary(g => g.Key, g => g.OrderBy(r => r.At).Last());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _results = new(); }
    }

    /// <summary>The last recorded result for <paramref name="mode"/>, if any.</summary>
    public ModeResult? Last(ModeId mode)
    {
        // Reads share the same lock as Record, so a caller never sees the map mid-update.
        lock (_gate) return _results.TryGetValue(mode, out var r) ? r : null;
    }

    /// <summary>
    /// Records a ready comparison for <paramref name="cmp"/>'s mode, replacing
    /// that mode's previous result.
    ///
    /// Ignores phases other than <see cref="ComparisonPhase.Ready"/> — a partial
    /// comparison would record a zero delta and mistake
    /// "nothing to compare yet" for "this mode does nothing".
    /// </summary>
    public void Record(ComparisonResult cmp, string? game, DateTimeOffset at)
    {
        if (cmp.Phase != ComparisonPhase.Ready || cmp.Mode == ModeId.Normal) return;
        // A metric absent from the comparison is stored as null rather than zero, keeping "not
        // measured" distinct from "no change".
        var fps = cmp.Deltas.FirstOrDefault(d => d.Id == MetricId.Fps);
        var low = cmp.Deltas.FirstOrDefault(d => d.Id == MetricId.FpsOnePercentLow);
        var cpu = cmp.Deltas.FirstOrDefault(d => d.Id == MetricId.BackgroundCpu);

        var r = new ModeResult
        {
            Mode = cmp.Mode,
            At = at,
            Game = game,
            FpsDelta = fps?.Delta,
            LowDelta = low?.Delta,
            BackgroundCpuBefore = cpu?.Before,
            BackgroundCpuAfter = cpu?.After,
        };

        lock (_gate)
        {
            // The in-memory result is replaced even if the save below fails, so Last reflects it
            // until the process ends.
            _results[cmp.Mode] = r;
            try
            {
                // The path is assumed to have a directory part; the first write creates it.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                // Writing to a temporary file and then moving it over the target means a crash
                // mid-write leaves the previous file intact rather than a truncated one.
                File.WriteAllText(tmp, JsonSerializer.Serialize(_results.Values.ToList(), Options));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
