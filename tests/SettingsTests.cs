/*
 * Checks SettingsStore and AppSettings.Normalize against real JSON files in a temporary folder.
 * Load writes the given text to settings.json, reads it through a new store and asserts the
 * reported ok flag. The tests cover a save and load round trip, recovery from broken or partly bad
 * JSON with the original text kept in settings.json.broken, clamping and cleaning of values, and
 * legacy mode names read through ModeIdJsonConverter.
 */
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("briletia-").FullName;
    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private AppSettings Load(string json, bool ok = true)
    {
        File.WriteAllText(SettingsPath, json);
        // Load returns settings even on failure; the out flag tells whether the file read without
        // error.
        var settings = new SettingsStore(SettingsPath).Load(out var loadedOk);
        Assert.Equal(ok, loadedOk);
        return settings;
    }

    [Fact]
    public void Settings_are_saved_and_loaded_with_their_lists_mode_options_and_found_games()
    {
        var store = new SettingsStore(SettingsPath);
        var settings = store.Load(out var ok);
        Assert.True(ok);
        settings.UserGames = ["mygame.exe"];
        settings.FreezeList = ["slack.exe"];
        settings.AutoModeTarget = ModeId.Streaming;
        settings.WidgetLayer = WidgetLayer.OnTop;
        settings.OptionsFor(ModeId.Gaming).Max = true;
        settings.OptionsFor(ModeId.Eco).StandbyThresholdMb = 2048;
        settings.FoundGames = [new FoundGame { Name = "Portal 2", Source = "Steam", InstallDir = @"D:\Steam\Portal 2", Exes = ["portal2.exe"] }];
        settings.Normalize();
        store.Save(settings);

        var loaded = new SettingsStore(SettingsPath).Load(out ok);
        Assert.True(ok);
        Assert.Equal(["mygame.exe"], loaded.UserGames);
        Assert.Equal(["slack.exe"], loaded.FreezeList);
        Assert.Equal((ModeId.Streaming, WidgetLayer.OnTop), (loaded.AutoModeTarget, loaded.WidgetLayer));
        Assert.True(loaded.OptionsFor(ModeId.Gaming).Max);
        Assert.Equal(2048, loaded.OptionsFor(ModeId.Eco).StandbyThresholdMb);
        Assert.Equal(("Portal 2", "Steam", @"D:\Steam\Portal 2", "portal2.exe"),
            loaded.FoundGames.Single() is var g ? (g.Name, g.Source, g.InstallDir, g.Exes.Single()) : default);
        // Mode options are written as an indented object keyed by mode name.
        Assert.Contains("\"Gaming\": {", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void A_broken_file_gives_defaults_a_bad_entry_only_its_own_default_and_the_file_is_kept_aside()
    {
        // Truncated JSON: nothing is read, so every setting takes its default and ok is false.
        var broken = Load("{ \"UserGames\": [\"a.exe\"", ok: false);
        Assert.Empty(broken.UserGames);
        Assert.Equal(ModeId.Gaming, broken.AutoModeTarget);
        // The unreadable text is copied unchanged beside the settings file.
        Assert.Equal("{ \"UserGames\": [\"a.exe\"", File.ReadAllText(SettingsPath + ".broken"));

        // Only CompareWindowSeconds and Work's Power are bad; each falls back alone, to 10 and
        // Performance, while UserGames and Gaming's Max still load, and ok is still false.
        var oneBad = Load("""{ "UserGames": ["a.exe"], "CompareWindowSeconds": "ten", "Modes": { "Gaming": { "Max": true }, "Work": { "Power": "Turbo" } } }""", ok: false);
        Assert.Equal(["a.exe"], oneBad.UserGames);
        Assert.Equal(10, oneBad.CompareWindowSeconds);
        Assert.True(oneBad.OptionsFor(ModeId.Gaming).Max);
        Assert.Equal(PowerTarget.Performance, oneBad.OptionsFor(ModeId.Work).Power);
        Assert.Contains("ten", File.ReadAllText(SettingsPath + ".broken"));
    }

    [Fact]
    public void Normalize_clamps_ranges_and_cleans_lists_and_missing_values()
    {
        var s = Load("""
            { "CompareWindowSeconds": 999, "CompareSettleSeconds": -1, "Language": "fr",
              "AutoModeTarget": "Work", "SelectedMode": "Normal", "WidgetX": 10, "WidgetWidth": 50,
              "UserGames": ["", " ", "a.exe"], "NotGames": null, "StreamingApps": [],
              "FoundGames": [{ "Name": "", "Exes": ["x.exe"] }, { "Name": "G", "Exes": ["", "g.exe"], "Source": null }],
              "Modes": { "Eco": { "StandbyThresholdMb": 100, "EfficiencyMaxProcessorPercent": 10, "Power": "BestPerformanceMode", "GamePriority": 9 } } }
            """);

        // 999 clamps to 60, −1 to 0, and the unsupported "fr" becomes "auto".
        Assert.Equal((60, 0, "auto"), (s.CompareWindowSeconds, s.CompareSettleSeconds, s.Language));
        // AutoModeTarget "Work" is replaced by Gaming, while SelectedMode "Normal" is replaced by
        // Work.
        Assert.Equal((ModeId.Gaming, ModeId.Work), (s.AutoModeTarget, s.SelectedMode));
        // A position with no WidgetY and a width of 50 is dropped whole.
        Assert.Equal((null, null, null), (s.WidgetX, s.WidgetY, s.WidgetWidth));
        Assert.Equal(["a.exe"], s.UserGames);
        Assert.Empty(s.NotGames);
        // An empty StreamingApps list is refilled from the Streaming defaults, whereas the null
        // NotGames becomes empty.
        Assert.Equal(ModeCatalog.Defaults(ModeId.Streaming).BoostApps, s.StreamingApps);
        // The found game with an empty name is dropped, the blank exe is removed and the null
        // Source becomes an empty string.
        Assert.Equal(("G", "", "g.exe"), s.FoundGames.Single() is var g ? (g.Name, g.Source, g.Exes.Single()) : default);
        var eco = s.OptionsFor(ModeId.Eco);
        // Eco's values are brought into range: 100 MB rises to 256, 10% to 50, the Power name
        // BestPerformanceMode reads as Performance and priority 9 becomes null.
        Assert.Equal((256, 50, PowerTarget.Performance, (ProcessPriority?)null), (eco.StandbyThresholdMb, eco.EfficiencyMaxProcessorPercent, eco.Power, eco.GamePriority));
        // Every mode in ModeCatalog.All gets an options entry even though the file gave only Eco.
        Assert.Equal(ModeCatalog.All, s.Modes.Keys.Order());
    }

    [Fact]
    public void Old_mode_names_and_the_old_value_2_load_as_the_converter_says()
    {
        var s = Load("""
            { "AutoModeTarget": 2, "SelectedMode": "competitive",
              "Modes": { "Game": { "Max": true }, "Stream": { "SmartStandbyCleanup": true }, "Multitask": { "BoostForeground": false },
                         "Competitive": { "Max": false } } }
            """);

        // Numeric 2 and lowercase "competitive" both load as Gaming; the Game, Stream and
        // Multitask keys map to Gaming, Streaming and Work, and the Competitive key is not kept.
        Assert.Equal((ModeId.Gaming, ModeId.Gaming), (s.AutoModeTarget, s.SelectedMode));
        Assert.True(s.OptionsFor(ModeId.Gaming).Max);
        Assert.True(s.OptionsFor(ModeId.Streaming).SmartStandbyCleanup);
        Assert.False(s.OptionsFor(ModeId.Work).BoostForeground);
        Assert.DoesNotContain(ModeIdJsonConverter.LegacyCompetitiveKey, s.Modes.Keys);

        // An unknown number such as 7 falls back to Gaming and marks the load as not ok.
        Assert.Equal(ModeId.Gaming, Load("""{ "AutoModeTarget": 7 }""", ok: false).AutoModeTarget);
    }
}
