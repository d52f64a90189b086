using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// What the Space page may move to the Recycle Bin: the user's own files and folders, and files on
/// the drive outside Windows, the programs and other people's profiles.
/// </summary>
public static class SpaceRules
{
    /// <summary>Entries at the top of a drive that belong to Windows.</summary>
    static readonly HashSet<string> DriveSystem = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "$WinREAgent", "$SysReset", "$Windows.~BT", "$Windows.~WS", "System Volume Information", "Recovery",
        "Boot", "bootmgr", "BOOTNXT", "Config.Msi", "Documents and Settings", "PerfLogs", "Program Files", "Program Files (x86)",
        "ProgramData", "Users", "Windows", "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp",
    };

    static readonly Environment.SpecialFolder[] Protected =
    [
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData,
    ];

    /// <summary>Folders that may be emptied but never moved whole.</summary>
    static readonly Environment.SpecialFolder[] Kept =
    [
        Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
    ];

    /// <summary>A row in the tree: never a link, and never the stand-in for loose files.</summary>
    public static bool CanMoveToRecycleBin(SpaceNode node) => !node.IsLink && !node.IsOtherFiles && CanMoveToRecycleBin(node.Path);

    public static bool CanMoveToRecycleBin(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Contains("..")) return false;
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        // A drive itself, and what Windows keeps at its top.
        var root = Path.GetPathRoot(full)?.TrimEnd('\\');
        if (root is null || full.Equals(root, StringComparison.OrdinalIgnoreCase)) return false;
        var top = full[root.Length..].TrimStart('\\').Split('\\')[0];
        if (DriveSystem.Contains(top) && !IsMine(full)) return false;

        if (Protected.Select(Environment.GetFolderPath).Append(Environment.GetEnvironmentVariable("ProgramW6432"))
            .Any(p => !string.IsNullOrEmpty(p) && Folders.IsUnder(full, p))) return false;

        if (Kept.Select(Environment.GetFolderPath).Append(Folders.Downloads)
            .Any(p => !string.IsNullOrEmpty(p) && full.Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }

    /// <summary>Inside the user's own profile, which sits under Users: other profiles are not.</summary>
    static bool IsMine(string full)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return profile.Length > 0 && Folders.IsUnder(full, profile);
    }
}
