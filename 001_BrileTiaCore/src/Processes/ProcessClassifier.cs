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
        int fg;
        var result = new Dictionary<ProcessKey, ProcessRole>(processes.Count);
        var relatives = GameRelatives(processes, ctx.GameKeys);

        IReadOnlySet<int>? fgTree = null;
        if (ctx.ForegroundPid is { } fgPid)
        {
            fg = fgPid;
            var fgProc = processes.FirstOrDefault(p => p.Pid == fg);
            // A foreground explorer.exe does not pull its children into Foreground, since every
            // program started from the shell descends from it.
            if (fgProc is not null && !string.Equals(fgProc.Name, "explorer.exe", StringComparison.OrdinalIgnoreCase))
                fgTree = Descendants(processes, fg);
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

    /// <summary>부모 체인 기반 포어그라운드 자손 집합 (프로세스 셸 등).</summary>
    public static IReadOnlySet<int> Descendants(IReadOnlyList<ProcessEntry> processes, int rootPid)
    {
        var set = new HashSet<int>();
        var root = processes.FirstOrDefault(p => p.Pid == rootPid);
        if (root is null) return set;

        var queue = new Queue<ProcessEntry>([root]);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // PID 재사용 오탐 방지: 부모의 생성시각보다 이전에 시작된 프로세스는 원조 부모의 자손이 아님.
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

        // PresentMon 캡처 도구는 strict — 캡처 중 스로틀되면 샘플이 틀어진다.
        if (nameLower.StartsWith("presentmon", StringComparison.Ordinal)) return ProcessRole.Protected;

        if (gameRelatives is not null && gameRelatives.Contains(p.Pid))
            return ProcessRole.Protected;

        if (ctx.ForegroundPid is { } fg && fg == p.Pid)
            return ProcessRole.Foreground;

        return ProcessRole.Background;
    }

    /// <summary>
    /// 게임 프로세스의 조상(시스템 프로세스 제외, 생성시각 역전·순환 가드)과 자손 PID 집합. 게임 자신은 제외.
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
            // 1) 조상 폴백 — 최대 8단계.
            var cur = game;
            for (var i = 0; i < 8; i++)
            {
                // The ancestor walk stops at system pids and after 8 steps, so shells high up the
                // chain are not all protected.
                if (!byPid.TryGetValue(cur.ParentPid, out var par) || par.Pid <= 4) break;
                if (par.CreateTimeTicks > cur.CreateTimeTicks) break;   // PID 재사용 방어
                // A pid already present ends the walk, which breaks parent cycles and avoids
                // re-walking ancestry shared by two game processes.
                if (!result.Add(par.Pid)) break;                        // 순환/중복 방어
                cur = par;
            }
            // 2) 자손 폴백 — 부모 생성시각보다 이전에 시작된 프로세스는 PID 재사용 오탐이므로 제외.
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
