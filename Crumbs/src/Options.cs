using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Styling;
using Crumbs.Core;

namespace Crumbs;

/// <summary>Command-line switches.</summary>
public static class Options
{
    public static bool Background { get; private set; }
    public static bool AtLogin { get; private set; }
    public static string? Page { get; private set; }
    public static string? SnapshotFolder { get; private set; }
    public static PixelSize? SnapshotSize { get; private set; }
    public static HashSet<string>? SnapshotOnly { get; private set; }
    public static bool Bench { get; private set; }
    public static bool Perf { get; private set; }
    public static ThemeVariant? Theme { get; private set; }
    /// <summary>A <c>crumbs:</c> link given on the command line — what a tapped toast passes when it brings the app back.</summary>
    public static string? Link { get; private set; }
    /// <summary>Show a sample alert on the toast, or the tooltip bubble, held open — for taking screenshots of either.</summary>
    public static bool Popup { get; private set; }

    public static void Parse(string[] args)
    {
        // Switches are matched exactly and are case-sensitive; only the link prefix and the theme
        // name ignore case.
        Demo.Active = args.Contains("--demo");
        // The Pro feature set too, only together with the demo.
        Demo.Pro = Demo.Active && args.Contains("--pro");
        Background = args.Contains("--background");
        AtLogin = args.Contains("--login");
        Bench = args.Contains("--bench");
        Perf = args.Contains("--perf");
        Popup = args.Contains("--popup");
        Page = Value(args, "--page");
        SnapshotFolder = Value(args, "--snapshot");
        // "--size 1280x720" gives 1280 by 720. Any other shape, or a non-number, leaves the size
        // null.
        if (Value(args, "--size")?.Split('x') is [var w, var h] && int.TryParse(w, out var ww) && int.TryParse(h, out var hh)) SnapshotSize = new PixelSize(ww, hh);
        // "--only a, b,,c" gives {a, b, c}; empty entries are dropped and spaces are trimmed.
        if (Value(args, "--only") is { } only) SnapshotOnly = [..only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

        // The first argument starting with "crumbs:", in any case. App slices that prefix off by
        // its length.
        Link = args.FirstOrDefault(a => a.StartsWith("crumbs:", StringComparison.OrdinalIgnoreCase));
        // A link from a toast arrives with the app not running - quietly, for a mute, or brought forward when there is more to show.
        if (Link?.StartsWith("crumbs:mute/", StringComparison.OrdinalIgnoreCase) == true) Background = true;

        // Any other value, or none, leaves the settings choice in force.
        Theme = Value(args, "--theme")?.ToLowerInvariant() switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => null,
        };
    }

    /// <summary>
    /// Returns the argument after the first occurrence of the flag, or null if the flag is missing
    /// or last. "--page --demo" gives "--demo".
    /// </summary>
    public static string? Value(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
