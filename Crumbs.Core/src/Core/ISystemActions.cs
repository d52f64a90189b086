/*
 * Declares, as one contract, every operation that changes the machine, so callers work the same
 * against either implementation. Some results carry what a later call takes: CloseOutcome's Reopen
 * list has the type Reopen accepts.
 */
namespace Crumbs.Core;

/// <summary>Everything the app does to the machine: the real actions, or the demo's no-ops.</summary>
public interface ISystemActions
{
    Task<CloseOutcome> CloseApps(IReadOnlyList<OwnerApp> owners);
    void Reopen(IReadOnlyList<ReopenTarget> targets, bool restoreTabs);
    RemoveOutcome Remove(CleanItem item, bool toRecycleBin);
    /// <summary>
    /// The PickedKind must match what the paths are, since it picks the rule they are checked by.
    /// </summary>
    RemoveOutcome RecyclePicked(IReadOnlyList<string> paths, PickedKind kind);
    long EmptyRecycleBin(IReadOnlyList<CleanItem> items);
    UndoOutcome Undo(CleanReport report);
    StartupOutcome RemoveStartup(IReadOnlyList<StartupItem> items, bool askForAdmin);
    bool SetStartupEnabled(StartupItem item, bool enabled);
    Task<bool> Close(ProcessGroup group);
    bool StartAtLogin { get; set; }
    void UpgradeApp(AppUpdate update);
    void UpgradeAll();
    /// <summary>
    /// The result tells a declined uninstall apart from an app that is still installed.
    /// </summary>
    Task<UninstallResult> Uninstall(InstalledApp app, bool quiet, CancellationToken stop);
    EntryOutcome RemoveEntry(InstalledApp app);
    Task<AppCloseState> CloseForUninstall(IReadOnlyList<int> pids);
    LeftoverOutcome RemoveLeftovers(IReadOnlyList<LeftoverPick> picks);
    List<TidyMoveResult> ApplyTidy(IReadOnlyList<TidyMove> plan);
}
