/*
 * Builds small places databases in a temp profile tree and checks how FirefoxHistory counts and
 * clears their history. Off Windows, the static constructor routes the winsqlite3 import to the
 * system libsqlite3, so SqliteFile runs here. Places writes the tables and rows each test starts
 * from. One test clears a supported profile and checks what survives. The other shows that a
 * database without foreign_count is refused and left untouched.
 */
using System.Runtime.InteropServices;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>SqliteFile binds to Windows' winsqlite3; here the same API comes from the system's libsqlite3.</summary>
public class FirefoxHistoryTests : IDisposable
{
    static FirefoxHistoryTests()
    {
        try
        {
            // Returning 0 hands every other name, and every call on Windows, to the default
            // loader.
            NativeLibrary.SetDllImportResolver(typeof(SqliteFile).Assembly, (name, _, _) =>
                name == "winsqlite3.dll" && !OperatingSystem.IsWindows() && NativeLibrary.TryLoad("libsqlite3.so.0", out var handle) ? handle : 0);
        }
        catch (InvalidOperationException) { } // another test set one for this assembly already
    }

    readonly string root = Directory.CreateTempSubdirectory("crumbs-firefox-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Places 1 and 2 are bookmarked; visit 5 is a download.</summary>
    string Places(bool withForeignCount = true)
    {
        var path = Path.Combine(root, "Profiles", "x.default", "places.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);   // an empty file is an empty database
        // Without foreign_count only two places are inserted and nothing marks them as bookmarked;
        // the visit and bookmark rows stay the same.
        var places = withForeignCount ? "foreign_count INTEGER DEFAULT 0 NOT NULL, origin_id INTEGER" : "origin_id INTEGER";
        var values = withForeignCount ? "(1,'https://a.test/',2,1,1,1),(2,'https://a.test/x',1,2,1,1),(3,'https://b.test/',1,3,0,2),(4,'https://b.test/y',1,4,0,2),(5,'https://b.test/z',1,5,0,2)"
                                      : "(1,'https://a.test/',2,1,1),(2,'https://b.test/',1,2,2)";
        // An interpolated raw string: {places} and {values} splice the column list and rows chosen
        // above into the SQL.
        Assert.True(SqliteFile.Run(path, [new([], $"""
            CREATE TABLE moz_origins (id INTEGER PRIMARY KEY, prefix TEXT, host TEXT);
            CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT, visit_count INTEGER, last_visit_date INTEGER, {places});
            CREATE TABLE moz_historyvisits (id INTEGER PRIMARY KEY, place_id INTEGER, visit_type INTEGER);
            CREATE TABLE moz_bookmarks (id INTEGER PRIMARY KEY, fk INTEGER);
            INSERT INTO moz_origins VALUES (1, 'https://', 'a.test'), (2, 'https://', 'b.test');
            INSERT INTO moz_places VALUES {values};
            INSERT INTO moz_bookmarks VALUES (1, 1), (2, 2);
            INSERT INTO moz_historyvisits VALUES (1, 1, 1), (2, 2, 1), (3, 3, 1), (4, 4, 1), (5, 5, 7);
            """)]));
        return path;
    }

    [Fact]
    public void ClearRemovesVisitsAndUnbookmarkedPagesOnly()
    {
        var path = Places();
        Assert.True(FirefoxHistory.Supported(path, live: false));
        Assert.Equal(5, FirefoxHistory.Pages(path, live: false));

        Assert.False(FirefoxHistory.Clear(path, root));   // not a profile of that folder
        // After clearing, all five visits are gone. The two places with foreign_count 1 remain at
        // visit_count 0, both bookmarks stay, and one of the two origins is left.
        Assert.True(FirefoxHistory.Clear(path, Path.Combine(root, "Profiles")));

        Assert.Equal(0, FirefoxHistory.Pages(path, live: false));
        Assert.Equal(2, SqliteFile.Count(path, "SELECT COUNT(*) FROM moz_places WHERE visit_count = 0"));
        Assert.Equal(2, SqliteFile.Count(path, "SELECT COUNT(*) FROM moz_bookmarks"));
        Assert.Equal(1, SqliteFile.Count(path, "SELECT COUNT(*) FROM moz_origins"));
    }

    [Fact]
    public void AProfileThatCannotTellBookmarksApartIsLeftAlone()
    {
        var path = Places(withForeignCount: false);
        Assert.False(FirefoxHistory.Supported(path, live: false));
        Assert.False(FirefoxHistory.Clear(path, Path.Combine(root, "Profiles")));
        // The refusal comes before any write, so all five visits are still there.
        Assert.Equal(5, SqliteFile.Count(path, "SELECT COUNT(*) FROM moz_historyvisits"));
    }
}
