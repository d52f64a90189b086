/*
 * Feeds Winget.Parse console text shaped like a winget upgrade listing. It checks that rows are
 * split at the header's column positions and that only the first table is read.
 */
using Crumbs.Platform;

namespace Crumbs.Tests;

public class WingetTests
{
    /// <summary>
    /// Pads each field to a fixed width so the columns line up under the header row.
    /// </summary>
    static string Row(string name, string id, string version, string available, string source)
        => $"{name,-19}{id,-19}{version,-9}{available,-11}{source}\r\n";

    [Fact]
    public void UpgradeTableIsReadByItsColumns()
    {
        // Spinner text separated by carriage returns comes before the header, and a second table
        // follows the explicit-targeting notice; neither may show up as an update.
        string output = "\r   - \r   \\ \r" + Row("Name", "Id", "Version", "Available", "Source") + new string('-', 64) + "\r\n"
            + Row("Git", "Git.Git", "2.40.0", "2.41.0", "winget") + Row("Spotify Music", "Spotify.Spotify", "1.2.50", "1.2.52", "msstore")
            + "2 upgrades available.\r\n\r\nThe following packages require explicit targeting:\r\n"
            + Row("Name", "Id", "Version", "Available", "Source") + new string('-', 64) + "\r\n" + Row("Pinned", "Pin.Ned", "1.0", "2.0", "winget");

        var updates = Winget.Parse(output);

        Assert.Equal(["Git.Git", "Spotify.Spotify"], updates.Select(u => u.Id));
        var spotify = updates[1];
        Assert.Equal(("Spotify Music", "1.2.50", "1.2.52", "msstore"), (spotify.Name, spotify.Installed, spotify.Latest, spotify.Source));
        Assert.Empty(Winget.Parse("No installed package found matching input criteria.\r\n"));
    }
}
