using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Engine;
using BrileTia.Core.Metrics;
using BrileTia.Core.Processes;

namespace BrileTia.App.ViewModels;

/// <summary>What a row of the app list is to the mode: None for an ordinary app; each other value
/// shows as its scan.st.* text.</summary>
public enum AppStatus { None, Game, Front, Boosted, Protected, FreezeListed, Calmed, Frozen }

/// <summary>
/// The running apps as a list of rows, sorted by CPU or by memory, with
/// the process counts and background usage of the latest sample.
/// </summary>
public sealed class ScanViewModel : ObservableObject
{
    /// <summary>Rows shown before the rest hide behind the disclosure.</summary>
    private const int FirstRows = 25;

    private readonly AppHost _host;
    private int _total, _windows, _apps, _game, _front, _protected, _background, _frozen, _listed;
    private double _bgCpu;
    private long _ramUsed;

    private string? _selected;
    private bool _byMemory;
    private bool _showAll;
    // Samples since the list was last reordered. While nothing is selected
    // the list is resorted once this reaches five, or right after it was
    // empty; changing the sort order forces the next sample to resort.
    private int _sortAge;
    private bool _wasEmpty = true;

    public ObservableCollection<ScanItemViewModel> Items { get; } = new();

    public ScanViewModel(AppHost host)
    {
        _host = host;
        SortCpuCommand = new RelayCommand(() => ByMemory = false);
        SortRamCommand = new RelayCommand(() => ByMemory = true);
        ShowAllCommand = new RelayCommand(() =>
        {
            ShowAll = !ShowAll;
            // Asks for a sample right away so the list grows or shrinks without waiting for the
            // next poll.
            _host.SampleSoon();
        });
        Loc.I.LanguageChanged += () =>
        {
            // Every row's text was drawn in the old language.
            foreach (var item in Items) item.Refresh();
            // Changes every derived text at once.
            OnPropertyChanged(string.Empty);
        };
    }

    public RelayCommand SortCpuCommand { get; }
    public RelayCommand SortRamCommand { get; }
    public RelayCommand ShowAllCommand { get; }

    /// <summary>Raised after a change to the lists has been applied.</summary>
    public event Action? ListsEdited;

    public bool ByMemory
    {
        get => _byMemory;
        set
        {
            if (!SetProperty(ref _byMemory, value)) return;
            // Five is the resort threshold, so the next sample reorders at once instead of waiting
            // out the count.
            _sortAge = 5;
            _host.SampleSoon();
        }
    }

    public bool ShowAll
    {
        get => _showAll;
        private set
        {
            if (!SetProperty(ref _showAll, value)) return;
            OnPropertyChanged(nameof(ShowAllText));
        }
    }

    public string ShowAllText => _showAll
        ? Loc.Get("run.fewer")
        : Loc.Format("run.showall", _listed);

    /// <summary>Whether the disclosure has anything to say — a list that
    /// stands under the limit has nothing behind it.</summary>
    public bool HasMore => _listed > FirstRows;

    /// <summary>
    /// Counts use the invariant culture so digits look the same in every language.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    public string TotalText => N(_total);

    public string WindowsText => N(_windows);

    /// <summary>Every process that is not part of Windows.</summary>
    public string YoursText => N(_total - _windows);

    /// <summary>The number of apps behind <see cref="YoursText"/>.</summary>
    public string YoursNote => Loc.Count("run.yours.apps", _apps);

    /// <summary>The breakdown of <see cref="YoursText"/> into game,
    /// foreground, protected and background processes.</summary>
    public string BreakdownText =>
        Loc.Format("run.breakdown", N(_game), N(_front), N(_protected), N(_background));

    public string BgCpuText => TelemetryViewModel.Pct(_bgCpu);

    /// <summary>
    /// The left-to-right mark keeps the number before its unit in right-to-left languages.
    /// </summary>
    public string RamText => "\u200E" + TelemetryViewModel.Gb(_ramUsed) + " GB";

    public string BackgroundLine => Loc.Format("run.bgline", BgCpuText, RamText);

    public bool HasFrozen => _frozen > 0;

    public string FrozenText => Loc.Format("scan.frozen", _frozen);

    public string NowText => Loc.Count("scan.now", _apps, BgCpuText, RamText);

    /// <summary>The process total and the number of known games.</summary>
    public string Summary =>
        Loc.Format("apps.sum", N(_total), N(CountGames(_host.Settings)));

    public bool IsEmpty => Items.Count == 0;

    /// <summary>User games plus the found games that have not been
    /// marked as not a game.</summary>
    public static int CountGames(Core.Settings.AppSettings s) =>
        s.UserGames.Count + s.FoundGames.Count(g => !s.IsNotAGame(g));

    /// <summary>Refresh from a sample. The numbers are always updated;
    /// the list only when it is actually on screen.</summary>
    public void Update(MetricSample s, EngineState state, bool listVisible)
    {
        _total = s.ProcessCount;
        _windows = s.WindowsProcessCount;
        _game = s.GameProcessCount;
        _front = s.ForegroundProcessCount;
        // Boosted processes are counted together with protected ones in the breakdown.
        _protected = s.ProtectedProcessCount + s.BoostedProcessCount;
        _background = s.BackgroundProcessCount;
        _bgCpu = s.BackgroundCpuPercent;
        _ramUsed = s.RamUsedBytes;
        _frozen = state.Summary.AppsFrozen;
        // The app count comes from the latest app listing when there is one.
        IReadOnlyList<AppUsage> scanned = _host.LatestApps;
        // When the listing is empty the sample's background app count is used, so the count does
        // not drop to zero between listings.
        _apps = scanned.Count > 0 ? scanned.Count : s.BackgroundAppCount;
        // An empty name raises change for every property, since all of the counters moved
        // together.
        OnPropertyChanged(string.Empty);

        if (!listVisible) return;

        IReadOnlySet<string> protectedNow = _host.ProtectedNow;
        IReadOnlySet<string> freezeNow = _host.FreezeNow;
        var frozenNow = new HashSet<string>(state.Summary.FrozenNameList, StringComparer.OrdinalIgnoreCase);
        // Unlisted apps count as calmed while the engine is throttling
        // outside the normal mode.
        bool throttling = state.ActiveMode != Core.Modes.ModeId.Normal && state.Summary.ProcessesThrottled > 0;

        var rows = (scanned.Count > 0 ? scanned : s.BackgroundTop).ToList();
        // Everything frozen keeps a row, even when the listing missed it.
        foreach (string name in frozenNow)
            if (!rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                rows.Add(new AppUsage(default, name, 0, 0, 1, ProcessRole.Background));

        rows = _byMemory
            ? rows.OrderByDescending(r => r.PrivateBytes).ThenByDescending(r => r.CpuPercent).ToList()
            : rows.OrderByDescending(r => r.CpuPercent).ThenByDescending(r => r.PrivateBytes).ToList();
        _listed = rows.Count;
        // The names the full list carried, before it is cut to the first rows.
        var listedNames = new HashSet<string>(rows.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        if (!_showAll && rows.Count > FirstRows) rows = rows.Take(FirstRows).ToList();

        // Walks backwards so RemoveAt does not shift the rows still to be checked.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            string name = Items[i].Name;
            if (rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;
            // A row no longer shown goes, unless it is the selected one and
            // the full list still carries it (or there was no listing to tell).
            if (!Items[i].IsSelected || (scanned.Count != 0 && !listedNames.Contains(name)))
                Items.RemoveAt(i);
        }

        foreach (var r in rows)
        {
            // The lowercased name is the key for the engine sets and the built-in lists; the
            // frozen set ignores case anyway.
            string key = r.Name.ToLowerInvariant();
            // Status comes first from the engine's frozen set, then from the process role, and
            // only then from the lists; a frozen app shows Frozen whatever its role. Among list
            // entries protection wins over the freeze list, and names in NeverFreeze never show
            // FreezeListed.
            AppStatus status = frozenNow.Contains(key) ? AppStatus.Frozen
                : r.Role switch
                {
                    ProcessRole.Game => AppStatus.Game,
                    ProcessRole.Foreground => AppStatus.Front,
                    ProcessRole.Boosted => AppStatus.Boosted,
                    ProcessRole.Protected => AppStatus.Protected,
                    _ => protectedNow.Contains(key) ? AppStatus.Protected
                       : freezeNow.Contains(key) && !ProcessLists.NeverFreeze.Contains(key) ? AppStatus.FreezeListed
                       : throttling ? AppStatus.Calmed : AppStatus.None,
                };
            var item = Items.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
            if (item is null) { item = new ScanItemViewModel(this, r.Name); Items.Add(item); }
            item.Set(r.Key, r.CpuPercent, r.PrivateBytes, r.Count, status,
                string.Equals(_selected, r.Name, StringComparison.OrdinalIgnoreCase),
                _host.Settings.CloseList.Contains(key, StringComparer.OrdinalIgnoreCase));
        }

        // A selection whose row is gone is dropped.
        if (_selected is not null && !Items.Any(i => i.IsSelected)) _selected = null;

        // The list is reordered only while nothing is selected, so a
        // selected row does not move away from the pointer.
        if (_selected is null && (++_sortAge >= 5 || _wasEmpty))
        {
            // One move per misplaced row rather than a rebuild.
            _sortAge = 0;
            for (int dst = 0; dst < rows.Count; dst++)
            {
                int src = IndexOf(rows[dst].Name);
                // Rows that are only kept because they are selected sit past the sorted rows, and
                // dst is checked against Items.Count so a move never targets an index the
                // collection does not have.
                if (src >= 0 && src != dst && dst < Items.Count) Items.Move(src, dst);
            }
        }
        _wasEmpty = Items.Count == 0;

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(ShowAllText));
    }

    private int IndexOf(string name)
    {
        for (int i = 0; i < Items.Count; i++)
            if (string.Equals(Items[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    internal void Select(ScanItemViewModel item)
    {
        // Clicking the selected row clears the selection; clicking another row moves it there, so
        // at most one row is ever selected.
        _selected = item.IsSelected ? null : item.Name;
        foreach (var x in Items)
        {
            x.IsSelected = string.Equals(x.Name, _selected, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal void Freeze(ScanItemViewModel i)
    {
        i.SetPending(AppStatus.FreezeListed);
        AnnounceAfter(_host.FreezeAppAsync(i.Name));
    }

    internal void Unfreeze(ScanItemViewModel i)
    {
        i.SetPending(AppStatus.None);
        AnnounceAfter(_host.UnfreezeAppAsync(i.Name));
    }

    internal void Protect(ScanItemViewModel i)
    {
        i.SetPending(AppStatus.Protected);
        AnnounceAfter(_host.IgnoreAppAsync(i.Name));
    }

    /// <summary>Quit the app.</summary>
    internal void Close(ScanItemViewModel i) => _ = _host.CloseAppAsync(i.Name);

    /// <summary>Whether the name is on the streaming list — an app
    /// streams or it is closed, never both.</summary>
    internal bool IsStreaming(string name) =>
        OnStreamingList(_host.Settings, ProcessLists.NormalizeUserEntry(name));

    private static bool OnStreamingList(Core.Settings.AppSettings s, string n) =>
        s.StreamingApps.Any(x => string.Equals(
            ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase));

    /// <summary>Flip the app's place on the close list.</summary>
    internal void ToggleCloseList(ScanItemViewModel i)
    {
        string n = ProcessLists.NormalizeUserEntry(i.Name);
        bool on = !i.OnCloseList;
        // A streaming app is never added to the close list; taking it off is still allowed.
        if (on && IsStreaming(n)) return;
        i.SetCloseList(on);
        // The row flips now; the next sample corrects it from the saved close list if the edit
        // does not take.
        AnnounceAfter(_host.EditListsAsync(s =>
        {
            // Matching goes by the normalised entry, so old spellings of the same app are removed
            // too and the list never holds it twice.
            s.CloseList = s.CloseList.Where(x =>
                !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList();
            // Checked again against the settings being edited, which can differ from those read
            // when the click was handled.
            if (on && !OnStreamingList(s, n))
            {
                s.CloseList = [.. s.CloseList, n];
                // An app listed for closing is no longer extra protected.
                s.ExtraProtected = s.ExtraProtected.Where(x =>
                    !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }));
    }

    /// <summary>"This is a game" — adds the app to the user games and
    /// takes it off the not-a-game, freeze and close lists.</summary>
    internal void MarkGame(ScanItemViewModel i)
    {
        string n = ProcessLists.NormalizeUserEntry(i.Name);
        // A game counts as protected until the next sample shows its real role.
        i.SetPending(AppStatus.Protected);
        AnnounceAfter(_host.EditListsAsync(s =>
        {
            // Contains here compares raw entries; other lists are compared in normalised form.
            if (!s.UserGames.Contains(n, StringComparer.OrdinalIgnoreCase))
                s.UserGames = [.. s.UserGames, n];
            s.NotGames = s.NotGames.Where(x =>
                !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList();
            // Games are never freeze targets.
            s.FreezeList = s.FreezeList.Where(x =>
                !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList();
            // A known game is never closed.
            s.CloseList = s.CloseList.Where(x =>
                !string.Equals(ProcessLists.NormalizeUserEntry(x), n, StringComparison.OrdinalIgnoreCase)).ToList();
        }));
    }

    /// <summary>Wait for a list change to apply, then tell listeners;
    /// a failed change is not announced.</summary>
    private async void AnnounceAfter(Task change)
    {
        try { await change; }
        catch (Exception) { return; }
        ListsEdited?.Invoke();
    }
}

/// <summary>
/// One row of the app list: its usage, its status and the actions
/// that status allows.
/// </summary>
public sealed class ScanItemViewModel : ObservableObject
{
    private readonly ScanViewModel _owner;

    private double _cpu;
    private long _bytes;
    private int _count;
    private AppStatus _status;
    private bool _selected;
    private bool _onCloseList;

    public ScanItemViewModel(ScanViewModel owner, string name)
    {
        _owner = owner;
        Name = name;
        SelectCommand = new RelayCommand(() => _owner.Select(this));
        FreezeCommand = new RelayCommand(() => _owner.Freeze(this));
        UnfreezeCommand = new RelayCommand(() => _owner.Unfreeze(this));
        IgnoreCommand = new RelayCommand(() => _owner.Protect(this));
        CloseCommand = new RelayCommand(() => _owner.Close(this));
        CloseListCommand = new RelayCommand(() => _owner.ToggleCloseList(this));
        GameCommand = new RelayCommand(() => _owner.MarkGame(this));
    }

    public string Name { get; }

    /// <summary>The process key of the row's latest sample.</summary>
    public ProcessKey Key { get; private set; }

    /// <summary>
    /// A count above one adds a multiplier, for example " ×3" for three processes of the app.
    /// </summary>
    public string Title => AppListsViewModel.Pretty(Name) + (_count > 1 ? " ×" + _count.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// A frozen app reads 0% whatever its last CPU sample was.
    /// </summary>
    public string CpuText => _status == AppStatus.Frozen
        ? "0%"
        : (_cpu < 10 ? _cpu.ToString("0.0", CultureInfo.InvariantCulture) : _cpu.ToString("0", CultureInfo.InvariantCulture)) + "%";

    /// <summary>
    /// Unknown or zero memory shows a dash; 524288000 bytes shows as 500 MB, and 1.5 GiB shows as
    /// 1.5 GB.
    /// </summary>
    public string MemText => _bytes <= 0 ? "—"
        : _bytes < TelemetryViewModel.Gib
            ? (_bytes / 1024.0 / 1024).ToString("0", CultureInfo.InvariantCulture) + " MB"
            : (_bytes / (double)TelemetryViewModel.Gib).ToString("0.0", CultureInfo.InvariantCulture) + " GB";

    public AppStatus Status => _status;

    public string StatusText => _status == AppStatus.None ? "" : Loc.Get("scan.st." + _status);

    public bool HasStatus => _status != AppStatus.None;

    public bool IsFrozen => _status == AppStatus.Frozen;
    public bool IsProtected => _status == AppStatus.Protected;
    public bool OnCloseList => _onCloseList;

    /// <summary>
    /// Apps that are protected, games or boosted belong to the system or the user's play, so
    /// closing and marking as a game are not offered for them.
    /// </summary>
    private bool IsYours =>
        _status is not (AppStatus.Protected or AppStatus.Game or AppStatus.Boosted);

    private bool Builtin =>
        ProcessLists.DefaultProtected.Contains(Name) || ProcessLists.KnownGames.Contains(Name);

    /// <summary>
    /// The pattern binds before the and, so NeverFreeze is checked only for the Calmed status; None
    /// passes without that check.
    /// </summary>
    public bool CanFreeze =>
        _status is AppStatus.None or AppStatus.Calmed && !ProcessLists.NeverFreeze.Contains(Name.ToLowerInvariant());

    // Frozen two ways — frozen now or on the freeze list — and both
    // come off the same way.
    public bool CanUnfreeze => _status is AppStatus.Frozen or AppStatus.FreezeListed;

    public bool CanIgnore => _status is AppStatus.None or AppStatus.Calmed or AppStatus.FreezeListed or AppStatus.Front;

    /// <summary>
    /// A frozen app is not offered a close; it has to be unfrozen first.
    /// </summary>
    public bool CanClose => IsYours && _status != AppStatus.Frozen;

    /// <summary>
    /// An app already on the close list can always come off it; adding it needs an ordinary,
    /// non-built-in, non-streaming app.
    /// </summary>
    public bool CanCloseList => (IsYours || _onCloseList) && !Builtin && (_onCloseList || !_owner.IsStreaming(Name));

    public string CloseListText => Loc.Get(_onCloseList ? "scan.closelist.off" : "scan.closelist");

    public bool CanMarkGame => IsYours && !Builtin;

    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }

    public RelayCommand SelectCommand { get; }
    public RelayCommand FreezeCommand { get; }
    public RelayCommand UnfreezeCommand { get; }
    public RelayCommand IgnoreCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand CloseListCommand { get; }
    public RelayCommand GameCommand { get; }

    internal void Set(ProcessKey key, double cpu, long bytes, int count, AppStatus status, bool selected, bool onCloseList)
    {
        Key = key;
        _cpu = cpu; _bytes = bytes; _count = count; _status = status;
        _onCloseList = onCloseList;
        // Selection comes from the owner's selected name on every sample, which overrides whatever
        // IsSelected held before.
        IsSelected = selected;
        Refresh();
    }

    /// <summary>Show a just-clicked verdict now rather than at the next
    /// poll; the poll corrects it if the click did not land.</summary>
    internal void SetPending(AppStatus status)
    {
        // This is overwritten by Set on the next sample, which has the last word.
        _status = status;
        Refresh();
    }

    /// <summary>Show a just-clicked close-list flip now rather than at
    /// the next poll.</summary>
    internal void SetCloseList(bool on)
    {
        _onCloseList = on;
        Refresh();
    }

    internal void Refresh() => OnPropertyChanged(string.Empty);
}
