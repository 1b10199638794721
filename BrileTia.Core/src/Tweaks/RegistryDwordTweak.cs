/*
 * Writes one allow-listed DWORD registry value and can undo the write later. The constructor
 * refuses any hive, key and name outside AllowList. Prepare reads the live value and either
 * returns null when there is nothing to do, or returns a journal entry holding the location,
 * whether the value existed, its original and the value to apply. Commit writes the value, and
 * Revert compares the live value with that saved state before restoring or deleting it. FromEntry
 * rebuilds a tweak from a saved entry so Revert can run in a later session.
 */
using System.Collections.Generic;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// Writes one DWORD registry value.
/// </summary>
public sealed class RegistryDwordTweak : ITweak
{
    /// <summary>
    /// The complete (hive, key, value-name) set this type will touch.
    /// Case-insensitive comparisons; leading and trailing backslashes
    /// are ignored. Construction refuses anything outside it, so no
    /// settings file or catalog bug can reach an arbitrary key.
    /// </summary>
    public static readonly IReadOnlySet<(RegHive Hive, string Key, string Name)> AllowList =
        new HashSet<(RegHive, string, string)>(new AllowListComparer())
        {
            (RegHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"),
            (RegHive.CurrentUser,
             @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled"),
        };

    private sealed class AllowListComparer :
        IEqualityComparer<(RegHive Hive, string Key, string Name)>
    {
        public bool Equals((RegHive Hive, string Key, string Name) a,
                           (RegHive Hive, string Key, string Name) b) =>
            a.Hive == b.Hive
            && string.Equals(a.Key.Trim('\\'), b.Key.Trim('\\'), System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The hash trims backslashes and upper-cases the key and name so that entries Equals
        /// treats as equal hash alike; "\Software\Microsoft\GameBar\" then finds the same bucket as
        /// the listed key.
        /// </summary>
        public int GetHashCode((RegHive Hive, string Key, string Name) v) =>
            System.HashCode.Combine(v.Hive, v.Key.Trim('\\').ToUpperInvariant(),
                                    v.Name.ToUpperInvariant());
    }

    public static bool IsAllowed(RegHive hive, string key, string name) =>
        AllowList.Contains((hive, key, name));

    private readonly RegHive _hive;
    private readonly string _key;
    private readonly string _name;
    private readonly int _value;
    /// <summary>
    /// The value the setting is taken to have when the registry value does not exist; null means a
    /// missing value never counts as already applied.
    /// </summary>
    private readonly int? _absentMeans;

    public RegistryDwordTweak(string id, RegHive hive, string key,
                              string name, int value, int? absentMeans = null)
    {
        if (!IsAllowed(hive, key, name))
            throw new System.ArgumentException(
                $"Registry value {hive}\\{key}\\{name} is not on BrileTia's allow-list");
        Id = id;
        _hive = hive; _key = key; _name = name; _value = value;
        _absentMeans = absentMeans;
    }

    public string Id { get; }
    /// <summary>
    /// Only LocalMachine needs elevation, so both current allow-list entries, which are
    /// CurrentUser, report false.
    /// </summary>
    public bool RequiresAdmin => _hive == RegHive.LocalMachine;

    /// <summary>
    /// Rehydrate from a journal entry: the saved state decides what
    /// Revert restores (absentMeans is irrelevant there).
    /// </summary>
    public static RegistryDwordTweak FromEntry(JournalEntry entry)
    {
        // A null key or name becomes an empty string, which fails the allow-list check in the
        // constructor and throws ArgumentException.
        var st = entry.GetState<State>();
        return new RegistryDwordTweak(
            entry.TweakId, st.Hive, st.Key ?? "", st.Name ?? "", st.Applied);
    }

    /// <summary>Captured value + what we plan to write.</summary>
    public sealed class State
    {
        public RegHive Hive { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
        public bool Existed { get; set; }
        public int? Original { get; set; }
        public int Applied { get; set; }
    }

    public JournalEntry? Prepare(TweakContext ctx)
    {
        var snap = ctx.Platform.Registry.ReadDword(_hive, _key, _name);
        // A value of another registry type is left alone: a warning is logged and no entry is
        // returned.
        if (snap.Existed && !snap.IsDword)
        {
            ctx.Log.Add(ActivityLevel.Warning, "act.registry.notdword", _name);
            return null;
        }

        // No-op if already desired: don't journal what we won't undo.
        if (snap.Existed && snap.Value == _value) return null;
        // With absentMeans 1 and value 1, a missing value already behaves as 1, so nothing is
        // journaled; with absentMeans null the comparison is false.
        if (!snap.Existed && _absentMeans == _value) return null;

        var entry = new JournalEntry
        {
            TweakId = Id,
            CreatedAt = ctx.Platform.Clock.UtcNow,
        };
        // Original is null when the value did not exist; Existed, not Original, later decides
        // whether Revert writes or deletes.
        entry.SetState(new State
        {
            Hive = _hive, Key = _key, Name = _name,
            Existed = snap.Existed, Original = snap.Value, Applied = _value,
        });
        return entry;
    }

    public void Commit(JournalEntry entry, TweakContext ctx)
    {
        if (!ctx.Platform.Registry.WriteDword(_hive, _key, _name, _value))
            throw new TweakFailedException("Could not write " + _name,
                "err.reg.write:" + _name);
        ctx.Log.Add(ActivityLevel.Info, "act.registry.set", Id);
    }

    public void Revert(JournalEntry entry, TweakContext ctx)
    {
        var st = entry.GetState<State>();
        // An existing value that is not a DWORD does not stop Revert; it falls through and is
        // overwritten or deleted below.
        var now = ctx.Platform.Registry.ReadDword(_hive, _key, _name);

        // Only undo what we changed *and* is unchanged since.
        // The user (or another program) may have changed it.
        if (now.Existed && now.IsDword && now.Value != st.Applied)
        {
            ctx.Log.Add(ActivityLevel.Info, "act.registry.userchanged", Id);
            return;
        }
        // Both absent means there is nothing to restore; if the value existed before but is gone
        // now, it is written back below.
        if (!now.Existed && !st.Existed) return;

        // A value that existed gets its original number back, or 0 if none was stored; a value
        // Commit created is deleted.
        bool undone = st.Existed
            ? ctx.Platform.Registry.WriteDword(_hive, _key, _name, st.Original.GetValueOrDefault())
            : ctx.Platform.Registry.DeleteValue(_hive, _key, _name);
        if (!undone)
            throw new TweakFailedException("Could not restore " + _name,
                "err.reg.restore:" + _name);
        ctx.Log.Add(ActivityLevel.Info, "act.registry.restored", Id);
    }

    /// <summary>
    /// Reports one registry change in the fourth count, whatever the entry holds.
    /// </summary>
    public TweakSummary Summarize(JournalEntry entry) =>
        new(0, 0, 0, 1, null, 0, 0, "", "");
}
