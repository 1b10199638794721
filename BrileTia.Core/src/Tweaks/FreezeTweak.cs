using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// Suspends the background apps on the freeze list while the game is the window in front, and
/// resumes them when the game leaves the front, on restore and after a crash.
/// </summary>
public sealed class FreezeTweak : IDynamicTweak
{
    public sealed class Frozen
    {
        public int Pid { get; set; }
        public long CreateTimeTicks { get; set; }
        public string Name { get; set; } = "";
        public long PrivateBytes { get; set; }

        internal ProcessKey Key => new(Pid, CreateTimeTicks);
    }

    public sealed class State
    {
        public List<Frozen> Frozen { get; set; } = new();
    }

    private static readonly IReadOnlySet<string> NoNames = new HashSet<string>();

    private readonly IReadOnlySet<string> _protected;
    private readonly Func<IReadOnlySet<string>> _freezeNames;
    private readonly Func<IReadOnlySet<string>>? _liveProtected;

    public FreezeTweak(IReadOnlySet<string> protectedNames, Func<IReadOnlySet<string>> freezeNames, Func<IReadOnlySet<string>>? liveProtected)
    {
        _protected = protectedNames;
        _freezeNames = freezeNames;
        _liveProtected = liveProtected;
    }

    public string Id => "process.freeze";
    public bool RequiresAdmin => false;

    public JournalEntry? Prepare(TweakContext ctx)
    {
        var entry = new JournalEntry { TweakId = Id, CreatedAt = ctx.Platform.Clock.UtcNow };
        entry.SetState(new State());
        return entry;
    }

    public void Commit(JournalEntry entry, TweakContext ctx) => Refresh(entry, ctx);

    public void Refresh(JournalEntry entry, TweakContext ctx)
    {
        var pm = ctx.Platform.Processes;
        var st = entry.GetState<State>();
        var snapshot = ctx.Snapshot();
        var alive = snapshot.Select(p => p.Key).ToHashSet();
        // A frozen process that is gone needs no resume.
        var gone = st.Frozen.RemoveAll(f => !alive.Contains(f.Key) && !pm.IsAlive(f.Key)) > 0;

        var live = _liveProtected?.Invoke();
        var roles = ProcessClassifier.Classify(snapshot, new(
            pm.CurrentSessionId, pm.CurrentProcessId, _protected, ctx.Games.CurrentGames, NoNames, ctx.Foreground()?.Pid));
        var front = snapshot.FirstOrDefault(p => p.Pid == ctx.Foreground()?.Pid);
        var gameInFront = front is not null && roles.TryGetValue(front.Key, out var fr) && fr == ProcessRole.Game;

        var names = _freezeNames();
        var targets = gameInFront
            ? snapshot.Where(p => roles.TryGetValue(p.Key, out var r) && r == ProcessRole.Background
                                  && IsTarget(p.Name.ToLowerInvariant(), names, live)).ToList()
            : new List<ProcessEntry>();
        var targetKeys = targets.Select(p => p.Key).ToHashSet();

        // Frozen apps that are no longer targets wake: all of them when the game leaves the front.
        var thawed = 0;
        foreach (var f in st.Frozen.Where(f => !targetKeys.Contains(f.Key)).ToList())
        {
            if (!Resume(entry, st, f, ctx)) continue;
            thawed++;
            if (gameInFront) ctx.Log.Add(ActivityLevel.Info, "act.freeze.woke", f.Name);
        }
        if (!gameInFront && thawed > 0) ctx.Log.Add(ActivityLevel.Info, "act.freeze.thawed", thawed);

        var frozenNow = new List<string>();
        var known = st.Frozen.Select(f => f.Key).ToHashSet();
        foreach (var p in targets.Where(p => !known.Contains(p.Key)))
        {
            var rec = new Frozen { Pid = p.Pid, CreateTimeTicks = p.CreateTimeTicks, Name = p.Name, PrivateBytes = p.PrivateBytes };
            // Journaled before the suspend, so a crash right after it still leaves a way back.
            st.Frozen.Add(rec);
            entry.SetState(st);
            ctx.Checkpoint();
            if (pm.TrySuspend(p.Key)) frozenNow.Add(p.Name);
            else st.Frozen.Remove(rec);
        }
        if (gone || frozenNow.Count > 0 || thawed > 0)
        {
            entry.SetState(st);
            ctx.Checkpoint();
        }
        if (frozenNow.Count > 0)
            ctx.Log.Add(ActivityLevel.Info, "act.freeze.frozen", frozenNow.Count, string.Join(", ", frozenNow.Distinct(StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>A name on the freeze list, never on NeverFreeze and never protected.</summary>
    private bool IsTarget(string name, IReadOnlySet<string> names, IReadOnlySet<string>? live) =>
        names.Contains(name) && !ProcessLists.NeverFreeze.Contains(name)
        && !_protected.Contains(name) && live?.Contains(name) != true;

    /// <summary>Checkpoints, then resumes; a process still alive after a failed resume stays frozen in the state.</summary>
    private static bool Resume(JournalEntry entry, State st, Frozen f, TweakContext ctx)
    {
        entry.SetState(st);
        ctx.Checkpoint();
        var pm = ctx.Platform.Processes;
        if (!pm.TryResume(f.Key) && pm.IsAlive(f.Key)) return false;
        st.Frozen.Remove(f);
        return true;
    }

    public void Revert(JournalEntry entry, TweakContext ctx)
    {
        var st = entry.GetState<State>();
        var thawed = st.Frozen.ToList().Count(f => Resume(entry, st, f, ctx));
        entry.SetState(st);
        if (thawed > 0) ctx.Log.Add(ActivityLevel.Info, "act.freeze.thawed", thawed);
        if (st.Frozen.Count > 0)
        {
            var apps = st.Frozen.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            throw new TweakFailedException($"{apps} app(s) could not be thawed", $"err.freeze.pending:{apps}");
        }
    }

    public TweakSummary Summarize(JournalEntry entry)
    {
        var st = entry.GetState<State>();
        var names = st.Frozen.Select(f => f.Name.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal);
        return new TweakSummary(ProcessesFrozen: st.Frozen.Count, FrozenBytes: st.Frozen.Sum(f => f.PrivateBytes), FrozenNames: string.Join('|', names));
    }
}
