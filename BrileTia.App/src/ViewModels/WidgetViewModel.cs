/*
 * Drives the widget surface: it tracks the running mode, the armed mode and which side leaf is on
 * screen, and turns host callbacks into property notifications for the bound view. The host pushes
 * engine state, busy flags, detected games and metric samples through the On* methods. These
 * update fields, feed the child view models and call RaisePane, which recomputes Pane and raises
 * the leaf-dependent properties only when the leaf really changes. User actions go the other way:
 * the switch and the mode plates arm a mode, persist it through UpdateSettingsAsync and ask the
 * host to activate it, while hovering a plate starts a short timer that fetches that mode's impact
 * estimate. The open section, the hover flag and the setup flag together decide the leaf, so any
 * change to them must be followed by RaisePane.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Abstractions;
using BrileTia.Core.Engine;
using BrileTia.Core.Games;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.App.ViewModels;

/// <summary>
/// The widget: one switch that turns the selected mode on and off, the mode plates, live numbers and
/// the side leaves (telemetry, scan, compare, loadout, activity, options).
/// </summary>
public sealed class WidgetViewModel : ObservableObject
{
    /// <summary>
    /// How long a finished comparison result stays up before the result timer hides it again.
    /// </summary>
    private static readonly TimeSpan ResultShownFor = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Engine commands, settings writes, history lookups and estimates all go through the host.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Debounces hovering. It ticks 140 ms after the last BeginPreview or EndPreview, then either
    /// fetches the hovered mode's estimate or drops the preview.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Hides a shown comparison result after ResultShownFor; it is restarted each time a new result
    /// is shown.
    /// </summary>
    private readonly DispatcherTimer _resultTimer;

    /// <summary>
    /// _active is what the engine reports as running, where Normal means off. _selected is the
    /// armed mode the switch turns on; it is never Normal, since the constructor replaces a stored
    /// Normal and Arm is only reached with non-Normal modes.
    /// </summary>
    private ModeId _active = ModeId.Normal;
    private ModeId _selected = ModeId.Gaming;
    /// <summary>
    /// The mode whose accent colour is shown while busy; set before an activation is sent and
    /// cleared when the host reports it is no longer busy.
    /// </summary>
    private ModeId? _applying;
    private ModeId _autoTarget;
    private bool _autoEnabled;
    private DateTimeOffset? _since;
    private DetectedGame? _game;
    private bool _busy;
    /// <summary>
    /// Last engine state handed over. OnMetrics also replaces it when the engine's summary differs,
    /// so the notes keep up between engine events.
    /// </summary>
    private EngineState? _state;

    // ---- presentation ----
    private bool _compact;
    private bool _locked;
    private WidgetLayer _layer;
    private Section _open = Section.None;
    /// <summary>
    /// Compared by reference in OnMetrics to spot a new comparison object; starting at Idle means
    /// the first real result counts as a change.
    /// </summary>
    private ComparisonResult _lastCmp = ComparisonResult.Idle;
    private ModeId? _hoverMode;
    private bool _hoverShown;                 // the Impact leaf is rendered because someone is reading it
    private int _impactAge;                   // samples since the estimate was taken
    private string _uptime = "00:00";
    private bool _showResult;
    private bool _onBattery;
    /// <summary>
    /// Counts metric samples so that the power-source check runs only on every fifth one.
    /// </summary>
    private int _tagAge;
    /// <summary>
    /// The accent state last applied; IsProblem reads this rather than recomputing it.
    /// </summary>
    private AccentState _accentState;
    /// <summary>
    /// True until first-run setup finishes; while no section is open it makes Setup the default
    /// leaf.
    /// </summary>
    private bool _setupShown;
    private ImpactEstimate? _baseEstimate;    // the estimate for the selected mode, reused when a preview ends

    public ObservableCollection<ModeItemViewModel> Modes { get; } = [];
    public ObservableCollection<string> Notes { get; } = [];

    /// <summary>The leaf that is on screen now. Raised whenever anything that can change it changes.</summary>
    private PaneView _paneRaised = (PaneView)(-1); // sentinel
    public PaneView Pane
    {
        get
        {
            // A shown hover preview outranks any open section. With nothing open, setup comes
            // first, then the live numbers while a mode runs, otherwise the Impact estimate.
            if (_hoverShown) return PaneView.Impact;
            return _open switch
            {
                Section.Telemetry => PaneView.Telemetry,
                Section.Scan => PaneView.Scan,
                Section.Compare => PaneView.Compare,
                Section.Loadout => PaneView.Loadout,
                Section.Activity => PaneView.Activity,
                Section.Options => PaneView.Options,
                _ => _setupShown ? PaneView.Setup : IsOn ? PaneView.Live : PaneView.Impact,
            };
        }
    }

    public string PaneTitle => Pane switch
    {
        PaneView.Impact => Loc.Get("pane.impact"),
        PaneView.Live => Loc.Get("pane.live"),
        PaneView.Telemetry => Loc.Get("sec.telemetry"),
        PaneView.Scan => Loc.Get("sec.scan"),
        PaneView.Setup => Loc.Get("pane.setup"),
        PaneView.Compare => Loc.Get("sec.compare"),
        PaneView.Loadout => Loc.Get("sec.loadout.t"),
        PaneView.Activity => Loc.Get("sec.activity.t"),
        _ => Loc.Get("sec.options.t"),
    };

    /// <summary>
    /// Impact and Live notes come from the preview badge and the running mode's name; the other
    /// leaves each summarise their own content.
    /// </summary>
    public string PaneNote => Pane switch
    {
        PaneView.Impact => Preview.Badge,
        PaneView.Live => Loc.Get("big." + _active),
        PaneView.Telemetry => TelemetrySummary,
        PaneView.Scan => Scan.Summary,
        PaneView.Compare => CompareSummary,
        PaneView.Loadout => LoadoutSummary,
        PaneView.Activity => "",
        PaneView.Setup => Setup.Note,
        _ => OptionsSummary,
    };

    /// <summary>
    /// Any leaf ordered at or before Live shows Live's number, so the two default leaves share one
    /// index. The enum value follows "-- 0", so a value of 3 reads "-- 03".
    /// </summary>
    public string PaneIndex => "-- 0" + ((int)(Pane <= PaneView.Live ? PaneView.Live : Pane))
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>A leaf reached by preview has nothing to close — hovering over it simply moves on.</summary>
    public bool PaneClosable => !_hoverShown && _open != Section.None;

    private void RaisePane()
    {
        // Read once, so the comparison and everything raised below work on the same leaf.
        var pane = Pane;
        if (pane != _paneRaised)
        {
            // Title, index, per-leaf refresh and the collect flag only change with the leaf, so
            // they are raised once per switch.
            _paneRaised = pane;
            OnPropertyChanged(nameof(Pane));
            OnPropertyChanged(nameof(PaneTitle));
            OnPropertyChanged(nameof(PaneIndex));
            OnPaneChanged(pane);
            UpdateCollect();
        }
        // Note and closable are raised on every call because their content can change while the
        // leaf stays the same.
        OnPropertyChanged(nameof(PaneNote));
        OnPropertyChanged(nameof(PaneClosable));
    }

    /// <summary>
    /// Brings the newly shown leaf up to date with the latest sample, since these views are only
    /// fed while visible. Nothing happens before the first sample arrives.
    /// </summary>
    private void OnPaneChanged(PaneView pane)
    {
        var sample = Telemetry.Latest;
        if (sample is null) return;
        if (pane == PaneView.Telemetry) Telemetry.ShowRows();
        if (pane == PaneView.Scan)
        {
            Apps.Reload();
            // The running-apps list is filled at once instead of waiting for the next sample. The
            // engine's own current state is used until an EngineState has been received.
            Scan.Update(sample, _state ?? _host.Engine.State, listVisible: true);
        }
        if (pane == PaneView.Setup) Setup.Refresh();
        if (pane == PaneView.Live) UpdateCells(sample);
    }

    // ---- the leaves ----
    public TelemetryViewModel Telemetry { get; }
    public ActivityViewModel Activity { get; }
    public OptionsViewModel Options { get; }
    public LoadoutViewModel Loadout { get; }
    public ScanViewModel Scan { get; }
    public AppListsViewModel Apps { get; }
    public SetupViewModel Setup { get; }
    /// <summary>The before/after estimate shown in the Impact leaf.</summary>
    public PreviewViewModel Preview { get; }

    /// <summary>
    /// Cells are the three big live numbers and Mini the four small ones. Both have fixed lengths,
    /// and UpdateCells indexes them directly.
    /// </summary>
    public IReadOnlyList<StatCellViewModel> Cells { get; }
    public IReadOnlyList<StatCellViewModel> Mini { get; }

    public RelayCommand PowerCommand { get; }
    public RelayCommand RestoreAllCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand ToggleCompactCommand { get; }
    public RelayCommand ToggleLockCommand { get; }
    public RelayCommand HideCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand<string> LanguageCommand { get; }
    public RelayCommand<string> OpenSectionCommand { get; }
    public RelayCommand DismissResultCommand { get; }
    public RelayCommand ClosePaneCommand { get; }
    public RelayCommand OpenLogFolderCommand { get; }

    // ---- raised when the apps tab changes, so the window can grow or shrink ----
    public event Action? TabChanged;

    // ---- what we know about the apps installed here ----
    public void OnLibraryScanned(LibraryScanResult result)
    {
        // Setup takes the scan first, then the list views reload from the lists it may have
        // touched.
        Setup.OnScanned(result);
        OnListsChanged();
    }

    /// <summary>A list changed somewhere — the rows and Loadout both read the same files, so both refresh.</summary>
    public void OnListsChanged()
    {
        Apps.Reload();
        Loadout.Show(Loadout.Mode);
        OnPropertyChanged(nameof(PaneNote));
    }

    /// <summary>
    /// Asks the host to sample every running app only while the full window shows the Scan leaf on
    /// its running tab, because only that view lists them.
    /// </summary>
    private void UpdateCollect()
    {
        _host.CollectAllApps = !_compact && Pane == PaneView.Scan && Apps.IsRunningTab;
    }

    /// <summary>Typing belongs to the widget only at the name box, and never in the compact window.</summary>
    public bool NeedsKeyboard => !_compact && _open == Section.Scan && Apps.Picking;

    /// <summary>
    /// Ignored while an activation is in flight. When off, it turns on the armed mode. When on, it
    /// goes back to Normal, and _applying keeps the leaving mode so the accent stays in its colour
    /// until the host reports not busy.
    /// </summary>
    private void TogglePower()
    {
        if (_busy) return;
        var target = IsOn ? ModeId.Normal : _selected;
        _applying = target == ModeId.Normal ? _active : target;
        _host.ActivateAsync(target, true);
    }

    /// <summary>Kept for callers that still speak the old "toggle" message; routed to the single switch.</summary>
    public void ToggleBoost() => TogglePower();

    /// <summary>
    /// Arms another mode and activates it, unless it is already the one running.
    /// </summary>
    public void SelectMode(ModeId mode)
    {
        // Normal has no plate and cannot be armed; turning off goes through the switch.
        if (mode == ModeId.Normal || _busy) return;
        // The preview is dropped before arming, so Arm sees _hoverShown false and refreshes the
        // estimate for the new mode.
        DropPreview();
        Arm(mode);
        // Choosing the mode that is already running only arms it; no second activation is sent.
        if (IsOn && _active == mode) return;
        _applying = mode;
        _host.ActivateAsync(mode, true);
    }

    public void SelectModeByIndex(int index)
    {
        // Plates carry the 1-based position given in the constructor; an index with no plate does
        // nothing.
        var item = Modes.FirstOrDefault(m => m.Index == index);
        if (item is not null) SelectMode(item.Id);
    }

    // ---- hover preview ----
    public void BeginPreview(ModeId mode)
    {
        // No preview in the compact face or over an open section. Re-entering the same plate while
        // its preview is shown or pending does not restart the timer.
        if (_compact || _open != Section.None) return;
        if (_hoverMode == mode && (_hoverShown || _previewTimer.IsEnabled)) return;
        _hoverMode = mode;
        // Stop then Start restarts the full 140 ms interval.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    public void EndPreview()
    {
        // With no preview shown, the pending one is simply cancelled. With one shown, the timer
        // restarts and its tick, finding no hovered mode, drops it. A move onto the next plate
        // within 140 ms takes over instead, so the base estimate does not flash in between.
        _hoverMode = null;
        _previewTimer.Stop();
        if (_hoverShown) _previewTimer.Start();
    }

    private void DropPreview()
    {
        _hoverMode = null;
        _previewTimer.Stop();
        if (!_hoverShown) return;
        _hoverShown = false;
        // The armed mode's estimate goes back in before the raise, so the Impact leaf never keeps
        // showing the hovered mode.
        ShowBaseImpact();
        RaisePane();
    }

    private void ShowBaseImpact()
    {
        // Only acts while the Impact leaf is on screen. A cached estimate is reused if it belongs
        // to the armed mode; otherwise a fresh one is fetched.
        if (Pane != PaneView.Impact) return;
        if (_baseEstimate is { } estimate && estimate.Mode == _selected)
        {
            Preview.Show(_selected, estimate, _host.History.Last(_selected), _active == _selected);
            return;
        }
        _ = RefreshImpactAsync(_selected);
    }

    /// <summary>
    /// Shows the estimate only if it is still wanted when the await returns.
    /// </summary>
    private async Task RefreshImpactAsync(ModeId mode, bool fromHover = false)
    {
        var estimate = await _host.EstimateImpactAsync(mode);
        if (fromHover)
        {
            // A hover result is discarded if the pointer has moved to another mode or off the
            // plates.
            if (_hoverMode != mode) return;
            // Set only after the fetch, so the leaf switches to the preview once there is
            // something to show.
            _hoverShown = true;
        }
        else
        {
            // A base result is discarded if a preview took over or the armed mode changed
            // meanwhile. Only base results are cached and reset the age counter.
            if (_hoverShown || _selected != mode) return;
            _baseEstimate = estimate;
            _impactAge = 0;
        }
        Preview.Show(mode, estimate, _host.History.Last(mode), _active == mode);
        RaisePane();
    }

    /// <summary>
    /// Does nothing if the mode is already armed. Otherwise it moves the plate highlight, persists
    /// the choice, and for game modes also stores it as the auto-mode target.
    /// </summary>
    private void Arm(ModeId mode)
    {
        if (_selected == mode) return;
        _selected = mode;
        foreach (var item in Modes) item.IsArmed = item.Id == mode;
        var isGame = ModeCatalog.IsGameMode(mode);
        _host.UpdateSettingsAsync(s =>
        {
            s.SelectedMode = mode;
            if (isGame) s.AutoModeTarget = mode;
        });
        if (isGame) _autoTarget = mode;
        Loadout.Show(mode);
        OnPropertyChanged(nameof(SelectedMode));
        OnPropertyChanged(nameof(ShownMode));
        OnPropertyChanged(nameof(ShownItem));
        OnPropertyChanged(nameof(ShownName));
        OnPropertyChanged(nameof(SwitchSub));
        OnPropertyChanged(nameof(CompareSummary));
        // A shown preview keeps its own estimate; the base one is refreshed when the preview ends.
        if (Pane == PaneView.Impact && !_hoverShown) _ = RefreshImpactAsync(mode);
    }

    // ---- engine feedback ----
    public void OnEngineChanged(EngineState state)
    {
        // Computed before _active is overwritten; it gates the one-off work further down.
        var modeChanged = state.ActiveMode != _active;
        _state = state;
        _active = state.ActiveMode;
        _since = state.ActivatedAt;
        // A mode that starts without going through the plates also becomes the armed one, so
        // switching off and on again restarts it.
        if (_active != ModeId.Normal && _active != _selected) Arm(_active);
        foreach (var item in Modes) item.IsActive = item.Id == _active;

        // Loadout follows the running mode only when the mode changes, so a loadout the user is
        // viewing is not reset on every engine update.
        if (modeChanged && Loadout.Mode != ShownMode) Loadout.Show(ShownMode);
        Loadout.SetRunning(_active);
        if (modeChanged)
        {
            // A result belongs to the mode it measured, so a mode change hides it.
            ShowResult = false;
            _resultTimer.Stop();
        }

        RebuildNotes();
        UpdateUptime();
        RefreshAccent();
        // An empty name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        RaisePane();
        if (modeChanged)
        {
            if (Pane == PaneView.Impact && !_hoverShown) _ = RefreshImpactAsync(_selected);
            LayoutChanged?.Invoke();
        }
        // Raised on every engine update, not only when the mode changes.
        ModeChanged?.Invoke(_active);
    }

    public void OnGameChanged(DetectedGame? game)
    {
        _game = game;
        OnPropertyChanged(nameof(HeroTitle));
        OnPropertyChanged(nameof(HeroMicro));
        OnPropertyChanged(nameof(DataLog));
        OnPropertyChanged(nameof(SwitchSub));
    }

    public void OnBusyChanged(bool busy)
    {
        _busy = busy;
        // Clearing _applying returns the accent to the running mode.
        if (!busy) _applying = null;
        RefreshAccent();
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StateLit));
        OnPropertyChanged(nameof(SwitchTitle));
    }

    public void OnMetrics(MetricSample sample, ComparisonResult cmp)
    {
        var pane = Pane;
        Telemetry.Update(sample, cmp, rowsVisible: pane == PaneView.Telemetry && !_compact);
        UpdateUptime();

        var state = _host.Engine.State;
        // Only once a first EngineState has arrived. A summary change rebuilds the notes without
        // waiting for OnEngineChanged.
        if (_state is not null && state.Summary != _state.Summary)
        {
            _state = state;
            RebuildNotes();
        }

        Scan.Update(sample, _state ?? state,
            listVisible: pane == PaneView.Scan && Apps.IsRunningTab && !_compact);

        // A new ComparisonResult instance means telemetry has moved on; the same instance means
        // nothing changed.
        if (!ReferenceEquals(cmp, _lastCmp))
        {
            // Only the step into Ready counts, so a result is not shown again on every sample
            // after it settles.
            var justFinished = cmp.Phase == ComparisonPhase.Ready && _lastCmp.Phase != ComparisonPhase.Ready;
            _lastCmp = cmp;
            // A comparison that just finished for the running mode shows its result for a while.
            if (justFinished && IsOn && cmp.Mode == _active && cmp.Deltas.Count > 0)
            {
                ShowResult = true;
                _resultTimer.Stop();
                _resultTimer.Start();
            }
            // Plate tags read history, which a finished comparison may have updated.
            if (cmp.Phase == ComparisonPhase.Ready) RefreshTags();
        }

        // The mode tags depend on the power source, which is checked every few samples.
        if (++_tagAge >= 5)
        {
            _tagAge = 0;
            if (_host.OnBattery != _onBattery) RefreshTags();
        }

        UpdateCells(sample);
        // The compact face shows none of these texts, so they are not raised there.
        if (!_compact)
        {
            OnPropertyChanged(nameof(TelemetryShort));
            OnPropertyChanged(nameof(CompareSummary));
            OnPropertyChanged(nameof(SysMon));
            // Impact and Live notes do not depend on the sample.
            if (pane is not (PaneView.Impact or PaneView.Live)) OnPropertyChanged(nameof(PaneNote));
        }

        if (pane == PaneView.Impact && !_hoverShown && !_compact)
        {
            // The estimate is refetched only while someone is looking at it, and then every few samples at most.
            if (Preview.Ready && ++_impactAge < 5) return;
            _impactAge = 0;
            _ = RefreshImpactAsync(_selected);
        }
    }

    /// <summary>
    /// Fills the stat cells from one sample.
    /// </summary>
    private void UpdateCells(MetricSample s)
    {
        bool Active() => IsOn && Pane == PaneView.Live && !_compact;
        // A delta is given only once the comparison is Ready and has a row for the metric;
        // otherwise the cell shows no change.
        double? Delta(MetricId id)
        {
            var row = Telemetry.Comparison.FirstOrDefault(t => t.Id == id);
            return row is not null && Telemetry.Current.Phase == ComparisonPhase.Ready ? row.Delta : null;
        }
        // Mini cells are filled for the compact face and for the Live leaf. The big cells are
        // filled only when the full window shows Live with a mode on.
        if (Active() || _compact)
        {
            Mini[0].Set(Loc.Get("cell.cpu"), Whole(s.CpuPercent), "%", null, false, s.CpuPercent);
            Mini[1].Set(Loc.Get("mon.gpu"), Whole(s.GpuPercent), "%", null, false, s.GpuPercent);
            Mini[2].Set(Loc.Get("cell.ram"), Whole(s.RamPercent), "%", null, false, s.RamPercent);
            Mini[3].Set(Loc.Get("cell.bg"), Whole(s.BackgroundCpuPercent), "%", null, false, s.BackgroundCpuPercent);
        }

        if (!Active()) return;
        // Eco shows load and memory, and Work shows load and how many apps were calmed. Every
        // other mode shows frame-rate figures.
        if (_active == ModeId.Eco)
        {
            Cells[0].Set(Loc.Get("cell.cpu"), Whole(s.CpuPercent), "%");
            Cells[1].Set(Loc.Get("cell.bgcpu"), Whole(s.BackgroundCpuPercent), "%", Delta(MetricId.BackgroundCpu), lowerIsBetter: true);
            Cells[2].Set(Loc.Get("cell.ram"), TelemetryViewModel.Gb(s.RamUsedBytes), "GB", Delta(MetricId.RamUsed), lowerIsBetter: true);
            return;
        }

        if (_active == ModeId.Work)
        {
            Cells[0].Set(Loc.Get("cell.cpu"), Whole(s.CpuPercent), "%", Delta(MetricId.Cpu), lowerIsBetter: true);
            Cells[1].Set(Loc.Get("cell.bgcpu"), Whole(s.BackgroundCpuPercent), "%", Delta(MetricId.BackgroundCpu), lowerIsBetter: true);
            Cells[2].Set(Loc.Get("cell.calmed"), (_state?.Summary.AppsThrottled ?? 0).ToString(CultureInfo.InvariantCulture), "");
            return;
        }

        // A missing frame-rate reading shows a dash instead of a number.
        Cells[0].Set("FPS", s.Fps?.ToString("0", CultureInfo.InvariantCulture) ?? "—", "", Delta(MetricId.Fps));
        Cells[1].Set(Loc.Get("cell.low"), s.FpsOnePercentLow?.ToString("0", CultureInfo.InvariantCulture) ?? "—", "",
            Delta(MetricId.FpsOnePercentLow));
        Cells[2].Set(Loc.Get("cell.bgcpu"), Whole(s.BackgroundCpuPercent), "%", Delta(MetricId.BackgroundCpu),
            lowerIsBetter: true);
    }

    private void RefreshAccent()
    {
        // While busy, the accent takes the mode being applied and the Applying state. Otherwise,
        // pending restores turn it to Problem.
        var mode = _busy ? _applying ?? _active : _active;
        var state = _busy ? AccentState.Applying : (HasPending ? AccentState.Problem : AccentState.Stable);
        // Without an Application there are no resources to recolour, so the recorded state stays
        // as it was.
        if (Application.Current is null) return;
        AccentPalette.Apply(mode, state);
        _accentState = state;
        OnPropertyChanged(nameof(IsProblem));
    }

    /// <summary>True while restores from the last mode change are still pending.</summary>
    public bool IsProblem => _accentState == AccentState.Problem;

    private void RefreshTags()
    {
        // Storing the power source here is what the every-fifth-sample check in OnMetrics compares
        // against.
        _onBattery = _host.OnBattery;
        foreach (var item in Modes) item.UpdateTag(_host.History.Last(item.Id), _onBattery);
    }

    /// <summary>Refreshes what may have changed while the widget was hidden.</summary>
    public void OnBecameLive()
    {
        RefreshTags();
        OnPropertyChanged(nameof(CompareSummary));
        // A shown preview keeps its own estimate; otherwise the armed mode's estimate is
        // refetched.
        if (Pane == PaneView.Impact && !_hoverShown) _ = RefreshImpactAsync(_selected);
    }

    private void UpdateUptime()
    {
        // Nothing running reads as a zero clock.
        if (_since is not { } since)
        {
            UptimeText = "00:00";
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - since;
        // A clock earlier than the activation time reads as zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Under an hour gives "mm:ss", so 5 min 7 s reads "05:07". From one hour on, whole hours
        // are prefixed: 1 h 2 min 3 s reads "1:02:03", and 26 h reads "26:00:00".
        UptimeText = elapsed.TotalHours >= 1
            ? ((int)elapsed.TotalHours).ToString("0", CultureInfo.InvariantCulture) + elapsed.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    private void RebuildNotes()
    {
        // Notes are listed only while a mode is on. One line joins the non-zero counts, then each
        // engine note follows, localised.
        Notes.Clear();
        if (_state is not null && IsOn)
        {
            var summary = _state.Summary;
            var parts = new List<string>();
            if (summary.AppsFrozen > 0) parts.Add(Loc.Count("fx.frozen", summary.AppsFrozen));
            var throttled = summary.AppsThrottled;
            if (throttled > 0) parts.Add(Loc.Count("fx.calmed", throttled));
            if (summary.ServicesPaused > 0) parts.Add(Loc.Count("fx.services", summary.ServicesPaused));
            // Any power plan adds one fixed text; the plan's name itself is not shown.
            if (!string.IsNullOrEmpty(summary.PowerPlan)) parts.Add(Loc.Get("fx.power"));
            if (parts.Count > 0) Notes.Add(string.Join(" · ", parts));

            foreach (var note in _state.Notes) Notes.Add(Loc.Get(note));
        }
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(FrozenLine));
        OnPropertyChanged(nameof(HasFrozenLine));
    }

    private string PriorityText()
    {
        // Options are read for the running mode, not the armed one.
        var options = _host.Settings.OptionsFor(_active);
        // The maximum option forces High priority whatever game priority is set.
        var priority = options.Max ? ProcessPriority.High : options.GamePriority;
        // With no priority set, the no-priority text is shown instead.
        return priority is { } p ? Loc.Format("w.micro.prio", Loc.Get("pv." + p)) : Loc.Get("w.micro.noprio");
    }

    /// <summary>"cs2.exe" → "CS2" style title.</summary>
    internal static string GameTitle(string exe)
    {
        // Trace: "cs2.exe" becomes "cs2", no suffix matches, giving "CS2".
        // "MyGame-Win64-Shipping.exe" becomes "MyGame" and then "MYGAME".
        var title = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
        // At most one suffix is removed: the first match in list order. "_x64" comes before "64",
        // so "game_x64" becomes "game" and not "game_x".
        foreach (var suffix in new[] { "-win64-shipping", "-win64-test", "_x64", "-x64", "64" })
        {
            // A suffix is cut only if more than two characters stay before it, so "abc64" gives
            // "ABC" but "ab64" stays "AB64".
            if (title.Length > suffix.Length + 2 && title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                title = title[..^suffix.Length];
                break;
            }
        }

        return title.Replace('_', ' ').Replace('-', ' ').ToUpperInvariant();
    }

    /// <summary>
    /// Both round to a whole number in the invariant culture, so 42.6 becomes "43"; Pct adds a
    /// percent sign.
    /// </summary>
    private static string Pct(double v) => v.ToString("0", CultureInfo.InvariantCulture) + "%";
    private static string Whole(double v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs when the UI language changes. Every localised text is rebuilt, the cells are refilled
    /// from the latest sample and every binding is refreshed.
    /// </summary>
    private void RefreshTexts()
    {
        foreach (var item in Modes) item.RefreshTexts();
        RefreshTags();
        RebuildNotes();

        var sample = Telemetry.Latest;
        if (sample is not null) UpdateCells(sample);
        OnPropertyChanged(string.Empty);
    }

    public WidgetViewModel(AppHost host)
    {
        _host = host;
        var settings = host.Settings;

        // A stored Normal means no choice yet, so the default mode is armed.
        _selected = settings.SelectedMode == ModeId.Normal ? ModeId.Gaming : settings.SelectedMode;
        _autoTarget = settings.AutoModeTarget;
        _autoEnabled = settings.AutoModeEnabled;
        _compact = settings.WidgetCompact;
        _locked = settings.WidgetLocked;
        _layer = settings.WidgetLayer;

        // Child view models are created before any handler or plate that reads them.
        Telemetry = new TelemetryViewModel(host.FpsAvailable);
        Activity = new ActivityViewModel(host);
        Options = new OptionsViewModel(host);
        // Loadout starts on the armed mode, since nothing runs yet.
        Loadout = new LoadoutViewModel(host, _selected);
        Scan = new ScanViewModel(host);
        Apps = new AppListsViewModel(host);
        Setup = new SetupViewModel(host);
        Preview = new PreviewViewModel();

        _setupShown = !settings.FirstRunDone;

        // Lists edited from Scan refresh the rows and Loadout in the same way as any other list
        // change.
        Scan.ListsEdited += OnListsChanged;
        Apps.StreamingChanged += () => Loadout.ListsChangedWhileRunning();
        // The name box needs the keyboard while it is open.
        Apps.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AppListsViewModel.Picking)) return;
            OnPropertyChanged(nameof(NeedsKeyboard));
            LayoutChanged?.Invoke();
        };

        // Switching app tabs changes whether all apps are collected, and fills the running list at
        // once when that tab opens.
        Apps.TabChanged += () =>
        {
            UpdateCollect();
            var sample = Telemetry.Latest;
            if (sample is not null && Apps.IsRunningTab) Scan.Update(sample, _state ?? _host.Engine.State, listVisible: true);
            TabChanged?.Invoke();
        };

        // Finishing setup marks the first run as done. A review request opens the Scan leaf on the
        // games tab.
        Setup.Finished += review =>
        {
            _setupShown = false;
            _ = _host.UpdateSettingsAsync(st => st.FirstRunDone = true);
            if (review)
            {
                Apps.Tab = AppsTab.Games;
                Open = Section.Scan;
            }
            // Needed even without a review, because clearing _setupShown changes the default leaf.
            RaisePane();
        };

        Activity.Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ActivitySummary));
        Loadout.PropertyChanged += (_, e) =>
        {
            // An empty name means every Loadout property may have changed, so the summary is
            // raised then as well.
            if (e.PropertyName is nameof(LoadoutViewModel.Summary) or "") OnPropertyChanged(nameof(LoadoutSummary));
        };

        // Plates are numbered from 1 in catalogue order, skipping Normal.
        var position = 1;
        foreach (var mode in ModeCatalog.All.Where(m => m != ModeId.Normal))
        {
            Modes.Add(new ModeItemViewModel(mode, position++, SelectMode) { IsArmed = mode == _selected });
        }

        // Three big cells and four mini cells, matching the indexes UpdateCells writes.
        Cells = [new(), new(), new()];
        Mini = [new(), new(), new(), new()];

        PowerCommand = new RelayCommand(TogglePower);
        RestoreAllCommand = new RelayCommand(() => _ = _host.ActivateAsync(ModeId.Normal, byUser: true));
        RetryCommand = new RelayCommand(() => _ = _host.RetryRestoreAsync());
        ToggleCompactCommand = new RelayCommand(() => Compact = !Compact);
        ToggleLockCommand = new RelayCommand(() => Locked = !Locked);
        HideCommand = new RelayCommand(() => HideRequested?.Invoke());
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());

        LanguageCommand = new RelayCommand<string>(l => { if (l is not null) Options.Language = l; });
        OpenSectionCommand = new RelayCommand<string>(name =>
        {
            // Opening the section that is already open closes it; an unknown name is ignored.
            if (Enum.TryParse<Section>(name, out var section)) Open = Open == section ? Section.None : section;
        });
        DismissResultCommand = new RelayCommand(() => ShowResult = false);
        ClosePaneCommand = new RelayCommand(() => Open = Section.None);
        OpenLogFolderCommand = new RelayCommand(host.OpenDataFolder);

        // Background priority lets hover handling yield to input and rendering.
        _previewTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(140) };
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            // A tick with a hovered mode fetches its estimate. A tick without one, after
            // EndPreview, drops the shown preview.
            if (_hoverMode is { } hover) _ = RefreshImpactAsync(hover, fromHover: true);
            else DropPreview();
        };
        _resultTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = ResultShownFor };
        _resultTimer.Tick += (_, _) => { _resultTimer.Stop(); ShowResult = false; };

        // The first tag pass also records the power source for the battery check.
        RefreshTags();

        Loc.I.LanguageChanged += RefreshTexts;
    }

    public event Action? HideRequested;
    public event Action? CloseRequested;
    public event Action<ModeId>? ModeChanged;

    /// <summary>Raised when the leaf or the shown content changes, so the window can resize to fit.</summary>
    public event Action? LayoutChanged;

    public bool IsOn => _active != ModeId.Normal;
    public bool IsOff => !IsOn;
    public ModeId ActiveMode => _active;
    public ModeId SelectedMode => _selected;

    /// <summary>The mode the surface names: the active one while something is on, the chosen one while it is off.</summary>
    public ModeId ShownMode => IsOn ? _active : _selected;
    /// <summary>
    /// Throws if the shown mode has no plate; the plates hold every catalogue mode except Normal.
    /// </summary>
    public ModeItemViewModel ShownItem => Modes.First(m => m.Id == ShownMode);
    /// <summary>
    /// While off this names the armed mode, so the big title shows what the switch will start.
    /// </summary>
    public string ShownName => Loc.Get("big." + ShownMode);

    public bool IsBusy => _busy;
    public bool IsAdmin => _host.IsElevated;
    /// <summary>A mode is running without elevation.</summary>
    public bool ShowNotAdmin => IsOn && !IsAdmin;

    /// <summary>
    /// Busy takes precedence over pending restores, which take precedence over on or off.
    /// </summary>
    public string StateText => Loc.Get(_busy ? "st.applying" : HasPending ? "st.check" : IsOn ? "st.boosting" : "st.standby");
    public bool StateLit => IsOn || _busy;

    public string SessionLabel => Loc.Get(IsOn ? "rail.session" : "rail.mode");
    public string SessionValue => IsOn ? _uptime : Loc.Get("rail.off");
    /// <summary>
    /// SessionValue shows the uptime, so it is raised whenever the uptime text changes.
    /// </summary>
    public string UptimeText { get => _uptime; private set { if (SetProperty(ref _uptime, value)) OnPropertyChanged(nameof(SessionValue)); } }

    public bool AutoEnabled
    {
        get => _autoEnabled;
        set
        {
            // Persists and updates the switch text only on a real change.
            if (!SetProperty(ref _autoEnabled, value)) return;
            _ = _host.UpdateSettingsAsync(s => s.AutoModeEnabled = value);
            OnPropertyChanged(nameof(SwitchSub));
        }
    }

    /// <summary>"TURN ON" / "TURN OFF" — what the switch will do, never a placard of the current state.</summary>
    public string SwitchTitle => Loc.Get(_busy ? "w.busy" : IsOn ? "w.switch.off" : "w.switch.on");
    /// <summary>
    /// While off, the auto variant of the sub-line is used only when auto mode is enabled and the
    /// armed mode is a game mode.
    /// </summary>
    public string SwitchSub => IsOn
        ? Loc.Format("w.switch.sub.on", HeroTitle)
        : Loc.Format(_autoEnabled && ModeCatalog.IsGameMode(_selected) ? "w.switch.sub.auto" : "w.switch.sub",
            Loc.Get("big." + _selected));

    public string Hint => Loc.Get("w.hint");
    public string Arrow => Loc.Get("sym.arrow");
    public string StopTip => Loc.Get("w.power.on");

    /// <summary>The detected game when there is one, otherwise the mode's own name.</summary>
    public string HeroTitle => _game is { } g ? GameTitle(g.Name) : Loc.Get("big." + _active);
    /// <summary>
    /// The game line shows the raw executable name in lower case, plus the priority text for the
    /// running mode.
    /// </summary>
    public string HeroMicro => _game is { } g
        ? Loc.Format("w.micro.game", g.Name.ToLowerInvariant(), PriorityText())
        : Loc.Format("w.micro.mode", Loc.Get("big." + _active), Loc.Get($"tile.{_active}.sub"));

    /// <summary>
    /// Without an engine state, nothing counts as pending.
    /// </summary>
    public bool HasPending => (_state?.PendingRestoreCount ?? 0) > 0;
    public string PendingText => Loc.Count("w.pending", _state?.PendingRestoreCount ?? 0);

    // ---- notes and results ----
    public bool HasNotes => Notes.Count > 0;
    /// <summary>What is frozen right now.</summary>
    public string FrozenLine
    {
        get
        {
            var names = _state?.Summary.FrozenNameList;
            // Shows at most six names, with ".exe" cut case-sensitively: "game.exe" gives "game",
            // but "GAME.EXE" stays.
            return names is { Count: > 0 } list
                ? Loc.Get("live.frozen") + " · " + string.Join(" · ", list.Take(6)
                    .Select(n => n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n))
                : "";
        }
    }
    public bool HasFrozenLine => FrozenLine.Length > 0;

    public bool ShowResult
    {
        get => _showResult;
        private set
        {
            // The result and the cells share one space, so ShowCells is raised with it and the
            // window is asked to resize.
            if (!SetProperty(ref _showResult, value)) return;
            OnPropertyChanged(nameof(ShowCells));
            LayoutChanged?.Invoke();
        }
    }
    public bool ShowCells => !_showResult;
    public string ResultTitle => Loc.Format("w.result", Loc.Get("big." + _active));

    // ---- the two layers ----
    public WidgetLayer Layer
    {
        get => _layer;
        set
        {
            // Persists only on a real change; the options summary names the layer, so it is raised
            // too.
            if (!SetProperty(ref _layer, value)) return;
            OnPropertyChanged(nameof(OptionsSummary));
            _ = _host.UpdateSettingsAsync(s => s.WidgetLayer = value);
            LayoutChanged?.Invoke();
        }
    }

    // =================================================================================== presentation

    /// <summary>The section opened as its own leaf, or <see cref="Section.None"/>.</summary>
    public Section Open
    {
        get => _open;
        set
        {
            // Opening any section ends a hover preview, and leaving Scan ends the name box.
            if (!SetProperty(ref _open, value)) return;
            if (value != Section.None) DropPreview();
            // Leaving the leaf abandons a name; a list edit already committed stays committed.
            if (value != Section.Scan) Apps.EndPicking();
            OnPropertyChanged(nameof(TelemetryOpen));
            OnPropertyChanged(nameof(ScanOpen));
            OnPropertyChanged(nameof(CompareOpen));
            OnPropertyChanged(nameof(LoadoutOpen));
            OnPropertyChanged(nameof(ActivityOpen));
            OnPropertyChanged(nameof(OptionsOpen));
            OnPropertyChanged(nameof(NeedsKeyboard));
            RaisePane();
            // Runs after RaisePane so it sees the new leaf; it only acts when that leaf is Impact.
            ShowBaseImpact();
            LayoutChanged?.Invoke();
        }
    }

    public bool TelemetryOpen { get => _open == Section.Telemetry; set => Toggle(Section.Telemetry, value); }
    public bool ScanOpen { get => _open == Section.Scan; set => Toggle(Section.Scan, value); }
    public bool CompareOpen { get => _open == Section.Compare; set => Toggle(Section.Compare, value); }
    public bool LoadoutOpen { get => _open == Section.Loadout; set => Toggle(Section.Loadout, value); }
    public bool ActivityOpen { get => _open == Section.Activity; set => Toggle(Section.Activity, value); }
    public bool OptionsOpen { get => _open == Section.Options; set => Toggle(Section.Options, value); }
    /// <summary>
    /// Unchecking closes only if this toggle's own section is open, so a false from another
    /// section's toggle cannot close the current leaf.
    /// </summary>
    private void Toggle(Section s, bool open)
    {
        if (open) Open = s;
        else if (_open == s) Open = Section.None;
    }

    public string TelemetrySummary => Telemetry.Latest is { } s
        ? Loc.Format("sum.tele", Pct(s.CpuPercent), Pct(s.GpuPercent), Pct(s.RamPercent))
        : "—";

    public string TelemetryShort => Telemetry.Latest is { } s ? Loc.Format("sum.tele.short", Pct(s.CpuPercent), Pct(s.GpuPercent)) : "—";

    // The running comparison, or else the shown mode's last stored result.
    public string CompareSummary
    {
        get
        {
            // A comparison being measured shows its progress, and a ready one shows its first two
            // rows. Otherwise the shown mode's last stored result is used, preferring the
            // frame-rate change over background load.
            var cmp = Telemetry.Current;
            if (cmp.Phase == ComparisonPhase.MeasuringAfter)
                return Loc.Format("sum.cmp.measuring", (int)Math.Round(cmp.Progress * 100));
            if (cmp.Phase == ComparisonPhase.Ready && cmp.Deltas.Count > 0)
                return string.Join(" · ", Telemetry.Comparison.Take(2).Select(r => r.Label.ToUpperInvariant() + " " + r.DeltaText));

            var last = _host.History.Last(ShownMode);
            if (last is not null)
            {
                var line = last.FpsDelta is { } d
                    ? "FPS " + ModeItemViewModel.Signed(d, "0", "")
                    : last is { BackgroundCpuBefore: { } b, BackgroundCpuAfter: { } a }
                        ? Loc.Get("pv.bg") + " " + Pct(b) + Loc.Get("sym.arrow") + Pct(a)
                        : "";
                // A stored result with neither figure falls through to the no-result text.
                if (line.Length > 0)
                    return Loc.Format("sum.cmp.last", line, PreviewViewModel.Ago(last.At));
            }
            return Loc.Get("sum.cmp.none");
        }
    }

    public string LoadoutSummary => Loadout.ShortSummary;

    /// <summary>
    /// Shows the newest first entry with the first five characters of its time.
    /// </summary>
    public string ActivitySummary => Activity.Items.FirstOrDefault() is { } item
        ? item.Time[..5] + " " + item.Text
        : Loc.Get("sum.act.none");

    /// <summary>
    /// The language part only tells Arabic from the rest; every other language reads EN.
    /// </summary>
    public string OptionsSummary => Loc.Get("layer." + _layer) + " · " + (Loc.I.IsArabic ? "AR" : "EN");

    public string DataLog => IsOn
        ? Loc.Format("w.log.on", Loc.Get("big." + _active))
        : Loc.Get(_game is null ? "w.log.idle" : "w.log.game");

    /// <summary>The bottom status line.</summary>
    public string SysMon => Telemetry.RateText;

    public bool Compact
    {
        get => _compact;
        set
        {
            // Entering the compact face ends any preview and the name box, then the setting is
            // persisted and the collect flag rechecked.
            if (!SetProperty(ref _compact, value)) return;
            OnPropertyChanged(nameof(Full));
            OnPropertyChanged(nameof(WindowWidth));
            if (value)
            {
                DropPreview();
                // No name box in this face, so no keyboard either.
                Apps.EndPicking();
            }
            _ = _host.UpdateSettingsAsync(s => s.WidgetCompact = value);
            UpdateCollect();
            LayoutChanged?.Invoke();
        }
    }

    public bool Full => !_compact;
    /// <summary>
    /// Window widths of the compact and full faces; WindowWidth is raised whenever Compact changes.
    /// </summary>
    public double WindowWidth => _compact ? 440 : 920;

    public bool Locked
    {
        get => _locked;
        set
        {
            // Only a real change raises the tip and icon and persists the setting.
            if (!SetProperty(ref _locked, value)) return;
            OnPropertyChanged(nameof(LockTip));
            OnPropertyChanged(nameof(LockIcon));
            _ = _host.UpdateSettingsAsync(s => s.WidgetLocked = value);
        }
    }

    /// <summary>
    /// The tip names the action a click will take: unlock while locked, lock while unlocked.
    /// </summary>
    public string LockTip => Loc.Get(_locked ? "w.unlock" : "w.lock");
    /// <summary>The padlock geometry from App.xaml — a locked window reads "locked" at a glance.</summary>
    public Geometry LockIcon =>
        Application.Current?.TryFindResource(_locked ? "IcoLock" : "IcoUnlock") as Geometry ?? Geometry.Empty;
}
