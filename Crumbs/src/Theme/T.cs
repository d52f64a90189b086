using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Crumbs.Core;
using FluentAvalonia.Styling;

namespace Crumbs.Theme;

/// <summary>
/// The palette as code sees it. View models and controls paint with these colours, so they are
/// plain statics that <see cref="SetTheme"/> (light or dark) and <see cref="Apply"/> (the look)
/// switch; XAML uses the matching resources in Colors.axaml, and the two are kept in step.
/// Anything already painted keeps its colours until it is rebuilt, which is why the app rebuilds
/// the window after either call.
/// </summary>
public static class T
{
    // ---- what the theme switches --------------------------------------------------------------

    /// <summary>True under the light theme.</summary>
    public static bool Light { get; private set; }

    /// <summary>Body text, and the muted text under it.</summary>
    public static Color Text { get; private set; } = Hex(0xF3F1EE);
    public static Color Text2 { get; private set; } = Hex(0xA9A39C);

    // ---- what the look switches ---------------------------------------------------------------

    public static Color Accent { get; private set; } = Hex(0xF1AE48);
    public static Color AccentLight { get; private set; } = Hex(0xFFD089);
    public static Color AccentDeep { get; private set; } = Hex(0xD9822B);

    /// <summary>Glows and soft shadows are drawn only in the expressive looks.</summary>
    public static bool Expressive { get; private set; } = true;

    // ---- fixed signal colours (the same in both themes) --------------------------------------

    public static readonly Color Good = Hex(0x30D158);
    public static readonly Color Caution = Hex(0xFF9F0A);
    public static readonly Color Critical = Hex(0xFF453A);
    public static readonly Color Info = Hex(0x0A84FF);
    public static readonly Color Cool = Hex(0x3AA0C8);
    public static readonly Color Cyan = Hex(0x32C5E0);
    public static readonly Color Startup = Hex(0xBF5AF2);
    public static readonly Color Neutral = Hex(0x8E8A85);

    /// <summary>Each look's accent: the colour itself, a lighter and a deeper step for gradients.</summary>
    private static readonly Dictionary<Style, (int Accent, int Light, int Deep, bool Expressive)> Looks = new()
    {
        [Style.Warm] = (0xF1AE48, 0xFFD089, 0xD9822B, true),
        [Style.Aero] = (0x2FA8D8, 0x7CD3F2, 0x1A7FB0, true),
        [Style.Glass] = (0x8E7CF0, 0xB9AEFA, 0x6A57D6, true),
        [Style.Fluent] = (0x3B8EEA, 0x7DB8F5, 0x1F6BC2, false),
        [Style.Minimal] = (0x8A847E, 0xB0AAA4, 0x625D58, false),
    };

    /// <summary>The cleanup categories by id; an unknown id takes a colour from its hash.</summary>
    private static readonly Dictionary<string, Color> Categories = new()
    {
        ["caches"] = Hex(0xF1AE48),
        ["browsers"] = Hex(0x0A84FF),
        ["temp"] = Hex(0xBF5AF2),
        ["installers"] = Hex(0x32C5E0),
        ["dev"] = Hex(0x30D158),
        ["trash"] = Hex(0xFF7A59),
    };

    private static readonly Color[] Spare = { Hex(0xE5C07B), Hex(0x64D2FF), Hex(0xFF6FA8), Hex(0x9BD770), Hex(0xA78BFA) };

    private static Style look = Style.Warm;

    // ---- helpers ------------------------------------------------------------------------------

    /// <summary>An opaque colour from 0xRRGGBB.</summary>
    public static Color Hex(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>The same colour with its alpha scaled by <paramref name="opacity"/> (0..1).</summary>
    public static Color WithOpacity(Color c, double opacity) =>
        Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

    /// <summary>The text colour at the given alpha: tracks, hairlines and empty rings.</summary>
    public static Color Ink(double alpha) => WithOpacity(Light ? Hex(0x1B1A19) : Hex(0xFFFFFF), alpha);

    /// <summary>A left-to-right gradient through the colours, evenly spaced.</summary>
    public static IBrush Horizontal(params Color[] colors) => Gradient(new RelativePoint(0, 0.5, RelativeUnit.Relative),
        new RelativePoint(1, 0.5, RelativeUnit.Relative), colors);

    /// <summary>A top-to-bottom gradient through the colours, evenly spaced.</summary>
    public static IBrush Vertical(params Color[] colors) => Gradient(new RelativePoint(0.5, 0, RelativeUnit.Relative),
        new RelativePoint(0.5, 1, RelativeUnit.Relative), colors);

    private static IBrush Gradient(RelativePoint from, RelativePoint to, Color[] colors)
    {
        // A single colour needs no gradient, and none at all paints nothing.
        if (colors.Length == 0) return Brushes.Transparent;
        if (colors.Length == 1) return new SolidColorBrush(colors[0]);
        var brush = new LinearGradientBrush { StartPoint = from, EndPoint = to };
        for (int i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop(colors[i], i / (double)(colors.Length - 1)));
        return brush;
    }

    public static Color Category(string id) =>
        Categories.TryGetValue(id, out var c) ? c : Spare[(int)((uint)StableHash(id) % Spare.Length)];

    // string.GetHashCode changes from run to run; a category keeps its colour across runs.
    private static int StableHash(string s) => s.Aggregate(17, (h, ch) => unchecked(h * 31 + ch));

    /// <summary>
    /// Two colours for a usage meter: calm while the share is small, amber past 0.35 and red past
    /// 0.7 (the callers pass twice the share of memory, so red starts at 35% of RAM).
    /// </summary>
    public static Color[] UsageColors(double share) =>
        share < 0.35 ? new[] { WithOpacity(Info, 0.6), Info }
        : share < 0.7 ? new[] { WithOpacity(Caution, 0.6), Caution }
        : new[] { Caution, Critical };

    /// <summary>The two ends of a score ring: green from 80, amber from 60, red below.</summary>
    public static Color[] ScoreColors(int score) =>
        score >= 80 ? new[] { Hex(0x7DEB97), Good }
        : score >= 60 ? new[] { Hex(0xFFD089), Caution }
        : new[] { Hex(0xFF8A7A), Critical };

    /// <summary>The word for a health score.</summary>
    public static string Status(int score) =>
        score >= 90 ? "Excellent" : score >= 75 ? "Good" : score >= 60 ? "Fair" : "Needs care";

    public static Color FindingColor(Finding f) => f.Severity switch
    {
        Severity.Good => Good,
        Severity.Info => Info,
        Severity.Notice => Accent,
        Severity.Warning => Caution,
        _ => Critical,
    };

    /// <summary>Memory pressure as LiveStats counts it: 2 and 3 are elevated, 4 and up high.</summary>
    public static Color PressureColor(int level) => level >= 4 ? Critical : level >= 2 ? Caution : Good;

    // ---- switching ----------------------------------------------------------------------------

    /// <summary>Switches the code-side colours to the light or dark theme and republishes the accent.</summary>
    public static void SetTheme(bool light, IResourceDictionary resources)
    {
        Light = light;
        Text = light ? Hex(0x1B1A19) : Hex(0xF3F1EE);
        Text2 = light ? Hex(0x6B6560) : Hex(0xA9A39C);
        Apply(look, resources);
    }

    /// <summary>Takes on a look: its accent and whether it glows, for code, XAML and the Fluent controls.</summary>
    public static void Apply(Style style, IResourceDictionary resources)
    {
        look = style;
        var (accent, lighter, deep, expressive) = Looks[style];
        Accent = Hex(accent);
        AccentLight = Hex(lighter);
        AccentDeep = Hex(deep);
        Expressive = expressive;
        resources["Accent"] = Accent;
        resources["AccentBrush"] = new SolidColorBrush(Accent);
        // The Fluent controls (buttons, toggles, selection) take the same accent.
        if (Application.Current?.Styles.OfType<FluentAvaloniaTheme>().FirstOrDefault() is { } fluent)
            fluent.CustomAccentColor = Accent;
    }
}
