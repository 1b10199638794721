/*
 * No-op activity log that discards every entry, for use wherever logging is optional.
 */
namespace BrileTia.Core.Diagnostics;

public sealed class NullActivityLog : IActivityLog
{
    public static readonly NullActivityLog Instance = new();
    public void Add(ActivityLevel level, string key, params object[] args) { }
}
