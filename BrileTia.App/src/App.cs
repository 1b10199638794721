/*
 * Runs the widget process. Main lowercases the arguments, asks SingleInstance.Claim for the
 * instance and either returns Claim's exit code or builds App and runs it. OnStartup creates
 * AppHost, then either restores everything and shuts down (for --restore and --quit) or does full
 * startup. Full startup posts host and view-model events onto the dispatcher, builds the widget
 * window, tray icon, hot keys and foreground watcher, and then marks startup complete. A
 * background thread waits on three named events and queues show, restore and quit requests as
 * counters until startup completes. ExitApp, OnExit and FailStartup all call RestoreAllNow before
 * Cleanup disposes the components.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrileTia.App.Services;
using BrileTia.App.ViewModels;
using BrileTia.App.Views;
using BrileTia.Core.Diagnostics;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;
using BrileTia.Core.Settings;

namespace BrileTia.App;

/// WPF application. The process can be started with:
///   no args   -> run the widget
///   --quit    -> ask a running instance to restore and exit
///   --restore -> restore everything now and exit
///   --tray    -> start hidden when starting minimized is enabled
public partial class App : Application
{
    /// <summary>
    /// Held for the whole run; Cleanup disposes it last.
    /// </summary>
    private readonly SingleInstance _instance;
    /// <summary>
    /// Already lowercased by Main, so matching the switches ignores case.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlySet<string> _switches;
    /// <summary>
    /// In the listener these three handles are indices 0, 1 and 2. Cleanup also sets the show event
    /// so that a blocked listener wakes and can see _exiting.
    /// </summary>
    private EventWaitHandle? _showEvent;
    private EventWaitHandle? _restoreEvent;
    private EventWaitHandle? _quitEvent;
    /// <summary>
    /// Manual-reset, so once ExitApp sets it, it stays signalled for any process that checks it
    /// afterwards.
    /// </summary>
    private EventWaitHandle? _leavingEvent;

    private AppHost? _host;
    private WidgetViewModel? _vm;
    private WidgetWindow? _widget;
    private TrayIcon? _tray;
    private HotKeys? _hotKeys;
    private ForegroundWatcher? _foreground;
    /// <summary>
    /// Volatile because the signal thread reads it as well as the UI thread.
    /// </summary>
    private volatile bool _exiting;
    private volatile bool _sessionEnding;
    private bool _startupComplete;
    private bool _errorDialogOpen;
    // Signals that arrived before startup completed.
    private int _pendingShow, _pendingRestore, _pendingQuit;

    /// <summary>
    /// Starts true, so the first live tick does not reload history.
    /// </summary>
    private bool _wasLive = true;

    private bool _userHidden;     // explicit hide (toggle / tray)
    private bool _steppedAside;   // auto-hide: fullscreen app on same monitor
    /// <summary>
    /// Set when the user shows the widget while it has stepped aside. OnMetrics clears it once no
    /// fullscreen app is detected, so it lasts for one fullscreen episode only.
    /// </summary>
    private bool _fullscreenOverride;
    private bool _pointerOver;
    private bool _busy;
    /// <summary>
    /// The last value passed to SetEfficiencyMode; it starts false.
    /// </summary>
    private bool _efficient;

    internal App(SingleInstance instance, System.Collections.Generic.IReadOnlySet<string> switches)
    {
        _instance = instance;
        _switches = switches;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var switches = _switches;
        // Process-wide, and set before any window is created.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;
        bool quit = switches.Contains("--quit");

        // Started before the try block, so signals that arrive during startup are counted rather
        // than lost.
        StartSignalListeners();
        HookCrashHandlers();

        try
        {
            _host = new AppHost();
            Loc.I.SetLanguage(_host.Settings.Language);

            if (switches.Contains("--restore") || quit)
            {
                _host.Start();
                // The reason is "setup" for --quit and "command-line" for --restore. Neither is a
                // session end, so the restore is not urgent.
                _host.RestoreAllNow(quit ? "setup" : "command-line", urgent: false);
                // Exit code 3 when, after the restore, the engine is still off Normal or still has
                // pending restores; otherwise 0.
                bool interrupted = _host.Engine.State.ActiveMode != ModeId.Normal
                    || _host.Engine.State.PendingRestoreCount > 0;
                Cleanup();
                Shutdown(interrupted ? 3 : 0);
                return;
            }

            _vm = new WidgetViewModel(_host);

            // ---- UI thread marshaling ---------------------------------
            _host.MetricsUpdated += (s, c) =>
                Dispatcher.BeginInvoke(() => OnMetrics(s, c), DispatcherPriority.Background);
            _host.EngineChanged += st =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) _vm!.OnEngineChanged(st); });
            _host.GameChanged += g =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) _vm!.OnGameChanged(g); });
            // _busy is kept here too, so UpdateEfficiency stops throttling while the host is busy.
            _host.BusyChanged += b =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) { _vm!.OnBusyChanged(b); _busy = b; UpdateEfficiency(); } });
            _host.ListsChanged += () =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) _vm!.OnListsChanged(); }, DispatcherPriority.Background);
            _host.LibraryScanned += r =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) _vm!.OnLibraryScanned(r); }, DispatcherPriority.Background);
            _host.Log.EntryAdded += en =>
                Dispatcher.BeginInvoke(() => { if (!_exiting) _vm!.Activity.Add(en); }, DispatcherPriority.Background);
            _vm.ModeChanged += m =>
            {
                if (_exiting) return;
                _tray?.SetMode(m);
                // Normal mode gets a fixed neutral border; every other mode gets its palette
                // accent.
                _widget?.SetAccentBorder(m == ModeId.Normal
                    ? System.Windows.Media.Color.FromRgb(49, 50, 54) : AccentPalette.For(m));
            };
            _vm.HideRequested += () => SetWidgetVisible(false);
            _vm.CloseRequested += OnCloseRequested;
            _vm.Options.ExitRequested += ExitApp;
            _vm.LayoutChanged += () => { if (!_exiting) _widget?.ApplyLayer(); };

            // Started only after every handler is subscribed. The next two calls seed the view
            // model with the state that already exists.
            _host.Start();
            _vm.OnEngineChanged(_host.Engine.State);
            _vm.OnGameChanged(_host.Auto.CurrentGame);

            var settings = _host.Settings;
            _widget = new WidgetWindow(_vm, settings.WidgetX, settings.WidgetY, settings.WidgetWidth, settings.WidgetHeight);
            _widget.CloseRequested += OnCloseRequested;
            // Size and position are persisted through UpdateSettingsAsync without awaiting it.
            _widget.SizeSaved += (w, h) => _host.UpdateSettingsAsync(s => { s.WidgetWidth = w; s.WidgetHeight = h; });
            _widget.PositionChanged += (x, y) => _host.UpdateSettingsAsync(s => { s.WidgetX = x; s.WidgetY = y; });
            _widget.MouseEnter += (_, _) => { _pointerOver = true; UpdateEfficiency(); };
            _widget.MouseLeave += (_, _) => { _pointerOver = false; UpdateEfficiency(); };
            _widget.Activated += (_, _) => UpdateEfficiency();
            _widget.Deactivated += (_, _) => UpdateEfficiency();

            _tray = new TrayIcon(onToggleWidget: ToggleWidget, onToggleBoost: () => _vm!.ToggleBoost(),
                onChooseMode: OnTrayMode, onExit: ExitApp);
            _tray.SetMode(_vm.ActiveMode);

            // --tray starts the widget hidden only when the StartMinimized setting is also on.
            _userHidden = switches.Contains("--tray") && settings.StartMinimized;
            // Creates the native window without showing it; the hot keys built below are given
            // this window.
            _widget.EnsureHandleCreated();
            UpdateWidgetVisibility();
            try
            {
                // Logs seconds since process start. The filter catches exceptions that reading
                // StartTime can throw, so only the log line is skipped.
                var uptime = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                _host.Log.Add(ActivityLevel.Info, "act.app.ready",
                    uptime.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is System.InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }

            _hotKeys = new HotKeys(_widget, () => ToggleWidget(), () => _vm!.ToggleBoost(), i => _vm!.SelectModeByIndex(i));
            _foreground = new ForegroundWatcher(hwnd =>
            {
                _widget?.OnForegroundChanged(hwnd);
                _host?.NotifyForegroundChanged();
                // Wake one sample early when the widget was not live.
                if (!_wasLive) _host?.SampleSoon();
            });

            UpdateEfficiency();

            // Besides the urgent restore, the flag makes OnCloseRequested exit instead of
            // minimizing and makes the exit paths use the session-end reason.
            SessionEnding += (_, _) => { _sessionEnding = true; _host.RestoreAllNow("session-end", urgent: true); };
            _startupComplete = true;

            // Queued signals are replayed in this order. A pending quit exits and returns, so a
            // show or restore queued alongside it is dropped.
            if (Interlocked.Exchange(ref _pendingQuit, 0) > 0) { ExitApp(); return; }
            if (Interlocked.Exchange(ref _pendingShow, 0) > 0) SetWidgetVisible(true);
            if (Interlocked.Exchange(ref _pendingRestore, 0) > 0)
                _host.ActivateAsync(ModeId.Normal, byUser: true);
        }
        catch (Exception ex)
        {
            FailStartup(ex);
        }
    }

    /// <summary>
    /// Arabic gets right-to-left reading and right alignment in message boxes.
    /// </summary>
    private static System.Windows.MessageBoxOptions DialogFlow()
        => Loc.I.IsArabic
            ? System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign
            : System.Windows.MessageBoxOptions.None;

    private void FailStartup(Exception ex)
    {
        // Each step sits in its own try, so a failure while logging or restoring does not stop the
        // shutdown.
        try { _host?.Log.Add(ActivityLevel.Error, "act.app.error", ex.GetType().Name + ": " + ex.Message); }
        catch (Exception) { }
        // Whatever did get applied before the failure must come back.
        try { _host?.RestoreAllNow("startup-failed", urgent: false); }
        catch (Exception) { }
        _exiting = true;
        Cleanup();
        // In Arabic, each message line is wrapped in U+200E left-to-right marks so it keeps its
        // direction inside the RTL dialog.
        string m = Loc.I.IsArabic
            ? string.Join("\n", ex.Message.ReplaceLineEndings("\n").Split('\n').Select(l => "\u200E" + l + "\u200E"))
            : ex.Message;
        // No dialog under --quit; the exit code is always 1.
        if (!_switches.Contains("--quit"))
            System.Windows.MessageBox.Show(Loc.Get("msg.error") + "\n\n" + m, "ZenteRa",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, DialogFlow());
        Shutdown(1);
    }

    private void OnMetrics(MetricSample sample, ComparisonResult cmp)
    {
        // No live UI while exiting or after the widget is gone.
        if (_widget is null || _vm is null || _host is null || _exiting) return;

        // Auto-hide while a real fullscreen app owns this monitor. This decides
        // only whether the widget is shown at all, never its z-order.
        bool fs = NativeUi.FullscreenAppOnMonitorOf(_widget);
        // Clearing the override as soon as no fullscreen app is found ends the user's override for
        // that episode.
        if (!fs) _fullscreenOverride = false;
        // The widget steps aside only when all four conditions hold. For example, with a
        // fullscreen game, no override, OnTop layer and HideOverFullscreen on, aside becomes true
        // and the widget hides.
        bool aside = fs && !_fullscreenOverride
            && _vm.Layer == WidgetLayer.OnTop
            && _host.Settings.HideOverFullscreen;
        if (aside != _steppedAside) { _steppedAside = aside; UpdateWidgetVisibility(); }

        // The occlusion probe runs only for non-OnTop layers, which other windows can cover.
        bool hidden = fs && (_vm.Layer != WidgetLayer.OnTop || !_widget.IsVisible);
        bool occluded = _widget.IsVisible && _vm.Layer != WidgetLayer.OnTop
            && NativeUi.IsOccluded(_widget);   // a window covers it
        bool live = _widget.IsVisible && !hidden && !occluded;
        // Tells the host whether the UI is consuming samples; a non-live tick stops here without
        // updating the view model.
        _host.UiLive = live;
        if (!live) { _wasLive = false; return; }
        if (!_wasLive)
        {
            // Reload the recent history before showing live data again.
            var hist = _host.Recorder.Last(60);
            // Loads all but the newest of up to 60 recorded entries, and the current sample then
            // goes through OnMetrics. With no entries, Take(-1) yields an empty list.
            _vm.Telemetry.LoadHistory(hist.Take(hist.Count - 1).ToList());
            _vm.OnBecameLive();
            _wasLive = true;
        }
        _vm.Telemetry.SetRate(_host.SampleIntervalSeconds);
        _vm.OnMetrics(sample, cmp);
    }

    /// Throttle only while genuinely not in use. Being busy counts as in use, until the host
    /// reports it is no longer busy.
    private void UpdateEfficiency()
    {
        // Efficiency mode is wanted only when the host is not busy, the pointer is outside and the
        // widget is not active. The platform call happens only when that answer changes.
        bool want = !(_busy || _pointerOver || _widget?.IsActive == true);
        if (want == _efficient) return;
        _efficient = want;
        BrileTia.Platform.Windows.SelfPolicy.SetEfficiencyMode(want);
    }

    // ---- visibility ------------------------------------------------------
    private void ToggleWidget()
    {
        if (_widget is null) return;
        // Stepped aside means auto-hidden. The toggle shows the widget and sets the override, so
        // the next tick computes aside as false while the fullscreen app stays.
        if (_steppedAside)
        {
            // It is already "visible"; a toggle supplies the explicit
            // show-over-fullscreen override instead of being a no-op.
            _fullscreenOverride = true;
            _steppedAside = false;
            _userHidden = false;
            UpdateWidgetVisibility();
            return;
        }
        // Otherwise the toggle flips the real visibility and sets _userHidden to match.
        SetWidgetVisible(!_widget.IsVisible);
    }

    private void SetWidgetVisible(bool visible)
    {
        // Hiding never touches the fullscreen flags.
        _userHidden = !visible;
        // Re-showing is a deliberate act: if a fullscreen app over the monitor
        // had stepped the widget aside, the user's show overrides that.
        if (visible) _fullscreenOverride = _steppedAside || _fullscreenOverride;
        if (visible) _steppedAside = false;
        UpdateWidgetVisibility();
    }

    private void UpdateWidgetVisibility()
    {
        if (_widget is null || _exiting) return;
        // Shown only if neither the user nor auto-hide has hidden it. A minimized or maximized
        // window is forced back to Normal, and its layer is reapplied after each show.
        bool show = !_userHidden && !_steppedAside;
        if (show && !_widget.IsVisible)
        {
            _widget.Show();
            _widget.ApplyLayer(reassert: true);
        }
        else if (!show && _widget.IsVisible)
            _widget.Hide();

        if (show && _widget.IsVisible && _widget.WindowState != WindowState.Normal)
        {
            _widget.WindowState = WindowState.Normal;
            _widget.ApplyLayer(reassert: true);
        }

        // A first guess at liveness; the next OnMetrics call refines it with fullscreen and
        // occlusion checks.
        if (_host is not null) _host.UiLive = _widget.IsVisible;
    }

    private void OnTrayMode(ModeId mode)
    {
        if (_vm is null || _host is null) return;
        // Normal goes straight to the host as a user action; other modes go through the view
        // model's selection.
        if (mode == ModeId.Normal) _host.ActivateAsync(ModeId.Normal, byUser: true);
        else _vm.SelectMode(mode);
    }

    private void OnCloseRequested()
    {
        if (_exiting || _host is null) return;
        // Closing minimizes to the tray when that setting is on, except during session end, which
        // always exits.
        if (_host.Settings.MinimizeToTray && !_sessionEnding)
        {
            SetWidgetVisible(false);           // stay in the tray, keep applying the mode
            return;
        }
        ExitApp();
    }

    private void ExitApp()
    {
        // Guard against re-entry, since the tray, options, close requests and the quit signal all
        // reach ExitApp.
        if (_exiting) return;
        _exiting = true;
        try { _leavingEvent?.Set(); } catch (ObjectDisposedException) { }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var log = _host?.Log;
        // The finally block calls Shutdown even if hiding, restoring or cleanup throws.
        try
        {
            _widget?.Hide();
            // The tray is disposed before the restore, and the field is nulled so Cleanup skips
            // it.
            try { _tray?.Dispose(); } catch (Exception) { }   // leave no ghost icon behind
            _tray = null;
            // urgent is true only for session end, the same as the SessionEnding handler.
            _host?.RestoreAllNow(_sessionEnding ? "session-end" : "exit", urgent: _sessionEnding);
            Cleanup();
            // The log reference was captured before Cleanup nulled _host, so closing time can
            // still be logged.
            log?.Add(ActivityLevel.Info, "act.app.closed", sw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
        }
        finally { Shutdown(); }
    }

    private void Cleanup()
    {
        // Each disposal is isolated, so one failure does not skip the rest. The order is watcher,
        // hot keys, widget, tray, host.
        try { _foreground?.Dispose(); } catch (Exception) { }
        try { _hotKeys?.Dispose(); } catch (Exception) { }
        try { _widget?.AllowClose(); } catch (Exception) { }
        _widget = null;
        try { _tray?.Dispose(); } catch (Exception) { }
        try { _host?.Dispose(); } catch (Exception) { }
        _foreground = null;
        _hotKeys = null;
        _tray = null;
        _host = null;
        try { _showEvent?.Set(); } catch (ObjectDisposedException) { }
        _instance.Dispose();
    }

    private void StartSignalListeners()
    {
        // Auto-reset, so each Set releases one wait and then resets by itself.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZenteRa.Show");
        _restoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZenteRa.Restore");
        _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZenteRa.Quit");
        _leavingEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\ZenteRa.Leaving");
        // The array order defines idx: 0 show, 1 restore, 2 quit.
        var handles = new WaitHandle[] { _showEvent, _restoreEvent, _quitEvent };
        new Thread(() =>
        {
            while (!_exiting)
            {
                int idx;
                // WaitAny blocks until one of the handles is set; disposed handles end the loop.
                try { idx = WaitHandle.WaitAny(handles); }
                catch (ObjectDisposedException) { break; }
                // Checked again after waking, because Cleanup sets the show event to release this
                // wait.
                if (_exiting) break;
                Dispatcher.BeginInvoke(() =>
                {
                    // Before startup completes, the signal is only counted; OnStartup replays the
                    // counts at its end.
                    if (!_startupComplete)
                    {
                        if (idx == 0) Interlocked.Increment(ref _pendingShow);
                        else if (idx == 1) Interlocked.Increment(ref _pendingRestore);
                        else Interlocked.Increment(ref _pendingQuit);
                        return;
                    }
                    // Show makes the widget visible, quit exits, and restore activates Normal as a
                    // user action.
                    if (idx == 0) SetWidgetVisible(true);
                    else if (idx == 2) ExitApp();
                    else _host?.ActivateAsync(ModeId.Normal, byUser: true);
                });
            }
        }) { IsBackground = true, Name = "ZenteRa signals", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// Crash handling: log it, and do NOT leave an orphaned boost on screen.
    /// Exceptions on the UI thread are reported and the app keeps running.
    private void HookCrashHandlers()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true; // keep running
            _host?.Log.Add(ActivityLevel.Error, "act.app.error", e.Exception.GetType().Name + ": " + e.Exception.Message);
            // During startup, an unhandled UI exception becomes a startup failure instead of a
            // warning dialog.
            if (!_startupComplete) { FailStartup(e.Exception); return; }
            // One dialog per incident: an exception inside a status callback
            // should not open a modal on every subsequent tick.
            if (_errorDialogOpen) return;
            // MessageBox runs a nested message loop in which this handler can fire again; the flag
            // suppresses the extra dialogs.
            _errorDialogOpen = true;
            try
            {
                System.Windows.MessageBox.Show(Loc.Get("msg.error"), "ZenteRa",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, DialogFlow());
            }
            finally { _errorDialogOpen = false; }
        };
        // Not handled here. The engine is deactivated urgently so no boost stays applied.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            _host?.Log.Add(ActivityLevel.Error, "act.app.error", (e.ExceptionObject as Exception)?.Message ?? "fatal");
            try { _host?.Engine.Deactivate("crash", urgent: true); } catch (Exception) { }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            _host?.Log.Add(ActivityLevel.Warning, "act.app.error", e.Exception.GetBaseException().Message);
            // Marking the exception observed keeps a faulted, unawaited task from escalating.
            e.SetObserved();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers shutdowns that bypass ExitApp. After ExitApp, or after Cleanup has nulled _host,
        // it does nothing.
        if (!_exiting && _host is not null)
        {
            _exiting = true;
            _host.RestoreAllNow(_sessionEnding ? "session-end" : "exit", urgent: _sessionEnding);
            Cleanup();
        }
        base.OnExit(e);
    }
}

/// Entry point. Detection switches are read before the window exists.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Lowercased into a set, so duplicates collapse and lookups ignore case.
        var switches = new System.Collections.Generic.HashSet<string>(
            args.Select(a => a.ToLowerInvariant()));
        // Claim either returns the instance for this process or returns null and sets the exit
        // code.
        if (SingleInstance.Claim(wantQuit: switches.Contains("--quit"),
                wantRestore: switches.Contains("--restore"), out int code) is { } instance)
            return Run(instance, switches);
        return code;
    }

    /// <summary>
    /// Kept out of Main, so the WPF types used here are resolved only when Run is compiled, which
    /// happens only in the process that got the instance.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int Run(SingleInstance instance, System.Collections.Generic.HashSet<string> switches)
    {
        var app = new App(instance, switches);
        // Loads the application's XAML resources before Run starts the dispatcher and raises
        // OnStartup.
        app.InitializeComponent();
        return app.Run();
    }
}
