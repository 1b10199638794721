using System.Runtime.CompilerServices;
using BrileTia.Core.Abstractions;

namespace BrileTia.Core.Processes;

public sealed record ClassificationContext(
    int SessionId,
    int SelfPid,
    IReadOnlySet<string> ProtectedNames,
    IReadOnlySet<ProcessKey> GameKeys,
    IReadOnlySet<string> BoostedNames,
    int? ForegroundPid);

public static class ProcessClassifier
{
    public static IReadOnlyDictionary<ProcessKey, ProcessRole> Classify(
        IReadOnlyList<ProcessEntry> processes, ClassificationContext ctx)
    {
        var result = new Dictionary<ProcessKey, ProcessRole>(processes.Count);
        var relatives = GameRelatives(processes, ctx.GameKeys);

        IReadOnlySet<int>? fgTree = null;
        if (ctx.ForegroundPid is { } fgPid)
        {
            var fgProc = processes.FirstOrDefault(p => p.Pid == fgPid);
            // A foreground explorer.exe does not pull its children into Foreground, since every
            // program started from the shell descends from it.
            if (fgProc is not null && !string.Equals(fgProc.Name, "explorer.exe", StringComparison.OrdinalIgnoreCase))
                fgTree = Descendants(processes, fgPid);
        }
        foreach (var p in processes)
        {
            var role = ClassifyOne(p, ctx, relatives);
            // Foreground descendants are promoted only from Background; Game, Protected, Boosted
            // and Ignored roles win over them.
            if (role == ProcessRole.Background && fgTree is not null && fgTree.Contains(p.Pid))
                role = ProcessRole.Foreground;
            result[p.Key] = role;
        }
        return result;
    }

    /// <summary>The foreground process's descendants, found through the parent chain (process shells and the like).</summary>
    public static IReadOnlySet<int> Descendants(IReadOnlyList<ProcessEntry> processes, int rootPid)
    {
        var set = new HashSet<int>();
        var root = processes.FirstOrDefault(p => p.Pid == rootPid);
        if (root is null) return set;

        var queue = new Queue<ProcessEntry>([root]);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // Guards against PID reuse: a process started before its parent was created is not a descendant of the original parent.
            foreach (var p in processes)
            {
                // Because rootPid is excluded, the root itself never appears in the set, even when
                // a parent chain loops back to it.
                if (p.ParentPid == cur.Pid && p.CreateTimeTicks >= cur.CreateTimeTicks
                                           && p.Pid != rootPid && set.Add(p.Pid))
                    queue.Enqueue(p);
            }
        }
        return set;
    }

    public static ProcessRole ClassifyOne(ProcessEntry p, ClassificationContext ctx,
        IReadOnlySet<int>? gameRelatives = null)
    {
        // Pids 0 to 4 are system processes and are never touched, whatever lists they appear on.
        if (p.Pid <= 4) return ProcessRole.Ignored;
        if (p.SessionId != ctx.SessionId) return ProcessRole.Ignored;
        if (p.Pid == ctx.SelfPid) return ProcessRole.Ignored;

        // Game is matched by key rather than name, so another instance with the same executable
        // name is not treated as the game.
        if (ctx.GameKeys.Contains(p.Key)) return ProcessRole.Game;

        var nameLower = p.Name.ToLowerInvariant();
        // Names on the AntiCheat or WindowsCore lists are never Boosted even if the user listed
        // them; they continue to the later checks instead.
        if (ctx.BoostedNames.Contains(nameLower)
            && !ProcessLists.AntiCheat.Contains(nameLower)
            && !ProcessLists.WindowsCore.Contains(nameLower))
            return ProcessRole.Boosted;

        if (ctx.ProtectedNames.Contains(nameLower)) return ProcessRole.Protected;

        // The PresentMon capture tool is strict: throttled while capturing, it skews the samples.
        if (nameLower.StartsWith("presentmon", StringComparison.Ordinal)) return ProcessRole.Protected;

        if (gameRelatives is not null && gameRelatives.Contains(p.Pid))
            return ProcessRole.Protected;

        if (ctx.ForegroundPid is { } fg && fg == p.Pid)
            return ProcessRole.Foreground;

        return ProcessRole.Background;
    }

    /// <summary>
    /// The PIDs of the game processes' ancestors (system processes left out, guarded against reversed creation times and cycles) and descendants. The games themselves are left out.
    /// </summary>
    public static IReadOnlySet<int> GameRelatives(
        IReadOnlyList<ProcessEntry> processes, IReadOnlySet<ProcessKey> gameKeys)
    {
        var result = new HashSet<int>();
        if (gameKeys.Count == 0) return result;

        var byPid = new Dictionary<int, ProcessEntry>(processes.Count);
        foreach (var p in processes) byPid[p.Pid] = p;

        foreach (var game in processes.Where(p => gameKeys.Contains(p.Key)))
        {
            // 1) Ancestors, up to 8 levels.
            var cur = game;
            for (var i = 0; i < 8; i++)
            {
                // The ancestor walk stops at system pids and after 8 steps, so shells high up the
                // chain are not all protected.
                if (!byPid.TryGetValue(cur.ParentPid, out var par) || par.Pid <= 4) break;
                if (par.CreateTimeTicks > cur.CreateTimeTicks) break;   // PID reuse guard
                // A pid already present ends the walk, which breaks parent cycles and avoids
                // re-walking ancestry shared by two game processes.
                if (!result.Add(par.Pid)) break;                        // cycle/duplicate guard
                cur = par;
            }
            // 2) Descendants; a process started before its parent was created is a reused PID, so it is left out.
            var queue = new Queue<ProcessEntry>([game]);
            var visited = new HashSet<int> { game.Pid };
            while (queue.Count > 0)
            {
                var cp = queue.Dequeue();
                foreach (var c in processes)
                {
                    if (c.ParentPid == cp.Pid && c.CreateTimeTicks >= cp.CreateTimeTicks && visited.Add(c.Pid))
                    {
                        result.Add(c.Pid);
                        queue.Enqueue(c);
                    }
                }
            }
        }

        // Game pids are removed last because one game process can be a relative of another; they
        // keep the Game role instead.
        foreach (var key in gameKeys) result.Remove(key.Pid);
        return result;
    }
}
