using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;

namespace BrileTia.Core.Settings;

/// <summary>
/// One game a library scan found: which library it came from, where it
/// lives and its executables.
/// </summary>
public sealed class FoundGame
{
    public string Name { get; set; } = "";
    /// <summary>Which library the game came from.</summary>
    public string Source { get; set; } = "";
    /// <summary>The scanned installation root the executables were found
    /// under. Empty on settings written before this field existed.</summary>
    public string InstallDir { get; set; } = "";
    public List<string> Exes { get; set; } = new();
}

/// <summary>The persisted settings.</summary>
public sealed class AppSettings
{
    public const int CurrentVersion = 4;
    public const string SelfExeName = "zentera.exe";

    public int Version { get; set; } = CurrentVersion;

    public string Language { get; set; } = "auto"; // auto / en / ar

    public bool AutoModeEnabled { get; set; } = true;
    public ModeId AutoModeTarget { get; set; } = ModeId.Gaming;

    /// <summary>The mode on screen. Normalize falls back to
    /// AutoModeTarget when the stored value is invalid.</summary>
    public ModeId SelectedMode { get; set; } = ModeId.Gaming;
    public bool StartWithWindows { get; set; } = false; // never silent opt-in
    public bool StartMinimized { get; set; } = false;
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>Where the floating widget lives: on the desktop or
    /// always on top.</summary>
    public WidgetLayer WidgetLayer { get; set; }
    public bool WidgetCompact { get; set; } = false;
    public bool WidgetLocked { get; set; } = false;
    /// <summary>Last saved widget position (null = never saved).</summary>
    public int? WidgetX { get; set; } = null;
    public int? WidgetY { get; set; } = null;

    /// <summary>Restored widget size (null = designed default).
    /// Normalize() rejects values outside the plausible desktop range.</summary>
    public double? WidgetWidth { get; set; } = null;
    public double? WidgetHeight { get; set; } = null;

    public bool FirstRunDone { get; set; } = false;
    public Dictionary<ModeId, ModeOptions> Modes { get; set; } = new();

    public bool HideOverFullscreen { get; set; } = true;
    public int CompareWindowSeconds { get; set; } = 10;
    public int CompareSettleSeconds { get; set; } = 5;

    public List<string> ExtraProtected { get; set; } = new();
    public List<string> UserGames { get; set; } = new();
    /// <summary>Executables the user confirmed are not games.</summary>
    public List<string> NotGames { get; set; } = new();
    /// <summary>Processes explicitly opted in to last-resort closing.
    /// Empty by default.</summary>
    public List<string> CloseList { get; set; } = new();

    public List<string> FreezeList { get; set; } = new();
    public List<string> FreezeExclusions { get; set; } = new();

    /// <summary>The Streaming mode's user-managed app list (seeded from
    /// the mode's defaults when empty).</summary>
    public List<string> StreamingApps { get; set; } = new();

    /// <summary>Games found by the last library scan, grouped by game
    /// name. Their executables join the protected-names set.</summary>
    public List<FoundGame> FoundGames { get; set; } = new();

    /// <summary>Install directories the user marked as not a game.</summary>
    public List<string> NotGameDirs { get; set; } = new();

    /// <summary>True when the game's install directory was dismissed,
    /// or every one of its executables is in NotGames.</summary>
    public bool IsNotAGame(FoundGame g)
    {
        // When InstallDir is empty (older settings), only the executable check below applies.
        if (g.InstallDir.Length > 0
            && NotGameDirs.Contains(g.InstallDir, StringComparer.OrdinalIgnoreCase))
            return true;
        // A game with no executables is never treated as dismissed, because All over an empty list
        // would return true.
        if (g.Exes.Count == 0) return false;
        var notGames = new HashSet<string>(
            NotGames.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
        return g.Exes.All(e => notGames.Contains(ProcessLists.NormalizeUserEntry(e)));
    }

    /// <summary>The executables of every found game notGames dismissed via
    /// NotGameDirs or NotGames; they join ProtectedNames.</summary>
    public IReadOnlySet<string> FoundGameExes()
    {
        var notGames = new HashSet<string>(
            NotGames.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in FoundGames)
        {
            if (g.InstallDir.Length > 0
                && NotGameDirs.Contains(g.InstallDir, StringComparer.OrdinalIgnoreCase))
                continue;
            foreach (var exe in g.Exes)
            {
                var norm = ProcessLists.NormalizeUserEntry(exe);
                // An executable that normalizes to an empty string is skipped, so an empty name
                // never enters the protected set.
                if (norm.Length > 0 && !notGames.Contains(norm)) set.Add(norm);
            }
        }
        return set;
    }

    /// <summary>The single freeze-name set: FreezeDefaults −
    /// FreezeExclusions ∪ FreezeList.</summary>
    public IReadOnlySet<string> FreezeNames()
    {
        var set = new HashSet<string>(
            ProcessLists.FreezeDefaults, StringComparer.OrdinalIgnoreCase);
        // Exclusions are applied before additions, so a name in both FreezeList and
        // FreezeExclusions ends up frozen.
        foreach (var e in FreezeExclusions)
            set.Remove(ProcessLists.NormalizeUserEntry(e));
        foreach (var e in FreezeList)
            set.Add(ProcessLists.NormalizeUserEntry(e));
        return set;
    }

    /// <summary>Everything a profile must never touch: the default
    /// protected names, known, user and found games, extra protected
    /// entries and this program itself.</summary>
    public IReadOnlySet<string> ProtectedNames()
    {
        var set = new HashSet<string>(
            ProcessLists.DefaultProtected, StringComparer.OrdinalIgnoreCase);
        set.UnionWith(ProcessLists.KnownGames);
        foreach (var e in ExtraProtected) set.Add(ProcessLists.NormalizeUserEntry(e));
        foreach (var e in UserGames) set.Add(ProcessLists.NormalizeUserEntry(e));
        set.UnionWith(FoundGameExes());
        set.Add(SelfExeName);
        // Both this name and SelfExeName are protected, so either executable name of the program
        // stays untouched.
        set.Add("briletia.exe");
        return set;
    }

    /// <summary>In-place copy of every read/write property from another
    /// instance, reflectively — adding a property later needs no edit here.</summary>
    public void CopyFrom(AppSettings other)
    {
        // Lists and dictionaries are assigned by reference, so both instances share the same
        // collections afterward.
        foreach (var prop in typeof(AppSettings).GetProperties())
        {
            if (!prop.CanRead || !prop.CanWrite) continue;
            prop.SetValue(this, prop.GetValue(other));
        }
    }

    /// <summary>The options for a mode, created from defaults if never saved.</summary>
    public ModeOptions OptionsFor(ModeId id)
    {
        // The created defaults are stored in Modes, so later changes to the returned object
        // persist.
        if (!Modes.TryGetValue(id, out var o))
        {
            o = ModeCatalog.Defaults(id);
            Modes[id] = o;
        }
        return o;
    }

    /// <summary>Clamp/validate values into their supported ranges. Entries
    /// for unknown mode keys are dropped, and missing mode options are
    /// initialized from ModeCatalog.Defaults.</summary>
    public void Normalize()
    {
        CompareWindowSeconds = Math.Clamp(CompareWindowSeconds, 3, 60);
        CompareSettleSeconds = Math.Clamp(CompareSettleSeconds, 0, 30);

        if (Language is not ("ar" or "en" or "auto")) Language = "auto";

        // A mode value of 0 names no mode, and an undefined one is
        // just as unusable.
        if (!Enum.IsDefined(AutoModeTarget) || AutoModeTarget == 0)
            AutoModeTarget = ModeId.Gaming;
        if (!Enum.IsDefined(SelectedMode) || SelectedMode == 0)
            SelectedMode = AutoModeTarget;
        // Runs after SelectedMode has copied AutoModeTarget, so SelectedMode can keep a valid mode
        // that is not a game mode.
        if (!ModeCatalog.IsGameMode(AutoModeTarget)) AutoModeTarget = ModeId.Gaming;

        if (!Enum.IsDefined(WidgetLayer)) WidgetLayer = WidgetLayer.OnDesktop;

        // Half a position is no position (a corrupt file mustn't leave
        // the widget off every monitor).
        if (WidgetX == null || WidgetY == null) { WidgetX = WidgetY = null; }
        // A file with "Modes": null deserializes to null, despite the initializer.
        Modes ??= new Dictionary<ModeId, ModeOptions>();

        // Drop entries for any unknown/invalid mode key first, then ensure
        // every known mode has explicit saved options.
        foreach (var key in Modes
            .Where(kv => kv.Value == null || !Enum.IsDefined(kv.Key))
            .Select(kv => kv.Key)
            .ToList())
        {
            Modes.Remove(key);
        }

        // OptionsFor fills in defaults for every known mode that is missing.
        foreach (var id in ModeCatalog.All) OptionsFor(id);

        foreach (var (id, o) in Modes)
        {
            // Clamp rather than reset out-of-range values.
            o.EfficiencyMaxProcessorPercent =
                Math.Clamp(o.EfficiencyMaxProcessorPercent, 50, 100);
            // For example, a stored 100 becomes 256 and 20000 becomes 16384.
            o.StandbyThresholdMb =
                Math.Clamp(o.StandbyThresholdMb, 256, 16384);

            o.BoostApps ??= new List<string>();
            o.PauseServices ??= new List<string>();

            if (!Enum.IsDefined(o.Power))
                o.Power = ModeCatalog.Defaults(id).Power;

            // An undefined priority means "no change".
            if (o.GamePriority is { } pr && !Enum.IsDefined(pr))
                o.GamePriority = null;

            // Version-1 files reset BestPerformanceMode to the mode's
            // own default. This runs first, before the mapping below turns it into Performance.
            if (Version < 2 && o.Power == PowerTarget.BestPerformanceMode)
                o.Power = ModeCatalog.Defaults(id).Power;

            // Both best-performance targets otherwise become Performance.
            if (o.Power is PowerTarget.BestPerformanceMode
                or PowerTarget.BestPerformanceModeIfAvailable)
                o.Power = PowerTarget.Performance;
        }

        // The version is set only after the check above has read the old file version.
        Version = CurrentVersion;

        // Missing list properties deserialize as null.
        ExtraProtected ??= new List<string>();
        UserGames ??= new List<string>();
        NotGames ??= new List<string>();
        CloseList ??= new List<string>();
        FreezeList ??= new List<string>();
        FreezeExclusions ??= new List<string>();

        // An empty streaming app list is seeded once from the Streaming
        // mode's boost apps, or from its defaults.
        StreamingApps ??= new List<string>();
        StreamingApps.RemoveAll(string.IsNullOrWhiteSpace);
        if (StreamingApps.Count == 0)
        {
            // The Streaming mode's entry always exists at this point because of the OptionsFor
            // pass above.
            Modes.TryGetValue(ModeId.Streaming, out var st);
            // ToList copies the seed, so later edits to StreamingApps do not change the mode's
            // BoostApps.
            StreamingApps = st?.BoostApps is { Count: > 0 } seed
                ? seed.ToList()
                : ModeCatalog.Defaults(ModeId.Streaming).BoostApps.ToList();
        }

        FreezeList.RemoveAll(string.IsNullOrWhiteSpace);
        FreezeExclusions.RemoveAll(string.IsNullOrWhiteSpace);
        ExtraProtected.RemoveAll(string.IsNullOrWhiteSpace);
        UserGames.RemoveAll(string.IsNullOrWhiteSpace);
        NotGames.RemoveAll(string.IsNullOrWhiteSpace);
        CloseList.RemoveAll(string.IsNullOrWhiteSpace);

        // Missing collection on deserialize, and null-safety for entries
        // that may be null or carry missing lists.
        FoundGames ??= new List<FoundGame>();
        NotGameDirs ??= new List<string>();
        NotGameDirs.RemoveAll(string.IsNullOrWhiteSpace);
        // Null entries are removed before the loop below dereferences each game.
        FoundGames.RemoveAll(g => g == null || string.IsNullOrWhiteSpace(g.Name));
        foreach (var fg in FoundGames)
        {
            fg.Exes ??= new List<string>();
            fg.Exes.RemoveAll(string.IsNullOrWhiteSpace);
            fg.Source ??= "";
            fg.InstallDir ??= "";
        }
        // The NaN and infinity check comes first because the range patterns are false for NaN, so
        // it would slip past them.
        if (WidgetWidth is { } w && (!double.IsFinite(w) || w is < 400 or > 10000))
            WidgetWidth = null;
        if (WidgetHeight is { } h && (!double.IsFinite(h) || h is < 300 or > 10000))
            WidgetHeight = null;
    }
}
