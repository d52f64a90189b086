/*
 * Runs the duplicate finder over a private temporary tree, and checks a space rule that turns
 * unsafe paths away. Each test instance owns its own temp root, which Dispose deletes with its
 * contents. Write places files there with a chosen age, and Bytes makes repeatable contents from a
 * seed. Progress is collected through a synchronous IProgress, so every reported stage is in the
 * list before the assertions run.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class DuplicateFinderTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-dupes-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string Write(string relative, byte[] data, int daysOld = 0)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    [Fact]
    public async Task FindsIdenticalCopiesAndKeepsTheNewest()
    {
        var photo = Bytes(2_000_000, 7);
        var newest = Write("photo.jpg", photo);
        var copy = Write("copy/photo.jpg", photo, daysOld: 30);
        Write("skipped/photo.jpg", photo);
        Write("other.jpg", Bytes(2_000_000, 8));
        // Same size, same first and last bytes, a different middle: only the whole-file pass tells.
        var middle = (byte[])photo.Clone();
        middle[1_000_000] ^= 0xFF;
        Write("almost.jpg", middle);
        // These 1000-byte twins are under the 1_048_576 minimum passed below, so they form no
        // group and are not counted.
        var small = Bytes(1000, 9);
        Write("a.txt", small);
        Write("b.txt", small);

        var stages = new List<DuplicateStage>();
        var result = await DuplicateFinder.FindAsync(root, [Path.Combine(root, "skipped")], 1_048_576,
            new SyncProgress(p => stages.Add(p.Stage)), CancellationToken.None);

        // Four files are checked: photo, copy/photo, other and almost. The kept file is the one
        // written now, and the 30-day-old copy's 2_000_000 bytes are what can be reclaimed.
        var group = Assert.Single(result.Groups);
        Assert.Equal(newest, group.Keep.Path);
        Assert.Equal(copy, Assert.Single(group.Removable).Path);
        Assert.Equal(2_000_000, group.ReclaimableBytes);
        Assert.Equal(4, result.FilesChecked);
        Assert.Equal([DuplicateStage.Scan, DuplicateStage.Partial, DuplicateStage.Full], stages.Distinct());
    }

    [Fact]
    public void SpaceRefusesRelativeClimbingAndDrivePaths()
    {
        // What comes after these needs the Windows shell (the Downloads folder).
        Assert.False(SpaceRules.CanMoveToRecycleBin("photo.jpg"));
        Assert.False(SpaceRules.CanMoveToRecycleBin(Path.Combine(root, "..", "photo.jpg")));
        Assert.False(SpaceRules.CanMoveToRecycleBin(Path.GetPathRoot(root)!));
    }

    /// <summary>
    /// Calls the handler inline; Progress&lt;T&gt; would post it to the captured context or the
    /// thread pool, so stages could land after the assertions.
    /// </summary>
    sealed class SyncProgress(Action<DuplicateProgress> report) : IProgress<DuplicateProgress>
    {
        public void Report(DuplicateProgress value) => report(value);
    }
}
