using BrileTia.Core.Diagnostics;
using BrileTia.Core.Engine;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Tweaks;

/// <summary>
/// Closes the close-list apps of this session gracefully, once, when the mode switches on; never
/// a protected name, a detected game or this app.
/// </summary>
public sealed class CloseAppsAction : IModeAction
{
    private readonly IReadOnlySet<string> _names;
    private readonly IReadOnlySet<string> _protected;

    public CloseAppsAction(IReadOnlyList<string> closeList, IReadOnlySet<string> protectedNames)
    {
        _names = new HashSet<string>(closeList.Select(ProcessLists.NormalizeUserEntry).Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
        _protected = protectedNames;
    }

    public string Id => "apps.close";
    public bool RequiresAdmin => false;

    public void Run(TweakContext ctx)
    {
        var pm = ctx.Platform.Processes;
        var games = ctx.Games.CurrentGames;
        var closed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ctx.Snapshot())
        {
            var name = p.Name.ToLowerInvariant();
            if (!_names.Contains(name) || _protected.Contains(name) || ProcessLists.WindowsCore.Contains(name)
                || p.SessionId != pm.CurrentSessionId || p.Pid == pm.CurrentProcessId || p.Pid <= 4
                || games.Contains(p.Key))
                continue;
            // A name counts as closed when at least one of its processes accepted the request.
            closed[name] = closed.GetValueOrDefault(name) | pm.TryCloseGracefully(p.Key);
        }
        foreach (var (name, ok) in closed)
            ctx.Log.Add(ok ? ActivityLevel.Info : ActivityLevel.Warning, ok ? "act.apps.closed" : "act.apps.noclose", name);
    }
}
