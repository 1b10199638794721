using System.Buffers.Binary;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Games;

/// <summary>
/// The parsing + classification half of the game scan, free of I/O. Each launcher keeps its
/// manifests in its own syntax, so every format gets a small reader here and
/// <see cref="Merge"/> picks the one winner: Steam's <c>libraryfolders.vdf</c> and
/// <c>appmanifest_*.acf</c>, Epic's <c>.item</c> manifests, the Xbox gaming-root list and
/// package manifest, and the Uninstall registry classification.
/// </summary>
public static class GameLibraryParsing
{
    /// <summary>Main executables are big; a folder that only holds small exes is tooling.</summary>
    public const long MainExeMinBytes = 4 * 1024 * 1024;

    private const int MaxBySize = 3;
    private const int MaxKeyValuesDepth = 64;

    /// <summary>Steam app ids of tools and runtimes rather than games.</summary>
    public static readonly IReadOnlySet<string> SteamToolAppIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "228980",
        "250820",
        "1070560",
        "1391110",
        "1628350",
        "431960",
        "993090",
        "629520",
        "1905180",
        "227260",
        "1325860",
        "3419430",
    };

    // --- Steam: libraryfolders.vdf -----------------------------------------------------------

    /// <summary>
    /// The <c>path</c> of every <c>libraryfolders</c> entry, the primary library included.
    /// Only actual library folders are read out: the <c>apps</c> table underneath them is
    /// skipped.
    /// </summary>
    public static IReadOnlyList<string> SteamLibraries(string libraryFoldersVdf)
    {
        var paths = new List<string>();
        KvNode root = ParseKeyValues(libraryFoldersVdf)
            .FirstOrDefault(n => n.Is("libraryfolders") && n.Children != null);
        if (root?.Children == null)
            return paths;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (KvNode entry in root.Children)
        {
            // New-format entries are blocks with a "path" child. Old-format entries are plain
            // numbered pairs, and only keys of digits count, so a stray scalar such as
            // "contentstatsid" is not taken for a path.
            string path = entry.Children != null
                ? entry.Get("path")
                : IsDigits(entry.Key) ? entry.Value : null; // old-format entries: "1" "D:\games"
            path = path?.Trim();
            // FolderKey makes "D:\Games\" and "d:/games" one library; the first spelling seen is
            // the one returned.
            if (!string.IsNullOrEmpty(path) && seen.Add(FolderKey(path)))
                paths.Add(path);
        }
        return paths;
    }

    // --- Steam: appmanifest_*.acf, Epic .item -------------------------------------------------

    /// <summary>
    /// An installed Steam app from the <c>AppState</c> block: its app id, its name (the install
    /// folder when none is given) and its <c>installdir</c>. Null when the id or folder is
    /// missing or the folder leads out of the library.
    /// </summary>
    public static SteamApp SteamManifest(string acf)
    {
        var state = ParseKeyValues(acf)
            .FirstOrDefault(n => n.Is("AppState") && n.Children != null);
        if (state == null)
            return null;

        string appId = state.Get("appid")?.Trim();
        string installDir = state.Get("installdir")?.Trim();
        // The app id must be all ASCII digits, so it can be matched against SteamToolAppIds and
        // Uninstall key names.
        if (string.IsNullOrEmpty(appId) || !IsDigits(appId) || string.IsNullOrEmpty(installDir))
            return null;
        // a manifest is file input: never let it point outside its own library
        if (installDir.Contains(':') || installDir.StartsWith('/') || installDir.StartsWith('\\')
            || installDir.Split('\\', '/').Contains(".."))
            return null;

        string name = state.Get("name")?.Trim();
        return new SteamApp(appId, string.IsNullOrEmpty(name) ? installDir : name, installDir);
    }

    /// <summary>
    /// An installed Epic game (Games\*.item): its install root and, when it names one, the
    /// launch exe hint. Incomplete installs and manifests outside the games category are skipped.
    /// </summary>
    public static EpicApp EpicManifest(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // The flag is accepted both as a JSON boolean and as the string "true" in any case;
            // any other value, or no value, counts as complete.
            if (JsonProperty(root, "bIsIncompleteInstall") is { } incomplete
                && (incomplete.ValueKind == JsonValueKind.True
                    || incomplete.ValueKind == JsonValueKind.String
                       && string.Equals(incomplete.GetString(), "true", StringComparison.OrdinalIgnoreCase)))
                return null;
            // AppCategories, when present, must say it is a game.
            if (JsonProperty(root, "AppCategories") is { ValueKind: JsonValueKind.Array } cats
                && !cats.EnumerateArray().Any(c =>
                     c.ValueKind == JsonValueKind.String
                     && string.Equals(c.GetString(), "games", StringComparison.OrdinalIgnoreCase)))
                return null;

            string location = JsonText(root, "InstallLocation");
            if (location == null)
                return null;
            return new EpicApp(
                JsonText(root, "DisplayName") ?? LastSegment(location),
                location,
                JsonText(root, "LaunchExecutable"));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The relative folder names in a gaming-root file: an <c>RGBX</c> header, a little-endian
    /// count (at most 16 are read), then NUL-terminated UTF-16 paths. Absolute or climbing
    /// entries are skipped, duplicates kept once.
    /// </summary>
    public static IReadOnlyList<string> GamingRoots(ReadOnlySpan<byte> data)
    {
        var roots = new List<string>();
        if (data.Length < 8 || data[0] != 'R' || data[1] != 'G' || data[2] != 'B' || data[3] != 'X')
            return roots;

        // The count comes from the file, so it is capped at 16 and the loop also stops at the end
        // of the data; a count of 1000 in a 20-byte file reads at most what is there.
        uint count = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data[4..]), 16);
        int pos = 8;
        for (uint i = 0; i < count && pos + 1 < data.Length; i++)
        {
            int start = pos;
            // Scans two bytes at a time for a UTF-16 NUL; an odd trailing byte is never read,
            // since pos + 1 must stay inside the data.
            while (pos + 1 < data.Length && (data[pos] != 0 || data[pos + 1] != 0))
                pos += 2;
            // The slice excludes the terminator. Leading and trailing slashes go so that "\Games\"
            // and "Games" count as the same root.
            string raw = Encoding.Unicode.GetString(data[start..pos]).Trim().TrimStart('\\', '/').TrimEnd('\\', '/');
            // Steps past the two-byte terminator; at the end of data this moves pos beyond the
            // length and the loop condition ends the walk.
            pos += 2;
            // A drive letter or ".." would let the file name a folder outside the drive root it
            // belongs to, so such entries are skipped rather than trusted.
            if (raw.Length == 0 || raw.Contains(':') || raw.Contains("..", StringComparison.Ordinal))
                continue;
            if (!roots.Contains(raw, StringComparer.OrdinalIgnoreCase))
                roots.Add(raw);
        }
        return roots;
    }

    /// <summary>
    /// A Microsoft Store install's display name and executables, read from its
    /// <c>MicrosoftGame.config</c>. Executables that target a console only are dropped.
    /// </summary>
    public static (string DisplayName, IReadOnlyList<string> Executables) XboxConfig(string xml)
    {
        XDocument doc;
        try
        {
            // DTD processing is prohibited, so entity declarations in the manifest make the load
            // fail instead of being expanded; that failure returns an empty result.
            using var reader = System.Xml.XmlReader.Create(
                new StringReader(xml), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit });
            doc = XDocument.Load(reader);
        }
        catch (System.Xml.XmlException)
        {
            return (null, Array.Empty<string>());
        }

        // the first ShellVisuals element in document order holds the display name
        string name = XmlAttribute(doc.Descendants().FirstOrDefault(e => IsNamed(e, "ShellVisuals")),
            "DefaultDisplayName");
        // "ms-resource:" names point into a resource table that is not read here, so the caller
        // falls back to another name.
        if (name != null && name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
            name = null; // a resource reference, not a name

        // Only Executable elements directly under ExecutableList count; names are compared by
        // local name and case-insensitively, so any namespace prefix matches.
        var executables = doc.Descendants()
            .Where(e => IsNamed(e, "Executable") && e.Parent != null && IsNamed(e.Parent, "ExecutableList"))
            .Where(e => !IsConsoleOnly(XmlAttribute(e, "TargetDeviceFamily")))
            .Select(e => XmlAttribute(e, "Name"))
            .OfType<string>()
            .Select(n => FileNameOf(n).ToLowerInvariant())
            .Where(n => n.Length > 4 && n.EndsWith(".exe", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return (name, executables);
    }

    // --- choosing the executables -------------------------------------------------------------

    /// <summary>
    /// The game's own executables from a folder listing. Names follow <see cref="NotAGame"/> so
    /// the scan drops the same engine noise the live process match does. Known game exes win;
    /// otherwise up to three large exes are kept, else the largest one. Empty when the folder
    /// only holds helpers.
    /// </summary>
    public static IReadOnlyList<string> PickExecutables(IEnumerable<ExeFile> files)
    {
        var candidates = new List<(string Name, long Size, bool Known)>();
        // -1 means no never-a-game exe was seen; 0 is a real size, so the sentinel must stay below
        // it.
        long largestDroppedSize = -1;
        foreach (ExeFile file in files)
        {
            if (file is null || string.IsNullOrWhiteSpace(file.RelativePath))
                continue;
            string[] segments = file.RelativePath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length == 0)
                continue;
            // A folder on the exe's own path, not the file name, decides skipping;
            // "tools\game.exe" is skipped but "tools.exe" at the root is judged by name.
            string fileName = segments[^1];
            // tooling, prerequisite and launcher folders hold their own mains
            if (segments.Take(segments.Length - 1).Any(IsSkippedFolderName))
                continue;

            string lower = fileName.ToLowerInvariant();
            if (NotAGame(fileName))
            {
                // keep the size of a dropped exe that is on the never-a-game list, so a
                // folder dominated by such exes yields nothing rather than a false game
                if (ProcessLists.NeverGames.Contains(lower))
                    largestDroppedSize = Math.Max(largestDroppedSize, file.SizeBytes);
                continue;
            }
            bool known = file.HasUnityPlayerNextToIt
                || lower.EndsWith("-shipping.exe", StringComparison.Ordinal)
                || ProcessLists.KnownGames.Contains(lower);
            // Negative sizes are clamped to 0 so they sort last and never pass MainExeMinBytes.
            candidates.Add((lower, Math.Max(0, file.SizeBytes), known));
        }

        // Size descending then name ordinal gives a stable order, so equal-size exes always come
        // out the same way between scans.
        var ordered = candidates
            .OrderByDescending(c => c.Size)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
        var picked = ordered.Where(c => c.Known).ToList();
        if (picked.Count == 0)
        {
            // without a known game exe, a dropped exe at least as large as every candidate
            // means the folder's main program is not a game
            if (largestDroppedSize >= 0 && (ordered.Count == 0 || largestDroppedSize >= ordered[0].Size))
                return Array.Empty<string>();
            // Up to MaxBySize exes of at least 4 MiB (4,194,304 bytes) are taken; DistinctBy
            // avoids spending a slot on the same name found in two subfolders.
            picked.AddRange(
                ordered.Where(c => c.Size >= MainExeMinBytes)
                    .DistinctBy(c => c.Name)
                    .Take(MaxBySize));
            // Every remaining exe is under 4 MiB, so the single largest is kept, so a folder with
            // any surviving exe is never empty.
            if (picked.Count == 0 && ordered.Count > 0)
                picked.Add(ordered[0]);
        }
        // Known exes are re-sorted and de-duplicated here too, since the known path skips the
        // DistinctBy above.
        return picked
            .OrderByDescending(c => c.Size)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .Select(c => c.Name)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The union the scan records for a game: the folder's <c>-shipping.exe</c> picks first,
    /// then whatever the package declared that is not tooling, then the rest of the folder's
    /// picks. All names are lower-case file names without duplicates.
    /// </summary>
    public static IReadOnlyList<string> CombineExecutables(IEnumerable<string> declared, IEnumerable<string> picked)
    {
        var folder = picked
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => FileNameOf(n).ToLowerInvariant()).ToList();
        var game = declared
            .OfType<string>().Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => FileNameOf(n).ToLowerInvariant())
            .Where(n => !NotAGame(n));
        // The same name can appear in several places; Distinct keeps its first position, so a
        // "-shipping.exe" stays first even when the package also declares it.
        return folder.Where(n => n.EndsWith("-shipping.exe", StringComparison.Ordinal))
            .Concat(game).Concat(folder)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Whether a lower-case executable name is engine tooling, not a game.</summary>
    public static bool IsNotAGameExe(string lowerFileName) => NotAGame(lowerFileName);

    /// <summary>
    /// True for anything that is not the game itself, by its own file name: the studio's tools
    /// (Height2Normal, QC_Eyes, CaptionCompiler, MotionMapper, GLView) and compilers
    /// (studiomdl, vtex, vpk, vbsp...), GoldSrc helpers (HLMV++, HLFaceposer),
    /// modkits (GECK, Hammer), game servers, crash reporters (crashpad_handler.exe), patchers,
    /// benchmarks, diagnostics.
    /// </summary>
    private static bool NotAGame(string fileName)
    {
        string name = FileNameOf(fileName);
        string lower = name.ToLowerInvariant();
        // A name of four characters or fewer, such as ".exe", has no stem, so it is rejected
        // before the stem slices below.
        if (lower.Length <= 4 || !lower.EndsWith(".exe", StringComparison.Ordinal))
            return true;
        // the game's own executables are kept verbatim, even when their name is otherwise
        // engine noise
        if (ProcessLists.KnownGames.Contains(lower))
            return false;
        // the engine's stock files are not a game's own, whatever their name looks like
        if (ProcessLists.NeverGames.Contains(lower) || ProcessLists.DefaultProtected.Contains(lower))
            return true;

        string stem = name[..^4];
        string lowerStem = lower[..^4];
        string squashed = Squash(lowerStem);

        // 1) the helper name fragments shared with the process match, at any position
        foreach (string fragment in ProcessLists.HelperNameFragments)
        {
            // The bare "crash" fragment is skipped so a game whose name merely contains the word
            // survives; the crash markers in HelperWords stay more specific.
            if (fragment == "crash") continue; // handled by the more specific markers below
            string sq = Squash(fragment);
            // Squashing both sides lets "crash_pad" or "Crash-Pad" match a fragment written
            // without separators.
            if (sq.Length > 0 && squashed.Contains(sq, StringComparison.Ordinal))
                return true;
        }

        // 2) global, position-independent markers
        if (HelperWords.Any(w => squashed.Contains(w, StringComparison.Ordinal)))
            return true;

        // 3) structured affixes on the stem itself
        if (HelperPrefixes.Any(p => lowerStem.StartsWith(p, StringComparison.Ordinal)))
            return true;
        if (HelperSuffixes.Any(s => lowerStem.EndsWith(s, StringComparison.Ordinal)))
            return true;
        if (HelperStems.Contains(lowerStem))
            return true;

        // 4) word-aware markers: matched only where a word begins (after a non-letter or at a
        // camelCase transition), so ordinary words stop matching inside other words
        if (HelperWordStarts.Any(w => HasWord(stem, w, wholeWord: false)))
            return true;
        // "eac" must be a whole word: "EAC.exe" or "Game_EAC" match, "Peace" or "Teacher" do not.
        if (HelperWholeWords.Any(w => HasWord(stem, w, wholeWord: true)))
            return true;

        return false;
    }

    private static readonly string[] HelperWords =
    {
        "unitycrashhandler", "crashhandler", "crashreport", "crashpad", "crashsend", "crashdump",
        "crashupload", "ue4prereq", "uninstall", "vcredist", "dxwebsetup", "dotnet", "cleanup",
        "touchup", "activation", "benchmark", "editor", "dedicated", "config", "settings",
        "register", "repair", "patcher", "diagnos", "verify", "python", "ffmpeg", "ffprobe",
        "webview", "qtwebengine", "oalinst", "bugsplat", "bssndrpt", "blizzarderror",
        "creationkit", "constructionset", "modkit", "modtool", "moddingtool", "devkit", "srcds",
    };

    private static readonly string[] HelperPrefixes = { "crs-", "be_", "7z", "java" };

    private static readonly string[] HelperSuffixes = { "_be" };

    private static readonly HashSet<string> HelperStems = new(StringComparer.Ordinal)
    {
        "patch", "node", "geck", "hammer", "hammerplusplus", "hlmv", "hlmvplusplus", "hlfaceposer",
        "studiomdl", "vbsp", "vvis", "vrad", "vtex", "vpk", "captioncompiler", "height2normal",
        "motionmapper", "qc_eyes", "glview", "vbspinfo", "vtf2tga",
    };

    private static readonly string[] HelperWordStarts = { "server" };

    private static readonly string[] HelperWholeWords = { "eac" };

    /// <summary>
    /// Folders whose executables the scan passes over: redistributables, prerequisites,
    /// anti-cheat runtimes, tool, crash-report and launcher folders.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "_commonredist", "commonredist", "redist", "_redist", "redists",
        "redistributable", "redistributables", "directx", "dotnet", "dotnetfx",
        "vcredist", "vc_redist", "support", "installer", "installers",
        "__installer", "_installer", "prereq", "prereqs", "prerequisites",
        "easyanticheat", "easyanticheat_eos", "battleye", "anticheat",
        "tools", "sdk", "crashreport", "crashreporter", "crashreportclient",
        "crashpad", "thirdparty", "launcher",
    };

    internal static bool IsSkippedFolderName(string folderName) =>
        SkippedFolders.Contains(folderName) || folderName.EndsWith("_data", StringComparison.OrdinalIgnoreCase);

    // --- classifying registry entries ---------------------------------------------------------

    /// <summary>Publishers whose launcher a registry entry belongs to.</summary>
    private static readonly (string Fragment, string Source)[] PublisherSources =
    {
        ("electronic arts", "EA"),
        ("blizzard", "Battle.net"),
        ("rockstar games", "Rockstar"),
        ("riot games", "Riot"),
    };

    private static readonly (string Fragment, string Source)[] FolderSources =
    {
        ("\\steamapps\\common\\", "Steam"),
        ("\\epic games\\", "Epic"),
        ("\\gog galaxy\\games\\", "GOG"),
        ("\\gog games\\", "GOG"),
        ("\\xboxgames\\", "Xbox"),
        ("\\riot games\\", "Riot"),
        ("\\ea games\\", "EA"),
        ("\\origin games\\", "EA"),
        ("\\ubisoft game launcher\\games\\", "Ubisoft"),
        ("\\rockstar games\\", "Rockstar"),
        ("\\battle.net\\games\\", "Battle.net"),
    };

    private static readonly HashSet<string> LauncherNames = new(StringComparer.Ordinal)
    {
        "battle.net", "origin", "ea", "ea app", "ea desktop", "electronic arts",
        "riot client", "riot vanguard", "rockstar games launcher",
        "rockstar games social club", "social club", "steam", "epic games launcher",
        "gog galaxy", "ubisoft connect", "uplay", "xbox", "amazon games",
    };

    private static readonly string[] LauncherFragments =
        { "anti-cheat", "anticheat", "battleye", "punkbuster", "social club", "visual c++", "directx", "redistributable" };

    private static readonly HashSet<string> LauncherWords = new(StringComparer.Ordinal)
    {
        "launcher", "client", "app", "runtime", "sdk", "installer", "uninstaller",
        "updater", "server", "benchmark",
    };

    /// <summary>
    /// The launcher a registry entry belongs to: by the publisher, then by the install folder,
    /// or "Other" for a folder inside a known game library. Null for system components,
    /// launchers and helpers, Steam's tool apps (<c>Steam App {id}</c>) and everything else.
    /// </summary>
    public static string ClassifyUninstallEntry(
        string keyName, string displayName, string publisher, string installLocation, bool systemComponent)
    {
        // Without a display name or install folder there is nothing to list or to scan, so the
        // entry is dropped before any matching.
        if (systemComponent || string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(installLocation))
            return null;
        if (IsLauncherEntry(displayName))
            return null;
        // Steam puts the app id in the key name itself
        if (keyName.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)
            && SteamToolAppIds.Contains(keyName["Steam App ".Length..].Trim()))
            return null;

        // Publisher wins over folder: an EA title installed under a Steam library path is still
        // reported as EA.
        if (!string.IsNullOrWhiteSpace(publisher))
        {
            string pub = publisher.ToLowerInvariant();
            foreach ((string fragment, string source) in PublisherSources)
                if (pub.Contains(fragment, StringComparison.Ordinal))
                    return source;
        }

        // The trailing separator lets "\steamapps\common\" match a folder that ends there, and
        // stops "\ea games\" matching inside "\ea gamesx\".
        string folder = FolderKey(installLocation) + "\\";
        foreach ((string fragment, string source) in FolderSources)
            if (folder.Contains(fragment, StringComparison.Ordinal))
                return source;
        // Folders outside every known launcher and game library are dropped, so an unknown program
        // is never reported as "Other".
        if (!ProcessLists.GameLibraryFragments.Any(f => folder.Contains(f, StringComparison.Ordinal)))
            return null;

        return "Other";
    }

    /// <summary>
    /// True for a registry <c>DisplayName</c> that labels a tool rather than a game: servers,
    /// SDKs, runtimes, redistributables, launchers, editors and toolkits.
    /// </summary>
    public static bool IsNotAGameName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string lower = name.ToLowerInvariant();
        List<string> words = SplitWords(lower);
        if (words.Count == 0)
            return false;
        // Words are split on non-alphanumerics, so "Server" in "Game Server" matches, but
        // "observer" does not match "server".
        if (words.Any(NonGameNameWords.Contains))
            return true;
        // a "... Editor"/"... Tools"/"... Toolkit" entry labels tooling, never the game itself
        if (words[^1] is "tools" or "toolkit" or "editor")
            return true;
        return lower.Contains("creation kit", StringComparison.Ordinal);
    }

    private static readonly HashSet<string> NonGameNameWords = new(StringComparer.Ordinal)
    {
        "server", "dedicated", "sdk", "runtime", "redistributable", "redistributables", "launcher",
    };

    private static readonly HashSet<string> ContainerFolders = new(StringComparer.Ordinal)
    {
        "program files", "program files (x86)", "programdata", "windows", "users",
        "appdata", "local", "roaming", "desktop", "documents", "downloads",
        "steam", "steamapps", "common", "steamlibrary",
        "epic games", "gog games", "gog galaxy", "games", "xboxgames", "riot games",
        "ea games", "origin games", "rockstar games", "ubisoft", "ubisoft game launcher",
        "battle.net", "amazon games", "library",
    };

    internal static bool IsLauncherEntry(string displayName)
    {
        string n = displayName.Trim().ToLowerInvariant();
        if (LauncherNames.Contains(n))
            return true;
        if (LauncherFragments.Any(f => n.Contains(f, StringComparison.Ordinal)))
            return true;
        // Matches whole words only: "Riot Client" matches "client", "Appleton" does not match
        // "app".
        return SplitWords(n).Any(LauncherWords.Contains);
    }

    public static bool IsPlausibleGameFolder(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return false;
        string[] segments = FolderKey(fullPath).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two segments is a bare drive such as "d:", never a game folder.
        if (segments.Length < 2)
            return false;
        // The last segment alone decides a container, so "D:\SteamLibrary" is rejected but
        // "D:\SteamLibrary\Portal" is not.
        if (ContainerFolders.Contains(segments[^1]))
            return false;
        if (segments[1] == "windows")
            return false; // C:\Windows
        if (segments[1] == "users" && segments.Length <= 3)
            return false; // a user profile root, not a game folder under it
        return true;
    }

    /// <summary>True when the two folders are the same folder or one is inside the other.</summary>
    public static bool SameOrNestedFolder(string a, string b)
    {
        string x = FolderKey(a), y = FolderKey(b);
        if (x.Length == 0 || y.Length == 0)
            return false;
        // Adding the separator before the prefix check keeps "d:\game2" from counting as nested in
        // "d:\game".
        return x == y || x.StartsWith(y + "\\", StringComparison.Ordinal) || y.StartsWith(x + "\\", StringComparison.Ordinal);
    }

    // --- merging ------------------------------------------------------------------------------

    /// <summary>
    /// The library scan's single merge rule: entries without an install folder or executables
    /// are dropped, exact folder duplicates collapse with their exe lists unioned, then any
    /// install folder nested in (or holding) one already taken is dropped - a mod or minigame
    /// inside another found install is not a second game. The name falls back to the folder
    /// name when the launcher reported none, and the first entry for a folder wins. The result
    /// is sorted by name, then folder.
    /// </summary>
    public static IReadOnlyList<InstalledGame> Merge(IEnumerable<InstalledGame> found)
    {
        var merged = new List<InstalledGame>();
        var keys = new List<string>();
        foreach (InstalledGame game in found)
        {
            if (game is null || string.IsNullOrWhiteSpace(game.InstallDir))
                continue;
            // The list is normalised and de-duplicated before the empty check, so an entry of only
            // blank names counts as empty.
            var exes = (game.Executables ?? Array.Empty<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (exes.Count == 0)
                continue; // an install without executables is left out

            string key = FolderKey(game.InstallDir);
            int existing = keys.IndexOf(key);
            // Exact duplicates are merged before the nesting check below, which would otherwise
            // drop them, since a folder is the same as itself.
            if (existing >= 0)
            {
                merged[existing] = merged[existing] with
                {
                    Executables = merged[existing].Executables.Concat(exes).Distinct(StringComparer.Ordinal).ToList(),
                };
                continue;
            }
            // Order of input matters: whichever of an outer and an inner folder comes first is
            // kept and the other is dropped, whichever holds the game.
            if (keys.Any(k => SameOrNestedFolder(k, key)))
                continue; // a mod or minigame inside a folder already counted

            string name = string.IsNullOrWhiteSpace(game.Name)
                ? LastSegment(game.InstallDir)
                : game.Name.Trim();
            // Executables are stored already normalised, so later merges into this entry can
            // compare ordinally.
            merged.Add(game with { Name = name, Executables = exes });
            keys.Add(key);
        }
        // Sorted only after merging, so "first entry wins" refers to input order, not name order.
        return merged
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.InstallDir, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Normalizes a folder for comparison: trimmed, quotes off, forward slashes flipped,
    /// trailing slashes gone, lower case. Shared with the Uninstall classification so both
    /// spell folder keys identically.
    /// </summary>
    internal static string FolderKey(string path) =>
        path.Trim().Trim('"').Trim().Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();

    private static string LastSegment(string path)
    {
        string p = path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
        int i = p.LastIndexOf('\\');
        return i < 0 ? p : p[(i + 1)..];
    }

    private static string FileNameOf(string path)
    {
        string p = path.Trim().Trim('"').Trim();
        int i = p.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? p : p[(i + 1)..];
    }

    private static bool IsDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Lower-cased with every non-alphanumeric char removed (for the literal markers, where
    /// "crashpad" must match "...-crashpad-handler").
    /// </summary>
    private static string Squash(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// The runs of letters and digits in a string; every other character separates words.
    /// </summary>
    private static List<string> SplitWords(string s)
    {
        var words = new List<string>();
        int start = -1;
        // Runs to s.Length inclusive so a word that ends the string is closed by the final pass.
        for (int i = 0; i <= s.Length; i++)
        {
            bool letter = i < s.Length && char.IsLetterOrDigit(s[i]);
            if (letter && start < 0)
                start = i;
            else if (!letter && start >= 0)
            {
                words.Add(s[start..i]);
                start = -1;
            }
        }
        return words;
    }

    /// <summary>
    /// Word-boundary containment: <paramref name="word"/> starts at a position that begins a
    /// word (start of string, after a non-letter, or a lower→UPPER transition preceded by a
    /// letter) and, when <paramref name="wholeWord"/>, ends at one too.
    /// </summary>
    private static bool HasWord(string stem, string word, bool wholeWord)
    {
        string lower = stem.ToLowerInvariant();
        int i = lower.IndexOf(word, StringComparison.Ordinal);
        while (i >= 0)
        {
            if (IsWordStart(stem, i))
            {
                int end = i + word.Length;
                if (!wholeWord
                    || end >= stem.Length
                    || !char.IsLetter(stem[end])
                    || IsWordStart(stem, end))
                    return true;
            }
            // Searching again from i + 1 finds overlapping matches, e.g. a later word start after
            // an earlier mid-word hit.
            i = lower.IndexOf(word, i + 1, StringComparison.Ordinal);
        }
        return false;
    }

    private static bool IsWordStart(string s, int i) =>
        i == 0
        || !char.IsLetter(s[i - 1])
        || (char.IsUpper(s[i]) && char.IsLower(s[i - 1]))
        || (char.IsUpper(s[i]) && char.IsUpper(s[i - 1]) && i + 1 < s.Length && char.IsLower(s[i + 1]));

    /// <summary>True for an Xbox console device family.</summary>
    private static bool IsConsoleOnly(string deviceFamily) =>
        deviceFamily != null
        && (deviceFamily.Equals("Scarlett", StringComparison.OrdinalIgnoreCase)
            || deviceFamily.Equals("XboxOne", StringComparison.OrdinalIgnoreCase));

    private static bool IsNamed(XElement e, string localName) =>
        e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase);

    /// <summary>An attribute's trimmed value by local name; null when missing or empty.</summary>
    private static string XmlAttribute(XElement e, string localName)
    {
        string value = e?.Attributes().FirstOrDefault(
            a => a.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// The first property of <paramref name="obj"/> with the given name, compared
    /// case-insensitively; null when there is none.
    /// </summary>
    private static JsonElement? JsonProperty(JsonElement obj, string name)
    {
        foreach (JsonProperty p in obj.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }

    private static string JsonText(JsonElement obj, string name)
    {
        if (JsonProperty(obj, name) is { ValueKind: JsonValueKind.String } v)
        {
            string text = v.GetString()?.Trim();
            if (!string.IsNullOrEmpty(text))
                return text;
        }
        return null;
    }

    // --- Valve KeyValues parser ---------------------------------------------------------------

    private enum TokenKind { Text, Open, Close }

    private sealed class KvNode
    {
        public KvNode(string key) => Key = key;
        public string Key { get; }
        public string Value { get; init; }
        public List<KvNode> Children { get; init; }
        public bool Is(string key) => Key.Equals(key, StringComparison.OrdinalIgnoreCase);
        public string Get(string key) =>
            Children?.FirstOrDefault(c => c.Children == null && c.Is(key))?.Value;
    }

    private static List<KvNode> ParseKeyValues(string text)
    {
        var roots = new List<KvNode>();
        var stack = new Stack<List<KvNode>>();
        List<KvNode> current = roots;
        string pendingKey = null;
        int i = 0;
        while (NextToken(text, ref i, out string token, out TokenKind kind))
        {
            switch (kind)
            {
                case TokenKind.Text:
                    if (pendingKey == null)
                        pendingKey = token;
                    else
                    {
                        current.Add(new KvNode(pendingKey) { Value = token });
                        pendingKey = null;
                    }
                    break;
                case TokenKind.Open:
                    // Nesting deeper than MaxKeyValuesDepth stops the parse and returns what was
                    // read so far, keeping the stack bounded on hostile input.
                    if (stack.Count >= MaxKeyValuesDepth)
                        return roots;
                    var child = new List<KvNode>();
                    // A block with no key before it gets an empty key, so it is kept but never
                    // matches Is or Get.
                    current.Add(new KvNode(pendingKey ?? string.Empty) { Children = child });
                    stack.Push(current);
                    current = child;
                    pendingKey = null;
                    break;
                case TokenKind.Close:
                    // A dangling key with no value before "}" is discarded rather than paired with
                    // the next token.
                    pendingKey = null;
                    // An unmatched "}" at top level is ignored instead of underflowing the stack.
                    if (stack.Count > 0)
                        current = stack.Pop();
                    break;
            }
        }
        return roots;
    }

    /// <summary>Next token: quoted strings, bare words, braces; comments and conditionals skipped.</summary>
    private static bool NextToken(string s, ref int i, out string token, out TokenKind kind)
    {
        token = string.Empty;
        kind = TokenKind.Text;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            if (c == '{') { i++; kind = TokenKind.Open; return true; }
            if (c == '}') { i++; kind = TokenKind.Close; return true; }
            // Conditions like "[$WIN32]" are skipped up to "]" or the line end, so they are not
            // read as keys or values.
            if (c == '[') // a [$CONDITION], not a string in itself
            {
                while (i < s.Length && s[i] != ']' && s[i] != '\n') i++;
                if (i < s.Length) i++;
                continue;
            }

            var sb = new StringBuilder();
            if (c == '"')
            {
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    // Only \\, \", \n and \t are escapes; any other backslash is kept as it
                    // stands, so Windows paths such as "D:\games" come through unchanged.
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        char escaped = s[i + 1] switch
                        {
                            '\\' => '\\',
                            '"' => '"',
                            'n' => '\n',
                            't' => '\t',
                            _ => '\0',
                        };
                        if (escaped != '\0')
                        {
                            sb.Append(escaped);
                            i += 2;
                            continue;
                        }
                    }
                    sb.Append(s[i++]);
                }
                // An unterminated quoted string ends the token stream; the partial text is not
                // returned.
                if (i >= s.Length)
                    return false; // unterminated string: end of input
                i++;
            }
            else
            {
                // Bare words end at whitespace, a quote or a brace, so "key{" yields the word and
                // then the brace.
                while (i < s.Length
                    && !char.IsWhiteSpace(s[i])
                    && s[i] != '"' && s[i] != '{' && s[i] != '}')
                    sb.Append(s[i++]);
            }
            token = sb.ToString();
            return true;
        }
        return false;
    }
}
