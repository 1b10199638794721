/*
 * Backs an options screen whose constructor copies the host's saved settings into fields; each
 * plain setter stores the value, raises change notification and then starts a settings save
 * without awaiting it. Whether Windows starts the app is read from the system off the UI thread
 * when the screen is built, and its setter ignores changes until that read completes. A startup
 * change is written to the system first and saved to settings only if that succeeds, otherwise the
 * toggle is reverted. Status holds a message key that is localized when read, and a language
 * change re-notifies every property so all localized text is re-read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;

namespace BrileTia.App.ViewModels;

public sealed class OptionsViewModel : ObservableObject
{
    private readonly AppHost _host;
    private string _language;
    private bool _startWithWindows;
    /// <summary>Set once the value has been read from the system — until then we
    /// must not echo it back, or we would overwrite the user's existing state.</summary>
    private bool _startupKnown;
    private bool _startMinimized;
    private bool _minimizeToTray;
    private bool _hideOverFullscreen;
    private int _compareSeconds;
    private string _status = "";

    public OptionsViewModel(AppHost host)
    {
        _host = host;

        var s = host.Settings;
        _language = s.Language;
        _startMinimized = s.StartMinimized;
        _minimizeToTray = s.MinimizeToTray;
        _hideOverFullscreen = s.HideOverFullscreen;
        _compareSeconds = s.CompareWindowSeconds;

        // Status shows a placeholder while the restore point is created, then an ok or fail key;
        // the second tuple value is discarded.
        RestorePointCommand = new AsyncRelayCommand(async () =>
        {
            StatusKey = "…";
            var (ok, _) = await _host.CreateRestorePointAsync();
            StatusKey = ok ? "msg.restorepoint.ok" : "msg.restorepoint.fail";
        });
        DataFolderCommand = new RelayCommand(host.OpenDataFolder);
        NotificationsCommand = new RelayCommand(() => BrileTia.App.Services.AppHost.OpenUri("ms-settings:notifications"));
        ExitCommand = new RelayCommand(() => ExitRequested?.Invoke());

        // An empty property name tells bindings that every property changed, so each localized
        // string is fetched again in the new language.
        Loc.I.LanguageChanged += () => OnPropertyChanged(string.Empty);

        // Not awaited, so the constructor returns first and StartWithWindows reads false until the
        // system value arrives.
        LoadStartupStateAsync();
    }

    public event Action? ExitRequested;

    public AsyncRelayCommand RestorePointCommand { get; }
    public RelayCommand DataFolderCommand { get; }
    public RelayCommand NotificationsCommand { get; }
    public RelayCommand ExitCommand { get; }

    public string Language
    {
        get => _language;
        set
        {
            // Only these three values are accepted; anything else is dropped silently, with no
            // notification or save.
            if (value is not ("auto" or "ar" or "en")) return;
            // SetProperty returns false for an unchanged value, which skips both the language
            // switch and the save.
            if (!SetProperty(ref _language, value)) return;
            Loc.I.SetLanguage(value);
            _ = _host.UpdateSettingsAsync(s => s.Language = value);
        }
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            if (_startWithWindows == value) return;
            if (!_startupKnown) return;              // ignore until the real value is known
            _startWithWindows = value;
            OnPropertyChanged();
            // Not awaited; the settings save happens inside ApplyStartupAsync and only after the
            // system change succeeded.
            _ = ApplyStartupAsync(value);
        }
    }

    public bool StartupKnown => _startupKnown;

    public bool StartMinimized
    {
        get => _startMinimized;
        set { if (SetProperty(ref _startMinimized, value)) _ = _host.UpdateSettingsAsync(s => s.StartMinimized = value); }
    }

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set { if (SetProperty(ref _minimizeToTray, value)) _ = _host.UpdateSettingsAsync(s => s.MinimizeToTray = value); }
    }

    public bool HideOverFullscreen
    {
        get => _hideOverFullscreen;
        set { if (SetProperty(ref _hideOverFullscreen, value)) _ = _host.UpdateSettingsAsync(s => s.HideOverFullscreen = value); }
    }

    public int CompareSeconds
    {
        get => _compareSeconds;
        set
        {
            if (SetProperty(ref _compareSeconds, value))
                _ = _host.UpdateSettingsAsync(s => s.CompareWindowSeconds = value);
        }
    }

    /// <summary>
    /// _status may hold a localization key or literal text; a known key is translated and anything
    /// else is shown as it is.
    /// </summary>
    public string Status => Loc.Has(_status) ? Loc.Get(_status) : _status;
    /// <summary>
    /// Write-only, so every status change goes through here and raises the Status notification.
    /// </summary>
    private string StatusKey { set { _status = value; OnPropertyChanged(nameof(Status)); } }

    public bool IsAdmin => _host.IsElevated;
    public string AdminText => Loc.Get(IsAdmin ? "opt.admin" : "opt.noadmin");

    public string AboutText => Loc.Format("opt.about", AppHost.Version);

    // ---------- Windows startup ----------
    // Reading and writing the startup state both go OFF the UI thread, and the
    // value is not applied until it has been read back.
    private async Task LoadStartupStateAsync()
    {
        // The static check runs on a thread-pool thread; the code after the await updates the
        // fields and notifies.
        var on = await Task.Run(BrileTia.App.Services.AppHost.IsStartWithWindowsEnabled);
        _startWithWindows = on;
        // The value is stored before the flag is set, so once the setter starts accepting changes
        // it compares against the real state.
        _startupKnown = true;
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(StartupKnown));
    }

    private async Task ApplyStartupAsync(bool enable)
    {
        var ok = await Task.Run(() => _host.SetStartWithWindows(enable));
        // On failure nothing is saved to settings and the failure key is shown in Status.
        if (!ok)
        {
            _startWithWindows = !enable;     // revert without re-triggering the setter
            OnPropertyChanged(nameof(StartWithWindows));
            StatusKey = "msg.startup.fail";
            return;
        }
        _ = _host.UpdateSettingsAsync(s => s.StartWithWindows = enable);
    }
}
