using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Processes;
using System.Collections.Generic;
using System;
using System.Globalization;

namespace BrileTia.App.ViewModels;

/// <summary>
/// The screen shown once, on first launch.
/// It plays no part in the two modes; it simply says: here's where we found your games, and here's what
/// your Best selection may pause if you ever use that button.
/// </summary>
public sealed class SetupViewModel : ObservableObject
{
    /// <summary>
    /// Finished carries false from Done and true from Review; if nothing has subscribed, either
    /// click does nothing.
    /// </summary>
    private readonly AppHost _host;
    private LibraryScanResult? _result;

    public SetupViewModel(AppHost host)
    {
        _host = host;
        DoneCommand = new RelayCommand(() => Finished?.Invoke(false));
        ReviewCommand = new RelayCommand(() => Finished?.Invoke(true));
        // An empty property name tells WPF that every property changed, so all localized texts are
        // read again after a language switch.
        Loc.I.LanguageChanged += () => OnPropertyChanged(string.Empty);
    }

    public RelayCommand DoneCommand { get; }
    public RelayCommand ReviewCommand { get; }

    /// <summary>Argument: true to open the rules afterwards, false to just continue.</summary>
    public event Action<bool>? Finished;

    /// <summary>The wizard starts covering the window before the scan returns; the pane appears here.</summary>
    public bool Scanning => _result is null;
    public bool Ready => _result is not null;

    /// <summary>The one line that does not depend on whether anything was found.</summary>
    public string Note => _result is { } r ? Loc.Format("setup.note", r.Games)
                                           : Loc.Get("setup.scanning.short");

    // The wizard now opens as soon as the scan starts — the scan is no longer a gate to leaving it.
    // So the games line knows three things: still looking, found some, found none; and the list itself
    // only appears once there is something in it (an empty list under a heading is just a heading).
    public bool HasGames => _result is { Games: > 0 };
    /// <summary>
    /// Before a result arrives, both HasGames and NoGames are false, which is the still-looking
    /// state. Only a result with exactly zero games sets NoGames.
    /// </summary>
    public bool NoGames  => _result is { Games: 0 };

    public string GamesTitle => _result is { Games: > 0 } r
        ? Loc.Count("setup.games", r.Games)
        : Loc.Get("setup.games.zero");

    /// <summary>
    /// Sources are listed with the largest count first, and an empty key or "Other" shows under the
    /// localized folder label. For example, {Steam: 12, "": 3} gives "Steam 12 · &lt;folder
    /// label&gt; 3".
    /// </summary>
    public string SourcesText => _result is { } r
        ? string.Join(" · ", r.BySource.OrderByDescending(kv => kv.Value)
                              .Select(kv => (kv.Key is "" or "Other" ? Loc.Get("apps.src.folder") : kv.Key) + " " + kv.Value.ToString(CultureInfo.InvariantCulture)))
        : "";

    // What the Best mode would pause, so the user can see it isn't a surprise.
    private List<string> _protected = new();
    public string ProtectedNames => Names(_protected, 6);
    public bool HasProtected => _protected.Count > 0;

    private List<string> _freeze = new();
    public string FreezeNames => Names(_freeze, 4);
    public bool HasFreeze => _freeze.Count > 0;

    // The System mode's own list: shows only when there is one to show.
    public bool HasClose => _host.Settings.CloseList.Count > 0;
    public string CloseTitle => HasClose
        ? Loc.Count("setup.close.some", _host.Settings.CloseList.Count)
        : Loc.Get("setup.close.title");

    /// <summary>
    /// Entries pass through ProcessLists.NormalizeUserEntry only for display; CloseList itself is
    /// not changed here.
    /// </summary>
    public string CloseNames => Names(_host.Settings.CloseList.Select(ProcessLists.NormalizeUserEntry).ToList(), 4);

    // …and the same pairing for browsers: "Keep browser on" trusts its Apps rule, not this button.
    private List<string> _browsers = new();
    public bool HasBrowsers => _browsers.Count > 0;
    public string BrowsersNames => Names(_browsers, 4);

    private static readonly string[] Browsers =
        { "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "opera_gx.exe", "brave.exe", "vivaldi.exe", "arc.exe", "zen.exe" };

    /// <summary>
    /// Shows at most max names and then "+N" for the rest, so seven names with max 4 give four
    /// names and " +3". An empty list gives an empty string.
    /// </summary>
    private static string Names(List<string> names, int max)
        => string.Join(" · ", names.Take(max).Select(AppListsViewModel.Pretty)) +
           (names.Count > max ? " +" + (names.Count - max).ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>First results can land while the picker is still standing up its window — this is the
    /// second half of the join (<see cref="WidgetViewModel.OnLibraryScanned"/>).</summary>
    public void OnScanned(LibraryScanResult result)
    {
        _result = result;
        Refresh();
    }

    public void Refresh()
    {
        // Running names are read once, so all three lists below come from the same snapshot.
        var running = _host.RunningApps().Select(a => a.Name).ToList();
        IReadOnlySet<string> freeze = _host.FreezeNow;

        // Same Apps-only definition as ShouldFreeze: the app's own machinery is named by the Apps panel,
        // so it stays out of BOTH lists — protecting it would block the Freeze the tiles already say is safe.
        _protected = running
            .Where(n => ProcessLists.DefaultProtected.Contains(n)
                     && !ProcessLists.WindowsCore.Contains(n) && !ProcessLists.AntiCheat.Contains(n)
                     && !ProcessLists.GpuAndHardware.Contains(n))
            .ToList();
        _freeze = running.Where(freeze.Contains).ToList();
        // Browser matching is an exact, case-sensitive comparison against the fixed list, while
        // the freeze check uses the set's own comparer.
        _browsers = running.Where(n => Array.Exists(Browsers, b => b == n)).ToList();
        // One empty-name notification refreshes every bound list, flag and title together.
        OnPropertyChanged(string.Empty);
    }
}
