using System.Collections.Generic;

namespace Crumbs.Core;

/// <summary>
/// A browser Crumbs reads extensions from — installed or not, since a
/// browser taken off the machine can still leave its extensions behind.
/// </summary>
public sealed record ExtensionBrowser(
    string Name,
    string? ExePath,
    string PageUrl,
    bool IsChromium,
    List<BrowserExtension> Extensions)
{
    /// <summary>
    /// A browser taken off the machine still lists its extensions but has no executable to open its
    /// page with.
    /// </summary>
    public bool CanOpenPage => ExePath is not null;

    /// <summary>
    /// The arguments that open this browser's extension page. Chromium
    /// keeps a separate extension list for every profile, so the profile
    /// has to be named or the extensions shown are the wrong ones.
    /// </summary>
    public string PageArguments(string? profileFolder = null) =>
        IsChromium && !string.IsNullOrEmpty(profileFolder)
            ? $"--profile-directory=\"{profileFolder}\" {PageUrl}"
            : PageUrl;
}
