/*
 * Turns the latest scan Result, the History store and the live Monitor buffers into the text,
 * colours, rows and chart data behind the overview, sidebar, summary cards, activity chart and
 * storage donut. Nearly every member is a computed property that re-reads its sources on each get,
 * so values are only as fresh as the last change notification raised for them. The activity series
 * is the exception: it is cached in activityCache until SetRange or a live tick clears it.
 * SetRange and OnLiveTick raise the notifications that make bound views re-read, and they share
 * the activityRange, rangeChosen and activityCache fields.
 */
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Theme;

namespace Crumbs.ViewModels;

public sealed partial class AppModel : ObservableObject
{
    /// <summary>
    /// Recomputed from the current clock on every read, so the seven-day window slides forward as
    /// the app stays open.
    /// </summary>
    private static DateTime WeekAgo => DateTime.Now.AddDays(-7);
    public string WeekFreed => Fmt.Bytes(History.FreedSince(WeekAgo));
    public string WeekFreedLabel => History.FreedSince(WeekAgo) > 0 ? "cleaned this week" : "nothing cleaned this week";
    /// <summary>
    /// Counts app and memory events dated within the last seven days; the two lists are summed, so
    /// a day with one of each counts as two.
    /// </summary>
    public int WeekProblems =>
        Result.AppEvents.Count(e => e.Date >= WeekAgo) + Result.MemoryEvents.Count(e => e.Date >= WeekAgo);
    public string WeekProblemsText => WeekProblems.ToString();
    /// <summary>
    /// Only exactly one problem takes the singular; zero uses the plural wording.
    /// </summary>
    public string WeekProblemsLabel => WeekProblems == 1 ? "crash or memory alert" : "crashes and memory alerts";
    /// <summary>How the score has moved over the week. Says so plainly when there is no scan from a
    /// week ago, or none at all.</summary>
    public string WeekScoreText
    {
        get
        {
            if (!HasScanned) return "–";
            var old = History.ScanOlderThan(TimeSpan.FromDays(7));
            // With no scan at least seven days old there is nothing to subtract, so the current
            // score is shown as it stands; WeekScoreLabel tests the same two conditions so its
            // wording matches.
            if (old == null) return Score.ToString();
            var delta = Score - old.Score;
            // For example, score 72 against an old 68 gives "+4", 65 against 70 gives "-5" (the
            // sign comes from the negative number itself), and an equal score gives "±0".
            return delta > 0 ? $"+{delta}" : delta == 0 ? "±0" : $"{delta}";
        }
    }
    /// <summary>
    /// Must keep the same conditions as WeekScoreText, or the label would call a raw score a
    /// change.
    /// </summary>
    public string WeekScoreLabel =>
        HasScanned && History.ScanOlderThan(TimeSpan.FromDays(7)) != null ? "health score change" : "health score";

    /// <summary>
    /// The plain-English version of the week.
    /// </summary>
    public (string Title, string Message) WeeklySummaryText(StartupSpeedInfo startup = null)
    {
        // The cutoff is taken once so the freed-bytes total and the event count use the same
        // instant, unlike the WeekAgo-based properties.
        var now = DateTime.Now;
        var since = now.AddDays(-7);
        var freed = History.FreedSince(since);
        int problems = Result.AppEvents.Count(e => e.Date >= since) + Result.MemoryEvents.Count(e => e.Date >= since);

        // The first two facts are always present; "?? """ only guards against Fmt.Plural returning
        // null.
        var facts = new List<string>
        {
            freed > 0 ? Fmt.Bytes(freed) + " cleaned" : "Nothing cleaned",
            problems == 0 ? "no crashes or memory alerts"
                          : Fmt.Plural(problems, "crash or memory alert", "crashes or memory alerts") ?? ""
        };

        // The health delta, only when there is a scan a week old to subtract.
        if (HasScanned)
        {
            var old = History.ScanOlderThan(TimeSpan.FromDays(7));
            if (old != null)
            {
                // For example, score 80 against an old 86 yields "health down 6 to 80".
                int change = Score - old.Score;
                facts.Add(change == 0 ? $"health steady at {Score}"
                                      : change > 0 ? $"health up {change} to {Score}" : $"health down {-change} to {Score}");
            }
        }

        // Only a real change is worth saying.
        if (startup?.ChangeSeconds is double d && Math.Abs(d) >= 1)
            facts.Add(d > 0 ? $"starting up {d:0.#} s slower" : $"starting up {-d:0.#} s quicker");

        // Facts are joined with commas and closed with a full stop, e.g. "Nothing cleaned, no
        // crashes or memory alerts." A startup change is added only when its size is at least one
        // second, so -0.6 is left out and -2.5 reads "starting up 2.5 s quicker".
        return ("Your week with Crumbs", string.Join(", ", facts) + ".");
    }
    /// <summary>
    /// Rebuilt on every read from the simple or full page list; each row is marked as checking
    /// until the first scan, as selected when it is the current Page, and carries GoCommand.
    /// </summary>
    public List<SidebarRow> SidebarRows =>
        (IsSimple ? Pages.Simple : Pages.All).Select(p => new SidebarRow(
            p, p.ToString(), Pages.Icon(p), Status(p),
            Checking: !HasScanned, Attention(p), Selected: Page == p, GoCommand)).ToList();

    public double SidebarRowMax => IsSimple ? 92 : 78;

    /// <summary>A plain-English status under each tab's name.</summary>
    private string Status(Page p)
    {
        // Before the first scan every tab reads "Checking…", whatever the page.
        if (!HasScanned) return "Checking…";
        var r = Result;
        switch (p)
        {
            // ShowScore can still be false after a scan, in which case this tab keeps saying
            // "Checking…".
            case Page.Overview: return ShowScore ? $"Health {Score} · {T.Status(Score)}" : "Checking…";
            case Page.Cleanup: return r.DefaultCleanBytes > 0 ? Fmt.Bytes(r.DefaultCleanBytes) + " to clean" : "Nothing to clean";
            case Page.Apps:
                // The heaviest process by memory, leaving out system processes and Crumbs itself;
                // MaxBy gives null when none remain.
                var top = r.Processes.Where(g => !g.IsSystem && !Diagnosis.IsCrumbs(g)).MaxBy(g => g.MemoryBytes);
                return top != null ? "Top: " + top.Name : "Nothing heavy running";
            case Page.Uninstaller:
                // The installed-apps list loads on its own, so this tab waits for installedLoaded
                // even after a scan.
                if (!installedLoaded) return "Checking…";
                // Leftover files take priority over the installed count and the not-used count.
                if (leftoverGroups.Count > 0) return Fmt.Plural(leftoverGroups.Count, "app") + " left files behind";
                int unused = installed.Count(a => a.NotUsedLately(DateTime.Now));
                return Fmt.Plural(installed.Count, "app") + (unused > 0 ? $" · {unused} not used lately" : "");
            case Page.Startup:
                int broken = r.Startup.Count(s => s.TargetMissing);
                // For example, 12 startup items with 2 missing targets read "12 items · 2 broken".
                return $"{r.Startup.Count} items" + (broken > 0 ? $" · {broken} broken" : "");
            // A DiskTotal of zero means the disk has not been measured yet.
            case Page.Space: return r.Snapshot.DiskTotal > 0 ? Fmt.Bytes(r.Snapshot.DiskFree) + " free" : "Checking…";
            case Page.Protection: return ProtectionStatus;
            case Page.Health:
                var drive = Health.Drive;
                // The property pattern matches only a non-null drive whose IsHealthy is false; a
                // null drive falls through to the update checks.
                if (drive is { IsHealthy: false }) return "Drive needs attention";
                if (UpdateCount > 0) return $"{UpdateCount} update{Fmt.S(UpdateCount)} ready";
                return Health.CheckingSystemUpdates ? "Checking updates…" : "All up to date";
            default:
                // Every page not listed above, including any added later, falls into this
                // memory-alert status.
                int events = r.MemoryEvents.Count;
                return events > 0 ? $"{events} memory alert{Fmt.S(events)}, 30 days" : "No problems lately";
        }
    }

    /// <summary>
    /// Always false before the first scan. The Cleanup threshold is 500 × 2^20 = 524,288,000 bytes.
    /// Startup flags only broken user-scope items, even though its status text counts all broken
    /// items.
    /// </summary>
    private bool Attention(Page p)
        => HasScanned && p switch
        {
            Page.Overview => AllFindings.Any(f => f.Severity >= Severity.Warning),
            Page.Cleanup => Result.DefaultCleanBytes >= 500 * (1 << 20),
            Page.Uninstaller => leftoverGroups.Count > 0,
            Page.Startup => Result.Startup.Any(s => s.TargetMissing && s.IsUserScope),
            Page.Health => UpdateCount > 0 || Health.Drive is { IsHealthy: false },
            Page.Protection => SecurityAttention > 0 || BackupIsOld,
            _ => false,
        };

    /// <summary>
    /// A pending Windows update counts as one, however many it bundles.
    /// </summary>
    public int UpdateCount => Health.AppUpdates.Count + (Health.Windows?.WindowsUpdate != null ? 1 : 0);

    /// <summary>Ring arc as a fraction; zero while no score is shown.</summary>
    public double ScoreFraction => ShowScore ? Score / 100.0 : 0;
    public double ScoreValue => ShowScore ? Score : 0;
    /// <summary>
    /// Takes the first and second entries of T.ScoreColors for the current score, even while
    /// ShowScore is false.
    /// </summary>
    public Color ScoreColorA => T.ScoreColors(Score)[0];
    public Color ScoreColorB => T.ScoreColors(Score)[1];
    public IBrush ScoreBrush => new SolidColorBrush(ScoreColorB);

    /// <summary>
    /// The inner stop is transparent unless T.Expressive is on and a scan has finished, so the glow
    /// appears only then.
    /// </summary>
    public IBrush ScoreGlowBrush => new RadialGradientBrush
    {
        GradientStops =
        {
            new GradientStop(T.WithOpacity(ScoreColorB, T.Expressive && HasScanned ? 0.15 : 0), 0.28),
            new GradientStop(T.WithOpacity(ScoreColorB, 0), 1),
        },
    };

    public string StatusText => T.Status(Score);

    public bool ShowFixAll => FixableFindings.Any();
    public bool ShowCheckingScore => !ShowScore;

    /// <summary>
    /// The checks run in order: score hidden, then zero issues, then the issue count.
    /// </summary>
    public string Headline => !ShowScore ? "Checking your PC…"
        : Issues.Count == 0 ? "Your PC is in good shape"
        : $"{Issues.Count} thing{Fmt.S(Issues.Count)} worth a look";

    /// <summary>
    /// A running scan takes precedence, showing its stage; otherwise the Fix All text appears only
    /// when fixable findings exist.
    /// </summary>
    public string Subline => Scanning ? $"{ScanStage}…"
        : !ShowFixAll ? "Crumbs will keep an eye on things."
        : $"Fix All clears {Fmt.Bytes(Result.DefaultCleanBytes)} of caches and temporary files, and moves old installers to the Recycle Bin. Your documents and photos stay put.";

    public string TrayIssues => Issues.Count > 0 ? $"{Issues.Count} thing{Fmt.S(Issues.Count)} worth a look" : "Nothing needs fixing";
    public string TrayFixAll => Result.DefaultCleanBytes > 0 ? $"Fix All · {Fmt.Bytes(Result.DefaultCleanBytes)}" : "Fix All";

    public string StorageFree => Result.Snapshot.DiskTotal > 0 ? Fmt.Bytes(Result.Snapshot.DiskFree) : "…";
    public string UpdatesValue => UpdateCount == 0 ? "None" : UpdateCount.ToString();
    public string UpdatesLabel => UpdateCount == 1 ? "update ready" : "updates ready";

    /// <summary>
    /// Only the first four issues appear on the overview; IssueRows has the full list.
    /// </summary>
    public List<ActionRow> TopIssueRows => Rows(Issues.Take(4).ToList());
    public List<ActionRow> IssueRows => Rows(Issues);
    public bool ShowTopIssues => HasScanned && Issues.Count > 0;
    public bool ShowAllGood => HasScanned && Issues.Count == 0;
    public bool ShowSkeleton => !HasScanned;

    /// <summary>
    /// The third argument is false only for the first row and true for every row after it.
    /// </summary>
    private List<ActionRow> Rows(List<Finding> f) => f.Select((x, i) => new ActionRow(x, this, i > 0)).ToList();

    // -- Overview cards ------------------------------------------------------

    public string RecommendedSubtitle
    {
        get
        {
            long cleanup = Result.DefaultCleanBytes;
            int n = Issues.Count;
            // For example, n = 1 gives "1 item needs your attention", while n = 0 or 3 takes the
            // plural "items need".
            return $"{n} item{(n == 1 ? " needs" : "s need")} your attention"
                   + (cleanup > 0 ? " · " + Fmt.Bytes(cleanup) + " reclaimable" : "");
        }
    }

    public List<string> BackgroundChips => BackgroundActivity.Select(f => f.Title).ToList();
    public bool HasBackground => BackgroundChips.Count > 0;

    /// <summary>
    /// "…" before the first scan, and "None" for zero or a negative byte count.
    /// </summary>
    public string ReclaimableValue => !HasScanned ? "…" : Result.DefaultCleanBytes <= 0 ? "None" : Fmt.Bytes(Result.DefaultCleanBytes);
    public bool ReclaimableLoading => !HasScanned;

    /// <summary>A scan from roughly a day ago, to quote against: checking twice in one day would
    /// give a comparison with almost nothing in it.</summary>
    private ScanPoint DayOldScan => History.ScanOlderThan(TimeSpan.FromHours(20));

    /// <summary>
    /// The caption must agree with ReclaimableDelta: both depend on whether a scan at least 20
    /// hours old exists.
    /// </summary>
    public string ReclaimableCaption => DayOldScan != null ? "vs last check" : "safe to clear";

    public Delta ReclaimableDelta
    {
        get
        {
            var old = DayOldScan;
            if (old == null) return null;
            // Compares the current reclaimable bytes with the old scan's Junk. Differences under
            // 50 × 2^20 = 52,428,800 bytes give no delta. A drop (for example, 1.2 GB down to 1
            // GB) passes true then false as the two flags.
            long change = Result.DefaultCleanBytes - old.Junk;
            return Math.Abs(change) < 50 * (1 << 20) ? null
                : new Delta(Fmt.Bytes(Math.Abs(change)), change < 0, change > 0);
        }
    }

    /// <summary>The reclaimable bar's segments, as fractions then colours.</summary>
    public List<double> ReclaimableBars => Result.Cleanup.Select(c => c.Fraction).ToList();
    /// <summary>
    /// Colours are in the same order as ReclaimableBars, so the two lists pair up entry by entry.
    /// </summary>
    public List<Color> ReclaimableColors => Result.Cleanup.Select(c => T.Category(c.Id)).ToList();

    /// <summary>
    /// The day's average memory fraction is shown as a rounded percentage, e.g. 0.634 becomes "avg
    /// 63% today"; without it, the total memory is shown instead.
    /// </summary>
    public string MemoryKpiCaption =>
        History.TodayAverage is { } t ? $"avg {(int)Math.Round(t.Mem * 100)}% today" : "of " + Fmt.Bytes(Monitor.Stats.MemoryTotal);
    /// <summary>
    /// Uses the live buffer once it holds at least ten samples, and before that the last 30 stored
    /// minute points; MemorySparkCapacity switches on the same test so the two stay in step.
    /// </summary>
    public List<double> MemorySpark => Monitor.MemoryHistory.Count >= 10
        ? Monitor.MemoryHistory
        : History.Minutes.TakeLast(30).Select(p => p.Mem).ToList();
    public int MemorySparkCapacity => Monitor.MemoryHistory.Count >= 10 ? LiveMonitor.HistoryLength : 30;

    public string ProcessorKpiCaption =>
        History.TodayAverage is { } t ? $"avg {(int)Math.Round(t.Cpu * 100)}% today" : $"{Environment.ProcessorCount} cores";
    /// <summary>The Processor card's mini bars: the seven most recent samples, floored so even a
    /// quiet moment is visibly a bar taller than nothing.</summary>
    public List<double> CpuBars
    {
        get
        {
            // Pads on the left to seven values, then floors each at 0.04. For example, samples
            // [0.2, 0.01, 0.5] become [0.04, 0.04, 0.04, 0.04, 0.2, 0.04, 0.5].
            var recent = Monitor.CpuHistory.TakeLast(7).ToList();
            var bars = Enumerable.Repeat(0.0, 7 - recent.Count).Concat(recent);
            return bars.Select(v => Math.Max(v, 0.04)).ToList();
        }
    }

    /// <summary>
    /// Six days, not seven, so this can find a scan where WeekScoreText's seven-day lookup does
    /// not.
    /// </summary>
    private ScanPoint WeekOldScan => History.ScanOlderThan(TimeSpan.FromDays(6));

    public string StorageCaption =>
        Result.Snapshot.DiskTotal == 0 ? "checking…"
        : WeekOldScan != null ? "vs last week"
        : "of " + Fmt.Bytes(Result.Snapshot.DiskTotal);

    /// <summary>
    /// For example, 200 free of 500 gives 0.6; an unmeasured disk gives 0.
    /// </summary>
    public double StorageUsedFraction =>
        Result.Snapshot.DiskTotal > 0 ? 1 - (double)Result.Snapshot.DiskFree / Result.Snapshot.DiskTotal : 0;

    public Delta StorageDelta
    {
        get
        {
            var week = WeekOldScan;
            if (week == null) return null;
            long freed = Result.Snapshot.DiskFree - week.DiskFree;
            // Free space must change by at least 500 × 2^20 bytes to show a delta; more free space
            // sets both flags true.
            return Math.Abs(freed) < 500 * (1 << 20) ? null : new Delta(Fmt.Bytes(Math.Abs(freed)), freed > 0, freed > 0);
        }
    }

    public string ScoreSummary
    {
        get
        {
            if (!ShowScore) return "Checking memory, storage, startup items and recent crash reports…";
            int s = Score;
            // Three bands: 85 and above, 65 to 84, and below 65.
            string lead = s >= 85 ? "Your PC is in good shape." : s >= 65 ? "Your PC is doing fine, with a few things worth a look." : "Your PC needs some attention.";
            int lifted = ScoreAfterFixAll;
            // When Fix All would not raise the score above the current one, the summary says
            // nothing needs cleaning, whatever the byte count.
            return lifted <= s
                ? lead + " Nothing needs cleaning right now."
                : $"{lead} Fix All clears {Fmt.Bytes(Result.DefaultCleanBytes)} of temporary files and would bring your score to {lifted}.";
        }
    }

    // -- Activity ------------------------------------------------------------

    /// <summary>
    /// The card opens on the last hour until the user has picked a range or the day's history
    /// has a few points of its own.
    /// </summary>
    public HistoryStore.Range ActivityRange
        => !rangeChosen && History.Series(HistoryStore.Range.Day).Count < 3 ? HistoryStore.Range.Hour : activityRange;

    /// <summary>
    /// Setting rangeChosen stops ActivityRange from falling back to the hour view. Clearing the
    /// cache makes ActivityPoints rebuild on its next read, and the notifications tell bound views
    /// to re-read.
    /// </summary>
    [RelayCommand]
    private void SetRange(HistoryStore.Range r)
    {
        activityRange = r;
        rangeChosen = true;
        activityCache = null;
        OnPropertyChanged(nameof(ActivityRange));
        OnPropertyChanged(nameof(ActivityPoints));
        OnPropertyChanged(nameof(ShowActivityPlaceholder));
        OnPropertyChanged(nameof(ShowActivityPlot));
    }

    /// <summary>
    /// The series is built once and reused until SetRange or a live tick in LiveHour mode sets the
    /// cache back to null.
    /// </summary>
    public List<UsagePoint> ActivityPoints => activityCache ??= ActivitySeries();

    private List<UsagePoint> ActivitySeries()
    {
        var saved = History.Series(ActivityRange);
        // A fresh install has none of its own - borrow the live buffer rather than show nothing.
        if (ActivityRange != HistoryStore.Range.Hour || saved.Count >= 3) return saved;
        // Live points are spaced two seconds apart, ending at now; with n = 3 they are stamped
        // now-4 s, now-2 s and now. Memory is taken as 0 where its buffer is shorter than the CPU
        // one.
        var now = DateTime.Now;
        int n = Monitor.CpuHistory.Count;
        return Enumerable.Range(0, n).Select(i => new UsagePoint(
            now.AddSeconds(-(n - 1 - i) * 2),
            Monitor.CpuHistory[i],
            i < Monitor.MemoryHistory.Count ? Monitor.MemoryHistory[i] : 0)).ToList();
    }

    /// <summary>
    /// Fewer than two points cannot draw a line, so the placeholder shows instead.
    /// </summary>
    public bool ShowActivityPlaceholder => ActivityPoints.Count < 2;
    public bool ShowActivityPlot => !ShowActivityPlaceholder;

    /// <summary>
    /// Only the last-hour range, while it has no saved history of its own, moves on live ticks.
    /// </summary>
    private bool LiveHour => ActivityRange == HistoryStore.Range.Hour
        && History.Series(HistoryStore.Range.Hour).Count < 3;

    private void OnLiveTick()
    {
        // The cards read the monitor's own buffer, so they need nothing fetched - only re-reading.
        OnPropertyChanged(nameof(MemorySpark));
        OnPropertyChanged(nameof(MemorySparkCapacity));
        OnPropertyChanged(nameof(CpuBars));
        OnPropertyChanged(nameof(InspectorCpu));
        OnPropertyChanged(nameof(InspectorMemory));
        OnPropertyChanged(nameof(PressureText));
        OnPropertyChanged(nameof(PressureBrush));
        // Outside LiveHour the saved series stays cached, so ticks do not rebuild it.
        if (LiveHour)
        {
            activityCache = null;
            OnPropertyChanged(nameof(ActivityPoints));
            OnPropertyChanged(nameof(ShowActivityPlaceholder));
            OnPropertyChanged(nameof(ShowActivityPlot));
        }
    }

    // -- Storage -------------------------------------------------------------

    private (double Used, double Apps, double Reclaimable) StorageParts
    {
        get
        {
            // Each part is capped by the one before it. For example, total 500, free 200, apps 180
            // and cleanable 150 give used 300, apps 180 and reclaimable 120, because only 120 is
            // left after apps.
            var s = Result.Snapshot;
            double used = Math.Max(s.DiskTotal - s.DiskFree, 0);
            double apps = Math.Min(s.AppsBytes, used);
            double reclaimable = Math.Min(Result.DefaultCleanBytes, Math.Max(used - apps, 0));
            return (used, apps, reclaimable);
        }
    }

    public bool StorageKnown => Result.Snapshot.DiskTotal > 0;
    public string StorageUsed => Fmt.Bytes(StorageParts.Used);
    /// <summary>The donut's centre line: the total beneath the used figure.</summary>
    public string StorageUsedOf => StorageKnown ? "used of " + Fmt.Bytes(Result.Snapshot.DiskTotal) : " ";

    /// <summary>
    /// System and files is what is left once the other slices are taken off the total used.
    /// </summary>
    private List<(string Name, double Value, Color C)> StorageSlicesRaw
    {
        get
        {
            var (used, apps, reclaimable) = StorageParts;
            // Whatever is used but is neither apps nor reclaimable; with total 500, free 200, apps
            // 180 and cleanable 50, this comes to 70.
            var systemFiles = Math.Max(used - apps - reclaimable, 0);
            var free = (double)Result.Snapshot.DiskFree;
            return new()
            {
                ("Apps", apps, T.Info),
                ("Reclaimable", reclaimable, T.Accent),
                ("System & files", systemFiles, T.Hex(0x6E6E76)),
                ("Free", free, T.Ink(0.07)),
            };
        }
    }

    public List<DonutSlice> StorageSlices =>
        StorageSlicesRaw.Select(s => new DonutSlice(s.Name, s.Value, s.C)).ToList();

    public List<LegendRow> StorageLegend
    {
        get
        {
            // Flooring the total at 1 avoids division by zero on an unmeasured disk. Each
            // percentage is rounded on its own, so the four may not add up to exactly 100. Free
            // gets its own legend colour, different from its slice colour.
            double total = Math.Max(Result.Snapshot.DiskTotal, 1);
            return StorageSlicesRaw.Select(s => new LegendRow(s.Name,
                s.Name == "Free" ? T.Ink(0.25) : s.C,
                $"{(int)Math.Round(s.Value / total * 100)}%", Fmt.Bytes(s.Value))).ToList();
        }
    }

    /// <summary>
    /// Unlike the donut, the bar has no Free segment, and its system segment uses T.Neutral rather
    /// than the slice colour.
    /// </summary>
    public List<BarSegment> StorageSegments
    {
        get
        {
            var (used, apps, reclaimable) = StorageParts;
            return
            [
                new("Apps", apps, T.Info),
                new("Reclaimable", reclaimable, T.Accent),
                new("System & files", Math.Max(used - apps - reclaimable, 0), T.Neutral),
            ];
        }
    }

    /// <summary>
    /// Floored at 1, matching the legend's divisor, so an unmeasured disk never gives a zero total.
    /// </summary>
    public double StorageTotal => Math.Max(Result.Snapshot.DiskTotal, 1);
}
