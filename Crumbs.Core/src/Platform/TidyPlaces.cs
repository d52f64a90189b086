using System;

namespace Crumbs.Platform;

/// <summary>
/// The folders a tidying pass works with: the Desktop, Downloads and Pictures folders, and the
/// Screenshots folder as the shell's known-folder API reports it.
/// </summary>
internal sealed record TidyPlaces(string? Desktop, string? Downloads, string? Pictures, string? Screenshots)
{
    /// <summary>
    /// Environment.SpecialFolder has no Screenshots entry, so this folder is looked up by its
    /// known-folder ID instead.
    /// </summary>
    static readonly Guid ScreenshotsId = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    /// <summary>The current user's folders, read afresh on each call.</summary>
    public static TidyPlaces Current => new(Known(Environment.SpecialFolder.DesktopDirectory),
        Folders.Downloads, Known(Environment.SpecialFolder.MyPictures), Native.KnownFolder(ScreenshotsId));

    static string? Known(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        // GetFolderPath gives an empty string when the folder is missing, so this turns it into
        // null, which is what ScreenshotsOnDesktop checks for.
        return path is { Length: > 0 } ? path : null;
    }

    /// <summary>
    /// The Screenshots folder when it lies inside the Desktop and is not the Desktop itself;
    /// otherwise nothing.
    /// </summary>
    public string? ScreenshotsOnDesktop =>
        Desktop is not null && Screenshots is not null && Folders.IsUnder(Screenshots, Desktop)
        && !TidySuggestions.Same(Screenshots, Desktop) ? Screenshots : null;
}
