/*
 * Runs the Space page: it scans a folder into a tree of nodes for browsing, lists large or old
 * files, and finds duplicate copies. All three scans share spaceCancel, the busy flag and
 * SpaceProgress, and ScanSpace and FindDuplicates return early while the flag is set. Picks from
 * every view go into one set of paths with their sizes. RecycleSpace sends that set to the Recycle
 * Bin, then drops vanished entries from the tree, the large-old list and the duplicate groups
 * before raising their notifications. In demo mode each scan loads prepared data instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>Space: what fills a folder, large and old files, and duplicate copies. Picked items
/// only ever go to the Recycle Bin.</summary>
public sealed partial class AppModel
{
    /// <summary>
    /// spaceNode is assigned only when the scan finishes, so a cancelled or unreadable scan leaves
    /// the previous node on screen; NotifySpace runs in every case after the busy flag clears.
    /// </summary>
    public async Task ScanSpace(string root, bool rescan)
    {
        // A second call while a scan runs does nothing, so the running scan keeps its own
        // cancellation source.
        if (spaceBusy) return;

        if (Core.Demo.Active)
        {
            spaceNode = Core.Demo.Space();
            NotifySpace();
            return;
        }

        spaceCancel = new CancellationTokenSource();
        SetSpaceBusy(true);
        SpaceProgress = "Starting…";
        var progress = new Progress<Core.SpaceProgress>(p =>
            SpaceProgress = $"{p.Items:N0} files · {Fmt.Bytes(p.Bytes)} · {p.Folder}");

        try
        {
            // RescanSpace passes true here and ScanDrive passes false; the scanner decides what
            // the flag changes.
            spaceNode = await SpaceScanner.ScanAsync(root, progress, spaceCancel.Token, rescan);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is DirectoryNotFoundException or IOException or UnauthorizedAccessException)
        {
            Toast = "Crumbs couldn't read that folder.";
        }
        finally
        {
            SetSpaceBusy(false);
        }

        NotifySpace();
    }

    public void OpenSpace(SpaceNode node)
    {
        // Only a readable, real folder can be entered; links, unreadable folders and the grouped
        // other-files entry leave the view as it is.
        if (!node.IsFolder || node.IsLink || node.NoAccess || node.IsOtherFiles) return;
        spaceNode = node;
        NotifySpace();
    }

    [RelayCommand] private void SpaceUp()
    {
        // This is null both at the scan root and when nothing has been scanned, and either way the
        // view stays put.
        var parent = spaceNode?.Parent;
        if (parent is null) return;
        spaceNode = parent;
        NotifySpace();
    }

    [RelayCommand] private async Task RescanSpace()
    {
        // The folder currently shown is scanned again, not the root the first scan started from.
        if (spaceNode is not null) await ScanSpace(spaceNode.Path, true);
    }

    [RelayCommand] private async Task ScanDrive(string drive) => await ScanSpace(drive, false);

    private void NotifySpace()
    {
        // Each of these properties reads spaceNode, so all of them are raised whenever it changes.
        foreach (var p in new[] { nameof(SpaceNode), nameof(HasSpaceNode), nameof(SpaceTitle), nameof(SpaceSummary),
            nameof(SpaceCrumbs), nameof(SpaceRows), nameof(SpaceSelectedText), nameof(CanRecycleSpace) })
            OnPropertyChanged(p);
    }

    // What the page's bar says, and whether its button works.
    public string SpaceSelectedText => spacePicked.Count == 0
        ? "Move to Recycle Bin"
        : $"Move {Fmt.Plural(spacePicked.Count, "item")} ({Fmt.Bytes(spacePickedInfo.Values.Sum(v => v.size))}) to the Recycle Bin";
    public bool CanRecycleSpace => spacePicked.Count > 0;

    /// <summary>
    /// spacePicked and spacePickedInfo are kept in step by path, because the bar text sums sizes
    /// from one and counts the other. Duplicate picks pass a null node, so recycling them never
    /// detaches tree nodes.
    /// </summary>
    internal void PickSpace(string path, long bytes, SpaceNode? node, bool on)
    {
        if (on) { spacePicked.Add(path); spacePickedInfo[path] = (bytes, node); }
        else { spacePicked.Remove(path); spacePickedInfo.Remove(path); }

        OnPropertyChanged(nameof(SpaceSelectedText));
        OnPropertyChanged(nameof(CanRecycleSpace));
    }

    [RelayCommand] private async Task RecycleSpace()
    {
        if (spacePicked.Count == 0) return;

        if (Core.Demo.Active) { Toast = "Demo mode: nothing is moved."; return; }

        // Snapshots are taken before the await because both pick collections are cleared
        // afterwards.
        var paths = spacePicked.ToList();
        var nodes = paths.Select(p => spacePickedInfo[p].node).OfType<SpaceNode>().ToList();
        var result = await Task.Run(() => Actions.RecyclePicked(paths, PickedKind.SpaceItem));

        // A node is detached only when nothing exists at its path any more, so items the recycle
        // left behind stay in the tree.
        foreach (var n in nodes.Where(n => !Directory.Exists(n.Path) && !File.Exists(n.Path)))
            SpaceScanner.Detach(n);
        largeOld?.RemoveAll(f => !File.Exists(f.Path));
        // Copies that are gone leave their group, and a group with one file left is no longer a duplicate.
        if (duplicates is not null)
            duplicates = new DuplicateResult
            {
                Groups = duplicates.Groups.Select(g => new DuplicateGroup(g.Length, g.Files.Where(f => File.Exists(f.Path)).ToList()))
                                          .Where(g => g.Files.Count > 1).ToList(),
                FilesChecked = duplicates.FilesChecked,
            };
        // Picks are cleared even when some items stayed, so the user picks again deliberately.
        spacePicked.Clear();
        spacePickedInfo.Clear();

        // After a partial move the done card and the toast below can both appear.
        if (result.Recycled.Count > 0)
        {
            Report = new CleanReport { Freed = result.Freed, ItemCount = result.Recycled.Count, Recycled = result.Recycled };
            ShowDoneCard();
        }

        if (!result.Ok)
            Toast = "Some items stayed: Crumbs leaves Windows', apps' and other people's files alone.";

        NotifySpace();
        NotifyLargeOld();
        NotifyDuplicates();
    }

    [RelayCommand] private static void RevealInExplorer(string path)
    {
        try
        {
            // Explorer is started from the Windows folder with /select, which opens the item's
            // folder with the item highlighted; the process handle is disposed at once, and a
            // failure to start is ignored.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                $"/select,\"{path}\"") { UseShellExecute = false })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
    }

    // -- Large and old files ------------------------------------------------------

    public List<SpaceFileRow> LargeOldRows => (largeOld ?? []).Select(f => new SpaceFileRow(
        f.Path, f.Bytes, f.ChangedUtc,
        f.IsLarge && f.IsOld ? "Large, not changed in a year"
            : f.IsLarge ? "Over 100 MB" : "Not changed in a year", this)).ToList();

    /// <summary>
    /// Both flags are false while largeOld is null, so before the first search neither the list nor
    /// the empty message shows.
    /// </summary>
    public bool HasLargeOld => largeOld is { Count: > 0 };
    public bool NoLargeOld => largeOld is { Count: 0 };

    private void NotifyLargeOld()
    {
        OnPropertyChanged(nameof(LargeOldRows));
        OnPropertyChanged(nameof(HasLargeOld));
        OnPropertyChanged(nameof(NoLargeOld));
    }

    /// <summary>Lists files that are large or have not changed for a year. Nothing is moved
    /// until it is picked.</summary>
    private async Task FindLargeOld()
    {
        // Unlike the other scans, this one does not check the busy flag before taking spaceCancel.
        if (Core.Demo.Active)
        {
            largeOld = Core.Demo.LargeOld();
            NotifyLargeOld();
            return;
        }

        spaceCancel = new CancellationTokenSource();
        SetSpaceBusy(true);
        var progress = new Progress<Core.SpaceProgress>(p => SpaceProgress = $"{p.Items:N0} files · {p.Folder}");

        try { largeOld = await LargeOldFiles.FindAsync(progress, spaceCancel.Token); }
        catch (OperationCanceledException) { }
        finally { SetSpaceBusy(false); }

        NotifyLargeOld();
    }

    // -- Duplicates ----------------------------------------------------------------

    public List<DuplicateGroupRow> DuplicateRows =>
        (duplicates?.Groups ?? []).Take(200).Select(g => new DuplicateGroupRow(g, this)).ToList();
    /// <summary>
    /// As with the large-old flags, a null result hides both the list and the empty message.
    /// </summary>
    public bool HasDuplicates => duplicates?.Groups?.Count > 0;
    public bool NoDuplicates => duplicates?.Groups?.Count == 0;
    public string DuplicatesSummary => duplicates is null ? ""
        : $"{Fmt.Plural(duplicates.Groups.Count, "file")} with copies · {Fmt.Bytes(duplicates.ReclaimableBytes)} in extra copies";

    private void NotifyDuplicates()
    {
        foreach (var p in new[] { nameof(DuplicateRows), nameof(HasDuplicates), nameof(NoDuplicates), nameof(DuplicatesSummary) })
            OnPropertyChanged(p);
    }

    /// <summary>Finds files with identical copies and ticks the copies that can go. Needs a
    /// licence.</summary>
    [RelayCommand] private async Task FindDuplicates()
    {
        // The licence check runs before the busy check.
        if (!RequireLicense() || spaceBusy) return;

        if (Core.Demo.Active)
        {
            duplicates = Core.Demo.Duplicates();
            NotifyDuplicates();
            return;
        }

        spaceCancel = new CancellationTokenSource();
        SetSpaceBusy(true);
        // The first two stages report counts of files, while the last reports bytes done out of
        // bytes total.
        var progress = new Progress<DuplicateProgress>(p => SpaceProgress = p.Stage switch
        {
            DuplicateStage.Scan => $"Listing files… {p.Done:N0}",
            DuplicateStage.Partial => $"Comparing {p.Done:N0} of {p.Total:N0}",
            _ => $"Confirming copies… {Fmt.Bytes(p.Done)} of {Fmt.Bytes(p.Total)}",
        });

        try
        {
            // Removable copies are added to any picks already made, with no tree node attached.
            duplicates = await DuplicateFinder.FindAsync(progress, spaceCancel.Token);

            // The removable copies are ticked, so the button works straight away.
            foreach (var g in duplicates.Groups)
                foreach (var f in g.Removable) PickSpace(f.Path, f.Bytes, null, true);
        }
        catch (OperationCanceledException) { }
        finally { SetSpaceBusy(false); }

        NotifyDuplicates();
    }

    /// <summary>
    /// The node and the scanner's stored tree are released only while no scan runs; picks are kept.
    /// </summary>
    public void ReleaseSpace()
    {
        if (spaceBusy) return;
        spaceNode = null;
        SpaceScanner.Forget();
    }
}
