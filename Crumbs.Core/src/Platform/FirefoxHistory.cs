namespace Crumbs.Platform;

/// <summary>
/// Firefox keeps history and bookmarks in one database, places.sqlite, so its history is cleared
/// inside the file: visits go, pages nothing else points at go, bookmarked pages stay.
/// </summary>
internal static class FirefoxHistory
{
    /// <summary>
    /// The writes, in order. Each runs only when its tables exist, so an older or smaller profile
    /// loses only what it has.
    /// </summary>
    static readonly SqliteFile.Statement[] Clearing =
    [
        // Every visit, the downloads list included (downloads are visits of their own type).
        new(["moz_historyvisits"], "DELETE FROM moz_historyvisits"),
        // foreign_count counts bookmarks and keywords that point at a page; those pages stay.
        new(["moz_places"], "DELETE FROM moz_places WHERE foreign_count = 0"),
        new(["moz_places"], "UPDATE moz_places SET visit_count = 0, last_visit_date = NULL"),
        new(["moz_inputhistory"], "DELETE FROM moz_inputhistory"),
        new(["moz_places_metadata"], "DELETE FROM moz_places_metadata"),
        new(["moz_places_metadata_search_queries"], "DELETE FROM moz_places_metadata_search_queries"),
        // Annotations (a download's file and state) of pages that are gone.
        new(["moz_annos", "moz_places"], "DELETE FROM moz_annos WHERE NOT EXISTS (SELECT 1 FROM moz_places p WHERE p.id = moz_annos.place_id)"),
        new(["moz_origins", "moz_places"], "DELETE FROM moz_origins WHERE NOT EXISTS (SELECT 1 FROM moz_places p WHERE p.origin_id = moz_origins.id)"),
    ];

    /// <summary>
    /// Whether the database tells bookmarked pages apart (moz_places.foreign_count, Firefox 34 and
    /// later). Without it clearing would take pages that bookmarks point at.
    /// </summary>
    public static bool Supported(string path, bool live) => SqliteFile.HasColumn(path, "moz_places", "foreign_count", live);

    /// <summary>The pages with at least one visit, or null when the database cannot be read.</summary>
    public static int? Pages(string path, bool live) =>
        (int?)SqliteFile.Count(path, "SELECT COUNT(DISTINCT place_id) FROM moz_historyvisits", live);

    /// <summary>Clears the history in one transaction. Only a profile's places.sqlite is touched, and a
    /// profile that is not supported is left alone.</summary>
    public static bool Clear(string path) => Clear(path, Path.Combine(Folders.RoamingAppData, "Mozilla", "Firefox", "Profiles"));

    /// <summary>The same, for a places.sqlite in a profile folder directly under <paramref name="profiles"/>.</summary>
    internal static bool Clear(string path, string profiles)
    {
        var parent = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(path)));
        if (!Path.GetFileName(path).Equals("places.sqlite", StringComparison.OrdinalIgnoreCase) || parent is null
            || !Path.TrimEndingDirectorySeparator(Path.GetFullPath(profiles)).Equals(parent, StringComparison.OrdinalIgnoreCase)) return false;
        return Supported(path, live: false) && SqliteFile.Run(path, Clearing);
    }
}
