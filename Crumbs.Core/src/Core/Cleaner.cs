/*
 * Holds the outcome of a clean run: the recycled items, counts, the apps closed or skipped, and
 * the startup and registry backups that let the run be undone.
 */
using System.Text.Json.Serialization;

namespace Crumbs.Core;

/// <summary>One recycled item's restore data: where it was, where it is now, and its metadata record.</summary>
public sealed record RecycledEntry(string OriginalPath, string RecycledPath, string InfoPath);

public sealed class CleanReport
{
    public List<RecycledEntry> Recycled { get; set; } = [];
    public long Freed { get; set; }
    public int ItemCount { get; set; }
    public int Failures { get; set; }
    public List<string> ClosedApps { get; set; } = [];
    public List<string> SkippedApps { get; set; } = [];
    public List<StartupBackup> StartupBackups { get; set; } = [];
    public int StartupRemoved { get; set; }
    public List<string> RegistryBackups { get; set; } = [];

    /// <summary>
    /// Undo is offered once any of the three restore sources has an entry. Freed, ItemCount and
    /// Failures play no part in it.
    /// </summary>
    public bool CanUndo => Recycled.Count > 0 || StartupBackups.Count > 0 || RegistryBackups.Count > 0;
}

/// <summary>
/// Stores a startup value's key, name and data together with a second key and its raw byte data.
/// </summary>
public sealed record StartupBackup(string RegistryKey, string ValueName, string Value, string ApprovedKey, byte[] Approved);
