using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Finds the junk a cleanup may take: app and browser caches, old temporary files, old installers in
/// Downloads, developer caches and the Recycle Bin. Only places SafePaths lets the cleanup touch are
/// listed, and nothing is removed here.
/// </summary>
internal static class Cleanup
{
    /// <summary>Temporary files and installers count as left behind after a week.</summary>
    public static readonly TimeSpan OldAge = TimeSpan.FromDays(7);

    /// <summary>A temporary folder this big is listed on its own; smaller ones go into one item.</summary>
    public const long OwnItemBytes = 50L * 1024 * 1024;

    /// <summary>Caches under 1 MB are not worth a row.</summary>
    public const long MinimumBytes = 1024 * 1024;

    /// <summary>The folders Chromium-based apps (Electron and the like) rebuild on their own.</summary>
    static readonly string[] CacheNames = ["Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache"];

    /// <summary>App-data folders that are not one app's own: Windows, the Store packages, the
    /// browsers (their caches are a category of their own) and temporary files.</summary>
    static readonly HashSet<string> NotAnApp = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Packages", "Temp", "Google", "BraveSoftware", "Vivaldi", "Mozilla", "Crumbs",
    };

    /// <summary>Package caches the next install or build downloads again, below the local app data folder.</summary>
    static readonly (string Name, string[] Parts)[] DeveloperCaches =
    [
        ("npm cache", ["npm-cache"]),
        ("NuGet cache", ["NuGet", "v3-cache"]),
        ("pip cache", ["pip", "cache"]),
        ("Yarn cache", ["Yarn", "Cache"]),
        ("Go build cache", ["go-build"]),
    ];

    static readonly string[] InstallerExtensions = [".msi", ".msix", ".msixbundle", ".appx", ".appxbundle"];

    /// <summary>
    /// The running apps are the ones the scan started with, so an app's items carry it as their owner.
    /// </summary>
    public static List<CleanupCategory> Scan(RunningApps running) =>
        Scan(running, Folders.LocalAppData, Folders.RoamingAppData, Folders.Temp, Folders.Downloads, DateTime.UtcNow, RecycleBin.Items());

    internal static List<CleanupCategory> Scan(RunningApps running, string? local, string? roaming, string? temp,
        string? downloads, DateTime nowUtc, List<CleanItem> trash)
    {
        var cutoff = nowUtc - OldAge;
        List<CleanupCategory> found =
        [
            new() { Id = "caches", Name = "App caches", Summary = "Temporary files apps rebuild on their own", Icon = "Stack",
                SelectedByDefault = true, Items = AppCaches(running, [local, roaming], temp) },
            new() { Id = "browsers", Name = "Browser caches", Summary = "Saved web page files. You stay signed in.", Icon = "Globe",
                SelectedByDefault = true, Items = BrowserCaches(running, local, roaming) },
            new() { Id = "temp", Name = "Temporary files", Summary = "Files programs left behind over a week ago", Icon = "Timer",
                SelectedByDefault = true, Items = TempFiles(temp, cutoff) },
            new() { Id = "installers", Name = "Old installers", Summary = "App installers in Downloads, over a week old", Icon = "Box",
                SelectedByDefault = true, Items = Installers(downloads, cutoff) },
            new() { Id = "dev", Name = "Developer files", Summary = "Safe to clear; the next install or build downloads them again.",
                Icon = "Wrench", SelectedByDefault = false, Items = DeveloperFiles(local) },
            new() { Id = "trash", Name = "Recycle Bin", Summary = "Files you already threw away", Icon = "Delete",
                SelectedByDefault = false, Items = trash },
        ];
        // A category with nothing in it is not shown.
        found.RemoveAll(c => c.Items.Count == 0);
        return found;
    }

    /// <summary>Whether a file name is an app installer: a Windows Installer or app package, or an
    /// .exe that says it sets something up.</summary>
    public static bool IsInstaller(string name)
    {
        var extension = Path.GetExtension(name);
        if (InstallerExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return true;
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
               && (name.Contains("setup", StringComparison.OrdinalIgnoreCase) || name.Contains("install", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One item per app: the cache folders inside its own folder, emptied in place.</summary>
    static List<CleanItem> AppCaches(RunningApps running, string?[] roots, string? temp)
    {
        var byApp = new Dictionary<string, CleanItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (root is null || !Directory.Exists(root)) continue;
            foreach (var folder in Folders.RealSubdirectories(root))
            {
                var folderName = Path.GetFileName(folder);
                if (NotAnApp.Contains(folderName) || temp is not null && TidySuggestions.Same(folder, temp)) continue;
                // A developer cache (pip\cache, Yarn\Cache) is listed under Developer files only.
                var caches = CacheNames.Select(n => Folders.RealDirectory(folder, n)).OfType<string>()
                    .Where(c => !DeveloperCaches.Any(d => roots[0] is { } local && TidySuggestions.Same(c, Path.Combine([local, .. d.Parts]))))
                    .ToList();
                var bytes = caches.Sum(Disk.Size);
                if (bytes == 0) continue;

                var name = AppNames.PrettyFolder(folderName);
                // The same app can keep caches in both the local and the roaming folder: one row.
                if (byApp.TryGetValue(name, out var item))
                {
                    item.Paths.AddRange(caches);
                    item.Bytes += bytes;
                    continue;
                }
                byApp[name] = new CleanItem
                {
                    Name = name, Paths = caches, Bytes = bytes, EmptyInPlace = true,
                    Owner = running.ForAppFolder(folderName, folder, name),
                };
            }
        }
        return byApp.Values.Where(i => i.Bytes >= MinimumBytes).ToList();
    }

    /// <summary>The cache part of what Privacy finds for each browser, under the browser's name.</summary>
    static List<CleanItem> BrowserCaches(RunningApps running, string? local, string? roaming) =>
        Privacy.Scan(running, local, roaming)
            .Where(b => b.Bytes(PrivacyKind.Cache) >= MinimumBytes)
            .Select(b => (b.Browser, Cache: b.Items[PrivacyKind.Cache]))
            .Select(b => new CleanItem { Name = b.Browser, Paths = b.Cache.Paths, Bytes = b.Cache.Bytes, Owner = b.Cache.Owner, EmptyInPlace = true })
            .ToList();

    /// <summary>
    /// What sits in Temp untouched for a week. A big folder is its own item; the rest is one. A
    /// folder counts from the newest thing inside it, so one a program still writes to stays.
    /// </summary>
    static List<CleanItem> TempFiles(string? temp, DateTime cutoff)
    {
        if (temp is null || !Directory.Exists(temp)) return [];
        List<CleanItem> items = [];
        var small = new CleanItem { Name = "Small temporary files", EmptyInPlace = false };
        foreach (var entry in Entries(temp))
        {
            var walk = Disk.Inspect(entry, stopAfter: cutoff);
            if (!walk.Complete || walk.NewestUtc >= cutoff) continue;
            if (Directory.Exists(entry) && walk.Bytes >= OwnItemBytes)
                items.Add(new CleanItem { Name = Path.GetFileName(entry), Paths = [entry], Bytes = walk.Bytes, EmptyInPlace = false });
            else
            {
                small.Paths.Add(entry);
                small.Bytes += walk.Bytes;
            }
        }
        if (small.Paths.Count > 0) items.Add(small);
        return items;
    }

    /// <summary>Installers at the top of Downloads, a week old or more; they go to the Recycle Bin.</summary>
    static List<CleanItem> Installers(string? downloads, DateTime cutoff)
    {
        if (downloads is null || !Directory.Exists(downloads)) return [];
        return Entries(downloads)
            .Where(f => File.Exists(f) && IsInstaller(Path.GetFileName(f)))
            .Select(f => (Path: f, Walk: Disk.Inspect(f)))
            .Where(f => f.Walk.Complete && f.Walk.NewestUtc < cutoff)
            .Select(f => new CleanItem
            {
                Name = Path.GetFileName(f.Path), Paths = [f.Path], Bytes = f.Walk.Bytes,
                Removal = Removal.Recycle, EmptyInPlace = false,
            })
            .ToList();
    }

    static List<CleanItem> DeveloperFiles(string? local)
    {
        if (local is null) return [];
        List<CleanItem> items = [];
        foreach (var (name, parts) in DeveloperCaches)
        {
            if (Folders.RealDirectory(local, parts) is not { } folder) continue;
            var bytes = Disk.Size(folder);
            if (bytes >= MinimumBytes) items.Add(new CleanItem { Name = name, Paths = [folder], Bytes = bytes, EmptyInPlace = true });
        }
        return items;
    }

    /// <summary>The files and folders directly inside a folder, links left out.</summary>
    static List<string> Entries(string dir)
    {
        try
        {
            return new DirectoryInfo(dir).EnumerateFileSystemInfos("*", new EnumerationOptions
                    { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System })
                .Select(i => i.FullName).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }
}
