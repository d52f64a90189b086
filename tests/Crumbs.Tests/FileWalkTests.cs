/*
 * Checks the folder walker and the tools built on it against a temporary tree: the space scan,
 * listing and stat of single paths, the large-and-old file search, and how the walk runner handles
 * a failure. Each test instance owns a fresh temp root that Dispose removes. Make writes a
 * zero-filled file of the given length and can backdate its write time. Symbolic links are created
 * to show that a link is recorded as a link and not followed.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public sealed class FileWalkTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("crumbs-walk-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Make(string name, int bytes, DateTime? writeUtc = null)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (writeUtc is { } w) File.SetLastWriteTimeUtc(path, w);
        return path;
    }

    [Fact]
    public async Task SpaceScanAddsUpClustersGroupsSmallFilesAndSkipsLinks()
    {
        Make("a.bin", 5000);
        Make("sub/b.bin", 1);
        Make("sub/empty.txt", 0);
        Make("sub/c.bin", 1);
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "sub"));
        long cluster = FileWalk.ClusterSize(root);

        SpaceNode top = await SpaceScanner.ScanAsync(root, null, default, true, 2);

        Assert.Equal(2 * cluster + 2 * cluster, top.Bytes); // 5000 bytes take two clusters, each 1-byte file one
        // Four items: a.bin, b.bin, c.bin and the empty file. The link adds none, so the files in
        // sub are counted once.
        Assert.Equal(4, top.Items);
        SpaceNode link = top.Children.Single(c => c.Name == "link");
        Assert.True(link.IsLink);
        Assert.Equal(0, link.Bytes);
        Assert.Empty(link.Children);
        SpaceNode sub = top.Children.Single(c => c.Name == "sub");
        // The zero-byte file is not listed by name but folded into Other files, which counts its
        // one item.
        Assert.Equal(["b.bin", "c.bin", "Other files"], sub.Children.Select(c => c.Name).Order());
        Assert.Equal(1, sub.Children.Single(c => c.IsOtherFiles).Items);
    }

    [Fact]
    public void ListFailsOnAMissingFolderAndStatSeesLinks()
    {
        var entries = new List<FileWalk.Entry>();
        Assert.False(FileWalk.List(Path.Combine(root, "gone"), entries));
        Assert.Null(FileWalk.Stat(Path.Combine(root, "gone")));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), root);
        Assert.True(FileWalk.Stat(Path.Combine(root, "link"))?.IsLink);
        // Root now holds only the link, and Single also needs the failed List above to have added
        // nothing to entries.
        Assert.True(FileWalk.List(root, entries));
        Assert.True(entries.Single().IsLink);
    }

    [Fact]
    public async Task LargeOldFilesPicksLargeAndUntouchedFilesOnly()
    {
        DateTime now = DateTime.UtcNow, longAgo = now.AddDays(-400);
        Make("big.bin", 20_000);
        Make("docs/old.bin", 5000, longAgo);
        Make("docs/old-but-small.bin", 10, longAgo); // one cluster: under the minimum
        Make("docs/recent.bin", 5000);
        Make("skip/big.bin", 20_000);

        List<LargeOldFile> found = await LargeOldFiles.FindAsync(root, [Path.Combine(root, "skip")], now, 16_000, 8000, null, default);

        // Only big.bin (large, written now) and docs/old.bin (400 days old) come back, in that
        // order. The 10-byte old file, the recent file and everything under skip are left out.
        Assert.Equal([Path.Join(root, "big.bin"), Path.Join(root, "docs", "old.bin")], found.Select(f => f.Path));
        Assert.True(found[0].IsLarge && !found[0].IsOld);
        Assert.True(found[1].IsOld && !found[1].IsLarge);
    }

    [Fact]
    public async Task AWalkStopsAtTheFirstFailure()
    {
        int visits = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => FileWalk.Run(0, (n, _) =>
        {
            Interlocked.Increment(ref visits);
            return n < 3 ? [n + 1] : throw new InvalidOperationException();
        }, default));
        // Visits for 0, 1, 2 and 3 run, and the throw at 3 ends the walk with that same exception
        // type.
        Assert.Equal(4, visits);
    }
}
