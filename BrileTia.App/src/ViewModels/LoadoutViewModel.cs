/*
 * Backs a page that edits one mode's perks at a time and steps through the four non-Normal modes.
 * Show copies the mode's saved options into a working clone, and Rebuild fills Perks with
 * PerkViewModel rows whose getter and setter closures read and write that clone. When a row is
 * toggled or cycled, it calls Changed, which saves a fresh copy through the host and marks the
 * page dirty if the shown mode is the running one. SetRunning and ListsChangedWhileRunning keep
 * track of the running mode, which decides when ShowReapply and the hint appear.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;
using BrileTia.Core.Tweaks;

namespace BrileTia.App.ViewModels;

public sealed class LoadoutViewModel : ObservableObject
{
    /// <summary>
    /// Step order for Prev and Next. Next from Eco goes from index 3 to (3+1)%4 = 0, which is
    /// Gaming.
    /// </summary>
    private static readonly ModeId[] Order = { ModeId.Gaming, ModeId.Streaming, ModeId.Work, ModeId.Eco };
    private readonly AppHost _host;
    private ModeId _mode;
    /// <summary>
    /// A working clone that the perk closures edit. The stored settings change only when Save hands
    /// a further copy to the host.
    /// </summary>
    private ModeOptions _options = new();
    public ObservableCollection<PerkViewModel> Perks { get; } = new();

    public LoadoutViewModel(AppHost host, ModeId mode)
    {
        _host = host;
        // Adding Length before the modulo keeps the index non-negative, so Prev from the first
        // mode wraps to Eco.
        PrevCommand = new RelayCommand(() => Show(Order[(Array.IndexOf(Order, _mode) + Order.Length - 1) % Order.Length]));
        NextCommand = new RelayCommand(() => Show(Order[(Array.IndexOf(Order, _mode) + 1) % Order.Length]));
        ResetCommand = new RelayCommand(Reset);
        // The dirty flag is cleared before activation starts. The returned task is discarded, so
        // this command does not wait for the activation to finish.
        ReapplyCommand = new RelayCommand(() => { _dirtyWhileRunning = false; OnPropertyChanged(nameof(ShowReapply)); _ = _host.ActivateAsync(_mode, true); });
        // Group titles are localized once when each perk is built, so the list must be rebuilt. An
        // empty property name tells bindings that every property changed.
        Loc.I.LanguageChanged += () => { Rebuild(); OnPropertyChanged(string.Empty); };
        // Normal has no loadout of its own, so the page opens on Gaming instead.
        Show(mode == ModeId.Normal ? ModeId.Gaming : mode);
    }

    public RelayCommand PrevCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand ReapplyCommand { get; }
    public ModeId Mode => _mode;
    public string Title => Loc.Format("sec.loadout", Loc.Get("big." + _mode.ToString()));
    public SolidColorBrush ModeBrush => AccentPalette.Brush(AccentPalette.For(_mode));
    public string Summary => Loc.Format("lo.summary", Perks.Count(p => p.IsOn), Perks.Count);
    public string ShortSummary => Loc.Get("big." + _mode.ToString()) + " · " + Perks.Count(p => p.IsOn) + "/" + Perks.Count
        + (_mode == ModeId.Gaming ? " · MAX " + Loc.Get(_options.Max ? "pv.on" : "pv.off") : "");
    public string Description => Loc.Get("mode." + _mode + ".desc");
    /// <summary>
    /// Compares the mode on screen with the running mode, so switching pages with Prev or Next can
    /// turn this on or off.
    /// </summary>
    public bool IsRunning => _running == _mode;
    // True once the running mode's perks were adjusted; the change is saved at
    // once but only takes effect on the next switch or an explicit re-apply.
    private ModeId _running = ModeId.Normal;
    private bool _dirtyWhileRunning;
    public bool ShowReapply => IsRunning && _dirtyWhileRunning;

    // The app lists changed; only a running mode that boosts listed apps
    // needs a re-apply.
    public void ListsChangedWhileRunning()
    {
        if (_running == ModeId.Normal) return;
        // Reads the running mode's saved options, not _options, because the page may be showing a
        // different mode. When nothing is saved, the catalog defaults are used.
        var options = _host.Settings.Modes.TryGetValue(_running, out var o) ? o : ModeCatalog.Defaults(_running);
        if (options.BoostApps.Count == 0) return;
        _dirtyWhileRunning = true;
        OnPropertyChanged(nameof(ShowReapply));
    }

    public string Hint => Loc.Get(IsRunning ? "lo.active" : "lo.applynext");

    public void SetRunning(ModeId running)
    {
        if (_running != running) _dirtyWhileRunning = false;  // new baseline on every start
        // Each property that depends on _running is notified, so the badge, the re-apply button
        // and the hint stay in step.
        _running = running; OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(ShowReapply)); OnPropertyChanged(nameof(Hint));
    }

    public void Show(ModeId mode)
    {
        // Normal is never stored, so _mode always stays in Order and the Prev/Next arithmetic
        // keeps working.
        if (mode == ModeId.Normal) return;
        _mode = mode;
        // Cloning keeps edits on this page from changing the settings object until Save runs.
        _options = _host.Settings.OptionsFor(mode).Clone();
        Rebuild();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Changed saves the defaults and marks the page dirty if needed. Rebuild then recreates the
    /// rows so every toggle reads the new options object.
    /// </summary>
    private void Reset() { _options = ModeCatalog.Defaults(_mode); Changed(); Rebuild(); OnPropertyChanged(string.Empty); }

    private void Rebuild()
    {
        // Rows are rebuilt from scratch. Their closures read the _options field when they run, so
        // they follow whichever object Show or Reset last stored there.
        Perks.Clear();
        var s = _host.Settings;
        var elevated = _host.IsElevated;
        // The power toggle turns on to Efficiency only when the mode's default is Efficiency; every
        // other default, BestPerformanceMode included, turns on as Performance.
        var defaultPower = ModeCatalog.Defaults(_mode).Power == PowerTarget.Efficiency
            ? PowerTarget.Efficiency : PowerTarget.Performance;
        // MAX exists only in Gaming and opens the game group there.
        if (_mode == ModeId.Gaming)
            Perks.Add(Simple("max", "PkMax", () => _options.Max, v => _options.Max = v, "pg.game"));

        // In Gaming the MAX perk already opens the game group, so priority carries no
        // group title there.
        Perks.Add(new PerkViewModel(this, "priority", "PkPrio", _mode == ModeId.Gaming ? null : "pg.game",
            () => _options.GamePriority is not null,
            on => _options.GamePriority = on ? (ModeCatalog.Defaults(_mode).GamePriority ?? ProcessPriority.High) : null,
            () => _options.GamePriority is { } p ? Loc.Get("pv." + p) : Loc.Get("pv.off"),
            () => _options.GamePriority = _options.GamePriority == ProcessPriority.AboveNormal ? ProcessPriority.High : ProcessPriority.AboveNormal));
        // Only the priority row above has a cycle action; this row and every other one can only be
        // turned on or off.
        Perks.Add(Simple("highqos", "PkShield", () => _options.GameHighQos, v => _options.GameHighQos = v));
        // Returns a new list every time so _options never shares a list with the settings. It uses
        // the user's streaming apps, or the Streaming defaults when that list is empty.
        static List<string> StreamingApps(AppSettings s) => s.StreamingApps.Count > 0
            ? new(s.StreamingApps) : [.. ModeCatalog.Defaults(ModeId.Streaming).BoostApps];
        Perks.Add(new PerkViewModel(this, "boostapps", "PkCast", null,
            () => _options.BoostApps.Count > 0,
            on => _options.BoostApps = on ? StreamingApps(s) : [],
            () => _options.BoostApps.Count > 0 ? Loc.Count("pv.apps", _options.BoostApps.Count) : Loc.Get("pv.off")));
        // The row's count comes from the settings' CloseList, because the options hold only a
        // flag.
        Perks.Add(new PerkViewModel(this, "closeapps", "PkX", null,
            () => _options.CloseListedApps,
            on => _options.CloseListedApps = on,
            () => _options.CloseListedApps ? Loc.Count("pv.apps", s.CloseList.Count) : Loc.Get("pv.off")));
        Perks.Add(new PerkViewModel(this, "freeze", "PkSnow", "pg.bg",
            () => _options.FreezeBackground,
            on => _options.FreezeBackground = on,
            () => _options.FreezeBackground ? Loc.Count("pv.apps", s.FreezeNames().Count) : Loc.Get("pv.off")));
        Perks.Add(Simple("ecoqos", "PkEco", () => _options.ThrottleBackground, v => _options.ThrottleBackground = v));
        Perks.Add(Simple("bgprio", "PkDown", () => _options.LowerBackgroundPriority, v => _options.LowerBackgroundPriority = v));
        Perks.Add(Simple("bgmem", "PkMem", () => _options.LowerBackgroundMemoryPriority, v => _options.LowerBackgroundMemoryPriority = v));
        Perks.Add(Simple("restorefg", "PkFront", () => _options.RestoreForegroundApp, v => _options.RestoreForegroundApp = v));
        Perks.Add(Simple("boostfg", "PkPrio", () => _options.BoostForeground, v => _options.BoostForeground = v));
        // Turning the row on sets defaultPower; turning it off sets Unchanged.
        Perks.Add(new PerkViewModel(this, "power", "PkCpu", "pg.sys",
            () => _options.Power != PowerTarget.Unchanged,
            on => _options.Power = on ? defaultPower : PowerTarget.Unchanged,
            () => _options.Power switch
            {
                PowerTarget.Unchanged => Loc.Get("pv.off"),
                PowerTarget.Efficiency => Loc.Get("pv.eco"),
                PowerTarget.BestPerformanceMode => Loc.Get("pv.slider"),
                _ => Loc.Get("pv.perf"),
            }));
        Perks.Add(Simple("gamemode", "PkPad", () => _options.EnsureWindowsGameMode, v => _options.EnsureWindowsGameMode = v));
        Perks.Add(Simple("recording", "PkRec", () => _options.DisableBackgroundRecording, v => _options.DisableBackgroundRecording = v));
        // Each service row is tied to one service name in the shared PauseServices list.
        Perks.Add(Service("wsearch", "WSearch", elevated));
        Perks.Add(Service("diagtrack", "DiagTrack", elevated));
        Perks.Add(Service("sysmain", "SysMain", elevated));
        // The row counts as on only when every update service is in the list, compared without
        // case. Turning it off or on first removes all of them, then adds them back only when on,
        // so no duplicates build up.
        Perks.Add(new PerkViewModel(this, "updates", "PkSvc", null,
            () => ServicePauseTweak.UpdateServices.All(u => _options.PauseServices.Contains(u, StringComparer.OrdinalIgnoreCase)),
            on =>
            {
                var rest = _options.PauseServices.Where(x => !ServicePauseTweak.UpdateServices.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
                if (on) rest.AddRange(ServicePauseTweak.UpdateServices);
                _options.PauseServices = rest;
            },
            () => ServicePauseTweak.UpdateServices.All(u => _options.PauseServices.Contains(u, StringComparer.OrdinalIgnoreCase))
                ? Loc.Get(elevated ? "pv.on" : "pv.admin") : Loc.Get("pv.off"), needsAdmin: !elevated));
        // When elevated, the value text starts with a left-to-right mark so the "<" and the number
        // keep their order in right-to-left languages.
        Perks.Add(new PerkViewModel(this, "standby", "PkBroom", null,
            () => _options.SmartStandbyCleanup,
            on => _options.SmartStandbyCleanup = on,
            () => _options.SmartStandbyCleanup
                ? (elevated ? "\u200E" + "< " + _options.StandbyThresholdMb + " MB" : Loc.Get("pv.admin")) : Loc.Get("pv.off"),
            needsAdmin: !elevated));
    }

    /// <summary>
    /// Builds a plain on/off row whose value text shows the current state.
    /// </summary>
    private PerkViewModel Simple(string key, string icon, Func<bool> get, Action<bool> set, string? group = null) =>
        new(this, key, icon, group, get, set, () => Loc.Get(get() ? "pv.on" : "pv.off"));

    /// <summary>
    /// Each change builds a new list instead of changing the old one, and drops every case variant
    /// first. For example, ["wsearch","SysMain"] with WSearch turned on becomes
    /// ["SysMain","WSearch"].
    /// </summary>
    private PerkViewModel Service(string key, string service, bool elevated) => new(this, key, "PkSvc", null,
        () => _options.PauseServices.Contains(service, StringComparer.OrdinalIgnoreCase),
        on =>
        {
            var rest = _options.PauseServices.Where(x => !x.Equals(service, StringComparison.OrdinalIgnoreCase)).ToList();
            if (on) rest.Add(service);
            _options.PauseServices = rest;
        },
        () => _options.PauseServices.Contains(service, StringComparer.OrdinalIgnoreCase) ? Loc.Get(elevated ? "pv.on" : "pv.admin") : Loc.Get("pv.off"),
        needsAdmin: !elevated);

    /// <summary>
    /// Every perk row calls this after a toggle or a cycle.
    /// </summary>
    internal void Changed()
    {
        if (IsRunning) _dirtyWhileRunning = true;
        Save();
        OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(ShortSummary)); OnPropertyChanged(nameof(ShowReapply));
    }

    /// <summary>
    /// The mode and a clone are copied into locals so the settings update saves this moment's
    /// state, even if the user changes page or keeps editing before it runs. The task is discarded.
    /// </summary>
    private void Save()
    {
        var mode = _mode;
        var copy = _options.Clone();
        _ = _host.UpdateSettingsAsync(s => s.Modes[mode] = copy);
    }
}

/// <summary>
/// One perk row. Its state lives entirely in the owner's options and is reached only through the
/// delegates it was given.
/// </summary>
public sealed class PerkViewModel : ObservableObject
{
    private readonly LoadoutViewModel _owner;
    private readonly Func<bool> _get;
    private readonly Action<bool> _set;
    private readonly Func<string> _value;
    private readonly Action? _cycle;

    public PerkViewModel(LoadoutViewModel owner, string key, string icon, string? group,
        Func<bool> get, Action<bool> set, Func<string> value, Action? cycle = null, bool needsAdmin = false)
    {
        _owner = owner;
        Key = key;
        // Falls back to an empty geometry when no Application exists or the resource key is not
        // found.
        Icon = System.Windows.Application.Current?.TryFindResource(icon) as System.Windows.Media.Geometry
            ?? System.Windows.Media.Geometry.Empty;
        GroupTitle = group is null ? "" : Loc.Get(group);
        _get = get; _set = set; _value = value; _cycle = cycle;
        NeedsAdmin = needsAdmin;
        CycleCommand = new RelayCommand(() =>
        {
            // Cycling does nothing for rows without a cycle action, or while the row is off.
            if (_cycle is null || !IsOn) return;
            _cycle();
            Refresh();
            _owner.Changed();
        });
    }

    public string Key { get; }
    public System.Windows.Media.Geometry Icon { get; }
    public string GroupTitle { get; }
    public bool HasGroup => GroupTitle.Length > 0;
    public string Label => Loc.Get("perk." + Key);
    public string Tip => Loc.Get("perk." + Key + ".tip");
    public string ValueText => _value();
    public bool CanCycle => _cycle is not null;
    public bool NeedsAdmin { get; }
    public bool ShowAdminWarning => NeedsAdmin && IsOn;
    public RelayCommand CycleCommand { get; }

    public bool IsOn
    {
        get => _get();
        set
        {
            // Returns early when the value is unchanged, so a binding that writes back the same
            // value does not save or mark the page dirty.
            if (_get() == value) return;
            _set(value);
            Refresh();
            _owner.Changed();
        }
    }

    private void Refresh() { OnPropertyChanged(nameof(IsOn)); OnPropertyChanged(nameof(ValueText)); OnPropertyChanged(nameof(ShowAdminWarning)); }
}
