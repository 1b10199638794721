using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BrileTia.App.Services;
using BrileTia.Core.Diagnostics;

namespace BrileTia.App.ViewModels;

/// <summary>
/// The activity log as the widget shows it: newest entry first, each in the current language.
/// </summary>
public sealed class ActivityViewModel : ObservableObject
{
    /// <summary>As many entries as the log keeps in memory.</summary>
    private const int MaxItems = 500;

    /// <summary>
    /// Where a logged argument names something with a text of its own: a restore reason, a tweak
    /// id, a mode, a priority or a power plan name.
    /// </summary>
    private static readonly string[] Families = ["reason.", "tweak.", "mode.", "prio.", "pname."];

    public ObservableCollection<ActivityItemViewModel> Items { get; } = [];

    public ActivityViewModel(AppHost host)
    {
        // What was logged before the widget existed (startup, a settings reset) is shown too.
        foreach (var entry in host.Log.Entries) Add(entry);
        Loc.I.LanguageChanged += () => { foreach (var item in Items) item.Refresh(); };
    }

    public void Add(ActivityEntry entry)
    {
        Items.Insert(0, new ActivityItemViewModel(entry));
        while (Items.Count > MaxItems) Items.RemoveAt(Items.Count - 1);
    }

    /// <summary>
    /// The entry's text: a count as the first argument picks the plural form of the key, and each
    /// argument that names a reason, tweak, mode, priority, plan or error is put in words.
    /// </summary>
    internal static string Text(ActivityEntry entry)
    {
        var args = entry.Args.Select(Arg).ToArray<object>();
        var key = entry.Args.Length > 0 && int.TryParse(entry.Args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Loc.Form(entry.Key, n)
            : entry.Key;
        return Loc.Format(key, args);
    }

    private static string Arg(string arg)
    {
        if (arg.StartsWith("err.", StringComparison.Ordinal)) return Reason(arg);
        foreach (var family in Families)
            if (Loc.Has(family + arg)) return Loc.Get(family + arg);
        return arg;
    }

    /// <summary>
    /// A tweak's failure reason, "err.key" or "err.key:detail": a count as the detail picks the
    /// plural form ("err.process.restore:3"), otherwise the detail fills {0}, each comma-separated
    /// part in words where the key has a text for it ("err.power.restore:scheme, mode").
    /// </summary>
    private static string Reason(string reason)
    {
        var colon = reason.IndexOf(':');
        if (colon < 0) return Loc.Get(reason);
        var key = reason[..colon];
        var detail = reason[(colon + 1)..];
        if (int.TryParse(detail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return Loc.Count(key, n);
        var parts = detail.Split(", ").Select(p => Loc.Has(key + "." + p) ? Loc.Get(key + "." + p) : p);
        return Loc.Format(key, string.Join(", ", parts));
    }
}

/// <summary>One line of the activity log: its local time (HH:mm:ss) and its text.</summary>
public sealed class ActivityItemViewModel : ObservableObject
{
    private readonly ActivityEntry _entry;

    public ActivityItemViewModel(ActivityEntry entry)
    {
        _entry = entry;
        Time = entry.Time.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public string Time { get; }
    public string Text => ActivityViewModel.Text(_entry);

    /// <summary>Re-reads the text in the current language.</summary>
    public void Refresh() => OnPropertyChanged(nameof(Text));
}
