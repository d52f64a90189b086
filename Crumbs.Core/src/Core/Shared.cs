/*
 * Holds small shared lookups: the data folder that License builds its file paths from, the
 * navigation page lists with icon names and name parsing, and the score penalty and label for each
 * Severity.
 */
namespace Crumbs.Core;

/// <summary>Where Crumbs keeps its data.</summary>
public static class AppPaths
{
    /// <summary>
    /// Defaults to a Crumbs folder under local application data; being settable, it can point
    /// elsewhere before any file is read.
    /// </summary>
    public static string Data { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crumbs");
}

public static class Pages
{
    public static readonly Page[] All =
    [
        Page.Overview, Page.Cleanup, Page.Space, Page.Apps,
        Page.Uninstaller, Page.Startup, Page.Protection, Page.Health, Page.History,
    ];

    /// <summary>
    /// A subset of All, kept in the same order.
    /// </summary>
    public static readonly Page[] Simple = [Page.Overview, Page.Cleanup, Page.Space, Page.Uninstaller, Page.Health];

    /// <summary>Nav icon names.</summary>
    public static string Icon(Page p) => p switch
    {
        Page.Overview => "Home",
        Page.Cleanup => "Broom",
        Page.Space => "ChartMultiple",
        Page.Apps => "Apps",
        Page.Uninstaller => "DeleteDismiss",
        Page.Startup => "Rocket",
        Page.Protection => "Shield",
        Page.Health => "HeartPulse",
        _ => "History",
    };

    /// <summary>
    /// Matches enum names in All, ignoring case; casting to Page? makes an unknown name return null
    /// rather than default(Page).
    /// </summary>
    public static Page? Parse(string name) =>
        All.Cast<Page?>().FirstOrDefault(p => p.ToString()!.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Penalty gives Good, Info and any unlisted value 0; one Critical and two Notice findings cost 30
/// + 5 + 5 = 40 points.
/// </summary>
public static class SeverityExtensions
{
    /// <summary>Score points lost per finding at this severity.</summary>
    public static int Penalty(this Severity s) => s switch
    {
        Severity.Critical => 30,
        Severity.Warning => 12,
        Severity.Notice => 5,
        _ => 0,
    };

    /// <summary>
    /// Critical and any unlisted value show as CRIT.
    /// </summary>
    public static string Label(this Severity s) => s switch
    {
        Severity.Good => "OK",
        Severity.Info => "INFO",
        Severity.Notice => "NOTE",
        Severity.Warning => "WARN",
        _ => "CRIT",
    };
}
