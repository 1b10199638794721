/*
 * Builds and edits the application lists shown under the apps sub-tabs. Setting Tab rebuilds Rows
 * from the host's settings through Reload, and each row carries a closure that passes a settings
 * mutation to Edit, which awaits the host edit and then reloads. The picker takes a snapshot of
 * running apps into _running when it opens, and FillPicker filters that snapshot against the
 * active list, the Allowed rules and the typed filter. Add applies the same Allowed rules, then
 * builds a per-tab change that appends the name and removes it from lists that conflict.
 * AppRowViewModel and PickRowViewModel are the row models that the two collections hold.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BrileTia.App.Services;
using BrileTia.App.Views;
using BrileTia.Core.Modes;
using BrileTia.Core.Processes;
using BrileTia.Core.Settings;


namespace BrileTia.App.ViewModels;

/// The sub-tabs of the app lists; the first is the one shown at start. The names, lowercased, pick
/// the apps.tab.* and apps.help.* texts.
public enum AppsTab { Running, Games, Protected, Freeze, Close, Stream }

/// All the application lists: detected games, protected, list closure, forced freeze, streaming.
public sealed class AppListsViewModel : ObservableObject
{
    private readonly AppHost _host;
    private AppsTab _tab;
    private bool _picking;
    private string _filter = "";
    private string _note = "";
    /// <summary>
    /// Snapshot of running apps taken by OpenPicker; later filter changes and reloads refilter this
    /// snapshot, so apps started after the picker opened appear only after it is reopened.
    /// </summary>
    private List<RunningApp> _running = [];

    /// Rows of the active list.
    public ObservableCollection<AppRowViewModel> Rows { get; } = [];
    /// Running apps that may be added to the active list.
    public ObservableCollection<PickRowViewModel> PickRows { get; } = [];

    /// Raised when the active tab changes.
    public event Action? TabChanged;

    public AppListsViewModel(AppHost host)
    {
        _host = host;
        AddFromRunningCommand = new RelayCommand(OpenPicker);
        CancelPickCommand = new RelayCommand(() => Picking = false);
        BrowseCommand = new RelayCommand(Browse);
        // Scanning is raised right after starting the scan so the view reads LibraryScanning while
        // the scan is under way.
        RescanCommand = new RelayCommand(() => { _host.ScanLibrary(); OnPropertyChanged(nameof(Scanning)); });
        SelectTabCommand = new RelayCommand<string>(t =>
        {
            // Enum.TryParse here is case-sensitive, so the parameter must match a member name such
            // as "Games"; any other string leaves the tab unchanged.
            if (Enum.TryParse<AppsTab>(t, out var tab)) Tab = tab;
        });
        // Rows hold localized chips and info texts, so they are rebuilt; the empty property name
        // tells bindings that every property changed, which re-reads Help and the counts.
        Loc.I.LanguageChanged += () => { Reload(); OnPropertyChanged(string.Empty); };
    }

    public RelayCommand AddFromRunningCommand { get; }
    public RelayCommand CancelPickCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public RelayCommand RescanCommand { get; }
    public RelayCommand<string> SelectTabCommand { get; }

    /// The active sub-tab.
    public AppsTab Tab
    {
        get => _tab;
        set
        {
            // SetProperty returns false for the current tab, so reselecting it keeps the picker,
            // note and rows as they are.
            if (!SetProperty(ref _tab, value)) return;
            // Closing the picker first means Reload, which refills the picker only while _picking
            // is set, just builds Rows.
            Picking = false;
            Note = "";
            Reload();
            OnPropertyChanged(nameof(IsRunningTab));
            OnPropertyChanged(nameof(IsListTab));
            OnPropertyChanged(nameof(Help));
            OnPropertyChanged(nameof(CanRescan));
            TabChanged?.Invoke();
        }
    }

    public bool IsRunningTab => _tab == AppsTab.Running;
    /// <summary>
    /// False while picking, so the list and the picker are never shown together.
    /// </summary>
    public bool IsListTab => _tab != AppsTab.Running && !_picking;
    public void EndPicking() => Picking = false;

    /// The running-app picker is open.
    public bool Picking
    {
        get => _picking;
        private set
        {
            if (!SetProperty(ref _picking, value)) return;
            OnPropertyChanged(nameof(IsListTab));
            // Closing clears the filter so the next opening starts unfiltered; the Filter setter
            // refills the picker from the old snapshot.
            if (!value) Filter = "";
        }
    }

    /// Filter typed inside the picker.
    public string Filter
    {
        get => _filter;
        // Null becomes "" so FillPicker can Trim it and test its Length.
        set { if (SetProperty(ref _filter, value ?? "")) FillPicker(); }
    }

    /// Last action note (why an app could not be added).
    public string Note
    {
        get => _note;
        private set { if (SetProperty(ref _note, value)) OnPropertyChanged(nameof(HasNote)); }
    }
    public bool HasNote => _note.Length > 0;

    /// The active list has no rows.
    public bool IsEmpty => Rows.Count == 0;
    /// No running apps left to add.
    public bool PickEmpty => PickRows.Count == 0;
    /// The Rescan button only makes sense on the Games tab.
    public bool CanRescan => _tab == AppsTab.Games;
    /// The library detector is running.
    public bool Scanning => _host.LibraryScanning;
    /// One line explaining what this list is for.
    public string Help => Loc.Get("apps.help." + _tab.ToString().ToLowerInvariant());
    public string TabTitle(AppsTab tab) => Loc.Get("apps.tab." + tab.ToString().ToLowerInvariant());

    public string GamesCount => Count(GameCount());
    public string ProtectedCount => Count(_host.Settings.ExtraProtected.Count);
    /// <summary>
    /// Reads the host's current freeze set rather than the settings FreezeList.
    /// </summary>
    public string FreezeCount => Count(_host.FreezeNow.Count);
    public string CloseCount => Count(_host.Settings.CloseList.Count);
    public string StreamCount => Count(_host.Settings.StreamingApps.Count);

    /// <summary>
    /// Invariant culture gives plain digits whatever the UI language.
    /// </summary>
    private static string Count(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private int GameCount() => ScanViewModel.CountGames(_host.Settings);

    /// Builds the visible list for the active tab.
    public void Reload()
    {
        // Rows are always rebuilt from scratch, so every row's closure sees the settings as they
        // are now.
        Rows.Clear();
        var s = _host.Settings;
        switch (_tab)
        {
            case AppsTab.Games: FillGames(s); break;
            case AppsTab.Protected: FillProtected(s); break;
            case AppsTab.Freeze: FillFreeze(s); break;
            case AppsTab.Close:
                // Each closure captures its own entry; Without compares normalized names, so the
                // entry is removed even if the stored text differs in case.
                foreach (var n in s.CloseList)
                    Rows.Add(AppRowViewModel.User(n, () => Edit(st =>
                        st.CloseList = Without(st.CloseList, n))));
                break;
            case AppsTab.Stream:
                // Entries that are also Streaming mode defaults get the built-in chip instead of
                // the user chip, but they can still be removed.
                var boosted = ModeCatalog.Defaults(ModeId.Streaming).BoostApps;
                foreach (var n in s.StreamingApps)
                {
                    var builtIn = boosted.Contains(n, StringComparer.OrdinalIgnoreCase);
                    Rows.Add(AppRowViewModel.User(n,
                        () =>
                        {
                            // Removal goes through SetStreaming, so removing the last entry brings
                            // back the mode defaults.
                            Edit(st => SetStreaming(st, Without(st.StreamingApps, n)));
                            StreamingChanged?.Invoke();
                        }, builtIn ? Loc.Get("apps.src.builtin") : null));
                }
                break;
        }

        // All counts are raised because an edit on one tab can change another list, for example
        // adding to Protected also removes the name from Freeze and Close.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(GamesCount)); OnPropertyChanged(nameof(ProtectedCount));
        OnPropertyChanged(nameof(FreezeCount)); OnPropertyChanged(nameof(CloseCount));
        OnPropertyChanged(nameof(StreamCount)); OnPropertyChanged(nameof(Scanning));
        // Refilling an open picker drops names that were just added to the list.
        if (_picking) FillPicker();
    }

    /// <summary>
    /// Lists user games first, then found games that are not excluded, then excluded found games,
    /// and last the NotGames entries that match no found game's exes.
    /// </summary>
    private void FillGames(AppSettings s)
    {
        foreach (var n in s.UserGames)
            Rows.Add(AppRowViewModel.User(n, () =>
                Edit(st => st.UserGames = Without(st.UserGames, n))));

        var hidden = new List<FoundGame>();
        foreach (var g in s.FoundGames)
        {
            // Excluded games are held back so they are listed after all the active ones.
            if (s.IsNotAGame(g)) { hidden.Add(g); continue; }
            var exes = g.Exes;
            var dir = g.InstallDir;
            Rows.Add(AppRowViewModel.Found(g.Name, string.Join(" · ", exes), SourceText(g.Source),
                () => Edit(st =>
                {
                    // Marking as not a game adds every exe of the game, with case-insensitive
                    // Distinct stopping duplicates; a non-empty install dir is moved to the end so
                    // it appears only once.
                    st.NotGames = st.NotGames.Concat(exes).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (dir.Length > 0)
                        st.NotGameDirs = [.. st.NotGameDirs.Where(d => !string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)), dir];
                })));
        }

        foreach (var g in hidden)
        {
            var exes = g.Exes;
            var dir = g.InstallDir;
            Rows.Add(AppRowViewModel.Excluded(g.Name, string.Join(" · ", exes),
                () => Edit(st =>
                {
                    // Restoring removes every NotGames entry whose normalized form is one of this
                    // game's exes, as well as its install dir.
                    st.NotGames = st.NotGames
                        .Where(x => !exes.Contains(ProcessLists.NormalizeUserEntry(x), StringComparer.OrdinalIgnoreCase)).ToList();
                    st.NotGameDirs = st.NotGameDirs
                        .Where(d => !string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)).ToList();
                })));
        }

        // Lazy query, evaluated by the foreach below against the same settings object s.
        var ignored = s.NotGames.Select(ProcessLists.NormalizeUserEntry)
            .Where(n => !s.FoundGames.Any(g => g.Exes.Contains(n, StringComparer.OrdinalIgnoreCase)));
        foreach (var n in ignored)
            Rows.Add(AppRowViewModel.Excluded(Pretty(n), n,
                () => Edit(st => st.NotGames = Without(st.NotGames, n))));
    }

    /// <summary>
    /// Shows user-protected entries, then running apps that fall in a built-in category as locked
    /// rows, then an info row counting the remaining defaults.
    /// </summary>
    private void FillProtected(AppSettings s)
    {
        foreach (var n in s.ExtraProtected)
            Rows.Add(AppRowViewModel.User(n, () =>
                Edit(st => st.ExtraProtected = Without(st.ExtraProtected, n))));

        var shown = new HashSet<string>(s.ExtraProtected.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
        foreach (var app in _host.RunningApps())
        {
            // Adding to shown below stops several running entries with the same name from
            // producing duplicate rows.
            if (shown.Contains(app.Name) || ProcessLists.WindowsCore.Contains(app.Name)) continue;
            var category = Category(app.Name);
            if (category is null) continue;
            shown.Add(app.Name);
            Rows.Add(AppRowViewModel.BuiltIn(app.Name, Loc.Get(category)));
        }

        // Example: with 40 defaults, 3 already shown and 5 Windows core names (all distinct), the
        // info row reports 32.
        var more = ProcessLists.DefaultProtected.Count(n => !shown.Contains(n) && !ProcessLists.WindowsCore.Contains(n));
        Rows.Add(AppRowViewModel.Info(Loc.Count("apps.builtin.more", more)));
    }

    private void FillFreeze(AppSettings s)
    {
        // User entries are normalized and deduplicated; built-in defaults are shown in ordinal
        // order as switches that are on unless an exclusion names them.
        var excluded = new HashSet<string>(s.FreezeExclusions.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);

        foreach (var n in s.FreezeList.Select(ProcessLists.NormalizeUserEntry).Distinct(StringComparer.OrdinalIgnoreCase))
            Rows.Add(AppRowViewModel.User(n, () =>
                Edit(st => st.FreezeList = Without(st.FreezeList, n))));

        foreach (var n in ProcessLists.FreezeDefaults.Order(StringComparer.Ordinal))
        {
            var on = !excluded.Contains(n);
            Rows.Add(AppRowViewModel.Switch(n, Loc.Get("apps.src.builtin"), on,
                () => Edit(st => st.FreezeExclusions = on
                    ? [.. st.FreezeExclusions, n]
                    : st.FreezeExclusions.Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList())));
        }

        Rows.Add(AppRowViewModel.Info(Loc.Get("apps.freeze.never")));
    }

    /// <summary>
    /// The first list that matches wins, in this order; null means the running app is not shown as
    /// built-in protected.
    /// </summary>
    private static string? Category(string n)
    {
        if (ProcessLists.AntiCheat.Contains(n)) return "cat.anticheat";
        if (ProcessLists.LaunchersAndOverlays.Contains(n)) return "cat.launcher";
        if (ProcessLists.CommsAndStreaming.Contains(n)) return "cat.comms";
        if (ProcessLists.GpuAndHardware.Contains(n)) return "cat.gpu";
        if (ProcessLists.Peripherals.Contains(n)) return "cat.peripherals";
        return null;
    }

    /// <summary>
    /// Empty or "Other" sources show the localized folder label; any other source is shown as it
    /// is.
    /// </summary>
    private static string SourceText(string source) => source switch
    {
        "" or "Other" => Loc.Get("apps.src.folder"),
        _ => source,
    };

    /// <summary>
    /// Example: "Game.EXE" becomes "Game"; names without the suffix are returned unchanged.
    /// </summary>
    internal static string Pretty(string exe)
        => exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;

    /// <summary>
    /// Both sides are normalized and compared ignoring case, so every matching entry is removed,
    /// duplicates included.
    /// </summary>
    private static List<string> Without(IEnumerable<string> list, string name)
        => list.Where(x => !string.Equals(ProcessLists.NormalizeUserEntry(x), ProcessLists.NormalizeUserEntry(name), StringComparison.OrdinalIgnoreCase)).ToList();

    /// The global streaming list drives what each mode Boosts.
    private static void SetStreaming(AppSettings s, List<string> list)
    {
        // An empty streaming list falls back to the Streaming mode defaults, so removing the last
        // streaming app restores the built-in set instead of leaving it empty.
        if (list.Count == 0) list = [.. ModeCatalog.Defaults(ModeId.Streaming).BoostApps];
        s.StreamingApps = list;
        // Only modes whose effective options already boost apps get the new list; each is written
        // back as a clone rather than by changing the object OptionsFor returned.
        foreach (var id in ModeCatalog.All)
        {
            var o = s.OptionsFor(id);
            if (o.BoostApps.Count == 0) continue;
            var copy = o.Clone();
            copy.BoostApps = [.. list];
            s.Modes[id] = copy;
        }
    }

    private async void Edit(Action<AppSettings> change)
    {
        // A failed edit leaves the rows as they were and says why: returning before Reload keeps
        // the view matching settings that did not change. async void is needed because
        // RelayCommand row actions are plain Actions.
        try { await _host.EditListsAsync(change); } catch (Exception ex) { Note = Loc.Format("act.app.error", ex.Message); return; }
        Reload();
    }

    /// <summary>
    /// Clears any old note so a rejection from earlier does not stay on screen.
    /// </summary>
    private void OpenPicker()
    {
        Note = "";
        _running = [.. _host.RunningApps()];
        // The Picking setter does not fill anything when set to true, so the fill that follows is
        // required.
        Picking = true;
        FillPicker();
    }

    /// <summary>
    /// Skips names already in the active list, names Allowed rejects and names not containing the
    /// trimmed filter, and stops at 60 rows.
    /// </summary>
    private void FillPicker()
    {
        PickRows.Clear();
        var existing = CurrentNames();
        var filter = _filter.Trim();
        foreach (var app in _running)
        {
            if (existing.Contains(app.Name)) continue;
            if (!Allowed(app.Name, out _)) continue;
            if (filter.Length > 0 && !app.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
            PickRows.Add(new PickRowViewModel(app, () => Add(app.Name)));
            if (PickRows.Count >= 60) break;
        }
        OnPropertyChanged(nameof(PickEmpty));
    }

    /// <summary>
    /// Set of normalized names, case-insensitive; the Freeze tab uses the host's current freeze
    /// set, and the Running tab yields an empty set.
    /// </summary>
    private HashSet<string> CurrentNames()
    {
        var s = _host.Settings;
        IEnumerable<string> items = _tab switch
        {
            AppsTab.Games => s.UserGames.Concat(s.FoundGameExes()),
            AppsTab.Protected => s.ExtraProtected,
            AppsTab.Freeze => _host.FreezeNow,
            AppsTab.Close => s.CloseList,
            AppsTab.Stream => s.StreamingApps,
            _ => [],
        };
        return new HashSet<string>(items.Select(ProcessLists.NormalizeUserEntry), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Self and Windows core are rejected on every tab; reason is a localization key that Add
    /// formats with the pretty name. Protected and Stream add no further rules.
    /// </summary>
    private bool Allowed(string n, out string reason)
    {
        reason = "";
        if (n == AppSettings.SelfExeName || ProcessLists.WindowsCore.Contains(n))
        { reason = "apps.reject.windows"; return false; }
        switch (_tab)
        {
            case AppsTab.Freeze:
                // The sync check comes first, so a name in both NeverFreeze and the protected
                // lists reports the sync reason.
                if (ProcessLists.NeverFreeze.Contains(n)) { reason = "apps.reject.sync"; return false; }
                if (ProcessLists.DefaultProtected.Contains(n) || ProcessLists.KnownGames.Contains(n) || IsGame(n))
                { reason = "apps.reject.protected"; return false; }
                break;
            case AppsTab.Close:
                if (ProcessLists.DefaultProtected.Contains(n) || ProcessLists.KnownGames.Contains(n) || IsGame(n))
                { reason = "apps.reject.protected"; return false; }
                if (IsStreaming(n)) { reason = "apps.reject.stream"; return false; }
                break;
            case AppsTab.Games:
                if (ProcessLists.DefaultProtected.Contains(n) || ProcessLists.NeverGames.Contains(n))
                { reason = "apps.reject.notgame"; return false; }
                break;
        }
        return true;
    }

    private bool IsGame(string n) => _host.Settings.UserGames.Any(g => string.Equals(ProcessLists.NormalizeUserEntry(g), n, StringComparison.OrdinalIgnoreCase))
                                     || _host.Settings.FoundGameExes().Contains(n);

    private bool IsStreaming(string n) => _host.Settings.StreamingApps.Any(g => string.Equals(ProcessLists.NormalizeUserEntry(g), n, StringComparison.OrdinalIgnoreCase));

    /// Raised when the streaming list changes.
    public event Action? StreamingChanged;

    /// <summary>
    /// Empty names after normalizing are ignored without a note. Each change removes n before
    /// appending it so it ends up once at the end, and clears it from lists that conflict with the
    /// active tab.
    /// </summary>
    private void Add(string name)
    {
        var n = ProcessLists.NormalizeUserEntry(name);
        if (n.Length == 0) return;
        if (!Allowed(n, out var reason))
        { Note = Loc.Format(reason, Pretty(n)); return; }

        Picking = false;
        Note = "";
        Action<AppSettings> change = _tab switch
        {
            AppsTab.Games => s => { s.UserGames = [.. Without(s.UserGames, n), n]; s.NotGames = Without(s.NotGames, n); },
            AppsTab.Protected => s => { s.ExtraProtected = [.. Without(s.ExtraProtected, n), n]; s.FreezeList = Without(s.FreezeList, n); s.CloseList = Without(s.CloseList, n); },
            AppsTab.Freeze => s =>
            {
                s.FreezeExclusions = Without(s.FreezeExclusions, n);
                // A built-in freeze app only needs its exclusion cleared, since it already has its
                // own switch row.
                if (!ProcessLists.FreezeDefaults.Contains(n)) s.FreezeList = [.. Without(s.FreezeList, n), n];
                s.ExtraProtected = Without(s.ExtraProtected, n);
            },
            AppsTab.Close => s => { s.CloseList = [.. Without(s.CloseList, n), n]; s.ExtraProtected = Without(s.ExtraProtected, n); },
            AppsTab.Stream => s => { SetStreaming(s, [.. Without(s.StreamingApps, n), n]); s.CloseList = Without(s.CloseList, n); },
            _ => _ => { },
        };
        Edit(change);
        // Raised after Edit has been started; Edit's await continues separately.
        if (_tab == AppsTab.Stream) StreamingChanged?.Invoke();
    }

    private void Browse()
    {
        var dlg = new OpenFileDialog
        {
            Filter = $"{Loc.Get("apps.file.filter")} (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false,
        };
        // The dialog is owned by the first visible widget window if there is one, and shown
        // without an owner otherwise.
        var owner = System.Windows.Application.Current?.Windows.OfType<WidgetWindow>().FirstOrDefault(w => w.IsVisible);
        if ((owner is null ? dlg.ShowDialog() : dlg.ShowDialog(owner)) != true) return;
        // Only the file name is kept, so the entry matches a process by name and not by path.
        Add(Path.GetFileName(dlg.FileName));
    }
}

// Rows are one view model; the kind decides which actions exist.
public enum AppRowKind { User, Found, Excluded, BuiltIn, Switch, Info }

/// <summary>
/// One row type for every list; the factory methods fix which Kind, chip and action go together,
/// and the flags below derive from Kind.
/// </summary>
public sealed class AppRowViewModel : ObservableObject
{
    public string Title { get; }
    public string Detail { get; }
    public string Chip { get; }
    public AppRowKind Kind { get; }
    public bool IsOn { get; }
    public RelayCommand ActionCommand { get; }
    /// <summary>
    /// Hides the detail when it is empty or equals the title ignoring case.
    /// </summary>
    public bool HasDetail => Detail.Length > 0 && !string.Equals(Detail, Title, StringComparison.OrdinalIgnoreCase);
    public bool HasChip => Chip.Length > 0;
    public bool CanRemove => Kind is AppRowKind.User or AppRowKind.Found;
    public bool CanRestore => Kind == AppRowKind.Excluded;
    public bool IsSwitch => Kind == AppRowKind.Switch;
    public bool IsLocked => Kind == AppRowKind.BuiltIn;
    public bool IsInfo => Kind == AppRowKind.Info;
    public bool IsRow => Kind != AppRowKind.Info;
    /// <summary>
    /// Excluded rows and switches that are off are drawn dimmed.
    /// </summary>
    public bool IsDim => Kind == AppRowKind.Excluded || (Kind == AppRowKind.Switch && !IsOn);
    public string ActionText => Loc.Get(Kind switch { AppRowKind.Found => "apps.notgame", AppRowKind.Excluded => "apps.restore", _ => "apps.remove" });

    private AppRowViewModel(string title, string detail, string chip, AppRowKind kind, Action? action, bool on = true)
    {
        Title = title; Detail = detail; Chip = chip; Kind = kind; IsOn = on;
        // CanExecute is false when no action is given, as for BuiltIn and Info rows, so their
        // button is disabled.
        ActionCommand = new RelayCommand(() => action?.Invoke(), () => action is not null);
    }

    /// <summary>
    /// Title drops the ".exe" suffix and detail keeps the raw name; the chip defaults to the
    /// localized user label.
    /// </summary>
    public static AppRowViewModel User(string exe, Action remove, string? chip = null) =>
        new(AppListsViewModel.Pretty(exe), exe, chip ?? Loc.Get("apps.src.user"), AppRowKind.User, remove);
    public static AppRowViewModel Found(string name, string exes, string source, Action notAGame) =>
        new(name, exes, source, AppRowKind.Found, notAGame);
    public static AppRowViewModel Excluded(string name, string exes, Action restore) =>
        new(name, exes, Loc.Get("apps.src.notgame"), AppRowKind.Excluded, restore);
    public static AppRowViewModel BuiltIn(string exe, string category) =>
        new(AppListsViewModel.Pretty(exe), exe, category, AppRowKind.BuiltIn, null);
    public static AppRowViewModel Switch(string exe, string chip, bool on, Action toggle) =>
        new(AppListsViewModel.Pretty(exe), exe, chip, AppRowKind.Switch, toggle, on);
    public static AppRowViewModel Info(string text) => new(text, "", "", AppRowKind.Info, null);
}

public sealed class PickRowViewModel
{
    public PickRowViewModel(RunningApp app, Action add)
    {
        // The instance count is appended only when several processes share the name, for example
        // "chrome ×5".
        Title = AppListsViewModel.Pretty(app.Name) + (app.Count > 1 ? " ×" + app.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        // The left-to-right mark keeps number and unit in order in right-to-left layouts. At or
        // above Gib bytes memory shows one decimal in GB; below that it is divided by 1048576
        // (2^20) and rounded, so 524288000 bytes gives "500 MB".
        MemText = app.PrivateBytes >= TelemetryViewModel.Gib
            ? "\u200E" + (app.PrivateBytes / (double)TelemetryViewModel.Gib).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : "\u200E" + (app.PrivateBytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        AddCommand = new RelayCommand(add);
    }
    public string Title { get; }
    public string MemText { get; }
    public RelayCommand AddCommand { get; }
}
