/*
 * Scans a folder tree on disk into SpaceNode objects sized by allocated bytes. It caches the
 * newest scanned tree in a lock-guarded list, so a later request for that folder, or any folder
 * beneath it, is answered without rescanning. ScanAsync resolves the root off-thread and then
 * hands Scan.Visit to FileWalk.Run as the per-folder callback; each Visit builds one folder's
 * children and returns the subfolders to enter. A per-folder Pending counter lets the last
 * finished descendant roll totals up through its ancestors with Total. Detach and Forget keep the
 * cached trees consistent after items are removed.
 */
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>Directory scanner and tree.</summary>
public static class SpaceScanner
{
	/// <summary>
	/// How many of a folder's largest files get their own node; any beyond this are merged into one
	/// "Other files" node.
	/// </summary>
	public const int FilesPerFolder = 200;
	/// <summary>
	/// Keep inserts the newest tree first and trims to this count, so with 1 only the latest scan
	/// survives.
	/// </summary>
	private const int KeepTrees = 1;

	/// <summary>
	/// Guards trees; Touch has no lock of its own and relies on callers holding this one.
	/// </summary>
	private static readonly object gate = new();
	private static readonly List<SpaceNode> trees = [];
	/// <summary>
	/// Largest first, with ties ordered by case-insensitive name so the order is stable: 5 MB sorts
	/// before 2 MB, and two 1 MB items sort as "a.txt" before "B.txt".
	/// </summary>
	private static readonly Comparison<SpaceNode> BySize = (a, b) =>
	{
		int c = b.Bytes.CompareTo(a.Bytes);
		return c == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : c;
	};

	public static Task<SpaceNode> ScanAsync(string root, IProgress<SpaceProgress>? progress = null, CancellationToken ct = default, bool rescan = false)
		=> ScanAsync(root, progress, ct, rescan, FilesPerFolder);

	internal static async Task<SpaceNode> ScanAsync(string root, IProgress<SpaceProgress>? progress, CancellationToken ct, bool rescan, int filesPerFolder)
	{
		string full = Normalize(root);
		// Cached can return a node deep inside a larger kept tree, not only a tree's root.
		if (!rescan && Cached(full) is { } hit)
		{
			return hit;
		}

		ct.ThrowIfCancellationRequested();
		// Top throws DirectoryNotFoundException for a missing folder; it also touches the disk for
		// Stat and ClusterSize, hence Task.Run.
		var (top, cluster) = await Task.Run(() => Top(full), ct).ConfigureAwait(false);
		// A link or online-only root is returned as a bare node, and it is still kept.
		if (!top.IsLink && !top.NoAccess)
		{
			var scan = new Scan(cluster, filesPerFolder, progress, ct);
			await FileWalk.Run(new Folder(top, full, null), scan.Visit, ct).ConfigureAwait(false);
			// Throttled reports may skip the last folders, so the final totals are reported once
			// after the walk.
			progress?.Report(new SpaceProgress(Interlocked.Read(in scan.items), Interlocked.Read(in scan.bytes), full));
		}
		Keep(top);
		return top;
	}

	/// <summary>The kept tree that contains this folder, expanded down to it — or null when none does.</summary>
	public static SpaceNode? Cached(string path)
	{
		string full = Normalize(path);
		lock (gate)
		{
			if (trees.FirstOrDefault(t => Same(t.Name, full)) is { } exact) // the tree's own root
			{
				return Touch(exact);
			}
			foreach (SpaceNode tree in trees)
			{
				if (!Folders.IsUnder(full, tree.Name))
				{
					continue;
				}
				SpaceNode? node = tree;
				// Follows the remaining path segments: for tree "C:\Data" and path "C:\Data\a\b",
				// the slice is "\a\b", giving "a" then "b". For a drive root, "C:\" trims to "C:",
				// so the slice still starts at the separator. Links are never followed because
				// their contents were not scanned.
				foreach (string part in full[tree.Name.TrimEnd('\\').Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
				{
					node = node.children.FirstOrDefault(c => c.IsFolder && !c.IsLink && c.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
					if (node is null)
					{
						break;
					}
				}
				// A null node means some segment is not in this tree, so the next tree is tried.
				if (node is not null)
				{
					Touch(tree);
					return node;
				}
			}
			return null;
		}
	}

	/// <summary>Drop the kept scan(s) under this folder — all of them when root is null.</summary>
	public static void Forget(string? root = null)
	{
		lock (gate)
		{
			if (root is null)
			{
				trees.Clear();
			}
			else
			{
				string full = Normalize(root);
				// Removes every kept tree whose root Folders.IsUnder places at or beneath this
				// folder.
				trees.RemoveAll(t => Folders.IsUnder(t.Name, full));
			}
		}
	}

	/// <summary>Remove a node (and its weight) after acting on it, so the open view stays true.</summary>
	public static void Detach(SpaceNode node)
	{
		SpaceNode? parent = node.Parent;
		// No parent means the node is a kept root itself, so it only leaves the cache.
		if (parent is null)
		{
			lock (gate)
			{
				trees.Remove(node); // a cached root
			}
			return;
		}
		if (node.IsFolder && !node.IsLink) // kept scans beneath it are stale now
		{
			Forget(node.Path);
		}
		// Removal by reference, so a sibling with the same name is untouched. Removing an element
		// keeps the parent's own order sorted.
		parent.children = [.. parent.children.Where(c => !ReferenceEquals(c, node))];
		// Every ancestor loses the node's bytes and items, and each is re-sorted among its
		// siblings because its size fell. Removing a 3 GB folder lowers each ancestor by 3 GB.
		for (SpaceNode? up = parent; up is not null; up = up.Parent)
		{
			up.Bytes -= node.Bytes;
			up.Items -= node.Items;
			if (up.Parent is { } above)
			{
				Array.Sort(above.children, BySize);
			}
		}
		// With Parent cleared, a second Detach takes the cached-root branch.
		node.Parent = null;
	}

	/// <summary>
	/// Runs only once every child has finished. It overwrites the node's own Bytes and Items with
	/// the children's sums, keeps the newest write time, and lets any incomplete child mark the
	/// parent incomplete.
	/// </summary>
	private static void Total(SpaceNode node)
	{
		long bytes = 0, items = 0;
		DateTime modified = node.ModifiedUtc;
		bool incomplete = false;
		foreach (SpaceNode child in node.children)
		{
			bytes += child.Bytes;
			items += child.Items;
			if (child.ModifiedUtc > modified)
			{
				modified = child.ModifiedUtc;
			}
			incomplete |= child.Incomplete;
		}
		node.Bytes = bytes;
		node.Items = items;
		node.ModifiedUtc = modified;
		if (incomplete)
		{
			node.kind |= SpaceNode.Kind.Incomplete;
		}
		Array.Sort(node.children, BySize);
	}

	private static (SpaceNode Node, long Cluster) Top(string full)
	{
		if (!Directory.Exists(full))
		{
			throw new DirectoryNotFoundException($"Folder not found: {full}");
		}
		FileWalk.Entry? stat = FileWalk.Stat(full);
		SpaceNode.Kind kind = SpaceNode.Kind.Folder;
		// Both flags stop ScanAsync from walking the root, matching how Visit skips links and
		// online-only stubs.
		if (stat?.IsLink == true)
		{
			kind |= SpaceNode.Kind.Link;
		}
		else if (stat?.IsOnlineOnly == true)
		{
			kind |= SpaceNode.Kind.NoAccess;
		}
		return (new SpaceNode(full, null, kind) { ModifiedUtc = stat?.WriteUtc ?? DateTime.MinValue }, FileWalk.ClusterSize(full));
	}

	/// <summary>Keep this tree first, replacing any kept tree beneath it, and only the most recent ones.</summary>
	private static void Keep(SpaceNode top)
	{
		lock (gate)
		{
			// A new root replaces any kept tree at or beneath it before going to the front.
			trees.RemoveAll(t => Folders.IsUnder(t.Name, top.Name));
			trees.Insert(0, top);
			if (trees.Count > KeepTrees)
			{
				trees.RemoveRange(KeepTrees, trees.Count - KeepTrees);
			}
		}
	}

	/// <summary>
	/// Moving a tree to the front means Keep's trimming drops the least recently used one first.
	/// </summary>
	private static SpaceNode Touch(SpaceNode tree)
	{
		trees.Remove(tree);
		trees.Insert(0, tree);
		return tree;
	}

	private static bool Same(string a, string b) => a.TrimEnd('\\').Equals(b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	internal static string Normalize(string path)
	{
		string trimmed = path.Trim();
		// GetFullPath on a bare "C:" resolves to the current folder on that drive, so it becomes
		// "C:\".
		if (trimmed.Length == 2 && trimmed[1] == ':')
		{
			trimmed += "\\";
		}
		string full = Path.GetFullPath(trimmed);
		string root = Path.GetPathRoot(full) ?? "";
		// Strips a trailing backslash except from a bare root: "D:\Work\" becomes "D:\Work", while
		// "D:\" stays.
		return full.Length <= root.Length ? full : full.TrimEnd('\\');
	}

	private sealed class Folder(SpaceNode node, string path, Folder? parent)
	{
		public readonly SpaceNode Node = node;
		public readonly string Path = path;
		public readonly Folder? Parent = parent;
		/// <summary>
		/// Counts unfinished work: the folder's own visit plus each subfolder not yet totalled.
		/// </summary>
		public int Pending;
	}

	private sealed class Scan(long cluster, int filesPerFolder, IProgress<SpaceProgress>? progress, CancellationToken ct)
	{
		/// <summary>
		/// Running totals for progress, updated with Interlocked so that concurrent Visit calls can
		/// share them.
		/// </summary>
		public long items, bytes;
		private readonly FileWalk.Throttle throttle = new();

		/// <summary>One call per folder. Adds its directories to the worklist and returns them to be entered.</summary>
		public IReadOnlyList<Folder> Visit(Folder folder, List<FileWalk.Entry> entries)
		{
			ct.ThrowIfCancellationRequested();
			SpaceNode node = folder.Node;
			// On a failed listing, Pending is still 0, so Done decrements it to -1 and totals the
			// empty node at once. The parent's count still falls, and the walk above can complete.
			if (!FileWalk.List(folder.Path, entries))
			{
				node.kind |= SpaceNode.Kind.NoAccess;
				Done(folder);
				return [];
			}

			var children = new List<SpaceNode>(entries.Count);
			var subfolders = new List<Folder>();
			var files = new List<(int Index, long Bytes)>();
			long here = 0;
			for (int i = 0; i < entries.Count; i++)
			{
				FileWalk.Entry e = entries[i];
				// Links are recorded with zero size and never entered.
				if (e.IsLink)
				{
					children.Add(new SpaceNode(e.Name, node, SpaceNode.Kind.Link | (e.IsDirectory ? SpaceNode.Kind.Folder : SpaceNode.Kind.File)) { ModifiedUtc = e.WriteUtc });
					continue;
				}
				if (e.IsDirectory)
				{
					var sub = new SpaceNode(e.Name, node, SpaceNode.Kind.Folder) { ModifiedUtc = e.WriteUtc };
					children.Add(sub);
					if (!e.IsOnlineOnly) // a stub downloads whatever it reaches into
					{
						subfolders.Add(new Folder(sub, Path.Join(folder.Path, e.Name), folder));
					}
				}
				else
				{
					// Size on disk, computed with the volume's cluster size from Top.
					long size = FileWalk.Allocated(in e, folder.Path, cluster);
					files.Add((i, size));
					here += size;
				}
			}
			// Sorting only matters when some files must be cut; Total sorts the final children
			// anyway.
			if (files.Count > filesPerFolder)
			{
				files.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
			}
			for (int i = 0; i < Math.Min(files.Count, filesPerFolder); i++)
			{
				FileWalk.Entry e = entries[files[i].Index];
				children.Add(new SpaceNode(e.Name, node, SpaceNode.Kind.File) { Bytes = files[i].Bytes, Items = 1, ModifiedUtc = e.WriteUtc });
			}
			if (files.Count > filesPerFolder) // everything past the threshold, still exactly allocated
			{
				// With 250 files and a limit of 200, the 200 largest get nodes and the other 50
				// are summed here, with Items 50 and the newest write time.
				var tail = new SpaceNode("Other files", node, SpaceNode.Kind.OtherFiles);
				for (int i = filesPerFolder; i < files.Count; i++)
				{
					tail.Bytes += files[i].Bytes;
					tail.Items++;
					DateTime m = entries[files[i].Index].WriteUtc;
					if (m > tail.ModifiedUtc)
					{
						tail.ModifiedUtc = m;
					}
				}
				children.Add(tail);
			}
			node.children = [.. children];

			// Items counts every entry, folders and links included; bytes counts only this
			// folder's files.
			Interlocked.Add(ref items, entries.Count);
			Interlocked.Add(ref bytes, here);
			if (progress is not null && throttle.Due())
			{
				progress.Report(new SpaceProgress(Interlocked.Read(in items), Interlocked.Read(in bytes), folder.Path));
			}

			// Set before the subfolders are returned, so none of them can finish first. With 2
			// subfolders, Pending is 3: this Done makes it 2, and the second child to finish
			// brings it to 0 and totals this folder. With none, it totals at once.
			folder.Pending = subfolders.Count + 1; // its subfolders and itself
			Done(folder);
			return subfolders;
		}

		/// <summary>The last descendant to finish rolls its totals up through every ancestor at once.</summary>
		private static void Done(Folder folder)
		{
			// Climbs only while each decrement reaches zero, stopping at the first ancestor still
			// waiting on other subfolders.
			for (Folder? f = folder; f is not null && Interlocked.Decrement(ref f.Pending) <= 0; f = f.Parent)
			{
				Total(f.Node);
			}
		}
	}
}
