using System.IO;

namespace Crumbs.Core;

/// One backup found in .../Apple/MobileSync/Backup.
public sealed record MobileBackup(
    string Path,
    string DeviceName,
    string ProductType,
    string Model,
    string IosVersion,
    DateTime? LastBackup,
    long Bytes,
    bool? Encrypted,
    bool? Complete);
