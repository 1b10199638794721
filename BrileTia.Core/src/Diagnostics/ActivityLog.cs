/*
 * Keeps a bounded in-memory history of activity entries and, when given a path, also appends each
 * entry to a text file. Add converts arguments with the invariant culture. Under one lock it then
 * appends the entry, trims the oldest entries beyond capacity and writes the file line. It raises
 * EntryAdded only after leaving the lock. Entries returns a copy taken under that same lock, and
 * file write errors are ignored.
 */
using Globalization = System.Globalization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrileTia.Core.Diagnostics;

public sealed class ActivityLog : IActivityLog
{
    private readonly object _gate = new();
    private readonly LinkedList<ActivityEntry> _entries = new();
    private readonly int _capacity;
    private readonly string? _filePath;
    /// <summary>
    /// Injectable clock; the default gives local time, so entries carry the machine's offset.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public ActivityLog(string? filePath = null, int capacity = 500, Func<DateTimeOffset>? now = null)
    {
        _filePath = filePath;
        _capacity = capacity;
        _now = now ?? (() => DateTimeOffset.Now);
        if (_filePath is not null)
        {
            // Failure to create the folder or rotate the file is swallowed, so logging degrades to
            // memory only and construction never throws. A bare file name has no folder to create.
            try { if (Path.GetDirectoryName(_filePath) is { Length: > 0 } dir) Directory.CreateDirectory(dir); RotateIfLarge(_filePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public event Action<ActivityEntry>? EntryAdded;

    public IReadOnlyList<ActivityEntry> Entries
    {
        get { lock (_gate) return _entries.ToArray(); }
    }

    public void Add(ActivityLevel level, string key, params object[] args)
    {
        var entry = new ActivityEntry(
            _now(), level, key,
            args.Select(a => Convert.ToString(a, Globalization.CultureInfo.InvariantCulture) ?? string.Empty).ToArray());
        lock (_gate)
        {
            _entries.AddLast(entry);
            while (_entries.Count > _capacity) _entries.RemoveFirst();
            if (_filePath is not null)
            {
                try { File.AppendAllText(_filePath, entry.ToInvariantString() + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        EntryAdded?.Invoke(entry);
    }

    private static void RotateIfLarge(string path)
    {
        var info = new FileInfo(path);
        // Files over 2 MiB move to path.old, replacing any earlier backup, so only one prior
        // generation is kept.
        if (info.Exists && info.Length > 2 * 1024 * 1024)
        {
            var old = path + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(path, old);
        }
    }
}
