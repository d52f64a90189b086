/*
 * Runs TidySuggestions.Scan over temporary Desktop, Downloads and Pictures folders and checks each
 * kind of suggestion. It then passes those suggestions through AutoTidy.Plan and Apply and checks
 * which files move and what Apply reports for files that are gone or were rewritten after
 * planning. A separate test checks MayRecycle and Same. Each test owns a fresh temporary root,
 * deleted on Dispose.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class TidyTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-tidy-").FullName;
    readonly TidyPlaces places;

    public TidyTests() => places = new(Path.Combine(root, "Desktop"), Path.Combine(root, "Downloads"), Path.Combine(root, "Pictures"), null);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Fills the file with bytes copies of fill and backdates both its creation and last-write
    /// times by daysOld, so files with equal size and fill have identical content.
    /// </summary>
    static string Write(string path, int bytes, int daysOld, byte fill = (byte)'x')
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, bytes).ToArray());
        File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void SuggestsEachKindAndAutoTidyMovesOnlyTheOldOnes()
    {
        // At 120 days old this screenshot gets the reason Taken 4 months ago.
        var shot = Write(Path.Combine(places.Desktop!, "Screenshot 2026-01-02 101530.png"), 500, 120);
        Write(Path.Combine(places.Desktop!, "Screenshot 2026-09-01 080000.png"), 500, 5);
        // Old enough, but not named like a screenshot, so it gets no suggestion.
        Write(Path.Combine(places.Desktop!, "plan.png"), 500, 120);
        var oldDownload = Write(Path.Combine(places.Downloads!, "old-report.pdf"), 800, 200);
        // This installer is only three days old but is still suggested, because its name matches
        // an installed app, which the suggestion reports in App.
        var installer = Write(Path.Combine(places.Downloads!, "SpotifySetup.exe"), 900, 3);
        var notes = Write(Path.Combine(places.Downloads!, "notes.pdf"), 200, 1, fill: 1);
        // Same size and fill as notes.pdf, so this copy is flagged as Duplicate with notes.pdf
        // kept; other.pdf differs in fill and is left alone.
        var dupe = Write(Path.Combine(places.Downloads!, "notes (1).pdf"), 200, 0, fill: 1);
        Write(Path.Combine(places.Downloads!, "other.pdf"), 200, 0, fill: 2);
        List<InstalledApp> apps = [new() { Name = "Spotify", Publisher = "Spotify AB" }];

        var found = TidySuggestions.Scan(places, apps, DateTime.UtcNow, CancellationToken.None);

        // The count stays at four even though the three Desktop images have identical content.
        Assert.Equal(4, found.Count);
        Assert.Contains(found, s => s.Path == shot && s.Kind == TidyKind.OldScreenshot && s.Reason == "Taken 4 months ago");
        Assert.Contains(found, s => s.Path == oldDownload && s.Kind == TidyKind.OldDownload);
        Assert.Contains(found, s => s.Path == installer && s.Kind == TidyKind.Installer && s.App == "Spotify");
        Assert.Contains(found, s => s.Path == dupe && s.Kind == TidyKind.Duplicate && s.Kept == notes);

        var results = AutoTidy.Apply(AutoTidy.Plan(found, places), places, CancellationToken.None);

        // Only the old screenshot and the old download move; the installer and the duplicate stay
        // where they are.
        Assert.Equal(2, results.Count(r => r.Moved));
        Assert.True(File.Exists(Path.Combine(places.Pictures!, "Screenshots", Path.GetFileName(shot))));
        Assert.True(File.Exists(Path.Combine(places.Downloads!, "Older", "old-report.pdf")));
        Assert.True(File.Exists(installer) && File.Exists(dupe));
        // Replaying the executed moves finds their sources gone, so every outcome is Missing.
        Assert.All(AutoTidy.Apply(results.Select(r => r.Move).ToList(), places, CancellationToken.None),
            r => Assert.Equal(TidyMoveOutcome.Missing, r.Outcome));
    }

    [Fact]
    public void AutoTidyLeavesAFileWrittenSinceThePlan()
    {
        var old = Write(Path.Combine(places.Downloads!, "old.zip"), 100, 200);
        var plan = AutoTidy.Plan(TidySuggestions.Scan(places, [], DateTime.UtcNow, CancellationToken.None), places);
        // Writing to the file after planning makes Apply report Changed and leave the file in
        // place.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(1));

        Assert.Equal(TidyMoveOutcome.Changed, Assert.Single(AutoTidy.Apply(plan, places, CancellationToken.None)).Outcome);
        Assert.True(File.Exists(old));
    }

    [Fact]
    public void OnlyWhatSitsInTheDesktopOrDownloadsMayBeRecycled()
    {
        Assert.True(TidySuggestions.MayRecycle(Write(Path.Combine(places.Downloads!, "a.pdf"), 10, 0), places));
        Assert.True(TidySuggestions.MayRecycle(Write(Path.Combine(places.Desktop!, "b.png"), 10, 0), places));
        // A file in a subfolder of Downloads, a file in Pictures and a path that does not exist
        // are all refused.
        Assert.False(TidySuggestions.MayRecycle(Write(Path.Combine(places.Downloads!, "sub", "c.pdf"), 10, 0), places));
        Assert.False(TidySuggestions.MayRecycle(Write(Path.Combine(places.Pictures!, "d.png"), 10, 0), places));
        Assert.False(TidySuggestions.MayRecycle(Path.Combine(places.Downloads!, "missing.pdf"), places));
        // Same ignores a trailing separator and letter case.
        Assert.True(TidySuggestions.Same(places.Desktop! + Path.DirectorySeparatorChar, places.Desktop!.ToUpperInvariant()));
    }
}
