/*
 * Checks the game library scan on files written into a fresh temporary root. GameLibraryParsing
 * reads Steam library and app manifests, Epic item files, the Xbox .GamingRoot file and
 * MicrosoftGame.config, and uninstall entries. InstallFolderScanner lists the .exe files of an
 * install folder, and PickExecutables and CombineExecutables choose which of them count.
 * GameLibraryParsing.Merge folds one scan into one game per folder, and FoundGameMerge.Merge
 * reconciles that with the games already stored. The first test wires all of these together and
 * ends with the detector recognizing a picked executable.
 */
using System.Text;
using BrileTia.Core.Games;
using BrileTia.Core.Settings;

namespace BrileTia.Tests;

public sealed class GameLibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("briletia-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates missing parent folders and returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The file is only lengthened to the given number of MiB, since picking goes by size and no
    /// content is needed.
    /// </summary>
    private string Exe(string relative, int megabytes)
    {
        var path = Write(relative, "");
        using var file = File.OpenWrite(path);
        file.SetLength(megabytes * (1L << 20));
        return path;
    }

    /// <summary>
    /// Scans with a 30 s limit and no cancellation, then picks from what was found.
    /// </summary>
    private static IReadOnlyList<string> Pick(string dir) =>
        GameLibraryParsing.PickExecutables(InstallFolderScanner.FindExeFiles(dir, TimeSpan.FromSeconds(30), CancellationToken.None));

    /// <summary>
    /// Builds a .GamingRoot file: the "RGBX" marker, a 32-bit count in the machine's byte order,
    /// then each root in UTF-16 ending with a NUL character.
    /// </summary>
    private static byte[] GamingRoot(uint count, params string[] roots) =>
        [.. "RGBX"u8, .. BitConverter.GetBytes(count), .. roots.SelectMany(r => Encoding.Unicode.GetBytes(r + "\0"))];

    [Fact]
    public void A_scan_of_steam_epic_xbox_and_uninstall_entries_is_merged_into_the_found_games()
    {
        var steam = Path.Combine(_root, "Steam");
        var library = Path.Combine(_root, "SteamLibrary");
        // Library 0 has its path with backslashes doubled, as VDF escapes them; libraries 1 and 2
        // are the same folder with and without a trailing slash.
        var vdf = Write("Steam/steamapps/libraryfolders.vdf", $$"""
            "libraryfolders"
            {
                "0" { "path" "{{steam.Replace("\\", "\\\\")}}" "apps" { "620" "123" } }
                "1" { "path" "{{library}}/" }
                "2" { "path" "{{library}}" }
            }
            """);
        // Only portal2.exe is expected, not the larger setup exe under _CommonRedist.
        Write("Steam/steamapps/appmanifest_620.acf", "\"AppState\" { \"appid\" \"620\" \"name\" \"Portal 2\" \"installdir\" \"Portal 2\" }");
        Exe("Steam/steamapps/common/Portal 2/portal2.exe", 1);
        Exe("Steam/steamapps/common/Portal 2/_CommonRedist/setup_game.exe", 9);
        Write("SteamLibrary/steamapps/appmanifest_1086940.acf", "\"AppState\" { \"appid\" \"1086940\" \"name\" \"Baldur's Gate 3\" \"installdir\" \"Baldurs Gate 3\" }");
        Exe("SteamLibrary/steamapps/common/Baldurs Gate 3/bin/bg3.exe", 2);
        Exe("SteamLibrary/steamapps/common/Baldurs Gate 3/bin/bg3_dx11.exe", 1);
        // The 9 MiB launcher is expected to be left out, though it is the largest file.
        Exe("SteamLibrary/steamapps/common/Baldurs Gate 3/Launcher/LariLauncher.exe", 9);
        var hades = Path.Combine(_root, "Epic Games", "Hades");
        // Epic gives the install folder and launch exe itself; the crash handler is expected to be
        // dropped.
        Write("Epic/Manifests/A1.item", $$"""{ "DisplayName": "Hades", "InstallLocation": "{{hades}}", "LaunchExecutable": "x64/Hades.exe", "AppCategories": ["public", "games"] }""");
        Exe("Epic Games/Hades/x64/Hades.exe", 6);
        Exe("Epic Games/Hades/x64/UnityCrashHandler64.exe", 7);
        File.WriteAllBytes(Path.Combine(_root, ".GamingRoot"), GamingRoot(1, @"\XboxGames"));
        // Only the PC executable is expected; the Scarlett one and gamelaunchhelper.exe are not.
        Write("XboxGames/Forza Horizon 5/Content/MicrosoftGame.config", """
            <Game configVersion="1">
              <ExecutableList>
                <Executable Name="ForzaHorizon5.exe" TargetDeviceFamily="PC" />
                <Executable Name="ForzaHorizon5_Scarlett.exe" TargetDeviceFamily="Scarlett" />
              </ExecutableList>
              <ShellVisuals DefaultDisplayName="Forza Horizon 5" />
            </Game>
            """);
        Exe("XboxGames/Forza Horizon 5/Content/ForzaHorizon5.exe", 8);
        Exe("XboxGames/Forza Horizon 5/Content/gamelaunchhelper.exe", 1);
        // The Witcher 3 has no store manifest here; it is found only through the GOG uninstall
        // entry below.
        var witcher = Path.Combine(_root, "GOG Games", "The Witcher 3");
        Exe("GOG Games/The Witcher 3/bin/x64/witcher3.exe", 5);

        var found = new List<InstalledGame>();
        foreach (var lib in GameLibraryParsing.SteamLibraries(File.ReadAllText(vdf)))
            foreach (var acf in Directory.GetFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf"))
                if (GameLibraryParsing.SteamManifest(File.ReadAllText(acf)) is { } app)
                {
                    var dir = Path.Combine(lib, "steamapps", "common", app.InstallDir);
                    found.Add(new(app.Name, "Steam", dir, Pick(dir)));
                }
        foreach (var item in Directory.GetFiles(Path.Combine(_root, "Epic", "Manifests"), "*.item"))
            if (GameLibraryParsing.EpicManifest(File.ReadAllText(item)) is { } epic)
                found.Add(new(epic.Name, "Epic", epic.InstallDir, GameLibraryParsing.CombineExecutables([epic.LaunchExecutable], Pick(epic.InstallDir))));
        // Each root names a folder under _root that holds one folder per game, with the game's
        // files under Content.
        foreach (var root in GameLibraryParsing.GamingRoots(File.ReadAllBytes(Path.Combine(_root, ".GamingRoot"))))
            foreach (var dir in Directory.GetDirectories(Path.Combine(_root, root)))
            {
                var content = Path.Combine(dir, "Content");
                var (name, declared) = GameLibraryParsing.XboxConfig(File.ReadAllText(Path.Combine(content, "MicrosoftGame.config")));
                found.Add(new(name, "Xbox", dir, GameLibraryParsing.CombineExecutables(declared, Pick(content))));
            }
        // Portal 2's uninstall entry points at the folder the Steam manifest already found, so
        // Merge must fold the two into one game.
        foreach (var (key, name, publisher, dir) in new[] { ("1207664643_is1", "The Witcher 3", "GOG.com", witcher), ("Steam App 620", "Portal 2", "Valve", Path.Combine(steam, "steamapps", "common", "Portal 2")) })
            if (GameLibraryParsing.ClassifyUninstallEntry(key, name, publisher, dir, false) is { } source && GameLibraryParsing.IsPlausibleGameFolder(dir))
                found.Add(new(name, source, dir, Pick(dir)));

        using var rig = new Rig();
        rig.Settings.FoundGames = FoundGameMerge.Merge(rig.Settings.FoundGames, GameLibraryParsing.Merge(found), complete: true, Directory.Exists);
        // Each game appears once, sorted by name, with its executables as lowercase file names.
        Assert.Equal(
            ["Baldur's Gate 3 Steam bg3.exe bg3_dx11.exe", "Forza Horizon 5 Xbox forzahorizon5.exe", "Hades Epic hades.exe",
             "Portal 2 Steam portal2.exe", "The Witcher 3 GOG witcher3.exe"],
            rig.Settings.FoundGames.Select(g => $"{g.Name} {g.Source} {string.Join(' ', g.Exes)}"));

        rig.ApplyLists();
        rig.M.Processes.Start(300, "Hades.exe");
        rig.M.Processes.BringToFront(300);
        // The process name Hades.exe matches the stored hades.exe regardless of case.
        Assert.Equal("library-scan", rig.Detector.Detect(rig.M.Processes.Snapshot(), rig.M.Processes.GetForeground(), new Dictionary<int, double>(), 1)?.Reason);
    }

    [Fact]
    public void Steam_and_epic_manifests_that_are_broken_or_lead_out_of_their_library_are_skipped()
    {
        // Old-format files map numbers straight to paths. The two statistics keys are skipped, and
        // the second path, the same folder spelled another way, is dropped.
        Assert.Equal([@"D:\SteamLibrary"], GameLibraryParsing.SteamLibraries("""
            "LibraryFolders" { "TimeNextStatsReport" "1700000000" "ContentStatsID" "-1" "1" "D:\\SteamLibrary" "2" "d:/steamlibrary/" }
            """));
        // A truncated file yields no libraries.
        Assert.Empty(GameLibraryParsing.SteamLibraries("\"libraryfolders\" { \"0\" { \"path\" \"C:\\\\Steam"));
        static SteamApp? Acf(string body) => GameLibraryParsing.SteamManifest($"\"AppState\" {{ {body} }}");
        // Without a name, the install folder serves as the name too.
        Assert.Equal(new SteamApp("70", "Half-Life", "Half-Life"), Acf("\"appid\" \"70\" \"installdir\" \"Half-Life\""));
        // An install folder that climbs out of the library or is absolute is refused, as is a
        // non-numeric or missing appid.
        Assert.Null(Acf("\"appid\" \"70\" \"installdir\" \"..\\\\..\\\\Windows\""));
        Assert.Null(Acf("\"appid\" \"70\" \"installdir\" \"C:\\\\Games\""));
        Assert.Null(Acf("\"appid\" \"x70\" \"installdir\" \"Half-Life\""));
        Assert.Null(Acf("\"installdir\" \"Half-Life\""));

        // A trailing comma and a comment are tolerated; without DisplayName the folder's last part
        // becomes the name, and a missing launch exe gives null.
        Assert.Equal(new EpicApp("Hades", @"D:\Epic\Hades\", null!), GameLibraryParsing.EpicManifest("""{ "InstallLocation": "D:\\Epic\\Hades\\", } // trailing comma"""));
        // A manifest marked incomplete, in categories without games, without a location, or cut
        // short is refused.
        Assert.Null(GameLibraryParsing.EpicManifest("""{ "InstallLocation": "D:\\Epic\\Hades", "bIsIncompleteInstall": "TRUE" }"""));
        Assert.Null(GameLibraryParsing.EpicManifest("""{ "InstallLocation": "D:\\Epic\\UE", "AppCategories": ["engines"] }"""));
        Assert.Null(GameLibraryParsing.EpicManifest("""{ "DisplayName": "Hades" }"""));
        Assert.Null(GameLibraryParsing.EpicManifest("""{ "InstallLocation": """));
    }

    [Fact]
    public void Xbox_roots_and_configs_are_read_only_as_far_as_they_are_safe()
    {
        // The count of 1000 exceeds the five roots given, which are read anyway. Outer slashes are
        // trimmed, a drive path and a ".." path are refused, and "xboxgames" is dropped as a
        // case-only duplicate.
        Assert.Equal(["XboxGames", "Games"], GameLibraryParsing.GamingRoots(GamingRoot(1000, @"\XboxGames\", "C:\\Games", @"..\Up", "xboxgames", "/Games")));
        // A different marker gives no roots.
        Assert.Empty(GameLibraryParsing.GamingRoots("RGBY\u0001\0\0\0"u8));

        // Only entries inside ExecutableList are read. A folder prefix is cut, leaving the
        // lowercase file name; an XboxOne entry and a name without .exe are skipped; and an
        // ms-resource display name gives no name.
        var (name, exes) = GameLibraryParsing.XboxConfig("""
            <Game><ExecutableList><Executable Name="bin\Game.exe" /><Executable Name="Game_XboxOne.exe" TargetDeviceFamily="XboxOne" />
            <Executable Name="tool" /></ExecutableList><Other><Executable Name="other.exe" /></Other>
            <ShellVisuals DefaultDisplayName="ms-resource:Title" /></Game>
            """);
        Assert.Null(name);
        Assert.Equal(["game.exe"], exes);
        // A DOCTYPE declaring an entity still yields a result rather than an exception, with no
        // executables.
        Assert.Empty(GameLibraryParsing.XboxConfig("""<!DOCTYPE g [<!ENTITY x "y">]><Game><ShellVisuals DefaultDisplayName="&x;" /></Game>""").Executables);
    }

    [Fact]
    public void A_folder_scan_stops_at_its_depth_and_file_cap_skips_tool_folders_and_notes_unity()
    {
        // Game.exe sits beside UnityPlayer.dll; editor.exe is under Tools, x.exe under Game_Data,
        // and deep.exe two folders down.
        Exe("Game/Game.exe", 1);
        File.WriteAllText(Path.Combine(_root, "Game", "UnityPlayer.dll"), "");
        Exe("Game/Tools/editor.exe", 1);
        Exe("Game/Game_Data/x.exe", 1);
        Exe("Game/a/b/deep.exe", 1);
        var game = Path.Combine(_root, "Game");

        // At depth 1 only Game.exe is found, 1 MiB and flagged as Unity; reaching the depth limit
        // does not set cut.
        var files = InstallFolderScanner.FindExeFiles(game, TimeSpan.FromSeconds(30), CancellationToken.None, out var cut, maxDepth: 1);
        Assert.Equal([("Game.exe", 1L << 20, true)], files.Select(f => (f.RelativePath, f.SizeBytes, f.HasUnityPlayerNextToIt)));
        Assert.False(cut);
        // Without a depth limit, deep.exe is found too, second in the list.
        Assert.Equal(Path.Combine("a", "b", "deep.exe"), InstallFolderScanner.FindExeFiles(game, TimeSpan.FromSeconds(30), CancellationToken.None)[1].RelativePath);
        // maxFiles 1 stops after one file.
        Assert.Single(InstallFolderScanner.FindExeFiles(game, TimeSpan.FromSeconds(30), CancellationToken.None, maxFiles: 1));
        // An already cancelled token gives nothing and sets cut.
        Assert.Empty(InstallFolderScanner.FindExeFiles(game, TimeSpan.FromSeconds(30), new CancellationToken(true), out cut));
        Assert.True(cut);
    }

    [Fact]
    public void Executables_are_picked_known_first_then_up_to_three_large_then_the_largest_and_never_helpers()
    {
        static IReadOnlyList<string> Pick(params (string Path, int Mb, bool Unity)[] files) =>
            GameLibraryParsing.PickExecutables(files.Select(f => new ExeFile(f.Path, f.Mb * (1L << 20), f.Unity)));

        // A -Win64-Shipping name comes first, followed by the small Unity-flagged exe, while the
        // 90 MiB big.exe is left out.
        Assert.Equal(["mygame-win64-shipping.exe", "small.exe"], Pick(("big.exe", 90, false), ("bin/MyGame-Win64-Shipping.exe", 50, false), ("small.exe", 1, true)));
        // The three largest, 40, 30 and 20 MiB, are taken; x/b.exe repeats b.exe's file name and
        // takes no place, so c.exe is still among the three.
        Assert.Equal(["a.exe", "b.exe", "c.exe"], Pick(("a.exe", 40, false), ("b.exe", 30, false), ("x/b.exe", 30, false), ("c.exe", 20, false), ("d.exe", 10, false), ("e.exe", 1, false)));
        // With no large exe, the largest is taken alone.
        Assert.Equal(["tiny.exe"], Pick(("tiny.exe", 2, false), ("tinier.exe", 1, false)));
        // A tools folder, crash handlers, an uninstaller, a server, Game_EAC.exe and
        // crashpad_handler.exe are never picked.
        Assert.Empty(Pick(("tools/game.exe", 50, false), ("UnityCrashHandler64.exe", 9, false), ("unins000.exe", 9, false),
            ("GameServer.exe", 9, false), ("Game_EAC.exe", 9, false), ("crashpad_handler.exe", 9, false)));
        // A folder with blender.exe yields nothing, however large the exe.
        Assert.Empty(Pick(("blender.exe", 200, false), ("addon.exe", 5, false)));
        // The declared bin\Game.exe becomes game.exe and the declared setup.exe is dropped; the
        // shipping exe is placed ahead of it and the rest follow.
        Assert.Equal(["a-shipping.exe", "game.exe", "b.exe"], GameLibraryParsing.CombineExecutables(["bin\\Game.exe", "setup.exe"], ["b.exe", "a-shipping.exe", "game.exe"]));
    }

    [Fact]
    public void Uninstall_entries_are_classified_by_publisher_then_folder_and_launchers_tools_and_other_programs_dropped()
    {
        static string? Classify(string name, string publisher, string folder, string key = "{id}", bool system = false) =>
            GameLibraryParsing.ClassifyUninstallEntry(key, name, publisher, folder, system);

        // The publisher is checked before the folder, so Electronic Arts gives EA even inside a
        // Steam library.
        Assert.Equal("EA", Classify("Battlefield 6", "Electronic Arts", @"D:\SteamLibrary\steamapps\common\BF6"));
        Assert.Equal("Steam", Classify("Portal 2", "Valve", @"D:\SteamLibrary\steamapps\common\Portal 2\"));
        // No publisher and a folder outside any store still give Other.
        Assert.Equal("Other", Classify("Overwatch", "", @"C:\Games\Overwatch"));
        // An ordinary program, the Steam client, Steamworks redistributables, a system component
        // and a blank folder all give null.
        Assert.Null(Classify("Notepad++", "Don Ho", @"C:\Program Files\Notepad++"));
        Assert.Null(Classify("Steam", "Valve", @"C:\Program Files (x86)\Steam\steamapps\common\"));
        Assert.Null(Classify("Steamworks Common Redistributables", "Valve", @"D:\steamapps\common\Steamworks Shared", key: "Steam App 228980"));
        Assert.Null(Classify("Portal 2", "Valve", @"D:\steamapps\common\Portal 2", system: true));
        Assert.Null(Classify("Portal 2", "Valve", " "));

        // A library root, a system folder and a profile root are not game folders; a Games folder
        // under a profile is.
        Assert.True(GameLibraryParsing.IsPlausibleGameFolder(@"D:\SteamLibrary\Portal"));
        Assert.False(GameLibraryParsing.IsPlausibleGameFolder(@"D:\SteamLibrary"));
        Assert.False(GameLibraryParsing.IsPlausibleGameFolder(@"C:\Windows\System32"));
        Assert.False(GameLibraryParsing.IsPlausibleGameFolder(@"C:\Users\Ann"));
        Assert.True(GameLibraryParsing.IsPlausibleGameFolder(@"C:\Users\Ann\Games\Celeste"));
        Assert.True(GameLibraryParsing.IsNotAGameName("Portal 2 Dedicated Server"));
        // "Observer" contains "server" yet is accepted, so the name check is not a plain substring
        // test.
        Assert.False(GameLibraryParsing.IsNotAGameName("Observer"));
    }

    [Fact]
    public void The_scan_merge_unions_one_folders_entries_and_drops_nested_or_empty_installs()
    {
        // The two Zeta entries are one folder spelled two ways; the Mods folder lies inside Zeta,
        // Alpha has only blank exes, and Beta has no name.
        var merged = GameLibraryParsing.Merge([
            new("Zeta", "Steam", @"D:\Games\Zeta", ["Zeta.exe"]),
            new("", "Epic", @"d:/games/zeta/", ["zeta.exe", "ZetaVR.exe"]),
            new("Zeta Mod", "Other", @"D:\Games\Zeta\Mods\Mod", ["mod.exe"]),
            new("Alpha", "Epic", @"D:\Games\Alpha", [" ", ""]),
            new("", "Xbox", @"E:\XboxGames\Beta\", ["beta.exe"]),
        ]);
        // Zeta's executables are united and lowercased, Beta takes its folder's name, and the
        // nested mod and the empty Alpha are gone.
        Assert.Equal(["Beta beta.exe", "Zeta zeta.exe zetavr.exe"], merged.Select(g => $"{g.Name} {string.Join(' ', g.Executables)}"));
    }

    [Fact]
    public void Found_games_merge_keeps_adds_and_drops_as_its_rules_say()
    {
        // Both helpers put the folder under _root; only Kept's folder is created.
        FoundGame Stored(string name, string dir, params string[] exes) => new() { Name = name, Source = "Steam", InstallDir = Path.Combine(_root, dir), Exes = [.. exes] };
        InstalledGame Scanned(string name, string dir, params string[] exes) => new(name, "Steam", Path.Combine(_root, dir), exes);
        Directory.CreateDirectory(Path.Combine(_root, "Kept"));
        List<FoundGame> stored = [Stored("Old", "Old", "old.exe"), Stored("Kept", "Kept", "kept.exe"), Stored("Zeta", "Zeta", "zeta-win64-shipping.exe", "launcher.exe", "ZETA.exe")];
        static string Names(List<FoundGame> games) => string.Join("; ", games.Select(g => $"{g.Name} {string.Join(' ', g.Exes)}"));

        var scanned = new[] { Scanned("Zeta", "Zeta", "zeta.exe"), Scanned("Zeta Dedicated Server", "Server", "server.exe"), Scanned("New", "New", "new.exe", "UnityCrashHandler64.exe") };
        // A complete scan drops stored games it did not find, Old and Kept alike. Zeta keeps its
        // shipping exe beside the scanned zeta.exe, while launcher.exe and the duplicate ZETA.exe
        // go, as do the server and the crash handler.
        Assert.Equal("New new.exe; Zeta zeta.exe zeta-win64-shipping.exe", Names(FoundGameMerge.Merge(stored, scanned, complete: true, Directory.Exists)));
        // An incomplete scan keeps Kept, whose folder exists, but still drops Old, whose folder is
        // missing.
        Assert.Equal("Kept kept.exe; New new.exe; Zeta zeta.exe zeta-win64-shipping.exe", Names(FoundGameMerge.Merge(stored, scanned, complete: false, Directory.Exists)));
        // An empty scan leaves stored games alone even when marked complete, Old included; only
        // launcher.exe is dropped, and ZETA.exe keeps its spelling.
        Assert.Equal("Kept kept.exe; Old old.exe; Zeta zeta-win64-shipping.exe ZETA.exe", Names(FoundGameMerge.Merge(stored, [], complete: true, Directory.Exists)));
    }
}
