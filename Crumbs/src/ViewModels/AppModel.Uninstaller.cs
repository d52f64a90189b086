using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>The Uninstaller: installed programs with their sizes and last use.
///
/// The list is read on a worker thread and handed over in one piece. Sizes arrive per app
/// afterwards, and each one refreshes only its own row.</summary>
public sealed partial class AppModel
{
    public void LoadInstalledApps(bool force = false, bool forPage = false)
    {
        // No reload starts while one is loading or while an uninstall runs.
        if (installedLoading || IsUninstalling) return;
        // A list under a minute old is reused unless forced, but a page request after a non-page
        // load still reloads. For example, a background load at 0:00 and the page at 0:30 reloads,
        // because only page loads measure sizes.
        if (!force && DateTime.Now - installedRead < TimeSpan.FromMinutes(1)
            && (installedForPage || !forPage)) return;

        // The age is taken at the start; calls during the load are stopped by installedLoading
        // anyway.
        installedLoading = true; installedRead = DateTime.Now; installedForPage = forPage;

        _ = Task.Run(() =>
        {
            // The scan runs at background priority so it does not slow the screen down.
            using var _ = Background.Enter();
            var apps = new List<InstalledApp>();
            var pending = new List<AppSizes.Pending>();
            var folders = new List<string>();

            try
            {
                // The memory and the size cache are loaded once and then kept.
                memory ??= Demo.Active ? new UninstallerMemory() : UninstallerMemory.Load();

                if (Demo.Active) { apps = Demo.InstalledApps(); }
                else
                {
                    apps = InstalledApps.List().Where(a => !IsCrumbs(a)).ToList();
                    var families = apps.Where(a => a.IsStore && a.PackageFamilyName is not null)
                                       .Select(a => a.PackageFamilyName!).ToList();
                    var kept = StorePackages.KeptByWindows(families, forPage);
                    // Store apps whose package family Windows keeps are dropped from the list.
                    apps.RemoveAll(a => a.IsStore && a.PackageFamilyName is { } f && kept.Contains(f));

                    AppUsage.Apply(apps);
                    var measure = AppSizes.ToMeasure(apps);
                    folders = measure.Select(w => w.Folder).ToList();

                    sizeCache ??= AppSizes.Cache.Load();
                    pending = AppSizes.UseRemembered(measure, sizeCache);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException) { ErrorLog.Write(e); }

            // This is posted even after a failure, so installedLoading always clears. The lists
            // then stay empty, or hold what was read before the failure.
            Dispatcher.UIThread.Post(() =>
            {
                installedLoading = false;
                // Rows are built before measuring, so each arriving size finds its row.
                ShowInstalled(apps);
                // Sizes are measured only when the page itself asked for the list.
                if (forPage) MeasureSizes(pending, folders);
                LookForLeftovers(apps);
            });
        });
    }

    /// <summary>Showing the page reads the list again, and switches to the leftovers view if
    /// leftovers were noticed in the meantime and no uninstall is running.</summary>
    public void UninstallerShown()
    {
        LoadInstalledApps(forPage: true);
        if (leftoversNoticed && leftoverGroups.Count > 0 && uninstallRun is null)
            UninstallerFilter = UninstallerFilter.Leftovers;
        // The notice is cleared even when the view does not switch.
        leftoversNoticed = false;
    }

    // Crumbs itself is left out of the list.
    private static bool IsCrumbs(InstalledApp a) =>
        a.Key.EndsWith("{3826B9C7-5BAF-46E4-B849-FF1C6B6771D8}_is1", StringComparison.OrdinalIgnoreCase) ||
        (a.Name.Equals("Crumbs", StringComparison.OrdinalIgnoreCase) &&
         a.Publisher.StartsWith("IxvaBex", StringComparison.OrdinalIgnoreCase));

    /// <summary>One place the scan result lands: the row objects are built here, before the
    /// view ever sees them, and picks of apps that are gone are dropped.</summary>
    private void ShowInstalled(List<InstalledApp> found)
    {
        installed = found; installedLoaded = true;

        appRows.Clear();
        foreach (var a in found)
            appRows[a.Key] = new InstalledAppRow(a, this, uninstallPicked.Contains(a.Key));

        // Picks of apps missing from the new list are dropped; surviving picks were carried into
        // their rows above.
        uninstallPicked.RemoveWhere(k => !appRows.ContainsKey(k));
        NotifyUninstaller();
    }

    /// <summary>Remembered sizes are already in place; the rest are measured in the background
    /// and arrive one app at a time.</summary>
    private void MeasureSizes(List<AppSizes.Pending> pending, List<string> folders)
    {
        // Any earlier measuring is cancelled, even when nothing new is pending.
        measuring?.Cancel();
        measuring = null;
        if (pending.Count == 0 || sizeCache is null) return;

        // cts is held locally so the continuation can tell whether a newer run has replaced it. A
        // late finisher then leaves the newer handle alone but still disposes its own.
        var cts = measuring = new CancellationTokenSource();
        _ = Task.Run(() => AppSizes.MeasureAll(pending, sizeCache, (app, bytes) =>
                Dispatcher.UIThread.Post(() => SizeMeasured(app, bytes)),
            folders, cts.Token))
            .ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(measuring, cts)) { measuring = null; NotifyUninstaller(); }
                cts.Dispose();
            }), TaskScheduler.Default);
    }

    /// <summary>
    /// This only cancels; the field is cleared when the run's continuation runs.
    /// </summary>
    public void StopMeasuringApps() => measuring?.Cancel();

    // Only the app's own row is told at once.
    private void SizeMeasured(InstalledApp app, long bytes)
    {
        app.MeasuredBytes = bytes;
        if (appRows.TryGetValue(app.Key, out var row)) row.SizeChanged();
        // Arrivals while the timer is pending only refresh their own row. For example, 40 sizes
        // within 1.5 s cause one refresh of the totals.
        if (sizesSettling) return;
        // Sorting and the numbers on the filter tabs and the rail do wait a moment, once for a burst of arrivals.
        sizesSettling = true;
        DispatcherTimer.RunOnce(() =>
        {
            sizesSettling = false;
            foreach (var p in new[] { nameof(UninstallerFilters), nameof(SelectionText), nameof(SidebarRows) })
                OnPropertyChanged(p);
        }, TimeSpan.FromMilliseconds(1500), DispatcherPriority.Background);
    }

    private void NotifyUninstaller()
    {
        foreach (var p in new[]
        {
            nameof(InstalledRows), nameof(UninstallerFilters), nameof(UninstallerEmpty),
            nameof(ShowUninstallerEmpty), nameof(UninstallerLoading), nameof(ShowAppList),
            nameof(ShowLeftoverList), nameof(LeftoverGroups), nameof(HasLeftovers),
            nameof(LeftoverFooter), nameof(CanRemoveLeftovers), nameof(ShowUninstallRun),
            nameof(CurrentRun), nameof(IsUninstalling), nameof(SidebarRows),
        })
            OnPropertyChanged(p);
        NotifySelection();
    }

    /// <summary>
    /// Any other filter matches every app.
    /// </summary>
    private static bool Matches(InstalledApp a, UninstallerFilter f, DateTime now) => f switch
    {
        UninstallerFilter.NotUsed => a.NotUsedLately(now),
        UninstallerFilter.Large => a.IsLarge,
        UninstallerFilter.Store => a.IsStore,
        _ => true,
    };

    private bool Searched(string name, string publisher)
    {
        // An empty or all-blank search matches every app. Matching ignores case by the current
        // culture.
        var q = UninstallerSearch.Trim();
        return q.Length == 0 || name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
            publisher.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

}
