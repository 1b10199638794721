using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BrileTia.App.Services;

namespace BrileTia.App.ViewModels;

/// <summary>
/// A badge's comparison value against the mode's baseline: a magnitude, an up or down
/// arrow when the two differ noticeably, and a 0..100 bar. A delta too small to print
/// (under 0.05 GB, or under half a unit otherwise) shows no delta at all.
/// </summary>
public sealed class StatCellViewModel : ObservableObject
{
    private string _label = "";
    private string _value = "—";
    private string _unit = "";
    private string _delta = "";
    private bool _hasDelta;
    private bool _better;
    private double _bar;

    public string Label { get => _label; private set => SetProperty(ref _label, value); }
    public string Value { get => _value; private set => SetProperty(ref _value, value); }
    public string Unit { get => _unit; private set => SetProperty(ref _unit, value); }
    public string DeltaText { get => _delta; private set => SetProperty(ref _delta, value); }
    public bool HasDelta { get => _hasDelta; private set => SetProperty(ref _hasDelta, value); }
    public bool IsBetter { get => _better; private set => SetProperty(ref _better, value); }
    public double Bar { get => _bar; private set => SetProperty(ref _bar, value); }   // 0..100

    /// <summary>
    /// Bar is forced into 0..100, and NaN or infinity becomes 0, so the bar never overflows or
    /// vanishes. The delta itself is not clamped.
    /// </summary>
    public void Set(string label, string value, string unit, double? delta = null, bool lowerIsBetter = false, double bar = 0)
    {
        Label = label;
        Value = value;
        Unit = unit;
        Bar = double.IsFinite(bar) ? Math.Clamp(bar, 0, 100) : 0;

        bool gb = unit == "GB";
        // Null means there is no baseline. The threshold matches the printed precision: 0.04 GB
        // would round to "0.0" and 0.4 would round to "0", so these show no delta.
        if (delta is { } d && Math.Abs(d) >= (gb ? 0.05 : 0.5))
        {
            bool up = d > 0;
            // The arrow follows the sign, and "better" flips it when lower is better. For example,
            // d = -3 with lowerIsBetter gives ↓ and IsBetter.
            IsBetter = up != lowerIsBetter;
            // The left-to-right mark keeps the GB figure in order inside right-to-left text.
            DeltaText = $"{(up ? "↑ " : "↓ ")}{(gb ? "\u200E" : "")}" +
                        Math.Abs(d).ToString(gb ? "0.0" : "0", CultureInfo.InvariantCulture) +
                        (unit == "%" ? " " + ModeItemViewModel.PointWord(d, 0) : gb ? " GB" : "") +
                        " " + Loc.Get("cell.vs");
            HasDelta = true;
        }
        else
        {
            HasDelta = false;
            DeltaText = "";
        }
    }
}
