/*
 * Runs the app uninstaller tab: it filters and sorts the loaded apps into rows, tracks which apps
 * are ticked, runs uninstall runs one app at a time and turns what they leave behind into leftover
 * groups. The pieces share the fields uninstallPicked, uninstallRun, startingUninstall,
 * closeAnswer and leftoverGroups. An uninstall flows from StartUninstall, through AskToClose when
 * any app is running, into RunUninstall, which calls RunStep for each app and then finishes the
 * run. Once the run has finished, RemoveRunLeftovers deletes the ticked leftovers, and
 * CloseUninstallRun moves any leftovers still there into the tab's leftover groups.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

public sealed partial class AppModel : ObservableObject
{
    /// <summary>The apps that match the filter and search, in the chosen order: 0 by size, 1 by
    /// name, 2 by last use, 3 by install date.</summary>
    public List<InstalledAppRow> InstalledRows
    {
        // The Leftovers filter shows leftover groups instead of apps, so it yields no rows. Each
        // row comes from appRows by the app's Key, and the indexer throws if an app has no row
        // there.
        get
        {
            if (UninstallerFilter == UninstallerFilter.Leftovers) return [];
            // Taking the time once means every app is judged against the same moment.
            var now = DateTime.Now;
            var apps = installed.Where(a => Matches(a, UninstallerFilter, now) && Searched(a.Name, a.Publisher));
            var byName = StringComparer.CurrentCultureIgnoreCase;
            // Case 2 puts apps with a known last use first, least recently used at the top, and
            // unknown ones last. For apps last used 40 and 3 days ago plus one never recorded, the
            // order is 40, 3, then the unrecorded one. Case 3 puts known install dates first,
            // newest at the top. Index 0 and any other value sort by size, largest first. Name
            // breaks ties in every case.
            apps = UninstallerSortIndex switch
            {
                1 => apps.OrderBy(a => a.Name, byName),
                2 => apps.OrderBy(a => a.LastUsed == null).ThenBy(a => a.LastUsed ?? DateTime.MaxValue).ThenBy(a => a.Name, byName),
                3 => apps.OrderBy(a => a.InstallDate == null).ThenByDescending(a => a.InstallDate ?? DateTime.MinValue).ThenBy(a => a.Name, byName),
                _ => apps.OrderByDescending(a => a.Bytes).ThenBy(a => a.Name, byName),
            };
            var rows = apps.Select(a => appRows[a.Key]).ToList();
            // Divider is set on the shared row objects each time the rows are built, so only the
            // first row in the current order lacks one.
            for (int i = 0; i < rows.Count; i++) rows[i].Divider = i > 0;
            return rows;
        }
    }

    /// <summary>The filter pills with their counts, shown once the apps are loaded.</summary>
    public List<FilterPill> UninstallerFilters
    {
        get
        {
            // The Leftovers pill counts every group, whether or not the search hides it.
            var now = DateTime.Now;
            (UninstallerFilter Filter, string Label, int Count)[] pills =
            [
                (UninstallerFilter.All, "All", installed.Count),
                (UninstallerFilter.NotUsed, "Not used lately", installed.Count(a => a.NotUsedLately(now))),
                (UninstallerFilter.Large, "Large", installed.Count(a => a.IsLarge)),
                (UninstallerFilter.Leftovers, "Leftovers", leftoverGroups.Count),
                (UninstallerFilter.Store, "Microsoft Store", installed.Count(a => a.IsStore)),
            ];
            // Counts show as empty text until the apps are loaded. Each pill is selected when its
            // filter is the current one, and its command switches to that filter.
            return pills.Select(f => new FilterPill(f.Label, installedLoaded ? f.Count.ToString() : "", f.Filter == UninstallerFilter,
                new RelayCommand(() => UninstallerFilter = f.Filter))).ToList();
        }
    }

    /// <summary>The installed apps are still being loaded.</summary>
    public bool UninstallerLoading => !installedLoaded;
    /// <summary>The app list, when any app matches the filter and search.</summary>
    public bool ShowAppList => installedLoaded && uninstallRun == null
        && UninstallerFilter != UninstallerFilter.Leftovers
        && installed.Any(a => Matches(a, UninstallerFilter, DateTime.Now) && Searched(a.Name, a.Publisher));
    /// <summary>The files apps left behind are the main thing in this tab.</summary>
    public bool ShowLeftoverList => uninstallRun == null && UninstallerFilter == UninstallerFilter.Leftovers && VisibleGroups.Count > 0;
    /// <summary>When there is nothing to show for the filter and search.</summary>
    public bool ShowUninstallerEmpty => installedLoaded && uninstallRun == null && !ShowAppList && !ShowLeftoverList;
    /// <summary>
    /// Whitespace-only search counts as no search. On the Leftovers filter the message for that
    /// filter is shown even while searching.
    /// </summary>
    public string UninstallerEmpty => UninstallerSearch.Trim() is { Length: > 0 } s && UninstallerFilter != UninstallerFilter.Leftovers
        ? "No app matches “" + s + "”."
        : UninstallerFilter switch
        {
            UninstallerFilter.NotUsed => "No apps left unopened for 90 days or more, as far as Windows has kept track.",
            UninstallerFilter.Large => "No apps take 500 MB or more.",
            UninstallerFilter.Leftovers => "Nothing left behind. When an app is removed some other way and leaves files, they show up here.",
            UninstallerFilter.Store => "No Microsoft Store apps to remove.",
            _ => "No apps to remove.",
        };

    /// <summary>The ticked apps to remove.</summary>
    List<InstalledApp> PickedApps => installed.Where(a => uninstallPicked.Contains(a.Key)).ToList();
    // ---- Uninstaller ----

    internal void PickInstalled(InstalledApp app, bool on)
    {
        // Ticking and unticking change only the key set. The row's own check state is handled by
        // the caller.
        if (on) uninstallPicked.Add(app.Key);
        else uninstallPicked.Remove(app.Key);
        NotifySelection();
    }
    /// <summary>
    /// These three properties are all computed from uninstallPicked, so they are raised together
    /// after every change to it.
    /// </summary>
    void NotifySelection()
    {
        OnPropertyChanged(nameof(ShowSelectionBar));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(UninstallPickedText));
    }

    public bool ShowSelectionBar => uninstallPicked.Count > 0 && uninstallRun == null;
    public string SelectionText => Fmt.Plural(uninstallPicked.Count, "app") + " · " + Fmt.Bytes(PickedApps.Sum(a => a.Bytes));
    /// <summary>
    /// For example, one app gives "Uninstall 1 app" and three give "Uninstall 3 apps".
    /// </summary>
    public string UninstallPickedText => $"Uninstall {uninstallPicked.Count} app{(uninstallPicked.Count == 1 ? "" : "s")}";

    [RelayCommand] void ClearPicked()
    {
        uninstallPicked.Clear();
        // Every row is unticked, not just the rows whose apps were picked.
        foreach (var r in appRows.Values) r.SetChecked(false);
        NotifySelection();
    }

    // ---- Uninstalling ----

    public UninstallRun? CurrentRun => uninstallRun;
    public bool ShowUninstallRun => uninstallRun != null;
    public bool IsUninstalling => uninstallRun is { Finished: false };

    [RelayCommand] Task UninstallPicked() => StartUninstall(PickedApps);
    internal void UninstallOne(InstalledApp app) => StartUninstall([app]);

    async Task StartUninstall(List<InstalledApp> apps)
    {
        // Nothing starts for an empty list, while a run is on screen, while another start is still
        // waiting, or when the license check fails.
        if (apps.Count == 0 || uninstallRun != null || startingUninstall || !RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is uninstalled."; return; }
        // The flag blocks a second start during the process lookup and the close question, before
        // uninstallRun is set.
        startingUninstall = true;
        try
        {
            var running = new Dictionary<string, List<(int Pid, string Path)>>();
            // A lookup that fails with either of these exceptions is logged and treated as nothing
            // running, so the user is not asked and no process is closed.
            try { running = await Task.Run(() => Uninstaller.Running(apps)); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { ErrorLog.Write(ex); }

            // Ask only about apps that are actually running.
            var open = apps.Where(a => running.ContainsKey(a.Key)).ToList();
            // If the user declines, no run starts, and the finally block clears the flag.
            if (open.Count > 0 && !await AskToClose(open)) return;

            // The flag is cleared before the run starts, because RunUninstall sets uninstallRun at
            // once and that guards against a second start from then on.
            startingUninstall = false;
            await RunUninstall(apps, running);
        }
        finally { startingUninstall = false; }
    }

    /// <summary>Shows the “close these?” question and waits for the answer. A question still
    /// waiting is answered no.</summary>
    Task<bool> AskToClose(List<InstalledApp> open)
    {
        // A question still pending is answered no before a new one replaces it. Continuations run
        // asynchronously, so the waiting StartUninstall does not resume inside TrySetResult.
        closeAnswer?.TrySetResult(false);
        closeAnswer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var names = open.Select(a => a.Name).ToList();
        // For example, ["A", "B", "C"] gives "A, B and C", and a single name stands alone.
        var list = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        CloseAppsQuestion = $"Close {list} to uninstall {(names.Count == 1 ? "it" : "them")}?";
        return closeAnswer.Task;
    }
    public void AnswerCloseApps(bool close)
    {
        CloseAppsQuestion = null;
        // An answer with no question pending does nothing.
        closeAnswer?.TrySetResult(close);
        closeAnswer = null;
    }

    async Task RunUninstall(List<InstalledApp> apps, Dictionary<string, List<(int Pid, string Path)>> running)
    {
        // Setting uninstallRun here shows the run view and stops the uninstaller from starting
        // again. Apps in the run are unpicked and their rows unticked.
        var run = new UninstallRun([.. apps.Select(a => new UninstallStep(a, this))]) { StopCommand = StopUninstallCommand, RemoveCommand = RemoveRunLeftoversCommand, DoneCommand = CloseUninstallRunCommand };
        uninstallRun = run;
        foreach (var a in apps)
        {
            uninstallPicked.Remove(a.Key);
            if (appRows.TryGetValue(a.Key, out var row)) row.SetChecked(false);
        }
        measuring?.Cancel();
        NotifyUninstaller();

        try
        {
            // Steps run in order, one at a time. Once Stop is requested, the step in progress gets
            // the cancellation token and every later step is skipped as "stopped".
            foreach (var step in run.Steps)
            {
                if (run.Stopping) { step.Skip("stopped"); continue; }
                await RunStep(step, running.GetValueOrDefault(step.App.Key), run.StopToken);
            }
        }
        finally
        {
            // The finally block makes sure the run is marked finished and the app list reloads,
            // even if a step throws.
            run.Finish();
            // Now that the uninstallers are done, look at the installed apps again.
            LoadInstalledApps(true, true);
            NotifyUninstaller();
        }
    }

    async Task RunStep(UninstallStep step, List<(int Pid, string Path)>? pids, System.Threading.CancellationToken stop)
    {
        var app = step.App;
        // If the app had to be closed and was closed, the uninstall runs with quiet turned off,
        // whatever the setting says.
        bool quiet = Settings.QuietUninstall;
        try
        {
            // Close the app's running processes first.
            if (pids is { Count: > 0 })
            {
                step.State = StepState.Closing;
                var closed = await Actions.CloseForUninstall([.. pids.Select(p => p.Pid)]);
                if (closed == AppCloseState.StillOpen)
                { step.Skip("it's still open"); return; }
                if (closed == AppCloseState.Closed) quiet = false;
            }

            // The leftovers are searched for before the entry is removed. They are attached to the
            // step only if the removal succeeds and are dropped otherwise.
            if (app.UninstallerMissing)
            {
                // Its uninstaller is gone: look for its files, then remove its entry.
                step.State = StepState.Looking;
                List<Leftover> found = await Task.Run(() => Leftovers.Find(app, CancellationToken.None, true));

                if (app.ForAllUsers) Toast = AdminAsks.Entry(app.Name);

                var outcome = await Task.Run(() => Actions.RemoveEntry(app));
                if (!outcome.Removed)
                { step.Skip(outcome.Declined ? "an administrator is needed" : "its entry couldn't be removed"); return; }

                UninstalledHere.Add(app.Key);
                // Keep the entry's backup so it can be put back, except for an all-users entry.
                if (outcome.Backup is { } backup && !app.ForAllUsers) step.EntryBackup = backup;
                step.SetLeftovers(found);
                step.Done("Done · removed from Settings › Apps");
                return;
            }

            step.State = StepState.Uninstalling;

            // On Removed, the app is recorded and leftovers are searched for unless it is a Store
            // app. StillInstalled leaves the step in that state, neither done nor skipped.
            // Declined and every other result end with a skip.
            var result = await Actions.Uninstall(app, quiet, stop);

            switch (result)
            {
                case UninstallResult.Removed:
                    UninstalledHere.Add(app.Key);
                    // A Store app leaves nothing on disk to find.
                    if (!app.IsStore)
                    {
                        step.State = StepState.Looking;
                        step.SetLeftovers(await Task.Run(() => Leftovers.Find(app, CancellationToken.None, false)));
                    }
                    step.Done(app.Bytes > 0 ? "Done · freed " + Fmt.Bytes(app.Bytes) : "Done");
                    break;

                case UninstallResult.StillInstalled:
                    step.State = StepState.StillInstalled;
                    break;

                case UninstallResult.Declined:
                    step.Skip("an administrator is needed");
                    break;

                default:
                    step.Skip(app.IsStore ? "Windows keeps this one" : "its uninstaller couldn't start");
                    break;
            }
        }
        catch (Exception ex) { ErrorLog.Write(ex); step.Skip("something went wrong"); }
    }

    [RelayCommand] void StopUninstall() => uninstallRun?.Stop();

    [RelayCommand] async Task RemoveRunLeftovers()
    {
        var run = uninstallRun;
        // Removal is allowed only after the run has finished, when no removal is under way and the
        // license check passes.
        if (run is not { Finished: true } || run.Removing || !RequireLicense()) return;

        // Only the ticked leftovers are collected, one pick per app, and apps with none ticked are
        // left out.
        List<LeftoverPick> picks = [.. run.Steps.Select(s => new LeftoverPick(s.App,
            [.. s.Leftovers.Where(l => l.IsChecked).Select(l => l.Item)])).Where(p => p.Items.Count > 0)];
        if (picks.Count == 0) return;

        if (picks.Any(p => p.Items.Any(i => i.NeedsAdmin)))
            Toast = "Some of these are in folders shared by everyone on this PC, so Windows may ask first.";

        run.Removing = true;
        var outcome = await Task.Run(() => Actions.RemoveLeftovers(picks));
        run.Removing = false;

        // Drop the rows that are gone, then report what was removed along with the entries' backups.
        foreach (var s in run.Steps) s.DropGone();
        // The backups are collected and then cleared on every step, so each one is reported only
        // once.
        List<string> keys = [.. run.Steps.Select(s => s.EntryBackup).OfType<string>()];
        foreach (var s in run.Steps) s.EntryBackup = null;
        ReportLeftovers(outcome, keys);

        // When no leftovers remain, the run view closes by itself. Otherwise the run view is
        // refreshed.
        if (run.Steps.All(s => s.Leftovers.Count == 0)) CloseUninstallRun(); else run.Changed();
    }

    [RelayCommand] void CloseUninstallRun()
    {
        var run = uninstallRun;
        // Closing is allowed only after the run has finished. Each app's remaining leftovers
        // replace any existing group for the same key.
        if (run is not { Finished: true }) return;
        // The leftovers that were left behind move to the Uninstaller tab until they are cleaned up.
        foreach (var s in run.Steps.Where(s => s.Leftovers.Count > 0))
            AddLeftoverGroup(s.App, [.. s.Leftovers.Select(l => l.Item)]);
        uninstallRun = null;
        Remember();
        NotifyUninstaller();
    }

    // ---- Leftovers ----

    List<LeftoverGroup> VisibleGroups => [.. leftoverGroups.Where(g => Searched(g.App.Name, g.App.Publisher))];
    public List<LeftoverGroup> LeftoverGroups => VisibleGroups;
    public bool HasLeftovers => leftoverGroups.Count > 0;

    /// <summary>Shows the files an app left behind.</summary>
    internal void AddLeftovers(InstalledApp app, List<Leftover> left)
    {
        AddLeftoverGroup(app, left);
        leftoversNoticed = true;
        // The app is also taken out of memory.Known, matching its key without regard to case,
        // before Remember is called.
        memory?.Known.RemoveAll(a => a.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase));
        Remember();
        NotifyUninstaller();
    }

    void AddLeftoverGroup(InstalledApp app, List<Leftover> left)
    {
        // Any existing group for the key is removed first, so there is at most one group per app,
        // and the newest group goes first. An empty list only removes the old group.
        leftoverGroups.RemoveAll(g => g.App.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase));
        if (left.Count > 0) leftoverGroups.Insert(0, new LeftoverGroup(app, left, this));
    }

    internal void DismissLeftovers(LeftoverGroup g)
    {
        // The group is removed by reference, and the app's key is then dropped from memory.Known
        // without regard to case.
        leftoverGroups.Remove(g);
        memory?.Known.RemoveAll(a => a.Key.Equals(g.App.Key, StringComparison.OrdinalIgnoreCase));
        Remember();
        NotifyUninstaller();
    }

    internal void LeftoversTicked()
    {
        OnPropertyChanged(nameof(LeftoverFooter));
        OnPropertyChanged(nameof(CanRemoveLeftovers));
        // The run view is refreshed too, because its steps also hold tickable leftovers.
        uninstallRun?.Changed();
    }

    /// <summary>
    /// Only groups that the search leaves visible count, so ticked items hidden by the search
    /// change neither the footer nor CanRemoveLeftovers.
    /// </summary>
    List<Leftover> TickedOrphans => VisibleGroups.SelectMany(g => g.Items).Where(i => i.IsChecked).Select(i => i.Item).ToList();

    public string LeftoverFooter => TickedOrphans is { Count: > 0 } ts
        ? Fmt.Plural(ts.Count, "item") + " · " + Fmt.Bytes(ts.Sum(l => l.Bytes))
        : "Nothing ticked";
    public bool CanRemoveLeftovers => !removingLeftovers && TickedOrphans.Count > 0;
}
