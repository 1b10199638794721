using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Tweaks;

/// Lowers background processes and raises the game and boosted applications for a session, and puts back what it changed.
public sealed partial class ProcessPolicyTweak : IDynamicTweak
{

    public const int MemoryPriorityLow = 2;
    public const int MemoryPriorityNormal = 5;

    public sealed class Record
    {
        public int Pid { get; set; }
        public long CreateTimeTicks { get; set; }
        public string Name { get; set; } = "";

        public ProcessPriority? OriginalPriority { get; set; }
        public ThrottleMasks? OriginalThrottle { get; set; }
        public int? OriginalMemoryPriority { get; set; }

        public ProcessPriority? AppliedPriority { get; set; }
        public ThrottleState? AppliedThrottle { get; set; }
        public int? AppliedMemoryPriority { get; set; }

        public ProcessRole Role { get; set; }

        /// The applied priority was passed on by a parent this tweak had lowered, not written to this process directly.
        public bool Inherited { get; set; }

        internal ProcessKey Key => new(Pid, CreateTimeTicks);
    }

    public sealed class State
    {
        public List<Record> Records { get; set; } = new();
    }

    private readonly ModeOptions _options;
    private readonly IReadOnlySet<string> _protected;
    private readonly IReadOnlySet<string> _boosted;

    /// Protected names that can change while the session runs; read again on every cycle.
    private readonly Func<IReadOnlySet<string>>? _liveProtected;

    /// The live set the effective one was last built from, compared by reference.
    private IReadOnlySet<string>? _liveSeen;
    private IReadOnlySet<string> _effective;

    private bool _antiCheatSeen;

    /// Processes that could not be read or changed; not tried again while they live.
    private readonly HashSet<ProcessKey> _unreachable = new();

    /// Applied records of processes that exited within the last minute, so their children can still be traced to them.
    private readonly Dictionary<ProcessKey, (Record Gone, DateTimeOffset Seen)> _recentlyDead = new();

    /// Names already reported as throttled; cleared on revert.
    private readonly HashSet<string> _announced = new(StringComparer.OrdinalIgnoreCase);

    public static readonly TimeSpan NewProcessGrace = TimeSpan.FromSeconds(20);

    public ProcessPolicyTweak(
        ModeOptions options,
        IReadOnlySet<string> protectedNames,
        Func<IReadOnlySet<string>>? liveProtected = null)
    {
        _options = options;
        _protected = protectedNames;
        _effective = protectedNames;
        _liveProtected = liveProtected;
        _boosted = new HashSet<string>(options.BoostApps.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
    }

    /// The protected names in force this cycle: the configured ones plus the live set, when there is one.
    private IReadOnlySet<string> Protected()
    {
        IReadOnlySet<string>? live = _liveProtected?.Invoke();
        if (live is null)
        {
            return _protected;
        }
        if (!ReferenceEquals(live, _liveSeen))
        {
            // A different live set: the union is built again from scratch, so nothing from the previous set survives.
            var union = new HashSet<string>(_protected, StringComparer.OrdinalIgnoreCase);
            union.UnionWith(live);
            _effective = union;
            _liveSeen = live;
        }
        return _effective;
    }

    public string Id => "process.policy";
    public bool RequiresAdmin => false;

    public JournalEntry? Prepare(TweakContext ctx)
    {
        bool hasWork = ThrottlesBackground
                        || _options.GamePriority is not null || _options.GameHighQos
                        || _options.BoostForeground || _boosted.Count > 0;
        if (!hasWork) return null;
        var entry = new JournalEntry { TweakId = Id, CreatedAt = ctx.Platform.Clock.UtcNow };
        entry.SetState(new State());
        return entry;
    }

    public void Commit(JournalEntry entry, TweakContext ctx) => Refresh(entry, ctx);

    public void Refresh(JournalEntry entry, TweakContext ctx)
    {
        var pm = ctx.Platform.Processes;
        var now = ctx.Platform.Clock.UtcNow;
        var st = entry.GetState<State>();

        var snapshot = ctx.Snapshot();
        if (snapshot.Count == 0) return;

        var byPid = new Dictionary<int, ProcessEntry>(snapshot.Count);
        foreach (var p in snapshot) byPid[p.Pid] = p;

        var alive = snapshot.Select(p => p.Key).ToHashSet();

        var roles = ProcessClassifier.Classify(snapshot, new(
            pm.CurrentSessionId,
            pm.CurrentProcessId,
            Protected(),
            ctx.Games.CurrentGames,
            _boosted,
            ctx.Foreground()?.Pid));

        bool antiCheatNow = snapshot.Any(p => ProcessLists.AntiCheat.Contains(p.Name.ToLowerInvariant()));
        if (antiCheatNow != _antiCheatSeen)
        {
            _antiCheatSeen = antiCheatNow;
            if (antiCheatNow) ctx.Log.Add(ActivityLevel.Info, "act.process.anticheat");
        }

        var records = st.Records.ToDictionary(r => r.Key);
        // A record counts as dead only when its key is missing from the snapshot and the process
        // manager also reports it gone, so a process skipped by one snapshot keeps its originals.
        var dead = records.Keys.Where(k => !alive.Contains(k) && !pm.IsAlive(k)).ToList();
        foreach (var k in dead)
        {
            // Only applied records are kept for a while, so a child can still be traced to the parent it inherited from.
            if (IsApplied(records[k])) _recentlyDead[k] = (records[k], now);
            records.Remove(k);
        }
        // Dead records are dropped a minute after they were last seen; a child started later than
        // that is no longer traced to that parent.
        foreach (var k in _recentlyDead.Where(d => now - d.Value.Seen > TimeSpan.FromMinutes(1)).Select(d => d.Key).ToList())
        {
            _recentlyDead.Remove(k);
        }
        _unreachable.RemoveWhere(k => !alive.Contains(k));

        var changed = dead.Count > 0;
        var work = new List<(Record Rec, Desired Want)>();

        // Walking in creation order lets a parent be captured before its children in the same
        // cycle, so a child can be matched against the parent's fresh record.
        foreach (var p in snapshot.OrderBy(p => p.CreateTimeTicks))
        {
            var role = roles.TryGetValue(p.Key, out var r) ? r : default;
            records.TryGetValue(p.Key, out var rec);
            var name = p.Name.ToLowerInvariant();
            // A process the classifier gave no role is left alone; the game is also left alone
            // whenever any anti-cheat process is running.
            bool untouchable = role == default
                               || ProcessLists.AntiCheat.Contains(name)
                               || ProcessLists.WindowsCore.Contains(name)
                               || (role == ProcessRole.Game && antiCheatNow);
            // Background processes younger than the grace period keep whatever they already have,
            // so a newly started app is not lowered while it starts up.
            bool fresh = role == ProcessRole.Background && IsNew(p, now);

            if (rec is null)
            {
                if (untouchable || _unreachable.Contains(p.Key)) continue;
                var inherited = InheritedFrom(p, byPid, records);
                // Without an inherited value there is nothing to undo, so a process is only
                // captured when its role wants a change and it is neither protected nor fresh.
                if (inherited is null && (role == ProcessRole.Protected || fresh || !WantsAnyChange(role))) continue;
                rec = Capture(pm, p, role, inherited);
                if (rec is null) { _unreachable.Add(p.Key); continue; }
                // A child that did not inherit anything from its parent is only taken on when the policy wants to change it.
                if (inherited is not null && !IsApplied(rec)
                    && (role == ProcessRole.Protected || fresh || !WantsAnyChange(role))) continue;
                records[p.Key] = rec;
                changed = true;
            }
            // Capture can be skipped for a known record, so an earlier failure still stops further
            // attempts here.
            if (_unreachable.Contains(p.Key)) continue;
            // The role is refreshed even for untouchable processes, so the record reflects the
            // current classification.
            rec.Role = role;
            if (untouchable) continue;

            // A protected process is moved back to its originals; a fresh one keeps its applied
            // values, which leaves it unchanged.
            var want = role == ProcessRole.Protected
                ? Desired.Original
                : fresh
                    ? new(rec.AppliedPriority, rec.AppliedThrottle, rec.AppliedMemoryPriority)
                    : Decide(role, rec);

            // Nothing is queued when the wanted values already equal those applied, so a steady
            // state costs no writes and no checkpoint.
            if (want.Priority == rec.AppliedPriority && want.Throttle == rec.AppliedThrottle && want.MemoryPriority == rec.AppliedMemoryPriority)
                continue;
            work.Add((rec, want));
        }

        foreach (var (rec, want) in work)
        {
            // The state records the change before it is made, so a crash between the call and the checkpoint still leaves a way back.
            if (want.Priority is { } p) rec.AppliedPriority = p;
            // A throttle is only recorded when the original mask could be read, since applying and
            // undoing both need that baseline.
            if (want.Throttle is { } t && rec.OriginalThrottle is not null) rec.AppliedThrottle = t;
            if (want.MemoryPriority is { } memory) rec.AppliedMemoryPriority = memory;
        }

        // The first checkpoint also covers records that only appeared or vanished, even when no
        // process is changed this cycle.
        if (changed || work.Count > 0)
        {
            st.Records = records.Values.ToList();
            entry.SetState(st);
            ctx.Checkpoint();
        }
        if (work.Count == 0) return;

        var newlyThrottled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rec, want) in work)
        {
            // A process that failed any part of the change is not tried again while it lives; its
            // record still holds whatever was applied.
            bool applied = ApplyOne(pm, rec, want);
            if (!applied) _unreachable.Add(rec.Key);

            // Each throttled name is announced once until the next revert, and only once its
            // writes succeeded.
            if (applied && (want.Throttle is ThrottleState.EcoQos || want.Priority is ProcessPriority.BelowNormal))
            {
                if (_announced.Add(rec.Name)) newlyThrottled.Add(rec.Name);
            }
            // Success is reported only when the applied priority still matches after the write,
            // since a failed write can clear it.
            if (rec.Role == ProcessRole.Game && want.Priority is not null && rec.AppliedPriority == want.Priority)
                ctx.Log.Add(ActivityLevel.Success, "act.process.gameboost", rec.Name, want.Priority);
        }

        // A second checkpoint follows because a failed write can clear applied values recorded
        // before the call.
        st.Records = records.Values.ToList();
        entry.SetState(st);
        ctx.Checkpoint();

        if (newlyThrottled.Count > 0) ctx.Log.Add(ActivityLevel.Info, "act.process.throttled", newlyThrottled.Count);
    }

    private static bool IsNew(ProcessEntry p, DateTimeOffset now)
    {
        // Zero or negative creation times cannot be read, so such a process is never treated as
        // new.
        if (p.CreateTimeTicks <= 0) return false;
        try
        {
            var created = DateTimeOffset.FromFileTime(p.CreateTimeTicks);
            // The grace is 20 seconds; a creation time more than 5 seconds ahead of the clock is
            // not counted as new either. A process created 12 seconds ago is still new.
            return now - created < NewProcessGrace && created <= now.AddSeconds(5);
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// The record of the parent that passed its lowered priority on to this child, if the parent is still running or exited recently.
    private Record? InheritedFrom(ProcessEntry child, IReadOnlyDictionary<int, ProcessEntry> byPid, IReadOnlyDictionary<ProcessKey, Record> records)
    {
        // The parent must not be newer than the child; a newer process with a reused pid is not
        // taken as the parent.
        if (byPid.TryGetValue(child.ParentPid, out var parent) && parent.CreateTimeTicks <= child.CreateTimeTicks)
        {
            return records.TryGetValue(parent.Key, out var rec) && PassesOnPriority(rec) ? rec : null;
        }
        // With the parent gone, a recently dead record with the same pid created no later than the
        // child is used instead.
        foreach (var (key, (gone, _)) in _recentlyDead)
        {
            if (key.Pid == child.ParentPid && key.CreateTimeTicks <= child.CreateTimeTicks && PassesOnPriority(gone)) return gone;
        }
        return null;
    }

    /// <summary>
    /// Only lowered priorities are traced through to children; raised ones are not.
    /// </summary>
    private static bool PassesOnPriority(Record r) => r.AppliedPriority is ProcessPriority.BelowNormal or ProcessPriority.Idle;

    /// Reads the current state of a process. When it matches what its parent was given, the parent's originals are taken over instead.
    private static Record? Capture(IProcessManager pm, ProcessEntry p, ProcessRole role, Record? parent)
    {
        var priority = pm.TryGetPriority(p.Key);
        if (priority is null) return null;
        var rec = new Record
        {
            Pid = p.Pid, CreateTimeTicks = p.CreateTimeTicks, Name = p.Name,
            OriginalPriority = priority,
            OriginalThrottle = pm.TryGetThrottle(p.Key),
            OriginalMemoryPriority = pm.TryGetMemoryPriority(p.Key),
            Role = role
        };
        // The child's current priority equals what was applied to the parent, so the child is
        // marked as lowered too and the parent's original becomes its baseline.
        if (parent is not null && parent.AppliedPriority is { } lowered && lowered == priority)
        {
            rec.OriginalPriority = parent.OriginalPriority;
            rec.AppliedPriority = priority;
            rec.Inherited = true;
        }
        // The memory priority is taken over the same way, but only when the priority was inherited too.
        if (parent?.AppliedMemoryPriority is { } parentMemory && rec.OriginalMemoryPriority == parentMemory && rec.AppliedPriority is not null)
        {
            rec.OriginalMemoryPriority = parent.OriginalMemoryPriority;
            rec.AppliedMemoryPriority = parentMemory;
        }
        return rec;
    }

    private bool WantsAnyChange(ProcessRole role) => role switch
    {
        ProcessRole.Game      => _options.GamePriority is not null || _options.GameHighQos,
        ProcessRole.Boosted   => true,
        ProcessRole.Foreground=> _options.BoostForeground
                                 || (!_options.RestoreForegroundApp && ThrottlesBackground),
        ProcessRole.Background=> ThrottlesBackground,
        _                     => false
    };

    /// <summary>
    /// Any of the three background options makes background processes a target.
    /// </summary>
    private bool ThrottlesBackground => _options.ThrottleBackground || _options.LowerBackgroundPriority || _options.LowerBackgroundMemoryPriority;

    /// Only values still at their defaults are changed; anything raised or lowered by someone else is left as found.
    private Desired Decide(ProcessRole role, Record rec)
    {
        // Each value counts as default only when its original was read and equals the default; an
        // unread value is never changed.
        bool normal = rec.OriginalPriority == ProcessPriority.Normal;
        bool free = rec.OriginalThrottle is { Kind: ThrottleState.SystemManaged };
        bool memoryNormal = rec.OriginalMemoryPriority == MemoryPriorityNormal;
        return role switch
        {
            ProcessRole.Game => new(
                _options.GamePriority is { } want && normal ? want : null,
                _options.GameHighQos && free ? ThrottleState.HighQos : null,
                null),
            ProcessRole.Boosted => new(
                normal ? ProcessPriority.AboveNormal : null,
                free ? ThrottleState.HighQos : null,
                null),

            // BoostForeground raises the foreground app; without RestoreForegroundApp it is treated like a background app.
            ProcessRole.Foreground when _options.BoostForeground => new(
                normal ? ProcessPriority.AboveNormal : null,
                null,
                null),
            ProcessRole.Foreground when _options.RestoreForegroundApp => Desired.Original,

            ProcessRole.Foreground or ProcessRole.Background when rec.OriginalPriority is ProcessPriority.AboveNormal or ProcessPriority.High => Desired.Original,
            ProcessRole.Foreground or ProcessRole.Background => new(
                _options.LowerBackgroundPriority && normal ? ProcessPriority.BelowNormal : null,
                _options.ThrottleBackground && free ? ThrottleState.EcoQos : null,
                _options.LowerBackgroundMemoryPriority && memoryNormal ? MemoryPriorityLow : null),
            _ => Desired.Original
        };
    }

    /// <summary>
    /// A null field means that value should be at its original; Original is all nulls and puts back
    /// everything applied.
    /// </summary>
    private readonly record struct Desired(ProcessPriority? Priority, ThrottleState? Throttle, int? MemoryPriority)
    {
        public static readonly Desired Original = new(null, null, null);
    }

    private static bool ApplyOne(IProcessManager pm, Record rec, Desired want)
    {
        var key = rec.Key;
        bool ok = true;

        // The current value is read before every write, so a value already equal to the target is
        // not written again.
        var p = pm.TryGetPriority(key);
        if (want.Priority is { } target)
        {
            // When the write fails but the process is still at its original, nothing was applied
            // and the applied value is cleared.
            if (p != target)
            {
                if (pm.TrySetPriority(key, target))
                {
                    // Written directly from here on, no longer only inherited.
                    rec.Inherited = false;
                }
                else { ok = false; if (p == rec.OriginalPriority) rec.AppliedPriority = null; }
            }
        }
        else if (rec.AppliedPriority is { } lastApplied)
        {
            // A value another party changed after this tweak set it is left as found and no longer
            // undone.
            if (p is null) { if (!pm.IsAlive(key)) rec.AppliedPriority = null; else ok = false; }
            else if (p != lastApplied && p != rec.OriginalPriority) rec.AppliedPriority = null;
            else if (p == rec.OriginalPriority || pm.TrySetPriority(key, rec.OriginalPriority ?? ProcessPriority.Normal)) rec.AppliedPriority = null;
            else ok = false;
        }

        var t = pm.TryGetThrottle(key);
        if (want.Throttle is { } wantState)
        {
            if (rec.OriginalThrottle is { } baseline)
            {
                // The original mask is the baseline the wanted state is combined with.
                if (t is null || t.Value.Kind != wantState)
                {
                    if (!pm.TrySetThrottle(key, baseline.With(wantState))) { ok = false; if (t == rec.OriginalThrottle) rec.AppliedThrottle = null; }
                }
            }
        }
        else if (rec.AppliedThrottle is { } held)
        {
            if (t is null) { if (!pm.IsAlive(key)) rec.AppliedThrottle = null; else ok = false; }
            else if (t.Value.Kind != held && t != rec.OriginalThrottle) rec.AppliedThrottle = null;
            else if (t == rec.OriginalThrottle || pm.TrySetThrottle(key, rec.OriginalThrottle ?? ThrottleMasks.SystemDefault)) rec.AppliedThrottle = null;
            else ok = false;
        }

        var m = pm.TryGetMemoryPriority(key);
        if (want.MemoryPriority is { } memory)
        {
            if (m != memory && !pm.TrySetMemoryPriority(key, memory))
            {
                ok = false;
                // Nothing was changed, so there is nothing to undo later.
                if (m == rec.OriginalMemoryPriority) rec.AppliedMemoryPriority = null;
            }
        }
        else if (rec.AppliedMemoryPriority is { } heldMemory)
        {
            if (m is null) { if (!pm.IsAlive(key)) rec.AppliedMemoryPriority = null; else ok = false; }
            else if (m != heldMemory && m != rec.OriginalMemoryPriority) rec.AppliedMemoryPriority = null;
            else if (m == rec.OriginalMemoryPriority || pm.TrySetMemoryPriority(key, rec.OriginalMemoryPriority ?? MemoryPriorityNormal)) rec.AppliedMemoryPriority = null;
            else ok = false;
        }
        return ok;
    }

    public void Revert(JournalEntry entry, TweakContext ctx)
    {
        var pm = ctx.Platform.Processes;
        var st = entry.GetState<State>();
        var lost = new List<Record>();
        var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Revert builds its own filter, so it runs without a classifier and never touches core or
        // anti-cheat processes or pids 4 and below.
        var live = pm.Snapshot()
            .Where(p => p.SessionId == pm.CurrentSessionId && p.Pid > 4
                        && !ProcessLists.WindowsCore.Contains(p.Name.ToLowerInvariant())
                        && !ProcessLists.AntiCheat.Contains(p.Name.ToLowerInvariant()))
            .Select(p => p.Key)
            .ToHashSet();

        foreach (var rec in st.Records)
        {
            // Records that applied nothing, or whose process is no longer present, need no action.
            if (!(IsApplied(rec) && live.Contains(rec.Key))) continue;
            ApplyOne(pm, rec, Desired.Original);
            if (!IsApplied(rec) || !pm.IsAlive(rec.Key))
                restored.Add(rec.Name);      // Put back, or gone.
            else if (rec.Inherited || pm.TryGetPriority(rec.Key) is null)
                ctx.Log.Add(ActivityLevel.Warning, "act.process.unreachable", rec.Name);
            else
                lost.Add(rec);
        }

        _announced.Clear();   // A later session announces the same names again.
        // A name counts as restored only if no process of that name was lost.
        restored.ExceptWith(lost.Select(r => r.Name));
        if (restored.Count > 0) ctx.Log.Add(ActivityLevel.Info, "act.process.restored", restored.Count);

        if (lost.Count > 0)
        {
            // Only the lost records stay in the state, so a later revert retries just those.
            st.Records = lost;
            entry.SetState(st);
            int apps = Apps(lost.Select(r => r.Name));
            throw new TweakFailedException($"{apps} app(s) could not be restored", $"err.process.restore:{apps}");
        }
    }

    public TweakSummary Summarize(JournalEntry entry)
    {
        var st = entry.GetState<State>();
        var throttled = st.Records.Where(r => r.AppliedThrottle == ThrottleState.EcoQos || r.AppliedPriority == ProcessPriority.BelowNormal).ToList();
        var raised = st.Records.Count(r => r.AppliedPriority is ProcessPriority.AboveNormal or ProcessPriority.High);
        // Throttled names are lowercased, made distinct and sorted ordinally, so the joined list
        // is stable across runs.
        return new TweakSummary(throttled.Count, raised, 0, 0, null, 0, 0L, "", string.Join('|', throttled.Select(r => r.Name.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal)));
    }

    private static int Apps(IEnumerable<string> names) => names.Distinct(StringComparer.OrdinalIgnoreCase).Count();
}
