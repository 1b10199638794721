using System;
using System.Collections.Generic;
using System.Linq;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// Stops background services for the duration of a mode. Start type is
/// never touched — a service is stopped now and started again later.
/// </summary>
public sealed class ServicePauseTweak : ITweak
{
    /// <summary>Only these are ever touched; everything else in the
    /// field is ignored and never enters the journal.</summary>
    public static readonly IReadOnlySet<string> AllowList =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "WSearch", "SysMain", "DiagTrack", "MapsBroker", "WerSvc", "PcaSvc",
            "wuauserv", "DoSvc", "BITS",
        };

    /// <summary>
    /// Named subsets for callers. Every name in both lists is also on AllowList.
    /// </summary>
    public static readonly IReadOnlyList<string> MaxServices =
        new[] { "WSearch", "DiagTrack", "WerSvc", "PcaSvc", "MapsBroker" };
    public static readonly IReadOnlyList<string> UpdateServices =
        new[] { "wuauserv", "DoSvc", "BITS" };

    public sealed class State
    {
        /// <summary>What we intend to stop.</summary>
        public List<string> Planned { get; set; } = new();
        /// <summary>What Revert starts again.</summary>
        public List<string> Stopped { get; set; } = new();
        /// <summary>What Commit actually stopped.</summary>
        public List<string>? Paused { get; set; }
    }

    private readonly IReadOnlyList<string> _services;
    private static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(2);
    private static readonly System.TimeSpan UrgentTimeout = System.TimeSpan.FromSeconds(1);

    /// <param name="services">The profile's service list. Filtered here
    /// against the allow-list.</param>
    public ServicePauseTweak(IEnumerable<string> services)
    {
        // Names outside AllowList are dropped here and duplicates differing only in case are
        // collapsed, keeping the first spelling.
        _services = services.Where(AllowList.Contains).Distinct(
            System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    public string Id => "services.pause";
    public bool RequiresAdmin => true;

    public JournalEntry? Prepare(TweakContext ctx)
    {
        // A service that can't stop or is disabled is excluded before
        // anything is promised to the journal.
        var planned = new List<string>();
        foreach (var name in _services)
        {
            var info = ctx.Platform.Services.Query(name);
            // A missing, stopped, unstoppable or disabled service is left out, so Revert never
            // starts something that was not running before.
            if (info != null
                && info.State == ServiceRunState.Running
                && info.CanStop
                && info.StartMode != ServiceStartMode.Disabled)
                planned.Add(name);
        }
        // No entry is returned when nothing qualifies, so an empty pause is never journaled.
        if (planned.Count == 0) return null;

        var entry = new JournalEntry { TweakId = Id, CreatedAt = ctx.Platform.Clock.UtcNow };
        // Stopped is pre-filled before Commit runs, so if Commit is interrupted Revert still tries
        // every planned service.
        entry.SetState(new State { Planned = planned, Stopped = new(planned) });
        return entry;
    }

    public void Commit(JournalEntry entry, TweakContext ctx)
    {
        var state = entry.GetState<State>();
        var stopped = new List<string>();
        foreach (var name in state.Planned)
        {
            if (ctx.Platform.Services.Stop(name, Timeout))
            {
                stopped.Add(name);
                ctx.Log.Add(ActivityLevel.Info, "act.service.stopped", name);
            }
            else ctx.Log.Add(ActivityLevel.Warning, "act.service.stopfailed", name);
        }
        // Paused holds only the services that actually stopped and feeds Summarize. Stopped keeps
        // the whole plan, and Revert skips any that are still running.
        state.Paused = stopped;
        state.Stopped = new(state.Planned);
        entry.SetState(state);
    }

    public void Revert(JournalEntry entry, TweakContext ctx)
    {
        var state = entry.GetState<State>();
        var failed = new List<string>();
        // The journal is re-filtered against AllowList, so an edited entry cannot make Revert
        // start any other service.
        foreach (var name in state.Stopped.Where(AllowList.Contains))
        {
            var info = ctx.Platform.Services.Query(name);
            if (info == null) continue; // uninstalled since
            if (info.State == ServiceRunState.StartPending
                || info.State == ServiceRunState.Running)
                continue; // the user (or WU) started it after us
            if (info.StartMode == ServiceStartMode.Disabled) continue;

            // Urgent reverts use the shorter one-second wait.
            if (ctx.Platform.Services.Start(name, ctx.Urgent ? UrgentTimeout : Timeout))
                ctx.Log.Add(ActivityLevel.Info, "act.service.started", name);
            else
                failed.Add(name);
        }
        if (failed.Count > 0)
        {
            // Stopped and Paused are narrowed to the failures, so a retry touches only services
            // that are still down.
            state.Stopped = failed; // record what remains broken
            state.Paused = failed;
            entry.SetState(state);
            throw new TweakFailedException(
                "Could not restart: " + string.Join(", ", failed),
                "err.service.restart:" + System.String.Join(", ", failed));
        }
    }

    public TweakSummary Summarize(JournalEntry entry)
    {
        var state = entry.GetState<State>();
        // For entries from before Commit set Paused, the count falls back to Stopped.
        return new TweakSummary(0, 0, (state.Paused?.Count ?? state.Stopped.Count), 0,
                                null, 0, 0, "", "");
    }
}
