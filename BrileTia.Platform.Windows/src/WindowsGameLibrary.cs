/*
 * Gathers installed games from Steam, Epic, the Xbox app and the registry's Uninstall entries into
 * one list, which GameLibraryParsing.Merge then reduces. Scan resets two fields, the cancel token
 * and the cut-short flag, before the Add methods run; those methods and Pick read the fields, so
 * the fields describe only the scan in progress. Every registry, file and folder read turns IO and
 * permission errors into null or an empty list, so a store that is missing or unreadable simply
 * adds nothing. LastScanComplete is false when a folder walk ran out of time, a cancel arrived, or
 * an Uninstall view could not be read.
 */
using Microsoft.Win32;
using BrileTia.Core.Games;

namespace BrileTia.Platform.Windows;

/// <summary>
/// The installed games of Steam, Epic, the Xbox app and the Uninstall entries: the stores'
/// registry values and manifest files are read here and handed to GameLibraryParsing, and each
/// install folder's executables come from a bounded InstallFolderScanner walk.
/// </summary>
public sealed class WindowsGameLibrary : IGameLibrary
{
    /// <summary>Time allowed for walking one install folder.</summary>
    private static readonly TimeSpan FolderBudget = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Relative to each hive's root. It is opened under the 64-bit and 32-bit LocalMachine views
    /// and under CurrentUser.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Set at the start of each Scan so the Add methods and Pick need no token parameter.
    /// </summary>
    private CancellationToken _cancel;
    /// <summary>
    /// Raised by Pick when a folder walk stops early and by AddUninstallEntries when a registry
    /// view fails. Only Scan clears it.
    /// </summary>
    private bool _cutShort;

    public bool LastScanComplete { get; private set; }

    /// <summary>Stores first, then the Uninstall entries, so a store's own entry wins a shared folder.</summary>
    public IReadOnlyList<InstalledGame> Scan(CancellationToken cancel)
    {
        // These must be set before the walks below, because every helper reads them.
        _cancel = cancel;
        _cutShort = false;
        var found = new List<InstalledGame>();
        AddSteam(found);
        AddEpic(found);
        AddXbox(found);
        AddUninstallEntries(found);
        // If a cancel arrives during AddSteam, the other Add methods return at their first check.
        // This gives false here, but the games found so far are still merged and returned.
        LastScanComplete = !_cutShort && !cancel.IsCancellationRequested;
        return GameLibraryParsing.Merge(found);
    }

    private void AddSteam(List<InstalledGame> found)
    {
        // The current user's SteamPath is tried first, then the 32-bit machine InstallPath.
        // LocalFolder turns a missing, relative or network path into null, which ends the Steam
        // part.
        string? steam = LocalFolder(
            ReadString(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Valve\Steam", "SteamPath")
            ?? ReadString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Valve\Steam", "InstallPath"));
        if (steam is null) return;

        // The Steam folder is always a library; older clients list only the extra ones.
        var libraries = new List<string> { steam };
        // The file is looked for in steamapps first, then in config.
        string? vdf = ReadText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"))
            ?? ReadText(Path.Combine(steam, "config", "libraryfolders.vdf"));
        if (vdf is not null) libraries.AddRange(GameLibraryParsing.SteamLibraries(vdf));

        // LocalFolder drops libraries that no longer exist and normalizes the rest, so
        // "D:\SteamLibrary\" and "d:\steamlibrary" count as one library.
        foreach (string library in libraries.Select(LocalFolder).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (string manifest in Files(Path.Combine(library, "steamapps"), "appmanifest_*.acf"))
            {
                // Returns from the whole method, not just this library's loop.
                if (_cancel.IsCancellationRequested) return;
                // A manifest that can't be read or parsed is skipped.
                if (ReadText(manifest) is not { } acf || GameLibraryParsing.SteamManifest(acf) is not { } app) continue;
                if (GameLibraryParsing.SteamToolAppIds.Contains(app.AppId)) continue;
                // The game's folder is steamapps\common\<InstallDir> in the same library. If that
                // folder is gone, nothing is added.
                if (LocalFolder(Path.Combine(library, "steamapps", "common", app.InstallDir)) is { } folder)
                    found.Add(new InstalledGame(app.Name, "Steam", folder, Pick(folder)));
            }
        }
    }

    private void AddEpic(List<InstalledGame> found)
    {
        // The registry value is used when set. Otherwise the default Epic data folder under
        // ProgramData is used.
        string data = ReadString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Epic Games\EpicGamesLauncher", "AppDataPath")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data");
        foreach (string item in Files(Path.Combine(data, "Manifests"), "*.item"))
        {
            if (_cancel.IsCancellationRequested) return;
            if (ReadText(item) is not { } json || GameLibraryParsing.EpicManifest(json) is not { } app) continue;
            if (LocalFolder(app.InstallDir) is { } folder)
                found.Add(new InstalledGame(app.Name, "Epic", folder,
                    GameLibraryParsing.CombineExecutables([app.LaunchExecutable], Pick(folder))));
        }
    }

    /// <summary>
    /// Each fixed drive's .GamingRoot file names the Xbox app's library folders on it; every game
    /// keeps its files and MicrosoftGame.config under Content.
    /// </summary>
    private void AddXbox(List<InstalledGame> found)
    {
        // Removable, network and not-ready drives are never read.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            byte[] data;
            // A drive without a .GamingRoot file throws FileNotFoundException, which is an
            // IOException, and the drive is skipped.
            try { data = File.ReadAllBytes(Path.Combine(drive.RootDirectory.FullName, ".GamingRoot")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (string root in GameLibraryParsing.GamingRoots(data))
            {
                foreach (string game in Folders(Path.Combine(drive.RootDirectory.FullName, root)))
                {
                    if (_cancel.IsCancellationRequested) return;
                    string content = Path.Combine(game, "Content");
                    // Only folders with a Content subfolder count as games.
                    if (!Directory.Exists(content)) continue;
                    // Without a config the name is null and no executables are declared. The name
                    // then falls back to the game folder's name.
                    var (name, declared) = ReadText(Path.Combine(content, "MicrosoftGame.config")) is { } config
                        ? GameLibraryParsing.XboxConfig(config)
                        : (null, Array.Empty<string>());
                    found.Add(new InstalledGame(name ?? Path.GetFileName(game), "Xbox", content,
                        GameLibraryParsing.CombineExecutables(declared, Pick(content))));
                }
            }
        }
    }

    /// <summary>Per-machine entries of both registry views, then the user's own.</summary>
    private void AddUninstallEntries(List<InstalledGame> found)
    {
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallKey);
                // If the Uninstall key is missing, the list is empty and this view adds nothing.
                foreach (string name in uninstall?.GetSubKeyNames() ?? [])
                {
                    if (_cancel.IsCancellationRequested) return;
                    // Not null here, because the loop has names only when the key was opened.
                    using var entry = uninstall!.OpenSubKey(name);
                    if (entry is null) continue;
                    string displayName = (entry.GetValue("DisplayName") as string ?? "").Trim();
                    string location = entry.GetValue("InstallLocation") as string ?? "";
                    // The boxed value matches only a DWORD of 1. A missing value or one of another
                    // type counts as not a system component.
                    string? source = GameLibraryParsing.ClassifyUninstallEntry(name, displayName,
                        entry.GetValue("Publisher") as string ?? "", location, entry.GetValue("SystemComponent") is 1);
                    // A null source means the entry was not classified as a game.
                    if (source is not null && LocalFolder(location) is { } folder && GameLibraryParsing.IsPlausibleGameFolder(folder))
                        found.Add(new InstalledGame(displayName, source, folder, Pick(folder)));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Entries already added from this view are kept, and the next view is still read.
                _cutShort = true;
            }
        }
    }

    /// <summary>The game's executables in a folder; a walk stopped by the budget or a cancel marks the scan incomplete.</summary>
    private IReadOnlyList<string> Pick(string folder)
    {
        // Each folder gets its own 2-second budget. A library of many large games can therefore
        // take up to that long per game.
        var files = InstallFolderScanner.FindExeFiles(folder, FolderBudget, _cancel, out bool cutShort);
        // The flag is OR-ed, so one walk cut short marks the whole scan incomplete.
        _cutShort |= cutShort;
        return GameLibraryParsing.PickExecutables(files);
    }

    /// <summary>
    /// A local, fully qualified folder that exists, as a full path; null otherwise. Network paths
    /// are never touched.
    /// </summary>
    private static string? LocalFolder(string? path)
    {
        try
        {
            // Surrounding spaces and quotes are removed. For example, ` "C:\Games\X\" ` becomes
            // C:\Games\X\ and, after GetFullPath and the trim below, C:\Games\X.
            string p = (path ?? "").Trim().Trim('"').Trim();
            // IsPathFullyQualified rejects relative and drive-relative paths such as "C:games".
            // The \\ check keeps UNC paths from reaching Directory.Exists.
            return p.Length > 0 && Path.IsPathFullyQualified(p) && !p.StartsWith(@"\\", StringComparison.Ordinal)
                && Directory.Exists(p)
                ? Path.GetFullPath(p).TrimEnd('\\')
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Paths with invalid characters or formats end here as null.
            return null;
        }
    }

    private static string? ReadString(RegistryHive hive, RegistryView view, string keyPath, string valueName)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(keyPath);
            string? value = key?.GetValue(valueName) as string;
            // Values that are blank or not strings (a DWORD, for example) count as missing.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static string? ReadText(string path)
    {
        // A file removed between the check and the read throws IOException and gives null.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static IReadOnlyList<string> Files(string folder, string pattern)
    {
        // A missing folder gives an empty list, so callers can loop without a check.
        try { return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IReadOnlyList<string> Folders(string folder)
    {
        try { return Directory.Exists(folder) ? Directory.GetDirectories(folder) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
