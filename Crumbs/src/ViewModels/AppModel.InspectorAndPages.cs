/*
 * Builds the display values for the inspector side panel and for the cleanup, apps, startup and
 * Windows pages. It reads them from the latest scan result, the live monitor readings and the
 * health data. Almost every property rebuilds its list or text with LINQ on each read, so bindings
 * see the current state of those sources. The few commands change expansion, sorting, page or
 * confirmation state. The clean button checks for the Recycle Bin first, and only then hands Clean
 * a fresh copy of the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Theme;
using FluentIcons.Common;
using WinReg = Microsoft.Win32.Registry;
using Page = Crumbs.Core.Page;

namespace Crumbs.ViewModels
{
    public sealed partial class AppModel : ObservableObject
    {
        // The inspector only ever shows one panel at a time.
        public bool InspectorOpen => Inspector != InspectorKind.None;
        public bool IsScoreInspector => Inspector == InspectorKind.Score;
        public bool IsProcessorInspector => Inspector == InspectorKind.Processor;
        public bool IsMemoryInspector => Inspector == InspectorKind.Memory;
        public bool IsStorageInspector => Inspector == InspectorKind.Storage;

        /// <summary>
        /// Any kind other than Score, Processor or Memory, including None, falls through to the
        /// "Storage" title.
        /// </summary>
        public string InspectorTitle => Inspector switch
        {
            InspectorKind.Score => "Health score",
            InspectorKind.Processor => "Processor",
            InspectorKind.Memory => "Memory",
            _ => "Storage",
        };

        /// <summary>
        /// Maps the 0–100 score onto a gauge fraction, so 85 gives 0.85; before the first scan the
        /// gauge stays empty at 0.
        /// </summary>
        public double InspectorScoreFraction { get { if (!HasScanned) return 0; return Score / 100.0; } }

        public List<DateTime> StrainDates { get {
            // Memory event dates come first, then app event dates; the list is neither sorted nor
            // de-duplicated.
            return Result.MemoryEvents.Select(e => e.Date).Concat(Result.AppEvents.Select(e => e.Date)).ToList();
        } }

        public List<InfoRow> ThisPcRows
        {
            get
            {
                var s = Result.Snapshot;
                var os = Health.Windows;
                // Each field whose value is still empty or zero shows "…" as a placeholder until
                // the snapshot fills it.
                var rows = new List<InfoRow>
                {
                    new("Model", s.Model.Length == 0 ? "…" : s.Model),
                    new("Processor", s.CpuName.Length == 0 ? "…" : CleanCpu(s.CpuName)),
                    new("Memory", s.RamBytes == 0 ? "…" : Fmt.Bytes(s.RamBytes)),
                    new("Windows", os == null ? "…" : $"{os.Name.Replace("Windows ", "")} {os.Version}".Trim()),
                };
                // Uptime is only meaningful once the boot time is known, so the row waits on
                // BootTime rather than on Uptime itself.
                rows.Add(new("Up for", s.BootTime == null ? "…" : Fmt.Duration(s.Uptime)));
                var batt = Health.Battery;
                // The battery row appears only when battery data exists; an unknown health shows
                // "–" and unknown cycles are left out, so 87 and 312 give "87% · 312 cycles".
                if (batt != null) rows.Add(new("Battery", $"{(batt.HealthPercent is int h ? $"{h}%" : "–")}{(batt.Cycles is int c ? $" · {c} cycles" : "")}"));
                var drv = Health.Drive;
                // Wear is reported only for a healthy drive; an unhealthy one just reads "Needs
                // attention".
                if (drv != null) rows.Add(new("Drive", drv.IsHealthy ? $"Healthy{(drv.WearPercent is int w ? $" · {w}% worn" : "")}" : "Needs attention"));
                return rows;
            }
        }

        /// <summary>Drops the clock speed and trademark marks the marketing name carries.</summary>
        private static string CleanCpu(string name)
        {
            // For example, "Intel(R) Core(TM) i7-8650U CPU @ 1.90GHz" loses the marks, then "
            // CPU", then everything from " @", leaving "Intel Core i7-8650U"; the double-space
            // pass collapses the gaps the removals leave.
            return name.Replace("(R)", "").Replace("(TM)", "")
                .Replace(" CPU", "").Split(" @")[0].Replace("  ", " ").Trim();
        }
        /// <summary>
        /// Only findings that cost score points are listed; the last argument is false for the
        /// first row and true for every later one.
        /// </summary>
        public List<ActionRow> PenaltyRows => AllFindings.Where(f => f.ScorePenalty > 0).Select((f, i) => new ActionRow(f, this, i > 0)).ToList();
        public bool NoPenalties => PenaltyRows.Count == 0;

        // Processor detail

        public string InspectorCpu => Monitor.CpuPercent;
        /// <summary>
        /// Environment.ProcessorCount reports logical processors, so hyper-threaded cores count
        /// twice.
        /// </summary>
        public string InspectorCores => $"in use · {Environment.ProcessorCount} cores";

        // Memory detail

        public string InspectorMemory => Monitor.MemoryGB;
        /// <summary>
        /// Divides by 2^30 and rounds to whole gigabytes, so 17179869184 bytes shows "of 16 GB
        /// used".
        /// </summary>
        public string InspectorMemoryTotal => $"of {Monitor.Stats.MemoryTotal / 1073741824.0:0} GB used";

        /// <summary>
        /// Levels 2 and 3 read as elevated, 4 and above as high, and anything else, including 0, 1
        /// or negative values, as normal.
        /// </summary>
        public string PressureText => Monitor.Stats.PressureLevel switch
        {
            2 or 3 => "Elevated: Windows is juggling memory",
            >= 4 => "High: your PC is short on memory",
            _ => "Normal: plenty of memory available",
        };

        /// <summary>
        /// A new brush is created on every read, coloured from the same pressure level as the text.
        /// </summary>
        public IBrush PressureBrush => new SolidColorBrush(T.PressureColor(Monitor.Stats.PressureLevel));

        // Paging file. Usage without committed demand is not memory pressure.

        public bool HasPagefile => Result.Snapshot.PagefileUsed > 0;
        /// <summary>
        /// Formats the paging-file bytes from the scan snapshot, not from live monitor readings.
        /// </summary>
        public string PagefileText => Fmt.Bytes(Result.Snapshot.PagefileUsed);

        // ---- Memory audit --------------------------------------------------

        private List<ProcessRow> TopProcesses(bool byCpu) =>
             Result.Processes.Where(g => !g.IsSystem && !Diagnosis.IsCrumbs(g))
                .OrderByDescending(g => byCpu ? g.Cpu : g.MemoryBytes).Take(8)
                .Select(g => new ProcessRow(g.Name, g.ExePath,
                    byCpu ? $"{(int)Math.Round(g.Cpu)}%" : Fmt.Bytes(g.MemoryBytes), g.HasWindow,
                    new RelayCommand(() => Quit(g))))
                .ToList();

        /// <summary>
        /// Both lists skip system processes and any group Diagnosis.IsCrumbs matches, keep the top
        /// eight, and give each row its own command that calls Quit on that group.
        /// </summary>
        public List<ProcessRow> BusiestProcesses => TopProcesses(true);
        public List<ProcessRow> BiggestProcesses => TopProcesses(false);

        public string StorageFreeOf => "free of " + Fmt.Bytes(Result.Snapshot.DiskTotal);

        public bool HasJunk => StorageParts.Reclaimable > 0;
        public string ReviewJunkText => "Review " + Fmt.Bytes(StorageParts.Reclaimable) + " of junk";

        [RelayCommand]
        private void ReviewJunk() => Page = Page.Cleanup;

        // ---- Cleanup -------------------------------------------------------

        [RelayCommand]
        private void ToggleExpand(string id)
        {
            // Remove reports whether the id was present; when it was not, the id is added, so each
            // call flips that category's expansion.
            if (!expanded.Remove(id)) expanded.Add(id);
            // The rows are rebuilt from scratch, so the change must be announced for the view to
            // pick up the new expanded flag.
            OnPropertyChanged(nameof(CategoryRows));
        }

        public List<CategoryRow> CategoryRows => Result.Cleanup.Select(c => new CategoryRow(c, this, expanded.Contains(c.Id))).ToList();

        public bool ShowNothingToClean { get { return HasScanned && Result.Cleanup.Count == 0; } }
        public bool CleanupHasCategories => Result.Cleanup.Count > 0;
        /// <summary>
        /// A slice is drawn at full opacity when any of its items is selected and dimmed to 0.2
        /// otherwise.
        /// </summary>
        public List<DonutSlice> CleanupSlices => Result.Cleanup.Select(c =>
            new DonutSlice(c.Id, c.Bytes, T.Category(c.Id),
                c.Items.Any(i => SelectedClean.Contains(i.Id)) ? 1.0 : 0.2, true)).ToList();

        public bool NothingSelected => SelectedClean.Count == 0;
        public string SelectedBytesText => Fmt.Bytes(SelectedCleanBytes);
        public double SelectedBytesValue => SelectedCleanBytes;
        /// <summary>
        /// Totals every category found, regardless of what is selected.
        /// </summary>
        public string FoundText => Fmt.Bytes(Result.Cleanup.Sum(c => c.Bytes));

        public List<CleanLegendRow> CleanupLegend =>
            Result.Cleanup.Select(c => new CleanLegendRow(c.Name, T.Category(c.Id),
                c.Items.Any(i => SelectedClean.Contains(i.Id)), Fmt.Bytes(c.Bytes))).ToList();

        /// <summary>"Closes and reopens X" names the apps the cleanup closes.</summary>
        public string ClosesAndReopens => "Closes and reopens " + string.Join(", ", AppsToClose);
        public bool ShowClosesAndReopens => AppsToClose.Count > 0;
        /// <summary>
        /// The tabs note appears only when tab restoring is off and one of the apps to close looks
        /// like a browser.
        /// </summary>
        public bool ShowTabsNote => Settings.RestoreBrowserTabs
            ? false
            : AppsToClose.Any(IsBrowserName);

        /// <summary>
        /// Plain case-sensitive substring checks on the display name.
        /// </summary>
        private static bool IsBrowserName(string n) =>
            n.Contains("Chrome") || n.Contains("Edge") || n.Contains("Brave") || n.Contains("Vivaldi") || n.Contains("Opera") || n.Contains("Firefox");

        public string CleanButtonText => NothingSelected ? "Clean" : "Clean " + Fmt.Bytes(SelectedCleanBytes);
        public bool CanClean => !NothingSelected && CanAct;

        /// <summary>The subtle card above the clean button: what the last cleanup did
        /// and how to reverse it. Hidden during a run and when there is nothing
        /// to reverse.</summary>
        public bool ShowUndoCard => Report is { CanUndo: true } && Phase == null;
        /// <summary>
        /// A cleanup that recycled files reports the freed bytes; otherwise its undo is taken to
        /// cover only removed startup entries.
        /// </summary>
        public string UndoCardText => Report is { Recycled.Count: > 0 } r
            ? "Last cleanup moved " + Fmt.Bytes(r.Freed) + " to the Recycle Bin"
            : "Last cleanup removed broken startup entries";

        /// <summary>
        /// Finds the category whose id is "trash" and checks whether any of its items are selected.
        /// </summary>
        private bool RecycleBinSelected => Result.Cleanup.FirstOrDefault(c => c.Id == "trash") is { } t
            && t.Items.Any(i => SelectedClean.Contains(i.Id));

        [RelayCommand]
        private void CleanClicked()
        {
            // Emptying the Recycle Bin first raises a confirmation, and ConfirmClean finishes the
            // job; demo mode skips the prompt. ToHashSet hands Clean a separate copy of the
            // selection.
            if (RecycleBinSelected && !Demo.Active) { ConfirmEmptyBin = true; return; }
            Clean(SelectedClean.ToHashSet(), null, null);
        }

        [RelayCommand]
        private void ConfirmClean()
        {
            ConfirmEmptyBin = false;
            Clean(SelectedClean.ToHashSet(), null, null);
        }

        [RelayCommand]
        private void CancelConfirm() => ConfirmEmptyBin = false;

        // ---- Apps ------------------------------------------------------------

        private void AppsChanged()
        {
            // Every app-page property derived from AllApps is listed here, so a new one must be
            // added or its view will go stale.
            foreach (var p in new[] { nameof(AppsChartTitle), nameof(AppsChart), nameof(AppsChartHeight), nameof(AppsChartShare), nameof(OpenAppRows), nameof(BackgroundAppRows), nameof(OpenAppsLabel), nameof(HasBackgroundApps) })
                OnPropertyChanged(p);
            Changed?.Invoke();
        }

        /// <summary>
        /// Any value other than "memory" sorts by processor use.
        /// </summary>
        [RelayCommand]
        private void SortApps(string by) { AppsByMemory = by == "memory"; }

        /// <summary>
        /// System processes are included only when ShowSystemProcesses is on; the sort key follows
        /// AppsByMemory.
        /// </summary>
        private List<ProcessGroup> AllApps => Result.Processes
            .Where(g => (ShowSystemProcesses || !g.IsSystem) && !Diagnosis.IsCrumbs(g))
            .OrderByDescending(g => AppsByMemory ? g.MemoryBytes : g.Cpu).ToList();

        public string AppsChartTitle => AppsByMemory ? "Top memory users" : "Top processor users";
        public List<BarRow> AppsChart => AllApps.Take(6).Select(g =>
            new BarRow(g.Name, AppsByMemory ? g.MemoryBytes : g.Cpu,
                AppsByMemory ? Fmt.Bytes(g.MemoryBytes) : $"{(int)Math.Round(g.Cpu)}%")).ToList();
        /// <summary>
        /// Allows 30 units per bar with room for at least one, so four bars give 120 and an empty
        /// chart gives 30.
        /// </summary>
        public double AppsChartHeight => Math.Max(AppsChart.Count, 1) * 30;
        /// <summary>
        /// Sums the same six apps the chart shows against total RAM; 4 GB of 16 GB gives "25% of
        /// memory". The cast truncates, and Math.Max keeps a zero RAM reading from dividing by
        /// zero. In processor mode the text is empty.
        /// </summary>
        public string AppsChartShare => AppsByMemory
            ? $"{(int)(AllApps.Take(6).Sum(g => (double)g.MemoryBytes) / Math.Max(Result.Snapshot.RamBytes, 1UL) * 100)}% of memory"
            : "";

        public List<AppRow> OpenAppRows => AppRows(AllApps.Where(g => g.HasWindow).ToList());
        /// <summary>
        /// Background processes are capped at 30 rows; open apps are not capped.
        /// </summary>
        public List<AppRow> BackgroundAppRows => AppRows(AllApps.Where(g => !g.HasWindow).Take(30).ToList());
        /// <summary>
        /// Each row gets the total RAM for share calculations and a flag that is false only for the
        /// first row.
        /// </summary>
        private List<AppRow> AppRows(List<ProcessGroup> l) => l.Select((g, i) => new AppRow(g, this, Result.Snapshot.RamBytes, i > 0)).ToList();
        public string OpenAppsLabel => $"Open apps · {OpenAppRows.Count}";
        public bool HasBackgroundApps => BackgroundAppRows.Count > 0;

        // ---- Startup ---------------------------------------------------------

        private List<StartupItem> BrokenMine => Result.Startup.Where(s => s.TargetMissing && s.IsUserScope).ToList();
        private List<StartupItem> BrokenSystem => Result.Startup.Where(s => s.TargetMissing && !s.IsUserScope).ToList();
        private List<StartupItem> WorkingItems => Result.Startup.Where(s => !s.TargetMissing).ToList();

        public string StartupCount => Result.Startup.Count.ToString();
        public string StartupAtLogin => WorkingItems.Count(s => s.Enabled).ToString();
        /// <summary>
        /// Broken means the target is missing, counted across both user and system scopes.
        /// </summary>
        public string StartupBroken => (BrokenMine.Count + BrokenSystem.Count).ToString();
        public Color StartupBrokenColor => BrokenMine.Count + BrokenSystem.Count > 0 ? T.Accent : T.Good;

        public bool HasBrokenMine => BrokenMine.Count > 0;
        public bool HasBrokenSystem => BrokenSystem.Count > 0;
        public bool HasWorking => WorkingItems.Count > 0;
        public string BrokenTitle => $"{BrokenMine.Count} broken item{Fmt.S(BrokenMine.Count)}";

        public List<StartupRow> BrokenMineRows => StartupRows(BrokenMine);
        public List<StartupRow> BrokenSystemRows => StartupRows(BrokenSystem);
        public List<StartupRow> WorkingRows => StartupRows(WorkingItems);

        private List<StartupRow> StartupRows(List<StartupItem> items)
        {
            // Duplicates are judged within the given list only, so a name repeated across the
            // broken and working lists is not flagged.
            var dupes = items.GroupBy(i => i.DisplayName).Where(g => g.Count() > 1).Select(g => g.Key)
                .ToHashSet();
            return items.Select((s, i) => new StartupRow(s, this, dupes.Contains(s.DisplayName), i > 0)).ToList();
        }

        /// <summary>
        /// Only broken user-scope entries are removed; broken system entries are left as they are.
        /// </summary>
        [RelayCommand]
        private void RemoveBrokenStartup() => RemoveStartup(BrokenMine);

        // ---- Windows ---------------------------------------------------------

        public string WindowsTitle { get { var os = Health.Windows; return os == null ? "Windows" : $"{os.Name} {os.Version}".Trim(); } }

        /// <summary>Windows always offers something (defender definitions alone), so
        /// the update rows key off two flags: still checking, or nothing found.</summary>
        public bool CheckingWindows => Health.CheckingSystemUpdates && Health.Windows?.WindowsUpdate == null;
        /// <summary>
        /// Once an update is known it shows even while the check is still running, because
        /// CheckingWindows turns false as soon as WindowsUpdate is set.
        /// </summary>
        public bool HasWindowsUpdate => !CheckingWindows && Health.Windows?.WindowsUpdate != null;
        /// <summary>
        /// Up to date needs Windows data present, the check available and no update; with no
        /// Windows data at all, none of the three states is true.
        /// </summary>
        public bool WindowsUpToDate => !CheckingWindows && Health.Windows is { CheckUnavailable: false, WindowsUpdate: null };
        public bool WindowsCheckUnavailable => !CheckingWindows && Health.Windows is { CheckUnavailable: true };

        public string WindowsUpdateText
        {
            get
            {
                var u = Health.Windows?.WindowsUpdate;
                // The size suffix is added only when the reported size is above zero.
                return u == null ? "" : $"{UpdateName(u)} is ready" + (u.SizeBytes > 0 ? $" · {Fmt.Bytes(u.SizeBytes)}" : "");
            }
        }
        public string WindowsBuild { get { var o = Health.Windows; return o is { Build.Length: > 0 } ? $"Build {o.Build}" : ""; } }

        /// <summary>
        /// Falls back to an empty list when no Windows data exists, so the counts below never see
        /// null.
        /// </summary>
        private List<WindowsUpdateItem> OtherUpdates => Health.Windows?.Updates.Where(u => !u.IsWindows).ToList() ?? new();
        public bool HasOtherUpdates => OtherUpdates.Count > 0;

        public string OtherUpdatesText => $"{OtherUpdates.Count} other update{Fmt.S(OtherUpdates.Count)}: " +
                                          string.Join(", ", OtherUpdates.Select(u => ShortTitle(u.Title)));

        /// <summary>
        /// "Foo Driver - 1.2.3" becomes "Foo Driver"; a title without " - " longer than 48
        /// characters is cut to 48 and given an ellipsis.
        /// </summary>
        private static string ShortTitle(string t) =>
            t.Contains(" - ") ? t.Split(" - ")[0] : (t.Length > 48 ? t[..48] + "…" : t);

        /// <summary>
        /// Shows at most one decimal, so 6.0 reads "Stability 6 of 10" and 6.84 reads "6.8".
        /// </summary>
        public string ReliabilityText => Health.ReliabilityIndex is { } n ? $"Stability {n:0.#} of 10" : "";
        /// <summary>
        /// An index of 7 or more is good, 4 up to 7 neutral, and anything lower or missing gets the
        /// caution colour.
        /// </summary>
        private Color ReliabilityColor =>
            Health.ReliabilityIndex is { } n && n >= 7 ? T.Good : Health.ReliabilityIndex is { } m && m >= 4 ? T.Neutral : T.Caution;
        }
}
