/*
 * Accumulates counts from tweak operations and keeps frozen and throttled app names as pipe-joined
 * strings. Add merges two summaries by summing the counts and taking the other summary's power
 * plan unless it is null. It also merges each name list, removing duplicates and sorting
 * ordinally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTia.Core.Engine;

public sealed record TweakSummary(
    int ProcessesThrottled = 0,
    int ProcessesBoosted = 0,
    int ServicesPaused = 0,
    int SettingsChanged = 0,
    string? PowerPlan = null,
    int ProcessesFrozen = 0,
    long FrozenBytes = 0,
    string FrozenNames = "",
    string ThrottledNames = "")
{
    /// <summary>
    /// An empty string yields no names rather than a single empty name.
    /// </summary>
    public IReadOnlyList<string> FrozenNameList => FrozenNames.Length == 0
        ? Array.Empty<string>()
        : FrozenNames.Split('|');

    public int AppsFrozen => FrozenNameList.Count;

    public IReadOnlyList<string> ThrottledNameList => ThrottledNames.Length == 0
        ? Array.Empty<string>()
        : ThrottledNames.Split('|');

    /// <summary>
    /// An app that is both frozen and throttled counts only as frozen: throttled A|B with frozen B
    /// gives 1.
    /// </summary>
    public int AppsThrottled => FrozenNames.Length == 0
        ? ThrottledNameList.Count
        : ThrottledNameList.Except(FrozenNameList).Count();

    public TweakSummary Add(TweakSummary o) => new(
        ProcessesThrottled + o.ProcessesThrottled,
        ProcessesBoosted + o.ProcessesBoosted,
        ServicesPaused + o.ServicesPaused,
        SettingsChanged + o.SettingsChanged,
        o.PowerPlan ?? PowerPlan,
        ProcessesFrozen + o.ProcessesFrozen,
        FrozenBytes + o.FrozenBytes,
        string.Join('|', FrozenNameList.Concat(o.FrozenNameList).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
        string.Join('|', ThrottledNameList.Concat(o.ThrottledNameList).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)));

    /// <summary>
    /// Identity for Add: zero counts, no plan and no names.
    /// </summary>
    public static readonly TweakSummary Empty = new();
}
