/*
 * Switches Windows to a requested power plan or power-mode slider position and later puts the
 * original back. Prepare snapshots the active scheme and slider mode into a State object stored on
 * a journal entry. Commit tries the target, falling back from Ultimate to High performance to the
 * Best performance mode, and records each intended change with a checkpoint before acting, so an
 * interrupted run can still be undone. Revert reads the same State to reactivate the original
 * scheme, delete any scheme it created and restore the slider. CleanupOrphans is a separate static
 * pass that deletes leftover temporary plans.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Modes;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// Power target. If Windows does not expose/create a scheme, try the next lower target.
/// </summary>
public sealed class PowerPlanTweak : ITweak
{
    private readonly PowerTarget _target;
    private readonly int _efficiencyMaxPercent;
    private readonly bool _allowCoreUnparking;

    public PowerPlanTweak(PowerTarget target, int efficiencyMaxPercent = 100, bool allowCoreUnparking = true)
    {
        _target = target;
        // Keeps the Efficiency cap within 50–100, so 30 becomes 50 and 150 becomes 100.
        _efficiencyMaxPercent = Math.Clamp(efficiencyMaxPercent, 50, 100);
        _allowCoreUnparking = allowCoreUnparking;
    }

    public string Id => "power.plan";
    public bool RequiresAdmin => false;

    public PowerTarget Target => _target;
    public bool AllowsCoreUnparking => _allowCoreUnparking;

    public JournalEntry? Prepare(TweakContext ctx)
    {
        // Balanced needs no change, so no journal entry is produced.
        if (_target == PowerTarget.Balanced) return null;
        var p = ctx.Platform.Power;
        var mode = p.GetPowerMode();
        var state = new State
        {
            OriginalScheme = p.GetActiveScheme(),
            OriginalModeAc = mode?.Ac, OriginalModeDc = mode?.Dc,
            SingleSlot = mode?.SingleSlot ?? false,
            SlotIsBattery = ctx.Platform.System.IsOnBattery
        };
        // Commit dereferences OriginalScheme without a check, so an entry is only created when the
        // active scheme could be read.
        if (state.OriginalScheme is null) { ctx.Log.Add(ActivityLevel.Warning, "act.power.unavailable"); return null; }
        var e = new JournalEntry { TweakId = Id, CreatedAt = ctx.Platform.Clock.UtcNow };
        e.SetState(state); return e;
    }

    public void Commit(JournalEntry entry, TweakContext ctx)
    {
        var state = entry.GetState<State>(); var power = ctx.Platform.Power; var original = state.OriginalScheme!.Value;
        var notes = new List<string>();

        switch (_target)
        {
            case PowerTarget.BestPerformanceMode:
                if (TryMode(PowerGuids.ModeBestPerformance)) notes.Add("Best performance");
                break;
            case PowerTarget.Performance:
                // The non-short-circuit & makes every write run even after one fails, and any
                // failure makes configure return false, so the copy is removed. With core
                // unparking disabled, the first term is true and the core-parking write is
                // skipped.
                if (CreateAndActivate(original, PowerGuids.BrileTiaPerformance, "BrileTiaBoost Performance (temporary)", id =>
                    (!_allowCoreUnparking || power.WriteValue(id, PowerGuids.SubProcessor, PowerGuids.CoreParkingMinCores, 100)) &
                    power.WriteValue(id, PowerGuids.SubProcessor, PowerGuids.ProcessorEnergyPerformancePreference, 0) &
                    power.WriteValue(id, PowerGuids.SubProcessor, PowerGuids.ProcessorBoostMode, 2))) notes.Add("BrileTiaBoost Performance");
                break;
            case PowerTarget.HighPerformance:
                if (ActivateBuiltIn(PowerGuids.HighPerformance, "High performance")) notes.Add("High performance");
                else if (TryMode(PowerGuids.ModeBestPerformance)) notes.Add("Best performance");
                break;
            case PowerTarget.UltimatePerformance:
                if (CreateAndActivate(PowerGuids.UltimatePerformanceTemplate, PowerGuids.BrileTiaUltimate, "BrileTiaBoost Ultimate Performance (temporary)", null))
                    notes.Add("Ultimate Performance");
                else if (ActivateBuiltIn(PowerGuids.HighPerformance, "High performance")) notes.Add("High performance");
                else if (TryMode(PowerGuids.ModeBestPerformance)) notes.Add("Best performance");
                break;
            case PowerTarget.Efficiency:
                // The same percentage is written as both values of the processor maximum state.
                uint max = (uint)_efficiencyMaxPercent;
                if (CreateAndActivate(original, PowerGuids.BrileTiaEfficiency, "BrileTiaBoost Eco (temporary)", id =>
                    power.WriteValue(id, PowerGuids.SubProcessor, PowerGuids.ProcessorBoostMode, 0, 0) &
                    power.WriteValue(id, PowerGuids.SubProcessor, PowerGuids.ProcessorMaxState, max, max))) notes.Add("BrileTiaBoost Eco");
                break;
        }

        // Reaching here with no notes means every attempt, including the fallbacks, returned
        // false.
        if (notes.Count == 0) throw new TweakFailedException("No power change was possible on this PC", "err.power.nochange");
        state.AppliedName = string.Join(" + ", notes);
        entry.SetState(state);
        ctx.Log.Add(ActivityLevel.Info, "act.power.switched", state.AppliedName);

        // Tries an Overlay "power slider" position. The result is visible via GetPowerMode.
        bool TryMode(Guid mode, bool battery = false)
        {
            // A null AC mode from Prepare means no slider was read, so there is nothing to set or
            // restore.
            if (state.OriginalModeAc is null) return false;
            // A single slot that currently belongs to battery power cannot be used for an AC-only
            // request.
            if (state.SingleSlot && state.SlotIsBattery && !battery) return false;
            bool usesDc = battery && (state.OriginalModeDc is not null || state.SingleSlot);
            // If the slider already sits at the target, success is reported without recording
            // AppliedMode, so Revert leaves the slider alone.
            if (state.OriginalModeAc == mode && (!usesDc || state.OriginalModeDc == mode || state.SingleSlot)) return true;
            // The intended mode is journaled and checkpointed before the change, so a crash after
            // SetPowerMode still leaves enough state to revert.
            state.AppliedModeAc = mode; state.AppliedModeDc = usesDc && !state.SingleSlot ? mode : null; entry.SetState(state); ctx.Checkpoint();
            if (ctx.Platform.Power.SetPowerMode(new PowerModeState(
                mode,
                usesDc ? mode : null,
                state.SingleSlot))) return true;

            // The set failed, so the original position is written back and the applied fields are
            // cleared, leaving nothing for Revert.
            var originalMode = state.OriginalModeAc.Value;
            ctx.Platform.Power.SetPowerMode(new PowerModeState(
                originalMode,
                state.SingleSlot ? originalMode : state.AppliedModeDc is null ? null : state.OriginalModeDc,
                state.SingleSlot));
            state.AppliedModeAc = null;
            state.AppliedModeDc = null;
            entry.SetState(state);
            ctx.Checkpoint();
            return false;
        }

        // Activates a built-in Windows plan; if it is not listed, a temporary copy is created.
        bool ActivateBuiltIn(Guid builtIn, string displayName)
        {
            // The plan is already active, so success is reported and AppliedScheme stays null.
            if (original == builtIn) return true;
            if (power.GetSchemes().Any(s => s.Id == builtIn))
            {
                state.AppliedScheme = builtIn; state.CreatedScheme = false;
                entry.SetState(state); ctx.Checkpoint();
                if (power.SetActiveScheme(builtIn)) return true;
                state.AppliedScheme = null; entry.SetState(state); ctx.Checkpoint();
                return false;
            }
            // The built-in plan is not listed, so a temporary copy is made under the BrileTiaUltimate
            // id, which is in BrileTiaPlans and therefore removed on revert.
            return CreateAndActivate(builtIn, PowerGuids.BrileTiaUltimate, "BrileTiaBoost " + displayName + " (temporary)", null);
        }

        // Letting Windows create the plan yields a unique GUID; only then is it applied.
        bool CreateAndActivate(Guid source, Guid destination, string name, Func<Guid, bool>? configure)
        {
            if (power.GetSchemes().Any(s => s.Id == destination))
            {
                // A stale copy under the fixed id is deleted unless it is the active scheme.
                if (power.GetActiveScheme() != destination) power.DeleteScheme(destination);
            }
            // The fixed destination id is recorded before duplicating, so an interrupted run can
            // still be cleaned up through the BrileTiaPlans list.
            state.AppliedScheme = destination; state.CreatedScheme = true; entry.SetState(state); ctx.Checkpoint();
            var actual = power.DuplicateScheme(source, name, destination);
            if (actual is { } id && (configure is null || configure(id)))
            {
                // AppliedScheme is replaced by the id Windows actually returned, which Revert
                // later activates away from and deletes.
                if (power.SetActiveScheme(id)) { state.AppliedScheme = id; entry.SetState(state); return true; }
            }
            // The copy exists but configuring or activating it failed, so the original plan is
            // reactivated and the copy removed.
            if (actual is { } createdId)
            {
                power.SetActiveScheme(original);
                power.DeleteScheme(createdId);
            }
            state.AppliedScheme = null; state.CreatedScheme = false;
            entry.SetState(state); ctx.Checkpoint();
            return false;
        }
    }

    public void Revert(JournalEntry entry, TweakContext ctx)
    {
        var state = entry.GetState<State>(); var power = ctx.Platform.Power;
        var failed = new List<string>();

        if (state.AppliedScheme is { } applied && state.OriginalScheme is { } original)
        {
            var schemes = power.GetSchemes();
            // The scheme is only switched back if it is still the one applied; when the original
            // is no longer listed, Balanced is used instead.
            if (power.GetActiveScheme() == applied)
            {
                var target = schemes.Any(s => s.Id == original) ? original : PowerGuids.Balanced;
                if (!power.SetActiveScheme(target)) failed.Add("scheme");
            }

            // Only delete schemes we created, under the fixed id or the one Windows returned
            if (state.CreatedScheme && power.GetActiveScheme() != applied && schemes.Any(s => s.Id == applied))
            {
                if (!power.DeleteScheme(applied)) failed.Add("delete");
            }
        }

        // The slider is only restored when a mode was applied and the original is one of the
        // recognized modes.
        if (state.AppliedModeAc is { } mAc && state.OriginalModeAc is { } oAc && IsKnownMode(oAc))
        {
            // With a single slot, a changed power source means the slot now belongs to the other
            // source, so the restore is reported as failed rather than written.
            if (state.SingleSlot && ctx.Platform.System.IsOnBattery != state.SlotIsBattery)
                failed.Add("mode-waiting-for-power-source");
            else
            {
            var curMode = power.GetPowerMode();
            // AC is restored only when the current value is unknown, still the applied mode or
            // already the original, so a position chosen by the user since then is kept.
            bool restoreAc = curMode is null || curMode.Ac == mAc || curMode.Ac == oAc;
            bool restoreDc = !state.SingleSlot && state.AppliedModeDc is { } mDc && state.OriginalModeDc is { } oDc
                && IsKnownMode(oDc) && (curMode?.Dc is null || curMode.Dc == mDc || curMode.Dc == oDc);
            if (restoreAc || restoreDc)
            {
                // With SingleSlot false, restoreAc true and restoreDc false, this writes (original
                // AC, no DC, false).
                var restore = new PowerModeState(
                    restoreAc ? oAc : curMode!.Ac,
                    state.SingleSlot ? oAc : restoreDc ? state.OriginalModeDc : null,
                    state.SingleSlot);
                if (!power.SetPowerMode(restore)) failed.Add("mode");
            }
            }
        }

        // Every failed step is listed in the exception, so a partial restore shows which parts are
        // left.
        if (failed.Count > 0) throw new TweakFailedException("Power restore incomplete: " + string.Join(",", failed), "err.power.restore:" + string.Join(", ", failed));
        ctx.Log.Add(ActivityLevel.Info, "act.power.restored");
    }

    /// <summary>Removes BrileTiaBoost temporary plans (if any remain). Called at startup.</summary>
    public static int CleanupOrphans(IPowerManager power, IActivityLog log)
    {
        int n = 0;
        // The matching schemes are copied to a list before deletions run.
        foreach (var s in power.GetSchemes().Where(s => PowerGuids.BrileTiaPlans.Contains(s.Id)).ToList())
        {
            // An active temporary plan that cannot be switched to Balanced is skipped, not
            // deleted.
            if (power.GetActiveScheme() == s.Id && !power.SetActiveScheme(PowerGuids.Balanced)) continue;
            if (power.DeleteScheme(s.Id)) n++;
        }
        if (n > 0) log.Add(ActivityLevel.Info, "act.power.orphans", n);
        return n;
    }

    /// <summary>
    /// Mode ids outside this set are not written back by Revert; the fourth id is given as a
    /// literal.
    /// </summary>
    private static bool IsKnownMode(Guid g) => g == PowerGuids.ModeBalanced || g == PowerGuids.ModeBestPerformance ||
        g == PowerGuids.ModeBestEfficiency || g == new Guid("3af9b8d9-7c97-431d-ad78-34a8bfea439f");

    public TweakSummary Summarize(JournalEntry entry)
    {
        var s = entry.GetState<State>();
        // The summary reports a single item labelled with the applied name.
        return new TweakSummary(0, 0, 0, 1, s.AppliedName, 0, 0);
    }

    /// <summary>
    /// Serialized into the journal entry through SetState and read back by GetState, so it carries
    /// everything Commit and Revert share.
    /// </summary>
    public sealed class State
    {
        public Guid? OriginalScheme { get; set; }
        public Guid? OriginalModeAc { get; set; }
        public Guid? OriginalModeDc { get; set; }
        /// <summary>
        /// Set before each scheme change and cleared on failure, so Revert only touches a scheme
        /// that was actually attempted.
        /// </summary>
        public Guid? AppliedScheme { get; set; }
        /// <summary>
        /// Only when true does Revert delete the applied scheme, which keeps built-in plans from
        /// being removed.
        /// </summary>
        public bool CreatedScheme { get; set; }
        public Guid? AppliedModeAc { get; set; }
        public Guid? AppliedModeDc { get; set; }
        /// <summary>
        /// True when the slider reports a single position instead of separate AC and DC values.
        /// </summary>
        public bool SingleSlot { get; set; }
        /// <summary>
        /// Records which power source the single slot belonged to at Prepare time.
        /// </summary>
        public bool SlotIsBattery { get; set; }
        public string? AppliedName { get; set; }
    }
}
