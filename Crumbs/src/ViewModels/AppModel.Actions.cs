using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

public sealed partial class AppModel
{
    // ---------------------------------------------------------------
    // Leftover removal is a single path: review a separate panel, then one action
    // removes the ticked items from that display.
    // ---------------------------------------------------------------

    [RelayCommand]
    private async Task RemoveLeftovers()
    {
        // Checked before demo mode and before anything is gathered, so without a licence nothing
        // else runs.
        if (!RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is moved."; return; }

        // Everything that's left and still ticked, grouped by the app each
        // group belongs to, dropping any group with nothing left in it.
        var picks = (from g in VisibleGroups
                     let items = (from i in g.Items where i.IsChecked select i.Item).ToList()
                     select new LeftoverPick(g.App, items))
                    .Where(p => p.Items.Count > 0)
                    .ToList();
        // A second call while a removal is still running stops here and changes nothing.
        if (picks.Count == 0 || removingLeftovers) return;

        // Warn before Windows' own prompt appears over an unexplained copy:
        // some of these sit in folders everyone on the PC shares.
        if (picks.Any(p => p.Items.Any(i => i.NeedsAdmin)))
            Toast = "Some of these are in folders shared by everyone on this PC, so Windows may ask first.";

        // Raised right after the flag is set so anything bound to CanRemoveLeftovers sees the
        // change before the await.
        removingLeftovers = true;
        OnPropertyChanged(nameof(CanRemoveLeftovers));

        LeftoverOutcome outcome;
        try
        {
            // The file and registry work runs off the UI thread; the screen keeps responding
            // meanwhile.
            outcome = await Task.Run(() => Actions.RemoveLeftovers(picks));
        }
        finally
        {
            // Cleared in finally so a throwing removal cannot leave the flag stuck on.
            removingLeftovers = false;
        }

        // Rows are copied on the UI thread first, so the background check never walks the live
        // collection.
        var rows = leftoverGroups.SelectMany(g => g.Items).ToList();
        // What's on disk decides what stays listed, not the outcome; anything that survived stays
        // on screen.
        var gone = await Task.Run(() => rows.Where(r => Leftovers.IsGone(r.Item)).ToHashSet());

        // Iterates a copy because groups are removed from leftoverGroups inside the loop; a group
        // is dropped once Drop leaves it empty.
        foreach (var group in leftoverGroups.ToList())
            if (group.Drop(gone) == 0) leftoverGroups.Remove(group);

        // This path makes no entry backups, so the list is empty.
        ReportLeftovers(outcome, []);
        Remember();
        NotifyUninstaller();   // cleaning may have settled an app (leftovers point to it)
    }

    /// <summary>Reports one leftover removal: what the user sees, in one place.</summary>
    private void ReportLeftovers(LeftoverOutcome outcome, List<string> entryBackups)
    {
        var files = outcome.Files;
        // With nothing recycled, freed or backed up, no card is shown; only the toast below can
        // appear.
        if (files.Recycled.Count > 0 || files.Freed > 0 || outcome.RegistryBackups.Count > 0 || entryBackups.Count > 0)
        {
            Report = new CleanReport
            {
                Freed = files.Freed,
                ItemCount = files.Recycled.Count + outcome.KeysRemoved,
                Recycled = files.Recycled,
                RegistryBackups = [.. outcome.RegistryBackups, .. entryBackups],
            };
            ShowDoneCard();
        }
        // This can appear alongside the done card when only part of the removal worked.
        if (!files.Ok)
            Toast = outcome.AdminDeclined
                ? "Some leftovers need an administrator, so Crumbs left them."
                : "Some leftovers stayed: they're in use, another app still uses them, or they no longer pass Crumbs' checks.";
    }

    // ---------------------------------------------------------------
    // Finding leftovers from apps that are no longer installed.
    //
    // Every installed app is remembered; one that has since left the list is
    // searched for what it left behind. Leftovers found earlier are restored
    // once per session, if they're still there.
    // ---------------------------------------------------------------

    /// <summary>Looks for whatever apps no longer installed have left behind (remembered or not).</summary>
    private void LookForLeftovers(List<InstalledApp> now)
    {
        // The groups are added only on the first call, but the uninstaller is notified on every
        // call.
        if (Demo.Active)
        {
            // Once per session, like the real one.
            if (!leftoversRestored)
                foreach (var (app, items) in Demo.LeftoverGroups())
                    AddLeftoverGroup(app, items);
            leftoversRestored = true;
            NotifyUninstaller();
            return;
        }
        var memory = this.memory;
        // An empty list returns before Known is replaced; otherwise every remembered app would
        // count as gone.
        if (memory is null || now.Count == 0) return;

        // Compared without case, matching the key checks against leftoverGroups.
        var keys = now.Select(a => a.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only what is truly gone and not already handled: not a Store app, not
        // installed now, not removed here, not already shown. At most ten per pass.
        var gone = memory.Known.Where(a => !a.IsStore && !keys.Contains(a.Key) && !UninstalledHere.Contains(a.Key) && !leftoverGroups.Any(g => g.App.Key.Equals(a.Key, StringComparison.OrdinalIgnoreCase))).Take(10).ToList();

        // The flag is set before the background work starts, so a second call never restores the
        // records twice.
        var remembered = leftoversRestored ? [] : memory.Leftovers.ToList();
        leftoversRestored = true;
        // Replaced only after gone is computed from the old list; an app searched now isn't in
        // Known next pass, so it is searched once.
        memory.Known = now.Where(a => !a.IsStore).ToList();

        _ = Task.Run(() =>
        {
            using var calm = Background.Enter();

            // Confirm what the restored apps still hold, and search those gone now.
            var found = new List<(InstalledApp App, List<Leftover> Items)>();
            foreach (var record in remembered)
            {
                try
                {
                    // A restored item must still exist and still pass the removal check for its
                    // app.
                    var items = record.Items
                        .Where(i => !Leftovers.IsGone(i) && Leftovers.MayRemove(i, record.App)).ToList();
                    if (items.Count > 0) found.Add((record.App, items));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                { ErrorLog.Write(ex); }
            }
            // A failure on one app is logged and the rest are still searched.
            foreach (var app in gone)
            {
                // The clue for finding them (the ProgID, the AppUserModelID) was
                // recorded before the app was removed and outlives it.
                try
                {
                    var items = Leftovers.Find(app);
                    if (items is { Count: > 0 }) found.Add((app, items));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { ErrorLog.Write(ex); }
            }

            // Results go back to the UI thread because leftoverGroups is changed there.
            Dispatcher.UIThread.Post(() =>
            {
                // Checked again because a group for the same app may have been added while this
                // ran.
                foreach (var (app, items) in found)
                    if (!leftoverGroups.Any(g => g.App.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase)))
                        AddLeftoverGroup(app, items);
                Remember();
                NotifyUninstaller();   // the app moved from removed to leftover
            });
        });
    }

    /// <summary>Writes the groups still worth looking for back to memory (on the UI thread).</summary>
    private void Remember()
    {
        var memory = this.memory;
        if (memory is null || Demo.Active) return;
        // Every row is saved, ticked or not.
        memory.Leftovers = leftoverGroups.Select(g => new UninstallerMemory.LeftoverRecord
        {
            App = g.App,
            Items = g.Items.Select(i => i.Item).ToList(),
        }).ToList();
        memory.Save();
    }
}
