using System;
using System.Windows;
using System.Windows.Media;
using BrileTia.Core.Modes;

namespace BrileTia.App.Services;

/// <summary>
/// The palette every mode hangs off: blood red, indigo, rave green, electric blue
/// against a neutral OFF grey.
///
/// Recolours the whole app by swapping one merged dictionary of accent resources
/// (<c>Accent</c>, <c>AccentText</c>, <c>AccentSoft</c>, <c>AccentMid</c>,
/// <c>AccentEdge</c>, <c>AccentRow</c>) together with the two textures behind the window:
/// the band (<c>AccentBand</c>) and the radial glow (<c>AccentWash</c>).
/// </summary>
public static class AccentPalette
{
    private static readonly Color Grey     = Color.FromRgb(0x7A, 0x7A, 0x7A);
    private static readonly Color Band     = Color.FromRgb(0x2E, 0x2F, 0x32);   //#2E2F32
    private static readonly Color BandDark = Color.FromRgb(0x1E, 0x1F, 0x21);   //the same surface, darker

    private static ResourceDictionary? _current;
    private static (ModeId Mode, AccentState State)? _applied;

    public static Color For(ModeId mode) => mode switch
    {
        ModeId.Gaming     => Color.FromRgb(0xFF, 0x00, 0x3D),  //#FF003D blood red
        ModeId.Streaming  => Color.FromRgb(0xA2, 0x00, 0xFF),  //#A200FF indigo
        ModeId.Work    => Color.FromRgb(0x00, 0xFF, 0x66),  //#00FF66 rave green
        ModeId.Eco        => Color.FromRgb(0x00, 0x7B, 0xFF),  //#007BFF electric blue
        _                 => Color.FromRgb(0xE4, 0xE4, 0xE4),  //#E4E4E4 off
    };

    /// <summary>
    /// How much of its own glow each mode carries. Scales every accent resource except
    /// <c>Accent</c>, <c>AccentText</c> and <c>AccentEdge</c>, which stay solid.
    /// </summary>
    public static double Character(ModeId mode) => mode switch
    {
        ModeId.Gaming     => 1.0,   //blood red
        ModeId.Streaming  => 0.85,  //indigo
        ModeId.Work    => 0.7,   //rave green
        ModeId.Eco        => 0.55,  //electric blue
        _                 => 0.45,  //off
    };

    /// <summary>Which icon stands for the mode.</summary>
    public static string IconName(ModeId mode) => mode switch
    {
        ModeId.Gaming    => "game",
        ModeId.Streaming => "stream",
        ModeId.Work   => "work",
        ModeId.Eco       => "eco",
        _                => "off",
    };

    /// <summary>
    /// A fill of the colour at an exact alpha — one frozen brush per call, safe to read
    /// on any thread.
    /// </summary>
    public static SolidColorBrush Brush(Color c, byte alpha = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>The hue each state <i>shows</i>: the mode's own while stable, carried
    /// toward grey while applying or in trouble.</summary>
    public static Color Shown(ModeId mode, AccentState state)
    {
        var accent = For(mode);
        return state switch
        {
            AccentState.Applying => Mix(accent, Grey, 0.45),
            AccentState.Problem  => Mix(accent, Grey, 0.7),
            _                    => accent,
        };
    }

    /// <summary>
    /// The colour safe to draw TEXT in: a dark accent (relative luminance under 0.2) is
    /// lightened toward white, any other is used as it is.
    /// </summary>
    public static Color TextColor(Color c) =>
        0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B) < 0.2 ? Mix(c, Colors.White, 0.28) : c;

    /// <summary>
    /// Swap every accent resource for <paramref name="mode"/>'s palette. Idempotent.
    /// </summary>
    /// <remarks>
    /// Applying and Problem carry the mode's hue toward grey and weaken its glow.
    /// </remarks>
    public static void Apply(ModeId mode, AccentState state = AccentState.Stable)
    {
        // This skips rebuilding when the same mode and state are already in place. It still
        // rebuilds if no dictionary has been installed yet.
        if (_applied is var applied && applied.HasValue && applied.Value.Mode == mode
            && applied.Value.State == state && _current is not null)
            return;

        var accent = Shown(mode, state);
        // The glow weakens on top of the greyed hue. For example, Gaming while Applying gives a
        // character of 1.0 × 0.6 = 0.6, and Off in trouble gives 0.45 × 0.45 ≈ 0.2.
        double character = Character(mode) * state switch
        {
            AccentState.Applying => 0.6,
            AccentState.Problem  => 0.45,
            _                    => 1.0,
        };
        // Off ignores character for the row, band and wash and uses fixed values, so its
        // grey-white never tints the band.
        bool quiet = mode == ModeId.Normal;   // nothing driven

        // The alphas grow with character. At character 1 AccentSoft is 36 and AccentMid is 104,
        // and at 0.45 they are 25 and 69.
        var dictionary = new ResourceDictionary
        {
            ["Accent"]       = Brush(accent),
            ["AccentText"]   = Brush(TextColor(accent)),
            ["AccentSoft"]   = Brush(accent, A(16 + 20 * character)),
            ["AccentMid"]    = Brush(accent, A(40 + 64 * character)),
            //The ring stays fainter while nothing is driven.
            ["AccentEdge"]   = Brush(accent, quiet ? (byte)128 : (byte)176),

            //A horizontal wash from the accent to transparent for the active row.
            ["AccentRow"] = Gradient(Color.FromArgb(A(quiet ? 34 : 24 + 64 * character), accent.R, accent.G, accent.B),
                Color.FromArgb(0, accent.R, accent.G, accent.B)),
        };

        //The band behind the window, blended toward the accent while a mode is driven.
        var bandColor = quiet ? Band : Mix(Band, accent, 0.30 * character);
        // The dark stop takes less accent than the first one, 0.18 against 0.30 of character, so
        // the darker surface stays darker.
        var bandDarkColor = quiet ? BandDark : Mix(BandDark, accent, 0.18 * character);
        // The gradient runs horizontally. It is solid up to 0.45
        // and then fades to transparent at the right edge.
        var band = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
        };
        band.GradientStops.Add(new GradientStop(bandColor, 0.0));
        band.GradientStops.Add(new GradientStop(bandDarkColor, 0.45));
        band.GradientStops.Add(new GradientStop(Color.FromArgb(0, bandDarkColor.R, bandDarkColor.G, bandDarkColor.B), 1.0));
        band.Freeze();
        dictionary["AccentBand"] = band;

        //A radial glow centred on the top-left corner, fading to transparent.
        var wash = new RadialGradientBrush
        {
            Center = new Point(0, 0),
            GradientOrigin = new Point(0, 0),
            RadiusX = 1.1,
            RadiusY = 0.55,
        };
        //Off keeps a faint glow.
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(A(quiet ? 16 : 34 + 48 * character), accent.R, accent.G, accent.B), 0.0));
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1.0));
        // Every brush is frozen before it enters the dictionary, so the shared resources cannot be
        // changed afterwards and can be read off the UI thread.
        wash.Freeze();
        dictionary["AccentWash"] = wash;

        // This replaces the previous dictionary in its own slot so its merge order stays the same.
        // It only appends when no dictionary was installed yet or the previous one was removed
        // from the collection.
        var merged = Application.Current.Resources.MergedDictionaries;
        var predecessor = _current is null ? -1 : merged.IndexOf(_current);
        if (predecessor >= 0) merged[predecessor] = dictionary;
        else merged.Add(dictionary);

        // _current and _applied are set only after the swap succeeds, so the idempotence check
        // always describes what is actually merged.
        _current = dictionary;
        _applied = (mode, state);
    }

    //A frozen left-to-right gradient between two colours.
    private static LinearGradientBrush Gradient(Color from, Color to)
    {
        var brush = new LinearGradientBrush(from, to, new Point(0, 0), new Point(1, 0));
        brush.Freeze();
        return brush;
    }

    //Rounded, then clamped to a valid alpha byte.
    private static byte A(double value) => (byte)Math.Round(Math.Clamp(value, 0, 255));

    /// <summary>
    /// t runs from 0, which keeps a, to 1, which gives b. Alpha is dropped and the result is always
    /// opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    //sRGB channel (0..255) to linear light (0..1).
    private static double Lin(byte v)
    {
        double c = v / 255.0;
        // This is the standard sRGB transfer curve. A value of 128 gives about 0.216 linear.
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
