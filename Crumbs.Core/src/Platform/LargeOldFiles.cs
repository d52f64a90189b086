/*
 * Walks the folder tree under a root, by default the user profile without AppData, and collects
 * files that are large, old, or both. The public overload supplies the profile paths, the current
 * time and the default thresholds to the internal one. For each folder, the callback gives
 * FileWalk.Run the subfolders to visit next. The callbacks share the result bag and the item and
 * byte counters.
 */
using System.Collections.Concurrent;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>Files over <see cref="LargeBytes"/> and files of at least <see cref="OldMinimumBytes"/> untouched for <see cref="OldAge"/>, under the user profile with AppData left out.</summary>
public static class LargeOldFiles
{
	/// <summary>Size on disk above which a file counts as large.</summary>
	public const long LargeBytes = 100 * 1024 * 1024;
	public static readonly TimeSpan OldAge = TimeSpan.FromDays(365);
	public const long OldMinimumBytes = 1024 * 1024;

	public static Task<List<LargeOldFile>> FindAsync(IProgress<SpaceProgress>? progress = null, CancellationToken ct = default)
	{
		string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		return FindAsync(profile, [Path.Join(profile, "AppData")], DateTime.UtcNow, LargeBytes, OldMinimumBytes, progress, ct);
	}

	internal static async Task<List<LargeOldFile>> FindAsync(string root, IReadOnlyCollection<string> skip, DateTime nowUtc, long large, long oldMinimum, IProgress<SpaceProgress>? progress, CancellationToken ct)
	{
		root = SpaceScanner.Normalize(root);
		HashSet<string> skipped = new(skip.Select(SpaceScanner.Normalize), StringComparer.OrdinalIgnoreCase);
		ConcurrentBag<LargeOldFile> found = [];
		DateTime cutoff = nowUtc - OldAge;

		long cluster = await Task.Run(() => FileWalk.ClusterSize(root), ct).ConfigureAwait(false);
		long items = 0, bytes = 0;
		FileWalk.Throttle throttle = new();
		// A missing root, or a root that is a link, yields an empty list without walking.
		if (Directory.Exists(root) && FileWalk.Stat(root) is not { IsLink: true })
			await FileWalk.Run(root, (dir, entries) =>
			{
				ct.ThrowIfCancellationRequested();
				// A folder that cannot be listed contributes nothing and its subtree is dropped.
				if (!FileWalk.List(dir, entries)) return [];
				List<string> subfolders = [];
				long size = 0;
				foreach (FileWalk.Entry f in entries)
				{
					if (f.IsLink || f.IsOnlineOnly) continue;
					if (f.IsDirectory)
					{
						string path = Path.Join(dir, f.Name);
						// Skip paths are normalized and compared ignoring case, so their whole
						// subtree is pruned.
						if (!skipped.Contains(path)) subfolders.Add(path);
						continue;
					}
					if ((f.Attributes & FileAttributes.System) != 0) continue;
					long on = FileWalk.Allocated(f, dir, cluster);
					size += on;
					DateTime changed = f.ChangedUtc;
					// Large is strict and old is inclusive. A 150 MiB file is big, a 2 MiB file
					// unchanged for 400 days is old, and an old 500 KiB file is neither.
					bool big = on > large, old = changed < cutoff && on >= oldMinimum;
					if (big || old)
						found.Add(new LargeOldFile(Path.Join(dir, f.Name), on, changed, big, old));
				}
				long n = Interlocked.Add(ref items, entries.Count);
				long total = Interlocked.Add(ref bytes, size);
				if (progress is not null && throttle.Due()) progress.Report(new SpaceProgress(n, total, dir));
				return subfolders;
			}, ct).ConfigureAwait(false);
		// Throttled reports can miss the last folders, so a final report gives the full totals.
		progress?.Report(new SpaceProgress(Interlocked.Read(ref items), Interlocked.Read(ref bytes), root));
		// Sorting by size, then path, makes the order independent of the bag's order.
		return [.. found.OrderByDescending(f => f.Bytes).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)];
	}
}
