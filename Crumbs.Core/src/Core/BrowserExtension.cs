namespace Crumbs.Core;

/// <summary>An installed browser extension, from whichever browser it belongs to.</summary>
public sealed record BrowserExtension(
    string Browser,
    string Profile,
    string ProfileFolder,
    string Id,
    string Name,
    string Version,
    bool Enabled);
