using BrileTia.Core.Processes;
using BrileTia.Core.Settings;

namespace BrileTia.Core.Games;

/// <summary>
/// Pure reconciliation of the previously stored library against a freshly
/// discovered one. Separate from the filesystem scanner so the decisions are
/// unit-testable without touching a disk.
/// </summary>
public static class FoundGameMerge
{
    /// <summary>
    /// A complete scan replaces the stored library outright, keeping only
    /// game-looking executables from the stored rows it matches.
    /// An incomplete scan also keeps each previously stored game that was not
    /// detected again but whose install folder still exists. Rows whose install
    /// directory is the same as, or nested inside, another row's are dropped
    /// as duplicates: new detection wins, or when nothing new matched, the
    /// store does. Non-game EXEs and non-game names are filtered from both
    /// sources.
    /// </summary>
    public static List<FoundGame> Merge(
        IReadOnlyList<FoundGame> stored,
        IReadOnlyList<InstalledGame> scanned,
        bool complete,
        Func<string, bool> folderExists)
    {
        List<FoundGame> merged = [];
        bool emptyScan = scanned.Count == 0;
        // An empty scan with an empty store falls through and returns an empty list.
        if (emptyScan && stored.Count > 0)
        {
            // Nothing was found this session (the store drive may simply be
            // absent). Keep the offline list rather than blanking the UI.
            merged.AddRange(stored);
        }
        else
        {
            foreach (InstalledGame game in scanned)
            {
                FoundGame? old = stored.FirstOrDefault(o => GameLibraryParsing.SameOrNestedFolder(o.InstallDir, game.InstallDir));
                // Only stored EXEs that look like games (a "-shipping.exe" suffix or a known game
                // name) carry over; freshly scanned EXEs come first, so Distinct keeps their
                // casing.
                IEnumerable<string> storedExes = old?.Exes.Where(e => e.EndsWith("-shipping.exe", StringComparison.OrdinalIgnoreCase)
                    || ProcessLists.KnownGames.Contains(e)) ?? [];
                merged.Add(new FoundGame
                {
                    Name = game.Name,
                    Source = game.Source,
                    InstallDir = game.InstallDir,
                    Exes = game.Executables.Concat(storedExes)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                });
            }
            if (!complete)
            {
                foreach (FoundGame old in stored)
                {
                    // A stored row is re-added only if no merged row shares or nests its folder
                    // and the folder is still on disk; a duplicate or missing folder drops it.
                    // Rows added here are matched by later stored rows too, so among nested stored
                    // duplicates the first one listed wins.
                    if (!merged.Any(m => GameLibraryParsing.SameOrNestedFolder(m.InstallDir, old.InstallDir)) && folderExists(old.InstallDir))
                    {
                        merged.Add(old);
                    }
                }
            }
        }
        // Both sources pass the same filters, so a kept stored row can still vanish here. A game
        // left with no EXEs is dropped, e.g. one whose only EXE is a non-game program.
        return merged
            .Where(g => !GameLibraryParsing.IsNotAGameName(g.Name))
            .Select(g => new FoundGame
            {
                Name = g.Name,
                Source = g.Source,
                InstallDir = g.InstallDir,
                Exes = g.Exes
                    .Where(e => !GameLibraryParsing.IsNotAGameExe(e))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            })
            .Where(g => g.Exes.Count > 0)
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
