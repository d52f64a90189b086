using System.Collections.Generic;
using System.Linq;

namespace Crumbs.Core;

/// <summary>
/// Which app is allowed to use a sensor, and which are blocked or have
/// not asked yet. One capability can have any number of these at once.
/// </summary>
public sealed record AppAccess(
    PrivacyCapability Capability,
    string Name,
    string Id,
    bool IsPackaged,
    bool Allowed,
    System.DateTime? LastUsed,
    bool InUse)
{
    /// <summary>Desktop apps are identified by a path; packaged ones by a name.</summary>
    public string? ExePath => IsPackaged ? null : Id;
}

/// <summary>
/// One sensor or data capability — the device switch, whether apps may
/// reach it at all, and each app's own choice within that.
/// </summary>
public sealed record CapabilityAccess(
    PrivacyCapability Capability,
    string Name,
    string SettingsUri,
    bool DeviceAllowed,
    bool AppsAllowed,
    bool DesktopAppsAllowed,
    List<AppAccess> Apps)
{
    /// <summary>
    /// Filtered lazily, so each enumeration reflects Apps as it is then. It is empty when no app is
    /// using the capability.
    /// </summary>
    public IEnumerable<AppAccess> InUse => Apps.Where(a => a.InUse);
}
