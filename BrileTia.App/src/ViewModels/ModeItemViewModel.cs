/*
 * Represents one mode tile, with an F-key label built from its index, accent brushes, an activate
 * command that passes its Id to a callback, a lit state and a short tag. UpdateTag picks the tag
 * from the battery state or from the mode's last result. Two static helpers format signed numbers
 * and choose the word for "point" by count.
 */
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrileTia.App.Services;
using BrileTia.Core.Metrics;
using BrileTia.Core.Modes;

namespace BrileTia.App.ViewModels;

public sealed class ModeItemViewModel : ObservableObject
{
    public ModeId Id { get; }
    public int Index { get; }
    public string KeyText => "F" + Index.ToString(CultureInfo.InvariantCulture);
    public SolidColorBrush Brush { get; }
    public SolidColorBrush TextBrush { get; }

    public RelayCommand ActivateCommand { get; }
    public string Title => Loc.Get("tile." + Id);
    public string Sub => Loc.Get("tile." + Id + ".sub");
    public string Tip => Loc.Get("mode." + Id) + " — " + Loc.Get("mode." + Id + ".desc") + "\n" + Loc.Format("mode.key", Index);

    private bool _armed;
    /// <summary>
    /// IsLit depends on both flags, so it is notified only when one of them actually changes.
    /// </summary>
    public bool IsArmed { get => _armed; set { if (SetProperty(ref _armed, value)) OnPropertyChanged(nameof(IsLit)); } }
    private bool _active;
    public bool IsActive { get => _active; set { if (SetProperty(ref _active, value)) OnPropertyChanged(nameof(IsLit)); } }
    public bool IsLit => _armed || _active;

    private string _tag = "";
    public string Tag { get => _tag; private set { if (SetProperty(ref _tag, value)) OnPropertyChanged(nameof(HasTag)); } }
    public bool HasTag => _tag.Length > 0;

    public ModeItemViewModel(ModeId id, int index, Action<ModeId> activate)
    {
        Id = id;
        Index = index;
        var color = AccentPalette.For(id);
        Brush = AccentPalette.Brush(color);
        TextBrush = AccentPalette.Brush(AccentPalette.TextColor(color));
        ActivateCommand = new RelayCommand(() => activate(Id));
    }

    public void UpdateTag(ModeResult? last, bool onBattery)
    {
        // Checks run in order: the battery tag applies only to Eco, then an FPS change of at least
        // 1 in either direction, then background CPU before and after. Otherwise the tag is
        // cleared, which also hides it through HasTag.
        if (Id == ModeId.Eco && onBattery) { Tag = Loc.Get("tag.battery"); return; }
        // An FpsDelta of 0.6 gives no FPS tag, while -3.4 gives "−3".
        if (last?.FpsDelta is { } fd && Math.Abs(fd) >= 1) { Tag = Loc.Format("tag.lastfps", Signed(fd)); return; }
        if (last?.BackgroundCpuBefore is { } before && last.BackgroundCpuAfter is { } after)
            Tag = Loc.Format("tag.lastbg", before.ToString("0", CultureInfo.InvariantCulture), after.ToString("0", CultureInfo.InvariantCulture));
        else Tag = "";
    }

    public void RefreshTexts() { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Sub)); OnPropertyChanged(nameof(Tip)); }

    /// <summary>
    /// Rounds the absolute value first. A whole result uses the count form of the key: 2.0 with one
    /// decimal uses Loc.Form("cell.pt", 2), while 1.25 rounds to 1.3 and uses the plain key.
    /// </summary>
    internal static string PointWord(double v, int decimals)
    {
        var r = Math.Round(Math.Abs(v), decimals, MidpointRounding.AwayFromZero);
        return Loc.Get(r == Math.Truncate(r) ? Loc.Form("cell.pt", (int)r) : "cell.pt");
    }

    internal static string Signed(double v, string format = "0", string suffix = "")
    {
        var dot = format.IndexOf('.');
        // The number of decimals is the count of format characters after the dot: "0.0" gives
        // 3-1-1 = 1 decimal.
        var r = Math.Round(v, dot < 0 ? 0 : format.Length - dot - 1, MidpointRounding.AwayFromZero);
        // The sign is chosen after rounding so it matches the digits shown. For example, -0.04
        // with "0.0" rounds to zero and prints "±0.0". Negative values use the U+2212 minus sign,
        // after a left-to-right mark.
        return "\u200E" + (r > 0 ? "+" : r < 0 ? "−" : "±") + Math.Abs(r).ToString(format, CultureInfo.InvariantCulture) + suffix;
    }
}
