using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// While the mode is on, purges the standby list when free memory falls under the threshold, at
/// most once a minute. A purge cannot be undone, so there is nothing to revert.
/// </summary>
public sealed class SmartStandbyTweak : IDynamicTweak
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(1);

    private readonly long _keepFreeBytes;
    private DateTimeOffset? _lastPurge;

    public SmartStandbyTweak(int keepFreeMb) => _keepFreeBytes = keepFreeMb * (1L << 20);

    public string Id => "memory.smartstandby";
    public bool RequiresAdmin => true;

    public JournalEntry? Prepare(TweakContext ctx) => new() { TweakId = Id, CreatedAt = ctx.Platform.Clock.UtcNow };

    public void Commit(JournalEntry entry, TweakContext ctx) => Refresh(entry, ctx);

    public void Refresh(JournalEntry entry, TweakContext ctx)
    {
        var memory = ctx.Platform.Memory;
        var now = ctx.Platform.Clock.UtcNow;
        // A count that could not be read never triggers a purge.
        if (memory.GetFreeAndZeroBytes() is not { } free || free >= _keepFreeBytes) return;
        if (now - _lastPurge < MinInterval) return;
        _lastPurge = now;
        if (!memory.PurgeStandbyList())
        {
            ctx.Log.Add(ActivityLevel.Warning, "act.memory.purgefailed");
            return;
        }
        var gained = (memory.GetFreeAndZeroBytes() ?? free) - free;
        ctx.Log.Add(ActivityLevel.Success, "act.memory.purged", Math.Max(0, gained) >> 20);
    }

    public void Revert(JournalEntry entry, TweakContext ctx) { }

    public TweakSummary Summarize(JournalEntry entry) => TweakSummary.Empty;
}
