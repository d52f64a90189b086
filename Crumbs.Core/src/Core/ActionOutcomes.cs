namespace Crumbs.Core;

/// <summary>What removing an app's leftover files and registry keys did, named.</summary>
public sealed record LeftoverOutcome(
    RemoveOutcome Files,
    List<string> RegistryBackups,
    int KeysRemoved,
    bool AdminDeclined = false)
{
    /// <summary>The registry backup written first — the safety net (first, since a
    /// batch can make several).</summary>
    public string? RegistryBackup => RegistryBackups.FirstOrDefault();
}

/// <summary>What removing one programs entry did, named.</summary>
public sealed record EntryOutcome(
    bool Removed,
    string? Backup,
    bool Declined);

/// <summary>What an undo brought back, named.</summary>
public sealed record UndoOutcome(int Restored, int Rebuilt, int Stuck);

/// <summary>What removing startup/tray entries did, named.</summary>
public sealed record StartupOutcome(
    int Removed,
    List<StartupBackup> Backups,
    List<RecycledEntry> Recycled,
    bool Declined);
