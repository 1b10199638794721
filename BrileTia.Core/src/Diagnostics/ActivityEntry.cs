/*
 * Immutable log record whose text form uses the invariant culture, so timestamps and arguments
 * format the same whatever the machine's locale.
 */
using Globalization = System.Globalization;
using System;

namespace BrileTia.Core.Diagnostics;

public sealed record ActivityEntry(
    DateTimeOffset Time,
    ActivityLevel Level,
    string Key,
    string[] Args)
{
    public string ToInvariantString()
        => string.Create(Globalization.CultureInfo.InvariantCulture,
            $"{Time:yyyy-MM-dd HH:mm:ss} [{Level}] {Key} {string.Join(" | ", Args)}");
}
