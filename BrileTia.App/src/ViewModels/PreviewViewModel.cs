/*
 * Builds the text, colours and bar values for a panel that previews what switching to a mode would
 * do. Show replaces the mode, impact estimate, last result and running flag together, then raises
 * a blanket change so every derived property is read again. Each display property is computed on
 * read from those four fields. Without an estimate they fall back to empty text, a dash, zero or
 * an "unchanged" string. Text comes from localization keys built from the mode or enum names, and
 * numbers are formatted with the invariant culture.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BrileTia.App.Services;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;

namespace BrileTia.App.ViewModels;

/// <summary>What switching to a mode will actually do, in simple words.</summary>
public sealed class PreviewViewModel : ObservableObject
{
    /// <summary>
    /// Before the first Show the mode is Gaming and the estimate is null, so Ready is false.
    /// </summary>
    private ModeId _mode = ModeId.Gaming;
    private ImpactEstimate? _estimate;
    private ModeResult? _last;
    private bool _running;

    public ModeId Mode => _mode;
    public string Title => Loc.Get("big." + _mode);
    public string Desc => Loc.Get("pv." + _mode + ".line");
    /// <summary>
    /// Looks up the static Brushes table; a mode that is not in ModeCatalog.All would make the
    /// indexer throw KeyNotFoundException.
    /// </summary>
    public SolidColorBrush Brush => Brushes[_mode].Main;
    public SolidColorBrush TextBrush => Brushes[_mode].Text;
    public string Badge => Loc.Get(_running ? "pv.running" : "pv.notyet");

    public bool Ready => _estimate is not null;

    /// <summary>Locale-aware arrow symbol.</summary>
    public string Arrow => Loc.Get("sym.arrow");

    // ---------- what happens ----------
    public bool HasFreeze => _estimate?.AppsToFreeze > 0;
    public string FreezeRam => _estimate is null ? "" : Gb(_estimate.FreezeBytes) + " " + Loc.Get("pv.ram");
    public string FreezeNames
    {
        get
        {
            if (_estimate is null || _estimate.FreezeNames.Count == 0) return "";
            var shown = new List<string>();
            var used = 0;
            // Names lose their ".exe" ending. Each shown name uses its length plus 3 of a
            // 28-character budget, and the first name is always kept. For example, chrome,
            // discord, spotify and steamwebhelper give running totals 9, 19 and 29. The check
            // 29+14 > 28 stops the loop, giving "chrome · discord · spotify +1".
            foreach (var name in _estimate.FreezeNames.Select(Short))
            {
                if (shown.Count > 0 && used + name.Length > 28) break;   // keep it short, always
                shown.Add(name);
                used += name.Length + 3;
            }
            // Counts the names cut off by the budget; it is appended as "+n" only when it is
            // positive.
            var extra = _estimate.FreezeNames.Count - shown.Count;
            return string.Join(" · ", shown) + (extra > 0 ? " +" + extra.ToString(CultureInfo.InvariantCulture) : "");
        }
    }

    public bool HasCalm => _estimate?.AppsToCalm > 0;
    public string CalmCpu => _estimate is null ? "" : Pct(_estimate.CalmCpuPercent) + " " + Loc.Get("pv.cpu");

    /// <summary>
    /// The null-conditional comparison is false when there is no estimate or no service list.
    /// </summary>
    public bool HasServices => _estimate?.ServicesToPause?.Count > 0;
    public string ServicesTitle => Loc.Count("pv.services", _estimate?.ServicesToPause.Count ?? 0);
    public string ServicesText => _estimate is null ? ""
        : string.Join(" · ", _estimate.ServicesToPause.Select(s => Loc.Has("svc." + s) ? Loc.Get("svc." + s) : s));

    /// <summary>
    /// A null estimate has no Power value and falls to the discard arm, so it shows "unchanged".
    /// </summary>
    public string PowerText => _estimate?.Power switch
    {
        PowerTarget.Performance or PowerTarget.HighPerformance => Loc.Get("pv.power.perf"),
        PowerTarget.Efficiency => Loc.Get("pv.power.eco"),
        _ => Loc.Get("pv.unchanged"),
    };

    /// <summary>True when the app in front is boosted rather than the game itself.</summary>
    private bool FrontApp => _estimate is { BoostForeground: true, GamePriority: null }
                             || (_estimate is null && _mode == ModeId.Work);

    /// <summary>
    /// FrontApp is true when the estimate boosts the foreground app but sets no game priority, or
    /// when there is no estimate and the mode is Work.
    /// </summary>
    public string PriorityTitle => Loc.Get(FrontApp ? "pv.prio.front" : "pv.prio.game");
    public string PriorityText
    {
        get
        {
            // A foreground boost is always described as above normal, whatever other priority
            // fields hold.
            if (_estimate is { BoostForeground: true, GamePriority: null })
                return Loc.Get("pv.AboveNormal");
            // The priority enum name forms the key, and the high-QoS note is added only when
            // GameHighQos is set.
            return _estimate?.GamePriority is { } p
                ? Loc.Get("pv." + p) + (_estimate.GameHighQos ? " · " + Loc.Get("pv.hiqos") : "")
                : Loc.Get("pv.unchanged");
        }
    }

    // ---------- background ----------
    public string BgNow => _estimate is null ? "—" : Pct(_estimate.BackgroundCpuNow);
    public string BgAfter => _estimate is null ? "—" : "~" + Pct(_estimate.BackgroundCpuAfterFreeze);
    /// <summary>
    /// CPU percent is multiplied by 3 and clamped to 0–100, so 10% fills 30% of the bar and about
    /// 33.4% or more fills all of it.
    /// </summary>
    public double BgNowBar => _estimate is null ? 0 : Math.Clamp(_estimate.BackgroundCpuNow * 3, 0, 100);
    public double BgAfterBar => _estimate is null ? 0 : Math.Clamp(_estimate.BackgroundCpuAfterFreeze * 3, 0, 100);

    // ---------- last time ----------
    public bool HasLast => _last is not null;
    public string LastText
    {
        get
        {
            if (_last is null) return Loc.Get("pv.nolast");
            var parts = new List<string>();
            // FPS and low deltas come first; the background CPU before and after values are used
            // only when neither delta exists and both values are present.
            if (_last.FpsDelta is { } fps) parts.Add("FPS " + ModeItemViewModel.Signed(fps));
            if (_last.LowDelta is { } low) parts.Add(Loc.Get("pv.low") + " " + ModeItemViewModel.Signed(low));
            if (parts.Count == 0 && _last is { BackgroundCpuBefore: { } b, BackgroundCpuAfter: { } a })
                parts.Add(Loc.Get("pv.bg") + " " + Pct(b) + " " + Loc.Get("sym.arrow") + " " + Pct(a));
            return string.Join(" · ", parts);
        }
    }
    /// <summary>
    /// The game name is appended only when it is non-empty, with its ".exe" ending stripped.
    /// </summary>
    public string LastWhen => _last is null ? "" : Ago(_last.At) + (_last.Game is { Length: > 0 } g ? " · " + Short(g) : "");

    public string Footnote => Loc.Get(ModeCatalog.IsGameMode(_mode) ? "pv.fpsnote" : "pv.note");

    public ImpactEstimate? Estimate => _estimate;

    public string FreezeCount => (_estimate?.AppsToFreeze ?? 0).ToString(CultureInfo.InvariantCulture);
    public string CalmCount => (_estimate?.AppsToCalm ?? 0).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Loc.Form picks the word key from the count, using 0 when there is no estimate.
    /// </summary>
    public string FreezeWord => Loc.Get(Loc.Form("pv.apps.word", _estimate?.AppsToFreeze ?? 0));
    public string CalmWord => Loc.Get(Loc.Form("pv.apps.word", _estimate?.AppsToCalm ?? 0));

    public void Show(ModeId mode, ImpactEstimate estimate, ModeResult? last, bool running)
    {
        _mode = mode;
        _estimate = estimate;
        _last = last;
        _running = running;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Built once, holding a main brush and a text brush for every mode in ModeCatalog.All.
    /// </summary>
    private static readonly Dictionary<ModeId, (SolidColorBrush Main, SolidColorBrush Text)> Brushes =
        ModeCatalog.All.ToDictionary(m => m, m => (
            AccentPalette.Brush(AccentPalette.For(m)),
            AccentPalette.Brush(AccentPalette.TextColor(AccentPalette.For(m)))));

    /// <summary>
    /// The suffix test ignores case, so "Game.EXE" becomes "Game".
    /// </summary>
    private static string Short(string exe) => exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
    /// <summary>
    /// Rounds to a whole number, so 12.6 is shown as "13%".
    /// </summary>
    private static string Pct(double v) => v.ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The leading U+200E left-to-right mark keeps the number and unit in order inside
    /// right-to-left text. Sizes of at least TelemetryViewModel.Gib show one decimal in GB; smaller
    /// sizes show whole MB.
    /// </summary>
    private static string Gb(long b)
        => "\u200E" + (b >= TelemetryViewModel.Gib
            ? (b / (double)TelemetryViewModel.Gib).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            : (b / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB");

    internal static string Ago(DateTimeOffset at)
    {
        // Each unit is truncated, so 90 minutes gives 1 hour. A time in the future gives a
        // negative span and shows as "now".
        var d = DateTimeOffset.UtcNow - at;
        if (d < TimeSpan.FromMinutes(1)) return Loc.Get("ago.now");
        if (d < TimeSpan.FromHours(1)) return Loc.Count("ago.min", (int)d.TotalMinutes);
        if (d < TimeSpan.FromDays(1)) return Loc.Count("ago.hour", (int)d.TotalHours);
        return Loc.Count("ago.day", (int)d.TotalDays);
    }
}
