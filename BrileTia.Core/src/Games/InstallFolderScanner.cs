using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace BrileTia.Core.Games
{
    /// <summary>
    /// Finds the game's <c>.exe</c> files on disk — enumeration only, nothing here parses anything.
    /// </summary>
    public static class InstallFolderScanner
    {
        /// <summary>
        /// Each subdirectory level adds one to depth; folders at depth MaxDepth are listed but
        /// their children are not queued.
        /// </summary>
        public const int MaxDepth = 5;
        /// <summary>
        /// Hard cap on returned entries; scanning stops as soon as this many exe files are
        /// collected.
        /// </summary>
        public const int MaxFiles = 600;

        /// <summary><c>cutShort</c> ignored.</summary>
        public static IReadOnlyList<ExeFile> FindExeFiles(string root, TimeSpan budget, CancellationToken cancel, int maxDepth = MaxDepth, int maxFiles = MaxFiles) =>
            FindExeFiles(root, budget, cancel, out _, maxDepth, maxFiles);

        /// <summary>
        /// Order-stable and timing-free except for the budget checks (so tests can drive it
        /// with a pre-cancelled token or a zero/huge budget). The budget is checked every 256 entries too, so a
        /// single very wide directory can't blow past it.
        /// <paramref name="cutShort"/> is true when enumeration stopped early on the budget or a cancellation.
        /// </summary>
        public static IReadOnlyList<ExeFile> FindExeFiles(string root, TimeSpan budget, CancellationToken cancel, out bool cutShort, int maxDepth = MaxDepth, int maxFiles = MaxFiles)
        {
            // Set before any early return so the out parameter is always assigned, including for a
            // blank root.
            cutShort = false;
            var files = new List<ExeFile>();
            if (string.IsNullOrWhiteSpace(root))
            {
                return files;
            }

            // Started only after the blank-root check; a zero budget still lets nothing past the
            // first loop check, since any elapsed time exceeds it.
            var watch = Stopwatch.StartNew();
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,        // we recurse by hand so we can cap depth
                AttributesToSkip = FileAttributes.None,
                MatchCasing = MatchCasing.CaseInsensitive,
            };

            // Breadth-first queue, so shallower exe files are found before deeper ones when
            // MaxFiles cuts the scan off.
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root, 0));
            var entryCount = 0;

            while (queue.Count > 0 && files.Count < maxFiles)
            {
                // Checked before each directory; a pre-cancelled token returns an empty list with
                // cutShort true.
                if (cancel.IsCancellationRequested || watch.Elapsed > budget)
                {
                    cutShort = true;
                    break;
                }

                var (dir, depth) = queue.Dequeue();
                var exeInfos = new List<FileInfo>();
                var sawUnityPlayer = false;
                try
                {
                    foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options))
                    {
                        // The mask fires on every 256th entry counted across all directories, e.g.
                        // entries 256, 512, 768, not per directory.
                        if ((++entryCount & 0xFF) == 0 && (cancel.IsCancellationRequested || watch.Elapsed > budget))
                        {
                            cutShort = true;
                            // Leaves only the inner loop; the outer check then sees the same
                            // condition and ends the scan.
                            break;
                        }

                        if (entry is DirectoryInfo subdir)
                        {
                            // Reparse points are skipped so junctions and symlinks cannot loop the
                            // walk or leave the root.
                            if (depth < maxDepth && (subdir.Attributes & FileAttributes.ReparsePoint) == 0 && !GameLibraryParsing.IsSkippedFolderName(subdir.Name))
                            {
                                queue.Enqueue((subdir.FullName, depth + 1));
                            }
                        }
                        else if (entry is FileInfo file)
                        {
                            if (file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                // Collected first and added after the directory is fully listed,
                                // because the UnityPlayer flag can turn up after the exe in
                                // enumeration order.
                                exeInfos.Add(file);
                            }
                            else if (file.Name.Equals("UnityPlayer.dll", StringComparison.OrdinalIgnoreCase))
                            {
                                sawUnityPlayer = true;
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
                {
                    // Inaccessible / vanished mid-scan — move on with whatever we already have.
                }

                // A directory that threw partway still contributes the exe files seen before the
                // exception.
                foreach (var info in exeInfos)
                {
                    if (files.Count >= maxFiles)
                    {
                        break;
                    }

                    try
                    {
                        // Paths are relative to root, and every exe in one directory shares that
                        // directory's UnityPlayer flag.
                        files.Add(new ExeFile(Path.GetRelativePath(root, info.FullName), info.Length, sawUnityPlayer));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
                    {
                        // File vanished / length unreadable between enumeration and stat — skip it.
                    }
                }
            }

            return files;
        }
    }
}
