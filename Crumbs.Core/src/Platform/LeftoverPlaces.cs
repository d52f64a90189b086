using System.Collections.Generic;
using System.Linq;

namespace Crumbs.Platform;

/// <summary>
/// The machine's forgotten places: the folders an uninstaller leaves behind and forgets — the
/// Programs group an app put on the Start menu, its folder under Program Files, what it kept
/// under AppData, and its <c>Software\{publisher}</c> key.
/// </summary>
/// <param name="UserFolders">The machine's personal folders — Documents, Desktop, Pictures and the
/// rest, and each OneDrive sync folder.</param>
internal sealed record LeftoverPlaces(string Profile, string LocalAppData,
    string RoamingAppData, string LocalLow, string? ProgramData, IReadOnlyList<string> StartMenus,
    string Windows, IReadOnlyList<string> ProgramFiles, IReadOnlyList<string> UserFolders,
    string RegistrySoftware, IReadOnlyList<string>? Desktops = null)
{
    /// <summary>Everything the machine knows — special folders and the environment (OneDrive is
    /// environment-only, there being no special folder for it).</summary>
    public static LeftoverPlaces Current
    {
        get
        {
            static string F(System.Environment.SpecialFolder f) => System.Environment.GetFolderPath(f);
            string profile = F(System.Environment.SpecialFolder.UserProfile);
            string local = Folders.LocalAppData;
            string roaming = Folders.RoamingAppData;
            string low = Folders.LocalLow;
            // This can come back empty, in which case ProgramData is null rather than an empty
            // path.
            string common = F(System.Environment.SpecialFolder.CommonApplicationData);

            return new LeftoverPlaces(
                profile,
                local,
                roaming,
                low,
                common is { Length: > 0 } ? common : null,
                Distinct([F(System.Environment.SpecialFolder.Programs),
                    F(System.Environment.SpecialFolder.CommonPrograms)]),
                Folders.Windows,
                Distinct([F(System.Environment.SpecialFolder.ProgramFiles),
                    F(System.Environment.SpecialFolder.ProgramFilesX86),
                    System.Environment.GetEnvironmentVariable("ProgramW6432")]),
                Distinct([F(System.Environment.SpecialFolder.MyDocuments),
                    F(System.Environment.SpecialFolder.DesktopDirectory),
                    F(System.Environment.SpecialFolder.MyPictures),
                    F(System.Environment.SpecialFolder.MyVideos),
                    F(System.Environment.SpecialFolder.MyMusic),
                    Folders.Downloads,
                    System.Environment.GetEnvironmentVariable("OneDrive"),
                    System.Environment.GetEnvironmentVariable("OneDriveConsumer"),
                    System.Environment.GetEnvironmentVariable("OneDriveCommercial")]),
                "Software",
                Distinct([F(System.Environment.SpecialFolder.DesktopDirectory),
                    F(System.Environment.SpecialFolder.CommonDesktopDirectory)]));
        }
    }

    /// <summary>
    /// Drops unset or blank entries, since an unset OneDrive or ProgramW6432 variable yields null.
    /// It also trims any trailing separator and compares case-insensitively, so "C:\Program Files\"
    /// and "c:\program files" become one entry. The first spelling and the input order are kept.
    /// </summary>
    internal static List<string> Distinct(IEnumerable<string?> paths) =>
        paths.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => System.IO.Path.TrimEndingDirectorySeparator(p!))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
}
