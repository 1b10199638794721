/*
 * Applies a mode's tweaks while keeping a persisted journal, so that every applied change can be
 * undone later, including by the next launch after a crash. Activate saves a journal in the
 * Applying state and then handles each tweak in turn: Prepare, persist the entry, Commit, then
 * persist again. RevertCore undoes the tweaks in reverse order and deletes the journal, or keeps
 * only the entries that failed. Recover, Activate, Deactivate and Tick all run under one lock. The
 * UI reads an immutable EngineState snapshot without taking that lock. TweakFactory rebuilds
 * tweaks from journal entries for recovery, and TweakContext gives each tweak the platform plus a
 * checkpoint that saves the journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Modes;
using BrileTia.Core.Tweaks;

namespace BrileTia.Core.Engine
{
    /// <summary>Immutable snapshot handed to the UI. Changes and restores produce a NEW one.</summary>
    public sealed record EngineState(
        ModeId ActiveMode,
        DateTimeOffset? ActivatedAt,
        string Reason,
        TweakSummary Summary,
        IReadOnlyList<string> Notes,
        int PendingRestoreCount);

    public sealed class ModeEngine
    {
        private readonly PlatformServices _platform;
        private readonly IJournalStore _store;
        private readonly IActivityLog _log;
        private readonly IGameTracker _games;
        private readonly Func<ModeId, ModePlan> _planFactory;
        /// <summary>
        /// Serializes every operation that touches _journal, _applied or _notes.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Null means nothing is applied or pending. When it is set, its Status separates Applying,
        /// Active and Reverting.
        /// </summary>
        private Journal? _journal;
        /// <summary>
        /// Tweak/entry pairs in the order they were applied, kept in step with _journal.Entries so
        /// a revert can walk them backwards.
        /// </summary>
        private readonly List<(ITweak Tweak, JournalEntry Entry)> _applied = new();
        private IReadOnlyList<string> _notes = Array.Empty<string>();
        /// <summary>
        /// Starts as a Normal snapshot, so State is valid before any call is made.
        /// </summary>
        private EngineState _published = new(ModeId.Normal, null, "", TweakSummary.Empty, Array.Empty<string>(), 0);

        public ModeEngine(PlatformServices platform, IJournalStore store, IActivityLog log, IGameTracker games, Func<ModeId, ModePlan> planFactory)
        {
            _platform = platform;
            _store = store;
            _log = log;
            _games = games;
            _planFactory = planFactory;
        }

        public event Action<EngineState>? StateChanged;
        public event Action<bool>? JournalPresenceChanged;
        /// <summary>
        /// Pairs with the Volatile.Write in Publish, so readers on any thread see a fully built
        /// snapshot without locking.
        /// </summary>
        public EngineState State => Volatile.Read(ref _published);
        public ModeId ActiveMode => State.ActiveMode;

        public bool RecoverIfNeeded()
        {
            EngineState state;
            lock (_gate)
            {
                // The stores return null for an empty journal, so a true result always means there
                // were entries to revert.
                var found = _store.Load();
                if (found == null)
                {
                    return false;   // nothing was applied, so nothing to publish — skip the no-op notification
                }
                _log.Add(ActivityLevel.Warning, "act.engine.recovering", found.Mode);   // as soon as found, not after revert
                _journal = found;
                _applied.Clear();
                foreach (var entry in found.Entries)
                {
                    // Each tweak is rebuilt only from its entry. Unknown ids become a
                    // RejectedTweak whose revert just logs.
                    _applied.Add((TweakFactory.ForRevert(entry), entry));
                }
                RevertCore("recovery", urgent: false);
                // The snapshot is captured inside the lock, but the event at the next step is
                // raised only after the lock is released.
                state = Publish();
            }
            StateChanged?.Invoke(state);
            return true;
        }

        public EngineState Activate(ModeId mode, string reason)
        {
            lock (_gate)
            {
                // Switching modes first reverts the current one. If any of its entries fail to
                // revert, _journal stays set and the check below blocks the new mode.
                if (_journal != null)
                {
                    RevertCore("switch", urgent: false);
                }
                if (_journal != null)
                {
                    _log.Add(ActivityLevel.Error, "act.engine.blocked");
                    return PublishAndRaise();
                }
                // Normal has no plan: the revert above is the whole job, and no journal is
                // created.
                if (mode == ModeId.Normal)
                {
                    _log.Add(ActivityLevel.Success, "act.engine.normal");
                    _notes = Array.Empty<string>();
                    return PublishAndRaise();
                }
                var plan = _planFactory(mode);
                _notes = plan.Notes;
                // The journal is saved in the Applying state before any tweak runs, so a crash
                // mid-apply leaves a file that recovery will find.
                _journal = new Journal { Mode = mode, Reason = reason, ActivatedAt = _platform.Clock.UtcNow, Status = JournalStatus.Applying };
                // If even this first save fails, nothing has been changed yet, so the activation
                // is dropped entirely.
                if (!Save())
                {
                    _journal = null;
                    _notes = Array.Empty<string>();
                    return PublishAndRaise();
                }
                JournalPresenceChanged?.Invoke(true);   // Restore is enabled here, so it must also appear in the menu
                var ctx = CreateContext(urgent: false);
                foreach (var tweak in plan.Tweaks)
                {
                    if (tweak.RequiresAdmin && !_platform.System.IsElevated)
                    {
                        _log.Add(ActivityLevel.Warning, "act.engine.needadmin", tweak.Id);
                        continue;
                    }
                    try
                    {
                        var entry = tweak.Prepare(ctx);
                        // A null entry means the tweak has nothing to record, and it is skipped.
                        if (entry == null)
                        {
                            continue;
                        }
                        // The entry is persisted before Commit runs, so if the process dies during
                        // Commit, recovery still knows the tweak must be reverted.
                        _journal.Entries.Add(entry);
                        if (!Save())
                        {
                            _journal.Entries.Remove(entry);
                            continue;   // no rollback — revert never runs against an entry the journal doesn't hold
                        }
                        // A pair is added only after its entry is on disk, so _applied never holds
                        // anything the journal lacks.
                        _applied.Add((tweak, entry));

                        try
                        {
                            tweak.Commit(entry, ctx);
                            // Persists whatever state Commit wrote into the entry's StateJson.
                            Save();
                        }
                        catch (Exception ex)
                        {
                            LogFailure(tweak.Id, ex);
                            try
                            {
                                // A failed Commit is undone at once. The entry is dropped only if
                                // that revert succeeds; otherwise it stays journaled for a later
                                // restore.
                                tweak.Revert(entry, ctx);
                                _journal.Entries.Remove(entry);
                                _applied.RemoveAll(a => ReferenceEquals(a.Entry, entry));
                            }
                            catch (Exception ex2)
                            {
                                LogFailure(tweak.Id, ex2);
                            }
                            // Records the outcome either way: the entry removed, or kept for a
                            // later retry.
                            Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches exceptions from Prepare, including a JournalWriteException
                        // raised through a checkpoint. Only this tweak is skipped.
                        LogFailure(tweak.Id, ex);
                    }
                }
                // Actions are not journaled and are never reverted. Unlike tweaks, actions that
                // need admin are skipped without a log line.
                foreach (var action in plan.Actions)
                {
                    if (action.RequiresAdmin && !_platform.System.IsElevated)
                    {
                        continue;
                    }
                    try
                    {
                        action.Run(ctx);
                    }
                    catch (Exception ex)
                    {
                        LogFailure(action.Id, ex);
                    }
                }
                // Only the Active status lets Tick refresh dynamic tweaks.
                _journal.Status = JournalStatus.Active;
                Save();
                _log.Add(ActivityLevel.Success, "act.engine.activated", mode);
                return PublishAndRaise();
            }
        }

        /// <summary>Urgent = crash path: don't resume anything that was only suspended for the game's benefit.</summary>
        public EngineState Deactivate(string reason, bool urgent = false)
        {
            lock (_gate)
            {
                if (_journal == null)
                {
                    // With no journal there is nothing to undo, and no event is raised.
                    return State;
                }
                RevertCore(reason, urgent);
                return PublishAndRaise();
            }
        }

        /// <summary>Foreground watcher only — dynamic tweaks adapt without persisting a thing.</summary>
        public void Tick()
        {
            lock (_gate)
            {
                // Tick does nothing while a mode is Applying or Reverting, or when there is no
                // journal at all.
                if (_journal?.Status != JournalStatus.Active)
                {
                    return;
                }
                var ctx = CreateContext(urgent: false);
                foreach (var pair in _applied)
                {
                    if (pair.Tweak is IDynamicTweak dyn)
                    {
                        try
                        {
                            // No save follows, so any change Refresh makes to an entry stays in
                            // memory until some later save.
                            dyn.Refresh(pair.Entry, ctx);
                        }
                        catch (Exception ex)
                        {
                            LogFailure(pair.Tweak.Id, ex);
                        }
                    }
                }
                // Updates the snapshot but raises no StateChanged event.
                Publish();
            }
        }

        /// <summary>
        /// Focused retry for a restore that left the journal behind.
        /// </summary>
        public EngineState RetryRestore() => Deactivate("retry");

        // ---- inside the gate ----
        private void RevertCore(string reason, bool urgent)
        {
            if (_journal == null)
            {
                return;
            }
            // Reverting is saved first, so a crash mid-revert makes the next launch recover and
            // revert again. This status also makes BuildState report Normal with a pending count.
            _journal.Status = JournalStatus.Reverting;
            Save();

            var ctx = CreateContext(urgent);
            var failed = new List<(ITweak, JournalEntry)>();
            // Undoes tweaks newest first: if A, B and C were applied, the order is C, B, A.
            for (var i = _applied.Count - 1; i >= 0; i--)
            {
                var (tweak, entry) = _applied[i];
                try
                {
                    tweak.Revert(entry, ctx);
                }
                catch (Exception ex)
                {
                    LogFailure(tweak.Id, ex);
                    failed.Add((tweak, entry));
                }
            }
            // Cleared here; any tweaks that failed are put back below.
            _applied.Clear();

            if (failed.Count == 0)
            {
                // Full success removes the journal files, so the next launch finds nothing to
                // recover.
                if (!_store.Delete())
                {
                    // Couldn't remove the file (ACL damage) — an empty journal is what the NEXT launch's recovery
                    // treats as "nothing applied", instead of re-running a no-op journal forever.
                    _journal.Entries = new List<JournalEntry>();
                    Save();
                }
                _journal = null;
                JournalPresenceChanged?.Invoke(false);   // restored for real — take Restore back out of the menu
                _log.Add(ActivityLevel.Success, "act.engine.restored", reason);
            }
            else
            {
                // Reversed before the save so the journal and the in-memory set agree — Retry can then revert
                // exactly what the file holds, in the right order.
                failed.Reverse();
                // Failed pairs were gathered newest first. If A and C fail, failed holds [C, A];
                // the reverse gives [A, C], which is the apply order again.
                _applied.AddRange(failed);
                // Tweaks that reverted successfully drop out of the file, so a retry touches only
                // the ones that are still pending.
                _journal.Entries = failed.Select(t => t.Item2).ToList();
                Save();
                // _journal stays set, which blocks Activate and makes State report the pending
                // count.
                _log.Add(ActivityLevel.Error, "act.engine.partial", failed.Count);
            }
            // Runs on both branches, so the notes never outlive the mode.
            _notes = Array.Empty<string>();
        }

        /// <summary>
        /// A new context is built for each operation, so its cached foreground and process snapshot
        /// never span two operations.
        /// </summary>
        private TweakContext CreateContext(bool urgent) => new(_platform, _log, _games, Checkpoint) { Urgent = urgent };

        /// <summary>
        /// Called BEFORE each mutation and each resume. If this throws, the mutation doesn't happen.
        /// </summary>
        private void Checkpoint()
        {
            // Turns a failed save into an exception, which aborts the tweak before it makes the
            // change it was about to make.
            if (!Save())
            {
                throw new JournalWriteException();
            }
        }

        private bool Save()
        {
            // With no journal there is nothing to persist, so this counts as success and
            // Checkpoint does not throw.
            if (_journal == null)
            {
                return true;
            }
            // Any exception from the store is logged and turned into false. Each caller decides
            // whether that aborts anything.
            try
            {
                _store.Save(_journal);
                return true;
            }
            catch (Exception ex)
            {
                _log.Add(ActivityLevel.Error, "act.engine.journalfailed", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the TweakFailedException reason when there is one, and the plain exception message
        /// otherwise.
        /// </summary>
        private void LogFailure(string id, Exception ex) =>
            _log.Add(ActivityLevel.Error, "act.engine.tweakfailed", id, ex is Tweaks.TweakFailedException f ? f.Reason : ex.Message);

        private EngineState BuildState()
        {
            var total = TweakSummary.Empty;
            // Sums the summaries of the still-applied tweaks. After a partial revert, that means
            // only the tweaks that failed.
            foreach (var (tweak, entry) in _applied)
            {
                try
                {
                    total = total.Add(tweak.Summarize(entry));
                }
                catch (Exception)
                {
                    // A broken Summarize must not take State down with it.
                }
            }
            // Reverting is reported as Normal+pending — the mode isn't in effect anymore.
            if (_journal == null)
            {
                return new EngineState(ModeId.Normal, null, "", TweakSummary.Empty, _notes, 0);
            }
            if (_journal.Status == JournalStatus.Reverting)
            {
                // A partial revert reports Normal along with the number of entries still held by
                // the journal.
                return new EngineState(ModeId.Normal, null, _journal.Reason, total, _notes, _journal.Entries.Count);
            }
            // Covers both Applying and Active: the journal's mode is reported as in effect, with
            // nothing pending.
            return new EngineState(_journal.Mode, _journal.ActivatedAt, _journal.Reason, total, _notes, 0);
        }

        private EngineState Publish()
        {
            var state = BuildState();
            Volatile.Write(ref _published, state);
            return state;
        }

        private EngineState PublishAndRaise()
        {
            var state = Publish();
            // When called from Activate or Deactivate, this runs while _gate is still held.
            // Monitor locks are reentrant, so a handler on the same thread can call back in, while
            // other threads wait.
            StateChanged?.Invoke(state);
            return state;
        }
    }

    /// <summary>
    /// Thrown by Checkpoint when the journal cannot be saved.
    /// </summary>
    public sealed class JournalWriteException : Exception
    {
        public JournalWriteException()
            : base("The restore journal could not be written; change skipped.")
        {
        }
    }

    /// <summary>Rebuilds a tweak from its journal entry. Unknown tweak ids are rejected explicitly.</summary>
    public static class TweakFactory
    {
        // The mode argument is irrelevant for Commit/Revert; defaults are cheapest; REJECT UNKNOWN IDS EXPLICITLY.
        public static ITweak ForRevert(JournalEntry entry)
        {
            // An ArgumentException while building a tweak, for example from
            // RegistryDwordTweak.FromEntry, also produces a RejectedTweak.
            try
            {
                return entry.TweakId switch
                {
                    "power.plan" => new PowerPlanTweak(PowerTarget.Unchanged, 100, true),
                    "services.pause" => new ServicePauseTweak(Array.Empty<string>()),
                    "process.policy" => new ProcessPolicyTweak(new ModeOptions(), new HashSet<string>(), null),
                    "process.freeze" => new FreezeTweak(new HashSet<string>(), () => new HashSet<string>(), null),
                    "memory.smartstandby" => new SmartStandbyTweak(keepFreeMb: 1024),
                    "windows.gamemode" or "gamebar.backgroundrecording" => RegistryDwordTweak.FromEntry(entry),
                    _ => new RejectedTweak(entry.TweakId),
                };
            }
            catch (ArgumentException)
            {
                return new RejectedTweak(entry.TweakId);
            }
        }

        /// <summary>
        /// Prepare returns null, so this tweak is never journaled. Its Revert only logs and doesn't
        /// throw, so RevertCore treats it as reverted and drops its entry.
        /// </summary>
        private sealed class RejectedTweak : ITweak
        {
            private readonly string _id;
            public RejectedTweak(string id) => _id = id;
            public string Id => _id;
            public bool RequiresAdmin => false;
            public JournalEntry? Prepare(TweakContext ctx) => null;
            public void Commit(JournalEntry entry, TweakContext ctx) { }
            public void Revert(JournalEntry entry, TweakContext ctx) => ctx.Log.Add(ActivityLevel.Warning, "act.engine.rejected", _id);
            public TweakSummary Summarize(JournalEntry entry) => TweakSummary.Empty;
        }
    }

    /// <summary>Injected into every tweak call — the foreground process is read at most once per context, and <see cref="Urgent"/> is set only on the crash path.</summary>
    public sealed class TweakContext
    {
        /// <summary>
        /// The engine's Checkpoint, which throws JournalWriteException when the save fails.
        /// </summary>
        private readonly Action _checkpoint;
        private IReadOnlyList<ProcessEntry>? _snapshot;
        private ForegroundInfo _foreground;
        /// <summary>
        /// This flag, not _foreground itself, records that the read happened, so the platform is
        /// asked only once even if it returns a default value.
        /// </summary>
        private bool _foregroundRead;

        public TweakContext(PlatformServices platform, IActivityLog log, IGameTracker games, Action checkpoint)
        {
            Platform = platform;
            Log = log;
            Games = games;
            _checkpoint = checkpoint;
        }

        public PlatformServices Platform { get; }
        public IActivityLog Log { get; }
        public IGameTracker Games { get; }
        public bool Urgent { get; init; }

        /// <summary>
        /// The process list is taken on the first call and reused for the rest of the context's
        /// life.
        /// </summary>
        public IReadOnlyList<ProcessEntry> Snapshot() => _snapshot ??= Platform.Processes.Snapshot();

        public ForegroundInfo Foreground()
        {
            if (!_foregroundRead)
            {
                _foreground = Platform.Processes.GetForeground();
                _foregroundRead = true;
            }
            return _foreground;
        }

        /// <summary>Throws a JournalWriteException (via the engine's checkpoint) if the journal can't be written — call before every mutation.</summary>
        public void Checkpoint() => _checkpoint();
    }
}
