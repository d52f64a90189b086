namespace Crumbs.Core;

/// <summary>No-op <see cref="ISystemActions"/> for the demo app: every action
/// "succeeds" having done nothing and reports an empty, clean outcome. The demo
/// must never touch the user's real machine — this type exists so the app's
/// adapter composes without dragging in the real cleanup engine.</summary>
public sealed class DemoActions : ISystemActions
{
    public Task<CloseOutcome> CloseApps(IReadOnlyList<OwnerApp> owners)
        => Task.FromResult(new CloseOutcome([], [], []));

    public void Reopen(IReadOnlyList<ReopenTarget> targets, bool restoreTabs) { }

    public RemoveOutcome Remove(CleanItem item, bool toRecycleBin)
        => new(0, [], Ok: true);

    public RemoveOutcome RecyclePicked(IReadOnlyList<string> paths, PickedKind kind)
        => new(0, [], Ok: true);

    public long EmptyRecycleBin(IReadOnlyList<CleanItem> items) => 0;

    public UndoOutcome Undo(CleanReport report) => new(0, 0, 0);

    public StartupOutcome RemoveStartup(IReadOnlyList<StartupItem> items, bool askForAdmin)
        => new(0, [], [], Declined: false);

    /// <summary>
    /// Unlike the other actions, this reports failure, because the toggle is never applied.
    /// </summary>
    public bool SetStartupEnabled(StartupItem item, bool enabled) => false;

    public Task<bool> Close(ProcessGroup group) => Task.FromResult(false);

    /// <summary>
    /// Only stores the value; nothing registers a login item.
    /// </summary>
    public bool StartAtLogin { get; set; }

    public void UpgradeApp(AppUpdate update) { }

    public void UpgradeAll() { }

    public Task<UninstallResult> Uninstall(InstalledApp app, bool quiet,
        CancellationToken stop) => Task.FromResult(UninstallResult.NotStarted);

    /// <summary>
    /// Nothing is removed and there is no backup, yet it is not reported as declined either.
    /// </summary>
    public EntryOutcome RemoveEntry(InstalledApp app) => new(false, null, false);

    /// <summary>
    /// Reports the processes as closed even though none were touched.
    /// </summary>
    public Task<AppCloseState> CloseForUninstall(IReadOnlyList<int> pids)
        => Task.FromResult(AppCloseState.Closed);

    /// <summary>
    /// An empty backup list makes RegistryBackup null, and AdminDeclined stays at its default
    /// false.
    /// </summary>
    public LeftoverOutcome RemoveLeftovers(IReadOnlyList<LeftoverPick> picks)
        => new(new RemoveOutcome(0, [], Ok: true), [], 0);

    public List<TidyMoveResult> ApplyTidy(IReadOnlyList<TidyMove> plan) => [];
}
