using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Settings;

namespace BrileTia.App.ViewModels;

// Rows are one view model; the kind decides which actions exist.
public enum AppRowKind { User, Found, Excluded, BuiltIn, Switch, Info }

public sealed class AppRowViewModel : ObservableObject
{
    public string Title { get; }
    public string Detail { get; }
    public string Chip { get; }
    public AppRowKind Kind { get; }
    public bool IsOn { get; }
    public RelayCommand ActionCommand { get; }
    /// <summary>
    /// Detail is hidden when empty or when it only repeats the title, ignoring case, so an exe name
    /// whose pretty form equals itself shows one line.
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
    /// Excluded rows and switches turned off render dimmed; a switch that is on stays at full
    /// strength.
    /// </summary>
    public bool IsDim => Kind == AppRowKind.Excluded || (Kind == AppRowKind.Switch && !IsOn);
    public string ActionText => Loc.Get(Kind switch { AppRowKind.Found => "apps.notgame", AppRowKind.Excluded => "apps.restore", _ => "apps.remove" });

    private AppRowViewModel(string title, string detail, string chip, AppRowKind kind, Action? action, bool on = true)
    {
        Title = title; Detail = detail; Chip = chip; Kind = kind; IsOn = on;
        // Rows built without an action (built-in, info) get a command that can never execute, so
        // their button stays disabled.
        ActionCommand = new RelayCommand(() => action?.Invoke(), () => action is not null);
    }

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
        // Several processes with one name collapse into a single row with an invariant count
        // suffix, such as "×3".
        Title = AppListsViewModel.Pretty(app.Name) + (app.Count > 1 ? " ×" + app.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        // At or above 1 GiB the size shows as GB with one decimal, below it as whole MB;
        // 1610612736 bytes gives "1.5 GB", 524288000 gives "500 MB".
        MemText = app.PrivateBytes >= 1024L * 1024 * 1024
            ? "\u200E" + (app.PrivateBytes / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : "\u200E" + (app.PrivateBytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        AddCommand = new RelayCommand(add);
    }
    public string Title { get; }
    public string MemText { get; }
    public RelayCommand AddCommand { get; }
}
