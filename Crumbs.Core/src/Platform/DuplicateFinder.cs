using System.Diagnostics;
using System.IO.Enumeration;
using System.Security.Cryptography;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Files with identical copies under the user profile, AppData left out. Sizes are compared first,
/// then the start and end of each file, and only then whole files, so most files are never read.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>Smaller files are not worth a look.</summary>
    public const long MinimumBytes = 1024 * 1024;

    /// <summary>How much of each end of a file the partial comparison reads.</summary>
    const int SampleBytes = 64 * 1024;

    /// <summary>
    /// Links are never followed, system files are left out, and files that live online only
    /// (OneDrive and the like) are skipped, since reading them would download them.
    /// </summary>
    static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Offline
                           | (FileAttributes)0x40000 /* RECALL_ON_OPEN */ | (FileAttributes)0x400000 /* RECALL_ON_DATA_ACCESS */,
    };

    public static Task<DuplicateResult> FindAsync(IProgress<DuplicateProgress>? progress = null, CancellationToken ct = default)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return FindAsync(profile, [Path.Join(profile, "AppData")], MinimumBytes, progress, ct);
    }

    internal static Task<DuplicateResult> FindAsync(string root, IReadOnlyCollection<string> skip, long minimum,
        IProgress<DuplicateProgress>? progress, CancellationToken ct) =>
        Task.Run(() => Find(root, skip, minimum, progress, ct), ct);

    static DuplicateResult Find(string root, IReadOnlyCollection<string> skip, long minimum, IProgress<DuplicateProgress>? progress, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // Progress goes out about ten times a second, and always at the end of a stage.
        void Report(DuplicateStage stage, long done, long total, string current, bool now = false)
        {
            if (progress is null || !now && clock.ElapsedMilliseconds < 100) return;
            clock.Restart();
            progress.Report(new DuplicateProgress(stage, done, total, current));
        }

        // 1. List every file big enough, by size.
        HashSet<string> skipped = new(skip.Select(s => Path.TrimEndingDirectorySeparator(Path.GetFullPath(s))), StringComparer.OrdinalIgnoreCase);
        var bySize = new Dictionary<long, List<DuplicateFile>>();
        int listed = 0;
        if (Directory.Exists(root))
        {
            var files = new FileSystemEnumerable<DuplicateFile>(root,
                (ref FileSystemEntry e) => new DuplicateFile(e.ToFullPath(), e.Length, e.LastWriteTimeUtc.UtcDateTime), Walk)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory && e.Length >= minimum,
                ShouldRecursePredicate = (ref FileSystemEntry e) => !skipped.Contains(e.ToFullPath()),
            };
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                if (!bySize.TryGetValue(file.Bytes, out var same)) bySize[file.Bytes] = same = [];
                same.Add(file);
                Report(DuplicateStage.Scan, ++listed, 0, file.Path);
            }
        }
        Report(DuplicateStage.Scan, listed, listed, root, now: true);

        // 2. Files of the same size: compare the first and last bytes.
        var candidates = bySize.Values.Where(g => g.Count > 1).ToList();
        long partialTotal = candidates.Sum(g => g.Count), partialDone = 0;
        List<List<DuplicateFile>> partial = [];
        foreach (var group in candidates)
        {
            partial.AddRange(Split(group, f => Sample(f.Path, f.Bytes), ct));
            partialDone += group.Count;
            Report(DuplicateStage.Partial, partialDone, partialTotal, group[0].Path);
        }
        Report(DuplicateStage.Partial, partialDone, partialTotal, root, now: true);

        // 3. Whole files, where the samples did not already cover all of them.
        long fullTotal = partial.Where(g => g[0].Bytes > 2 * SampleBytes).Sum(g => g.Sum(f => f.Bytes)), fullDone = 0;
        List<DuplicateGroup> groups = [];
        foreach (var group in partial)
        {
            var length = group[0].Bytes;
            List<List<DuplicateFile>> same = length <= 2 * SampleBytes ? [group] : Split(group, f =>
            {
                var hash = Whole(f.Path, ct);
                fullDone += f.Bytes;
                Report(DuplicateStage.Full, fullDone, fullTotal, f.Path);
                return hash;
            }, ct);
            // The newest copy comes first, and the first one is the one kept.
            groups.AddRange(same.Select(g => new DuplicateGroup(length,
                g.OrderByDescending(f => f.ModifiedUtc).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList())));
        }
        Report(DuplicateStage.Full, fullDone, fullTotal, root, now: true);

        return new DuplicateResult
        {
            Groups = [.. groups.OrderByDescending(g => g.ReclaimableBytes)],
            FilesChecked = listed,
        };
    }

    /// <summary>The groups of two or more files whose keys match; a file that cannot be read drops out.</summary>
    static List<List<DuplicateFile>> Split(List<DuplicateFile> files, Func<DuplicateFile, string?> key, CancellationToken ct)
    {
        var byKey = new Dictionary<string, List<DuplicateFile>>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            if (key(file) is not { } k) continue;
            if (!byKey.TryGetValue(k, out var same)) byKey[k] = same = [];
            same.Add(file);
        }
        return byKey.Values.Where(g => g.Count > 1).ToList();
    }

    /// <summary>A hash of the first and last <see cref="SampleBytes"/>; of the whole file when it is no longer than both.</summary>
    static string? Sample(string path, long length)
    {
        try
        {
            using var stream = Open(path);
            var buffer = new byte[(int)Math.Min(length, 2 * SampleBytes)];
            if (length <= 2 * SampleBytes) stream.ReadExactly(buffer);
            else
            {
                stream.ReadExactly(buffer, 0, SampleBytes);
                stream.Seek(-SampleBytes, SeekOrigin.End);
                stream.ReadExactly(buffer, SampleBytes, SampleBytes);
            }
            return Convert.ToHexString(SHA256.HashData(buffer));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    static string? Whole(string path, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            using var stream = Open(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
}
