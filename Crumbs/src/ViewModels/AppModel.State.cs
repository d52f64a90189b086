using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crumbs.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Crumbs.Notify;
using Page = Crumbs.Core.Page;
using Density = Crumbs.Theme.Density;
using Style = Crumbs.Theme.Style;

namespace Crumbs.ViewModels;

/// <summary>
/// All app state. There is one of these for the whole window, shared by every
/// page and every row, so when something happens, everything that shows it
/// updates together.
/// </summary>
public sealed partial class AppModel : ObservableObject
{
    public IBackend Backend { get; }

    public ISystemActions Actions { get; }

    public LiveMonitor Monitor { get; }

    public HistoryStore History { get; }

    public Settings Settings { get; }

    public static string Version =>
        typeof(AppModel).Assembly.GetName().Version?.ToString(3) ?? "1.1.0";

    /// <summary>
    /// The build number the installer builds carry in their assembly metadata
    /// (CrumbsBuild), or 0 for builds that carry none.
    /// </summary>
    public static int Build =>
        int.TryParse(
            typeof(AppModel).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "CrumbsBuild")?.Value,
            out var build) ? build : 0;

    public ScanResult Result { get; private set; } = new();

    public HealthInfo Health { get; private set; } = new();

    public CleanReport? Report { get; private set; }

    public CleanPhase? Phase { get; private set; }

    public License.Token? License { get; private set; }

    public DateTime? LastScan { get; private set; }

    public (TimeSpan cpu, TimeSpan work) LastScanCost { get; private set; }

    public event Action? Changed;

    /// <summary>The alerts still showing, newest first, with when each arrived.</summary>
    private readonly List<(Alert alert, DateTime when)> recent = new();

    // (HistoryStore.Range, not Range, so Avalonia's Range converter doesn't shadow it)
    private HistoryStore.Range activityRange = HistoryStore.Range.Week;

    // Item ids picked in the cleanup list.
    public HashSet<Guid> SelectedClean { get; } = new();

    private readonly HashSet<string> expanded = new();

    public NoticeLog NoticeLog { get; } = NoticeLog.Load();

    [ObservableProperty]
    private bool appsByMemory = true;

    private List<BrowserPrivacy> privacy = new();
    private List<CapabilityAccess> access = new();
    private List<ExtensionBrowser> extensions = new();
    private List<MobileBackup> deviceBackups = new();
    private string windowsNotifications = "Enabled";
    private HashSet<string> hungApps = new();

    [ObservableProperty]
    private string scanStage = "";

    [ObservableProperty]
    private string spaceProgress = "";

    internal readonly HashSet<string> spacePicked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What is ticked, and how big it was then. spacePicked alone could not
    /// add up the size of something the next scan replaced.
    /// </summary>
    internal readonly Dictionary<string, (long size, SpaceNode node)> spacePickedInfo =
        new(StringComparer.OrdinalIgnoreCase);

    private List<TidySuggestion> tidy = new();

    private List<InstalledApp> installed = new();
    private readonly Dictionary<string, InstalledAppRow> appRows = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> uninstallPicked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The apps this run has removed, so the cards and the counts leave at once
    /// instead of hanging around as "gone but still here" until you restart.
    /// </summary>
    internal readonly HashSet<string> UninstalledHere = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string uninstallerSearch = "";

    private readonly List<LeftoverGroup> leftoverGroups = new();

    public AppModel(IBackend backend, ISystemActions actions)
    {
        Backend = backend;
        Actions = actions;
        Settings = Settings.Load();
        History = new HistoryStore(Demo.Active);
        Monitor = new LiveMonitor(backend, History);
        License = Demo.Active ? Demo.License : Crumbs.Core.License.Load();
        // These set the fields directly so loading doesn't save the settings again or refresh.
        // Unknown saved names fall back to Simple and Fluent.
        density = Enum.TryParse<Density>(Settings.Density, out var savedDensity) ? savedDensity : Density.Simple;
        style = Enum.TryParse<Style>(Settings.Style, out var savedStyle) ? savedStyle : Style.Fluent;
        // Demo mode never shows the cached health of the real machine.
        if (!Demo.Active && backend.CachedHealth() is { } cached)
        {
            Health = cached;
        }

        Monitor.Ticked += OnLiveTick;
        // History can change off the UI thread, so the cache is cleared and the notifications
        // raised there. The cache is cleared before notifying so readers rebuild it.
        History.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            activityCache = null;
            OnPropertyChanged(nameof(ActivityPoints));
            OnPropertyChanged(nameof(MemoryKpiCaption));
            OnPropertyChanged(nameof(ProcessorKpiCaption));
        });
    }

    /// <summary>
    /// Both null and Done count as not cleaning.
    /// </summary>
    public bool IsCleaning => Phase is not null and not CleanPhase.Done;

    public bool IsLicensed => License is not null;

    public bool CanAct => !Scanning && !IsCleaning;

    public void Refresh()
    {
        // Caches are dropped before the empty-name notification, which tells bindings every
        // property changed, so they don't re-read stale data.
        findingsCache = null;
        activityCache = null;
        OnPropertyChanged(string.Empty);
        Changed?.Invoke();
    }

    public Page Page
    {
        get => page;
        set
        {
            // Setting the same page is a no-op, so the inspector isn't closed by a repeat click.
            if (page == value)
            {
                return;
            }

            page = value;
            Inspector = InspectorKind.None;
            OnPropertyChanged(nameof(Page));
            OnPropertyChanged(nameof(SidebarRows));
            PageChanged?.Invoke();
        }
    }

    public event Action? PageChanged;

    public Density Density
    {
        get => density;
        set
        {
            if (density == value)
            {
                return;
            }

            density = value;
            Settings.Density = value.ToString();
            Settings.Save();
            // Simple density only has some pages, so it moves off any other one to Overview before the
            // refresh.
            if (value == Density.Simple && !Pages.Simple.Contains(Page))
            {
                Page = Page.Overview;
            }

            Refresh();
        }
    }

    public bool IsSimple => Density == Density.Simple;

    public bool IsDetailed => Density == Density.Detailed;

    public Style Style
    {
        get => style;
        set
        {
            if (style == value)
            {
                return;
            }

            style = value;
            Settings.Style = value.ToString();
            Settings.Save();
            StyleChanged?.Invoke();
        }
    }

    public event Action? StyleChanged;

    [RelayCommand]
    private void Go(Page p)
    {
        // Settings are closed first so the page switch is what shows.
        ShowSettings = false;
        Page = p;
    }

    // ------------------------------------------------------------------
    // Actions

    /// <summary>
    /// The phases run in order: close whatever owns the files, clean, reopen.
    /// Doing them out of order is how a cleaner ends up deleting a file that an
    /// app is holding open.
    /// </summary>
    private async Task CleanSteps(List<CleanItem> items, IReadOnlyList<StartupItem> startup, CleanReport report)
    {
        // Close whatever owns it, so the cleanup doesn't run into a file that's open.
        var owners = items.Where(i => i.Owner is not null).Select(i => i.Owner!).DistinctBy(o => o.ProcessName).ToList();
        // These start empty so the finally block and the Reopening card have nothing to do when no
        // item has an owner.
        var reopen = new List<ReopenTarget>();
        var closedOwners = new List<OwnerApp>();
        if (owners.Count > 0)
        {
            SetPhase(new CleanPhase.ClosingApps(owners.OrderBy(o => o.Name).ToList()));
            var outcome = await Actions.CloseApps(owners);
            report.ClosedApps = outcome.Closed;
            // This keeps only the owners the close really closed, for the Reopening card. Refused
            // ones are not listed as reopening.
            closedOwners = owners.Where(o => outcome.Closed.Contains(o.Name)).ToList();
            report.SkippedApps = outcome.Refused.Select(o => o.Name).ToList();
            reopen = outcome.Reopen;

            // An app that refuses to close blocks everything under its folder, so skip those too.
            var refused = outcome.Refused.Select(o => o.ProcessName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This changes the caller's list, so refused apps' items are left out of the byte
            // total, the loop, and the cleaned set below. They stay in Result.Cleanup.
            items.RemoveAll(i => i.Owner is not null && refused.Contains(i.Owner.ProcessName));
        }

        try
        {
            // Max with 1 keeps the division below defined when every item is zero bytes or the
            // list is empty. In that case progress stays at 0 until the final ShowProgress(1).
            var total = Math.Max(items.Sum(i => i.Bytes), 1);
            long processed = 0;

            // The Recycle Bin is emptied in one go instead of being walked,
            // so it is kept out of the loop and done once at the end.
            var toRecycle = Settings.MoveToRecycleBin;
            // Recycle Bin items are emptied once after the loop instead of one by one.
            var bin = items.Where(IsRecycleBinItem).ToList();

            foreach (var item in items.Except(bin))
            {
                ShowProgress(processed / (double)total, item.Name);
                var outcome = await Task.Run(() => Actions.Remove(item, toRecycle));
                report.Freed += outcome.Freed;
                report.Recycled.AddRange(outcome.Recycled);
                if (outcome.Ok)
                {
                    report.ItemCount++;
                }
                else
                {
                    report.Failures++;
                }

                // Failed items still advance the count, so the bar reaches the end whether or not
                // each removal worked. For example, after 30 MB of 120 MB the next item shows
                // 0.25.
                processed += item.Bytes;
            }

            if (bin.Count > 0)
            {
                ShowProgress(processed / (double)total, "Recycle Bin", true);
                report.Freed += await Task.Run(() => Actions.EmptyRecycleBin(bin));
                // The whole bin counts toward ItemCount once the empty call returns, with no
                // per-item success check.
                report.ItemCount += bin.Count;
            }

            // now bypasses the 100 ms throttle so the bar always shows 100%.
            ShowProgress(1, "", true);

            if (startup.Count > 0)
            {
                var outcome = await Task.Run(() => Actions.RemoveStartup(startup, false));
                report.StartupRemoved = outcome.Removed;
                report.StartupBackups = outcome.Backups;
                report.Recycled.AddRange(outcome.Recycled);
            }
        }
        finally
        {
            // This sits in finally so apps that were closed are reopened even when a removal
            // throws. Only the owners that really closed are shown in the Reopening phase.
            if (reopen.Count > 0)
            {
                SetPhase(new CleanPhase.Reopening(closedOwners));
                Actions.Reopen(reopen, Settings.RestoreBrowserTabs);
            }
        }

        // Let the result land before the list changes, so the card and the rebuilt list aren't competing.
        await Task.Delay(400);

        // This holds every item attempted, failed or not, and excludes items of refused apps.
        var cleaned = items.Select(i => i.Id).ToHashSet();
        foreach (var category in Result.Cleanup)
        {
            category.Items.RemoveAll(i => cleaned.Contains(i.Id));
        }

        Result.Cleanup.RemoveAll(c => c.Items.Count == 0);
        Result.Startup.RemoveAll(s => startup.Contains(s) && report.StartupRemoved > 0);
        SelectedClean.ExceptWith(cleaned);
        // Findings are rebuilt after the lists shrink so they don't count removed items.
        Result.Findings = Diagnosis.Findings(Result, Monitor.Stats);

        Report = report;
        History.RecordClean(report.Freed);
        // Done is set before CleaningFinished fires, so handlers see the finished phase. The
        // rescan starts after that.
        SetPhase(new CleanPhase.Done());
        CleaningFinished?.Invoke(report);
        Scan();
        ScheduleDismiss();
    }

    /// <summary>Raised when a clean has finished, with its report.</summary>
    public event Action<CleanReport>? CleaningFinished;

    /// <summary>
    /// Items that live in the Recycle Bin, which is emptied as a whole rather
    /// than file by file.
    /// </summary>
    private static bool IsRecycleBinItem(CleanItem i) =>
        i.Paths.Any(p => p.Contains("\\$Recycle.Bin\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Progress is throttled to about ten updates a second here, so a long run
    /// of small items doesn't redraw the HUD for each one.
    /// </summary>
    private void ShowProgress(double done, string current, bool now = false)
    {
        // The first Cleaning update refreshes everything so the HUD appears. Later ones notify
        // only the three HUD properties, at most once per 100 ms unless now is set.
        var first = Phase is not CleanPhase.Cleaning;
        Phase = new CleanPhase.Cleaning(done, current);
        if (first)
        {
            Refresh();
            progressShownAt = Environment.TickCount64;
        }
        else if (now || Environment.TickCount64 - progressShownAt >= 100)
        {
            progressShownAt = Environment.TickCount64;
            OnPropertyChanged(nameof(HudProgress));
            OnPropertyChanged(nameof(HudPercent));
            OnPropertyChanged(nameof(HudDetail));
        }
    }

    private async void ScheduleDismiss()
    {
        // The card stays 20 s when undo is possible and 6 s otherwise, then waits in 500 ms steps
        // while the pointer is over it.
        await Task.Delay(Report?.CanUndo == true ? 20000 : 6000);
        while (HudHovered)
        {
            await Task.Delay(500);
        }

        // It only dismisses if the card is still Done. A new clean or a manual dismissal in the
        // meantime leaves the phase alone.
        if (Phase is CleanPhase.Done)
        {
            DismissCleanResult();
        }
    }

    public bool HudHovered { get; set; }

    internal void ShowDoneCard()
    {
        Phase = new CleanPhase.Done();
        Refresh();
        ScheduleDismiss();
    }

    /// <summary>
    /// The before/after of a clean, without deleting anything. Done and never
    /// dismissed so the card stays put while the user reads it.
    /// </summary>
    public void PreviewResult(CleanReport report)
    {
        Report = report;
        Phase = new CleanPhase.Done();
        Refresh();
    }

    // ------------------------------------------------------------------
    // The HUD. One card, docked over the whole window, showing each phase in
    // turn.

    public bool HudWorking => Phase is CleanPhase.ClosingApps or CleanPhase.Cleaning or CleanPhase.Reopening;

    public bool HudDone => Phase is CleanPhase.Done;

    public bool HudShowsCrumbs => Phase is CleanPhase.Cleaning;

    /// <summary>Whatever the current phase has an app to show</summary>
    public string? HudAppPath => Phase switch
    {
        CleanPhase.ClosingApps p => p.Apps.FirstOrDefault()?.ExePath,
        CleanPhase.Reopening p => p.Apps.FirstOrDefault()?.ExePath,
        _ => null,
    };

    /// <summary>
    /// More than two apps are counted instead of named. For example three gives "3 apps" and two
    /// gives "A and B".
    /// </summary>
    private static string Names(IReadOnlyList<OwnerApp> apps) =>
        apps.Count > 2 ? $"{apps.Count} apps" : string.Join(" and ", apps.Select(a => a.Name));

    public string HudTitle => Phase switch
    {
        CleanPhase.ClosingApps p => "Closing " + Names(p.Apps),
        CleanPhase.Reopening p => "Reopening " + Names(p.Apps),
        _ => "Cleaning",
    };

    public string HudDetail => Phase switch
    {
        CleanPhase.ClosingApps => "They'll reopen when Crumbs is done",
        CleanPhase.Reopening => "Right where you left off",
        CleanPhase.Cleaning p => p.Current.Length == 0 ? " " : p.Current,
        _ => "",
    };

    /// <summary>0..1, or null while it is indeterminate (closing)</summary>
    public double? HudProgress => Phase switch
    {
        CleanPhase.Cleaning p => p.Progress,
        CleanPhase.Reopening => 1,
        _ => null,
    };

    /// <summary>
    /// For example 0.456 becomes "46%". It is empty while indeterminate.
    /// </summary>
    public string HudPercent => HudProgress is { } p ? $"{(int)Math.Round(p * 100)}%" : "";

    /// <summary>
    /// This reads 0 until the card is Done, so a previous report's number isn't shown mid-run.
    /// </summary>
    public double HudFreed => HudDone ? Report?.Freed ?? 0 : 0;

    /// <summary>Whether the last clean freed any space</summary>
    public bool HudFreedSomething => Report?.Freed > 0;

    public string HudFreedLabel => Report?.Freed > 0 ? "freed" : "Done";

    public bool HudCanUndo => Report?.CanUndo ?? false;

    /// <summary>What actually happened, in a line</summary>
    public string HudDetails
    {
        get
        {
            if (Report is not { } r)
            {
                return "";
            }

            var lines = new List<string>();
            if (r.ClosedApps.Count > 0)
            {
                lines.Add("Reopened " + string.Join(", ", r.ClosedApps));
            }

            if (r.StartupRemoved > 0)
            {
                lines.Add("Removed " + Fmt.Plural(r.StartupRemoved, "broken startup item"));
            }

            if (r.SkippedApps.Count > 0)
            {
                lines.Add(string.Join(", ", r.SkippedApps) + " didn't close, so its files were left alone");
            }

            if (r.Failures > 0)
            {
                // For example 1 gives "1 item was in use" and 3 gives "3 items were in use".
                lines.Add($"{r.Failures} item{(r.Failures == 1 ? " was" : "s were")} in use");
            }

            return lines.Count > 0 ? string.Join(" · ", lines) : "Apps will rebuild what they need.";
        }
    }

    [RelayCommand]
    public void DismissCleanResult()
    {
        Phase = null;
        Refresh();
    }

    /// <summary>Put back whatever the last clean removed, if you change your mind.</summary>
    [RelayCommand]
    public async Task Undo()
    {
        if (Report is not { CanUndo: true } r)
        {
            return;
        }

        // C:\ProgramData and HKLM startup entries live outside your profile,
        // so writing them back needs the same consent removing them did.
        if (r.StartupBackups.Any(b => !b.RegistryKey.StartsWith(
                @"HKCU\", StringComparison.OrdinalIgnoreCase)))
        {
            Toast = "Some of these were set up for everyone on this PC, so Windows asks first.";
        }

        var outcome = await Task.Run(() => Actions.Undo(r));

        // Stuck items take precedence over rebuilt ones in the message.
        Toast = outcome.Stuck > 0
            ? $"Put back {outcome.Restored}. Open the Recycle Bin and choose Restore for the rest."
            : outcome.Rebuilt > 0
                ? $"Put back {Fmt.Plural(outcome.Restored, "item")}. {outcome.Rebuilt} had already been rebuilt by their app, so the old copies stay in the Recycle Bin."
                : "Put back " + Fmt.Plural(outcome.Restored, "item") + ".";
        // The report's backups are emptied once they have been restored, so undoing again has
        // nothing of them to put back.
        r.Recycled.Clear();
        r.StartupBackups.Clear();
        r.RegistryBackups.Clear();
        // During a new clean the phase belongs to that run, so only a finished or idle card is
        // dismissed.
        if (!IsCleaning)
        {
            DismissCleanResult();
        }

        // Scanning again closes the loop: what came back is free space again, and what
        // it was is counted in Recoverable once more instead of sitting in the total as fake free space.
        Scan();
    }

    /// <summary>
    /// Remove the selected login items. Not in the clean run above, because a
    /// startup item isn't a file that's in use - there's nothing to close first.
    /// </summary>
    public async void RemoveStartup(IReadOnlyList<StartupItem> items)
    {
        if (Demo.Active)
        {
            Toast = "Demo mode: nothing is changed.";
            return;
        }

        // Demo mode is checked first, then an in-flight change, then the license. A second call
        // while one runs is dropped silently.
        if (changingStartup || !RequireLicense())
        {
            return;
        }

        if (items.Any(i => i.NeedsAdmin))
        {
            Toast = items.Count == 1
                ? "This one is set up for everyone on this PC, so Windows asks first."
                : "Some of these are set up for everyone on this PC, so Windows asks first.";
        }

        // The flag is reset in finally so a throwing removal doesn't lock out later changes.
        changingStartup = true;
        StartupOutcome outcome;
        try
        {
            outcome = await Task.Run(() => Actions.RemoveStartup(items, true));
        }
        finally
        {
            changingStartup = false;
        }

        if (outcome.Removed > 0)
        {
            // This replaces any earlier report with one holding only these removals, so Undo
            // restores just them.
            Report = new CleanReport
            {
                StartupRemoved = outcome.Removed,
                StartupBackups = outcome.Backups,
                Recycled = outcome.Recycled,
            };
            Result.Startup.RemoveAll(i => items.Contains(i));
            Result.Findings = Diagnosis.Findings(Result, Monitor.Stats);
            Toast = outcome.Removed == 1
                ? "Removed 1 startup item."
                : $"Removed {outcome.Removed} startup items.";
            Refresh();
        }
        else if (!outcome.Declined)
        {
            Toast = "Couldn't remove that. It may need an administrator.";
        }
    }

    /// <summary>Turn a startup item on or off without removing it</summary>
    public async void SetStartupEnabled(StartupItem item, bool enabled)
    {
        if (Demo.Active)
        {
            Toast = "Demo mode: nothing is changed.";
            return;
        }

        // Unlike RemoveStartup, toggling needs no license.
        if (changingStartup)
        {
            return;
        }

        if (item.NeedsAdmin)
        {
            Toast = "This one is set up for everyone on this PC, so Windows asks first.";
        }

        changingStartup = true;
        bool ok;
        try
        {
            ok = await Task.Run(() => Actions.SetStartupEnabled(item, enabled));
        }
        finally
        {
            changingStartup = false;
        }

        if (ok)
        {
            // The item is only flipped after the system change succeeded.
            item.Enabled = enabled;
            Toast = enabled
                ? $"{item.DisplayName} starts with Windows again."
                : $"{item.DisplayName} won't start with Windows anymore.";
            Refresh();
        }
        else
        {
            Toast = $"Couldn't change {item.DisplayName}.";
        }
    }

    /// <summary>
    /// Ask an app with a window to close. Closing it should give some memory
    /// back if the app was hogging it.
    /// </summary>
    public async void Quit(ProcessGroup group)
    {
        if (Demo.Active)
        {
            Toast = "Demo mode: nothing is closed.";
            return;
        }

        // Only groups with a window can be asked to close.
        if (!group.HasWindow)
        {
            Toast = $"{group.Name} runs in the background, so Crumbs can't close it.";
            return;
        }

        Toast = $"Closing {group.Name}…";
        var closed = await Actions.Close(group);
        if (closed)
        {
            // Drop it straight away so its memory comes off what Crumbs knows is going,
            // rather than lingering on screen until the next poll gets there.
            Result.Processes.Remove(group);
            // Findings are rebuilt at once so the closed app's memory leaves them too.
            Result.Findings = Diagnosis.Findings(Result, Monitor.Stats);
            Refresh();
        }

        // This is posted to the UI thread so the toast is set there whichever thread the await
        // resumed on.
        Dispatcher.UIThread.Post(() =>
            Toast = closed ? $"{group.Name} closed." : $"{group.Name} is waiting for you (maybe unsaved work).");
    }
}
