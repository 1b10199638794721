using BrileTia.Core.Abstractions;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Games;

/// <summary>A game <see cref="GameDetector"/> recognized, with a human reason.</summary>
public sealed record DetectedGame(ProcessKey Key, string Name, string Reason);

/// <summary>
/// Recognizes gaming without guessing in the wrong direction.
///
/// The asymmetry is deliberate: failing to notice a game we could optimize
/// loses time; noticing something that is not a game can lose performance.
/// The signals are checked in this order:
///
///  1. the user's own lists — ground truth
///  2. <see cref="ProcessLists.KnownGames"/> — a name can only be one game
///  3. <see cref="ProcessLists.DefaultProtected"/>, <see cref="ProcessLists.NeverGames"/>
///     and helper names — never games
///  4. executables found by a library scan — only when in the foreground
///  5. <see cref="ProcessLists.GameLibraryFragments"/> in the path — only when in the foreground
///  6. foreground + fullscreen + loaded GPU — real but least trusted; the
///     launchers pass this test too, hence its position
///
/// Finding nothing is the default outcome, and it is the safe one.
/// </summary>
public sealed class GameDetector
{
    private readonly Func<ProcessKey, string?> _pathResolver;
    /// <summary>
    /// Keyed by ProcessKey rather than pid, so a reused pid does not inherit a dead process's path.
    /// Pruned each Detect call so it only holds live processes.
    /// </summary>
    private readonly Dictionary<ProcessKey, string?> _pathCache = [];

    /// <summary>
    /// Each list is replaced whole, never mutated, so a reader holding the old reference sees a
    /// consistent set while SetUserLists runs on another thread.
    /// </summary>
    private volatile IReadOnlySet<string> _userGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private volatile IReadOnlySet<string> _userNotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private volatile IReadOnlySet<string> _found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private volatile IReadOnlyList<string> _notGameDirs = [];

    /// <summary>Fullscreen alone never promotes; the game also has to be loading the GPU.</summary>
    public double FullscreenGpuThreshold { get; set; } = 25;

    public GameDetector(Func<ProcessKey, string?> pathResolver) { _pathResolver = pathResolver; }

    public IReadOnlySet<string> UserGames => _userGames;
    public IReadOnlySet<string> UserNotGames => _userNotGames;

    public void SetUserLists(IEnumerable<string> games, IEnumerable<string> notGames, IEnumerable<string>? found = null, IEnumerable<string>? notGameDirs = null)
    {
        _userGames = new HashSet<string>(games, StringComparer.OrdinalIgnoreCase);
        _userNotGames = new HashSet<string>(notGames, StringComparer.OrdinalIgnoreCase);
        // All lists are matched case-insensitively, but Detect looks them up with the lowercased
        // name.
        _found = new HashSet<string>(found ?? [], StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped before .Replace runs on them.
        _notGameDirs = (notGameDirs ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Replace('/', '\\').TrimEnd('\\') + @"\").ToList();
    }

    /// <param name="foreground">
    /// To decide fullscreen. Evaluated against an alt-tab target, every fullscreen
    /// application in the system looks like a game —
    /// so fullscreen only counts for the window the user is actually looking at.
    /// </param>
    public DetectedGame? Detect(IReadOnlyList<ProcessEntry> processes, ForegroundInfo foreground,
        IReadOnlyDictionary<int, double> gpu3dByPid, int sessionId)
    {
        // Prune path cache against the current process snapshot.
        var alive = processes.Select(p => p.Key).ToHashSet();
        // ToList copies the stale keys first; removing from the dictionary while enumerating its
        // Keys would throw.
        foreach (var key in _pathCache.Keys.Where(k => !alive.Contains(k)).ToList()) _pathCache.Remove(key);

        var candidates = new List<(DetectedGame game, int rank, double gpu)>();
        // Each list is read once per call.
        var userGames = _userGames;
        var userNotGames = _userNotGames;
        var found = _found;
        var notGameDirs = _notGameDirs;
        foreach (var p in processes)
        {
            // Processes from other sessions and the lowest system pids are never candidates.
            if (p.SessionId != sessionId || p.Pid <= 4) continue;
            var lower = p.Name.ToLowerInvariant();
            // The user's not-a-game list is checked first and overrides even the user's game list
            // and the known-games list.
            if (userNotGames.Contains(lower)) continue;
            gpu3dByPid.TryGetValue(p.Pid, out var gpu);
            // Null-conditional comparison: with no foreground info, nothing counts as foreground.
            var isFg = foreground?.Pid == p.Pid;

            if (userGames.Contains(lower))
                candidates.Add((new(p.Key, p.Name, "user-list"), 3, gpu));
            else if (ProcessLists.KnownGames.Contains(lower))
                candidates.Add((new(p.Key, p.Name, "known-game"), 3, gpu));
            else if (ProcessLists.DefaultProtected.Contains(lower) || ProcessLists.NeverGames.Contains(lower) || IsHelper(lower))
                continue;
            else if (found.Contains(lower))
            {
                if (isFg)
                    candidates.Add((new(p.Key, p.Name, "library-scan"), 2, gpu));
            }
            else
            {
                // Resolve the path only for the foreground process.
                if (isFg)
                {
                    // The path lookup is cached and made only for the foreground process, so
                    // background processes cost no lookups.
                    var path = ResolvePath(p.Key);
                    // Lies under a folder the user marked as not holding games.
                    if (path is not null && notGameDirs.Any(d => path.Replace('/', '\\').StartsWith(d, StringComparison.OrdinalIgnoreCase))) continue;
                    if (path is not null && IsInGameLibrary(path))
                    {
                        candidates.Add((new(p.Key, p.Name, "library-folder"), 2, gpu));
                        // Continue avoids adding the same process a second time at the lower
                        // fullscreen rank.
                        continue;
                    }
                }
                // With the default threshold of 25, a fullscreen foreground window at 24% GPU load
                // is not counted; at 25% it is.
                if (isFg && foreground.IsFullscreen && gpu >= FullscreenGpuThreshold)
                    candidates.Add((new(p.Key, p.Name, "fullscreen-gpu"), 1, gpu));
            }
        }

        if (candidates.Count == 0) return null;
        // Ties on rank prefer the foreground process, then higher GPU load, then the newest
        // process by creation time.
        return candidates.OrderByDescending(c => c.rank).ThenByDescending(c => c.game.Key.Pid == foreground?.Pid)
            .ThenByDescending(c => c.gpu).ThenByDescending(c => c.game.Key.CreateTimeTicks).First().game;
    }

    /// <summary>Whether <paramref name="path"/> lies in a known game library folder.</summary>
    public static bool IsInGameLibrary(string path)
    {
        var p = path.Replace('/', '\\').ToLowerInvariant();
        // Fragments are matched against the lowercased path with ordinal comparison, so they have
        // to be stored lowercase with backslashes.
        return ProcessLists.GameLibraryFragments.Any(f => p.Contains(f, StringComparison.Ordinal));
    }

    public static bool IsHelper(string lowerName)
        => ProcessLists.HelperNameFragments.Any(f => lowerName.Contains(f, StringComparison.Ordinal));

    private string? ResolvePath(ProcessKey key)
    {
        if (_pathCache.TryGetValue(key, out var cached)) return cached;
        var path = _pathResolver(key);
        _pathCache[key] = path;
        return path;
    }
}
