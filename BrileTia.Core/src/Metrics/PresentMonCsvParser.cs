/*
 * Turns PresentMon CSV lines into frame times in milliseconds: a header line naming a known
 * frame-time column fixes its index, and later lines return that field.
 */
using System.Globalization;

namespace BrileTia.Core.Metrics;

public sealed class PresentMonCsvParser
{
    private int _column = -1; // -1 until header discovered
    private static readonly string[] FrameTimeColumns = ["FrameTime", "MsBetweenPresents", "msBetweenPresents"];

    public bool HasHeader => _column >= 0;

    public double? ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var parts = line.Split(',');
        // Any line holding a known column name is treated as a header and re-picks the column;
        // lines before the first header return null.
        if (_column < 0 || parts.Any(c => FrameTimeColumns.Contains(c.Trim(), StringComparer.OrdinalIgnoreCase)))
        {
            for (var i = 0; i < parts.Length; i++)
                if (FrameTimeColumns.Contains(parts[i].Trim(), StringComparer.OrdinalIgnoreCase)) { _column = i; break; }
            return null;
        }
        if (_column >= parts.Length) return null;
        if (!double.TryParse(parts[_column], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)) return null;
        // Zero, negative or unparsable values give null.
        return ms > 0 ? ms : null;
    }
}
