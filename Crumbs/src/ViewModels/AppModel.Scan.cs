namespace Crumbs.ViewModels;

using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.Theme;

/// <summary>Everything the window binds to, plus what a scan does to it.</summary>
public sealed partial class AppModel : ObservableObject
{
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void SetDensity(Density d) => Density = d;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void OpenInspector(InspectorKind k) => Inspector = k;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void CloseInspector() => Inspector = InspectorKind.None;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void OpenSettings() => ShowSettings = true;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void CloseSettings() => ShowSettings = false;

    public void Say(string message) => Toast = message;

    public bool ShowToast => Toast is not null && Phase is null;

    /// <summary>
    /// True while the scan or either update check is running.
    /// </summary>
    public bool Working => Scanning || Health.CheckingSystemUpdates || Health.CheckingAppUpdates;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void ScanAgain()
    {
        if (Scanning) return;
        // Set before Scan so ShowScore hides the current score for the whole rescan.
        replayingScore = true;
        Scan();
    }

    /// <summary>
    /// During a scan the old score stays visible, unless ScanAgain asked for it to be replayed.
    /// </summary>
    public bool ShowScore => HasScanned && (!Scanning || !replayingScore);

    /// <summary>Runs one analysis. Fires and returns; watch Scanning / HasScanned.</summary>
    public void Scan()
    {
        if (Scanning) return;

        Scanning = true;
        ScanStage = "Starting";
        // Update checks rerun in demo mode, when none has run yet, or when the last one is older
        // than UpdateCheckInterval.
        var refreshUpdates = Demo.Active ||
            Health.LastChecked is not { } last || DateTime.Now - last > UpdateCheckInterval;
        // The snapshot is taken before the Checking flags are set, so GatherHealth receives the
        // values as they stood before this scan.
        var previous = Health.Copy();
        if (refreshUpdates)
        {
            Health.CheckingSystemUpdates = true;
            Health.CheckingAppUpdates = true;
        }
        // Refresh now so the Scanning state and the checking flags show before the background work
        // starts.
        Refresh();

        // The card belongs on screen while the analysis gathers apps, drivers
        // and registry things, which takes a few seconds of its own. Read one
        // sample here, on the UI thread, instead.
        var live = Monitor.Stats.MemoryTotal > 0 ? Monitor.Stats : Backend.SampleLive();
        // This baseline covers the whole process, so CPU spent by anything else running in it
        // meanwhile also counts against the scan.
        var cpuBefore = Process.GetCurrentProcess().TotalProcessorTime;
        var started = DateTime.Now;

        Task.Run(async () =>
        {
            // Analysis and health gathering run side by side. After WhenAll, the two awaits below
            // only unwrap results that are already finished.
            var analysisTask = Task.Run(() => Backend.FullScan(live, stage => Dispatcher.UIThread.Post(() => ScanStage = stage)));
            var healthTask = Task.Run(() => Backend.GatherHealth(previous, refreshUpdates));
            await Task.WhenAll(analysisTask, healthTask);
            var analysis = await analysisTask;
            var health = await healthTask;

            // The scan is allowed up to 2% of one core. Longer and we are
            // probably stuck, so say so.
            var cpuUsedMs = (Process.GetCurrentProcess().TotalProcessorTime - cpuBefore).TotalMilliseconds;
            var tookMs = (DateTime.Now - started).TotalMilliseconds;
            // The scan is over budget only if it ran past 5 s and used more CPU than 2% of that
            // time. For example, 8000 ms taking 200 ms of CPU is over, because 200 > 160, so
            // overBudget = 8000. A 4 s scan is never flagged, however much CPU it used.
            var overBudget = tookMs > 5000 && cpuUsedMs > 0.02 * tookMs ? tookMs : 0;
            LastScanCost = (TimeSpan.FromMilliseconds(cpuUsedMs), TimeSpan.FromMilliseconds(tookMs));

            // ??= keeps a toast already showing. The over-budget message on the next line replaces
            // either one. Both are set on the UI thread, in this order.
            if (analysis.Processes.Count > 0 && !analysis.Complete) Dispatcher.UIThread.Post(() => Toast ??= "This scan is partial, and the next one starts fresh.");
            if (overBudget > 0) Dispatcher.UIThread.Post(() => Toast = $"Crumbs used more of your PC than it meant to ({cpuUsedMs / 1000:0.#}s of CPU in {overBudget / 1000:0.#}s). Scan again; if this repeats, it is a bug.");

            // The last argument is true only when the scan stayed within budget.
            Apply(analysis, health, live, overBudget == 0);
        });
    }

    /// <summary>True once a scan has landed.</summary>
    public bool HasScanned => LastScan is not null;

    /// <summary>
    /// Takes in a finished scan and health reading, on the UI thread. The ignore list is applied to
    /// the new result, against the same live reading the scan was diagnosed with, and the default
    /// items are picked for cleaning. Only a scan that stayed within budget is remembered in history:
    /// one over it is probably stuck, and no reading to compare against. A clean or Fix All waiting for
    /// fresh results runs last.
    /// </summary>
    void Apply(ScanResult analysis, HealthInfo health, LiveStats live, bool withinBudget) =>
        Dispatcher.UIThread.Post(() =>
        {
            if (IgnoreList.Apply(analysis, Settings.IgnoreList)) analysis.Findings = Diagnosis.Findings(analysis, live);
            Result = analysis;
            Health = health;
            LastScan = DateTime.Now;
            SelectedClean.Clear();
            SelectedClean.UnionWith(DefaultCleanIds);
            Scanning = false;
            ScanStage = "";
            replayingScore = false;
            Refresh();
            // The Health page opened before the first scan had no battery to read a report for.
            if (Page == Page.Health) LoadBatteryReport();
            if (withinBudget) History.RecordScan(Score, Result.DefaultCleanBytes, Result.Snapshot.DiskFree);
            ScanCompleted?.Invoke();
            if (afterScan is { } next) { afterScan = null; next(); }
        });

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void LoadHealth() => LoadHealth(true);

    /// <summary>
    /// Re-reads drivers, disk, battery and updates, showing the saved ones at
    /// once. Called on the interval and from the Health page.
    /// </summary>
    public void LoadHealth(bool force)
    {
        // Returns while any scan or check is running, so GatherHealth never runs twice at once.
        // Demo mode never re-reads.
        if (Demo.Active || Health.CheckingSystemUpdates || Health.CheckingAppUpdates || Scanning) return;

        // Interval calls skip when the last check is newer than UpdateCheckInterval. force ignores
        // that age.
        if (!force && Health.LastChecked is { } when && DateTime.Now - when < UpdateCheckInterval) return;

        var previous = Health.Copy();
        Health.CheckingSystemUpdates = Health.CheckingAppUpdates = true;
        Refresh();
        Task.Run(() =>
        {
            var health = Backend.GatherHealth(previous, true);
            // Health is replaced on the UI thread, and HealthChecked fires only after Refresh has
            // run.
            Dispatcher.UIThread.Post(() => { Health = health; Refresh(); HealthChecked?.Invoke(); });
        });
    }

    /// <summary>Called after a scan lands.</summary>
    public event Action? ScanCompleted;
    public event Action? HealthChecked;

    /// <summary>Called once the window exists.</summary>
    public void Start(bool scan = true)
    {
        Monitor.Start();
        if (scan && !HasScanned) Scan();
        CheckForCrumbsUpdate();
    }

    public void FinishSetup()
    {
        ShowSetup = false;
        Settings.Save();
        if (!HasScanned && !Scanning) Scan();
    }

    /// <summary>
    /// Reschedules itself once a day for as long as the app runs. The setting is read each round,
    /// so turning it off skips checks but keeps the loop going.
    /// </summary>
    async void CheckForCrumbsUpdate()
    {
        if (Demo.Active) return; // screenshots always show the same thing
        if (Settings.CheckForUpdates) await CheckCrumbsUpdateOnce();
        await Task.Delay(TimeSpan.FromDays(1));
        CheckForCrumbsUpdate();
    }

    async Task<string?> CheckCrumbsUpdateOnce()
    {
        var version = await Updates.CheckAsync(Build);
        // A skipped version hides the banner, but it is still returned. CheckUpdatesNow therefore
        // still announces it.
        CrumbsUpdate = version is not null && version != Settings.SkippedVersion ? version : null;
        return version;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task CheckUpdatesNow()
    {
        if (Demo.Active)
        {
            Toast = "You have the newest version of Crumbs.";
            return;
        }
        var version = await CheckCrumbsUpdateOnce();
        Toast = version is null ? "You have the newest version of Crumbs." : $"Crumbs {version} is out. Download it from the sidebar.";
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    static void DownloadUpdate() => OpenUri("https://ixvabex.app/crumbs/download/windows");

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void SkipUpdate()
    {
        // Stores whatever CrumbsUpdate holds now, including null.
        Settings.SkippedVersion = CrumbsUpdate;
        Settings.Save();
        CrumbsUpdate = null;
    }

    public bool CheckForUpdates
    {
        get => Settings.CheckForUpdates;
        set { Settings.CheckForUpdates = value; Settings.Save(); OnPropertyChanged(); }
    }

    // -------- Findings --------

    public IEnumerable<Finding> FixableFindings =>
        Result.Findings.Where(f => f.Fix is FixAction.Clean or FixAction.RemoveStartup);

    /// <summary>Issues the app already knows about without scanning again.</summary>
    public List<Finding> HealthFindings
    {
        get
        {
            var extra = new List<Finding>();
            if (Health.Drive is { IsHealthy: false })
                extra.Add(new Finding { Severity = Severity.Critical, Icon = "HardDrive",
                    Title = "Your drive reports a problem", Subtitle = "Back up your files soon",
                    FixLabel = "Details", Fix = new FixAction.Open(Page.Health) });
            // Only health under 80% is reported: under 60 is Warning, 60–79 Notice. For example, 72%
            // gives Notice.
            if (Health.Battery is { HealthPercent: { } percent and < 80 } battery)
                extra.Add(new Finding { Severity = percent < 60 ? Severity.Warning : Severity.Notice, Icon = "Battery5",
                    Title = $"Battery health is {percent}%", Subtitle = "It holds less charge than when new",
                    FixLabel = "Details", Fix = new FixAction.Open(Page.Health) });
            if (Health.Windows?.WindowsUpdate is { } windowsUpdate)
                extra.Add(new Finding { Severity = Severity.Notice, Icon = "ArrowCircleDown",
                    Title = UpdateName(windowsUpdate) + " is ready", Subtitle = "Security fixes and improvements",
                    FixLabel = "Update", Fix = new FixAction.OpenUri(WindowsUpdateUri), Penalty = 3 });
            if (Health.AppUpdates.Count > 0)
            {
                var count = Health.AppUpdates.Count;
                // The subtitle names at most the first three apps.
                extra.Add(new Finding { Severity = Severity.Notice, Icon = "Apps",
                    Title = $"{count} app update{Fmt.S(count)} available",
                    Subtitle = string.Join(", ", Health.AppUpdates.Take(3).Select(a => a.Name)),
                    FixLabel = "View", Fix = new FixAction.Open(Page.Health), Penalty = 1 });
            }
            return extra;
        }
    }

    public string UpdateName(WindowsUpdateItem u)
    {
        // Feature updates get a generic name. Otherwise the first two words of the Windows name
        // are used, so "Windows 11 Pro" becomes "Windows 11 update".
        if (u.Title.StartsWith("Feature update", StringComparison.OrdinalIgnoreCase))
            return "A new version of Windows";
        var words = (Health.Windows?.Name ?? "Windows").Split(' ');
        return string.Join(' ', words.Take(Math.Min(2, words.Length))) + " update";
    }

    /// <summary>
    /// Cached in findingsCache. Score, Issues and BackgroundActivity all read through this cache,
    /// so they stay stale until it is cleared.
    /// </summary>
    public List<Finding> AllFindings => findingsCache ??= SortedFindings();

    List<Finding> SortedFindings()
    {
        // Within one severity, the app's own cleanups come first, then links and quits, then
        // everything else. Ties go to the larger ScorePenalty.
        static int Rank(Finding f) => f.Fix switch
        {
            FixAction.Clean or FixAction.RemoveStartup => 0,
            FixAction.OpenUri or FixAction.Quit => 1,
            _ => 2,
        };
        return Result.Findings.Concat(HealthFindings)
            .OrderByDescending(f => f.Severity)
            .ThenBy(Rank)
            .ThenByDescending(f => f.ScorePenalty)
            .ToList();
    }

    /// <summary>
    /// Never below 5: penalties totalling 120 still give 5.
    /// </summary>
    public int Score => Math.Max(5, 100 - AllFindings.Sum(f => f.ScorePenalty));

    /// <summary>
    /// Capped at 100: a score of 70 with 25 points of fixable penalties gives 95.
    /// </summary>
    public int ScoreAfterFixAll => Math.Min(100, Score + FixableFindings.Sum(f => f.ScorePenalty));

    // -------- Attention / background --------

    public List<Finding> Issues => AllFindings.Where(f => f.Severity >= Severity.Notice).ToList();
    public List<Finding> BackgroundActivity => AllFindings.Where(f => f.Severity == Severity.Info).ToList();

    public void Perform(FixAction fix)
    {
        switch (fix)
        {
            case FixAction.Clean:
                // The callback repeats the same default clean and passes no callback of its own,
                // so it cannot chain further.
                Clean(DefaultCleanIds, null, () => Clean(DefaultCleanIds, null, null));
                break;
            case FixAction.RemoveStartup r:
                RemoveStartup(r.Items);
                break;
            case FixAction.Quit q:
                Quit(q.Group);
                break;
            case FixAction.Open o:
                Page = o.Page;
                break;
            case FixAction.OpenUri u:
                OpenUri(u.Uri);
                break;
        }
    }

    public static void OpenUri(string uri)
    {
        // A launch failure is swallowed; the user is not told.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    // -------- Selection (cleanup page) --------

    public HashSet<Guid> DefaultCleanIds => Result.DefaultItems.Select(i => i.Id).ToHashSet();

    public List<CleanItem> SelectedItems =>
        Result.Cleanup.SelectMany(c => c.Items).Where(i => SelectedClean.Contains(i.Id)).ToList();

    public long SelectedCleanBytes => SelectedItems.Sum(i => i.Bytes);

    /// <summary>Distinct owners of the selection, for the "close Chrome first" line.</summary>
    public List<string> AppsToClose =>
        SelectedItems.Where(i => i.Owner is not null).Select(i => i.Owner!.Name).Distinct().Order().ToList();

    public void Toggle(IEnumerable<Guid> ids, bool on)
    {
        foreach (var id in ids)
            if (on) SelectedClean.Add(id);
            else SelectedClean.Remove(id);
        // Listeners are notified once per call, not once per id.
        SelectionChanged();
    }

    void SelectionChanged()
    {
        foreach (var p in SelectionProperties) OnPropertyChanged(p);
        Changed?.Invoke();
    }

    public bool RequireLicense()
    {
        if (IsLicensed) return true;
        // Closes the inspector and settings so the unlock sheet appears on its own.
        Inspector = InspectorKind.None;
        ShowSettings = false;
        ShowUnlock = true;
        return false;
    }

    public async Task ActivateLicense(string key)
    {
        // If Activate throws, License, the unlock sheet and the toast are all left unchanged.
        License = await Crumbs.Core.License.Activate(key, Version);
        ShowUnlock = false;
        Toast = "Crumbs is unlocked. Thanks for buying it.";
        Refresh();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async Task DeactivateLicense()
    {
        var token = License;
        if (token is null) return;
        // Cleared locally before the server call, so deactivation here holds even when the server
        // can't be reached.
        License = null;
        Refresh();
        var freed = await Crumbs.Core.License.Remove(token);
        Toast = freed
            ? "Deactivated. You can use the key on another computer now."
            : "Deactivated here. Couldn't reach IxvaBex to free the spot; email support@ixvabex.com if you need it.";
    }

    /// <summary>Asks the server whether this licence still exists and drops it locally if not.</summary>
    internal async Task CheckLicense()
    {
        var token = License;
        if (token is null) return;
        var valid = await Task.Run(() => Crumbs.Core.License.StillValid(token, Version));
        if (valid) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Stops if the licence changed while the check ran, so a newly entered key is not
            // dropped.
            if (License != token) return;
            License = null;
            Refresh();
        });
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void Buy() => OpenUri("https://ixvabex.app/crumbs/buy");

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void EnterKey() => RequireLicense();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void DismissUnlock() => ShowUnlock = false;

    // -------- Score card text --------

    public string ScoreText => HasScanned ? $"{Score}" : "–";

    public string LastScanText
    {
        get
        {
            if (Scanning) return string.IsNullOrEmpty(ScanStage) ? "Checking…" : $"{ScanStage}…";
            if (LastScan is not { } at) return "";
            // Anything under a minute reads "just now".
            return DateTime.Now - at < TimeSpan.FromMinutes(1)
                ? "Checked just now"
                : $"Checked {Fmt.Duration(DateTime.Now - at)} ago";
        }
    }

    public List<InUseJunk> InUse => Result.InUse.ToList();

    public bool ShowInUse => HasScanned && InUse.Count > 0;
    public long InUseBytes => InUse.Sum(j => j.Bytes);

    public string InUseTitle =>
        InUse.Count == 1
            ? $"{InUse[0].Owner.Name} is holding {Fmt.Bytes(InUseBytes)}"
            : $"{InUse.Count} open apps are holding {Fmt.Bytes(InUseBytes)}";
    public string InUseMessage => "Fix All leaves apps you have open alone. Close and clean them one at a time from Cleanup.";

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    void OpenCleanup() => Page = Page.Cleanup;

    /// <summary>Section rows with separators already sorted out.</summary>
    public List<InUseRow> InUseRows =>
        InUse.Select((j, i) => new InUseRow(j, this, i > 0)).ToList();

    public string CleanableCaption => !HasScanned ? "checking…" : Result.DefaultCleanBytes <= 0 ? "nothing to clear" : "Fix All can clear";

    public List<IBrush> HeatLegend => new Color[] { T.Ink(0.06), T.Ink(0.28), T.Ink(0.7), T.Accent }
        .Select(c => (IBrush)new Avalonia.Media.SolidColorBrush(c)).ToList();

    public Color MemoryLineColor => T.WithOpacity(T.Text, T.Light ? 0.55 : 0.85);
    public IBrush MemoryLineBrush => new Avalonia.Media.SolidColorBrush(MemoryLineColor);

    // -------- Maintenance cards --------

    (bool On, long FileBytes) HibernationState =>
        hibernation ??= Demo.Active
            ? (true, 13_958_643_712L)
            : Maintenance.Hibernation();

    /// <summary>
    /// A file size of zero or less shows a bare "On.".
    /// </summary>
    public string HibernationText => HibernationState.On
        ? HibernationState.FileBytes <= 0
            ? "On."
            : $"On. Its file takes {Fmt.Bytes(HibernationState.FileBytes)}; turning it off gives that space back."
        : "Off. Turning it on lets the PC save everything to disk and use no power while it sleeps.";
    public string HibernationButton => HibernationState.On ? "Turn off" : "Turn on";

    /// <summary>
    /// Thumbnails cannot be rebuilt on demand: Explorer only regenerates one
    /// when a folder is first opened at that size, so the button promises
    /// what actually happens rather than a file count it cannot keep.
    /// </summary>
    public string ThumbnailText
    {
        get
        {
            // Read on every get; unlike hibernation, this is not cached.
            var bytes = Demo.Active ? 432_013_312L : Maintenance.ThumbnailCache().Bytes;
            return $"Clears {Fmt.Bytes(bytes)} of saved thumbnails so pictures and videos show their previews correctly again. Explorer restarts for a moment.";
        }
    }

    bool MaintenanceAllowed()
    {
        // The licence check comes before the demo check, so an unlicensed demo shows the unlock
        // sheet.
        if (!RequireLicense()) return false;
        if (Demo.Active) { Toast = "Demo mode: nothing is changed."; return false; }
        return true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task FlushDns()
    {
        if (!MaintenanceAllowed()) return;
        var done = await Task.Run(Maintenance.FlushDns);
        Toast = done
            ? "Done. Windows will look up websites fresh."
            : "Windows couldn't flush its DNS cache just now.";
    }

    /// <summary>Icons are also what Start's pinned list and the desktop show.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task RefreshIcons()
    {
        if (!MaintenanceAllowed()) return;
        var done = await Task.Run(Maintenance.RefreshIconCache);
        Toast = done
            ? "Done. Explorer is redrawing its icons."
            : "Windows couldn't refresh the icons just now.";
    }

    /// <summary>
    /// Re-reads the size afterwards so the card stops promising the space
    /// it no longer occupies.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task RebuildThumbnails()
    {
        if (!MaintenanceAllowed()) return;
        var freed = await Task.Run(Maintenance.RebuildThumbnailCache);
        Toast = freed > 0
            ? $"Done. Cleared {Fmt.Bytes(freed)}; thumbnails come back as you browse."
            : "The thumbnail cache was already empty.";
        OnPropertyChanged(nameof(ThumbnailText));
    }

    /// <summary>
    /// Turning hibernation off deletes a system file, so this maintenance
    /// action goes through the backend's consent checks.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task ToggleHibernation()
    {
        if (!MaintenanceAllowed()) return;
        var turnOn = !HibernationState.On;
        // Set before Windows shows its prompt, so the user knows why it appears.
        Toast = "Hibernation is a setting for the whole PC, so Windows asks first.";
        var declined = false;
        // declined records a cancelled prompt. A cancel then gets no failure toast, and the
        // message above stays.
        var ok = await Task.Run(() => CleanableCheck((_, out d) => Maintenance.SetHibernation(turnOn, out d),
            [new ReclaimTarget { Kind = ReclaimKind.SystemFile, Description = "Removes hibernate.mem", Path = Maintenance.HibernationFile }],
            result => declined = result.Cancelled));
        // Read again: the size, and whether the command actually went through.
        hibernation = null;
        if (ok) Toast = turnOn ? "Hibernation is on." : "Hibernation is off, and its file is gone.";
        else if (!declined) Toast = "Windows didn't change hibernation.";
        OnPropertyChanged(nameof(HibernationText));
        OnPropertyChanged(nameof(HibernationButton));
    }

    /// <summary>An action that removes system files; declined is set when the Windows prompt before it is cancelled.</summary>
    delegate bool CleanableRun(IReadOnlyList<ReclaimTarget> targets, out bool declined);

    /// <summary>
    /// Runs an action that removes the given system files, the consent being Windows's own prompt,
    /// and tells done whether it went through and whether that prompt was cancelled.
    /// </summary>
    bool CleanableCheck(CleanableRun run, IReadOnlyList<ReclaimTarget> targets, Action<(bool Ok, bool Cancelled)> done)
    {
        var ok = run(targets, out var declined);
        done((ok, declined));
        return ok;
    }

    // -------- Notifications --------

    public bool Notify(NoticeKind kind, string title, string body, string? subject = null)
    {
        // Screenshots always show the same, nothing there; and firing them live
        // would announce whatever Crumbs finds about the machine a screenshot
        // was taken on, which is nobody's to hand to the public.
        if (Demo.Active) return false;
        // Frequency rules in NoticeLog can block a notice. False means nothing was shown.
        if (!NoticeLog.MayShow(kind, Settings.Notices, DateTime.Now, subject, IsLicensed)) return false;

        var alert = new Alert(kind, title, body, DateTime.Now, subject);
        // A Windows notification is used only when the setting is on, Windows reports "Enabled"
        // and Show succeeds. Otherwise the in-app popup is shown.
        var sent = Settings.Notices.UsesWindowsNotifications
                   && Toasts.Setting() == "Enabled"
                   && Toasts.Show(kind, title, body);
        // Only Windows notifications go into the recent list.
        if (sent) AddRecent(alert);
        else Popups.Show(alert);
        // Recorded as shown whichever path displayed it.
        NoticeLog.Shown(kind, DateTime.Now, subject);
        NoticeLog.Save();
        return true;
    }

    // -------- Settings page --------

    public List<RecentAlert> RecentAlerts => recent.Select(r => new RecentAlert(r.Item1, r.Item2)).ToList();
    public bool HasRecentAlerts => recent.Count > 0;

    public void AddRecent(Alert alert)
    {
        recent.Insert(0, (alert, DateTime.Now));
        // Keeps only the newest three.
        if (recent.Count > 3) recent.RemoveRange(3, recent.Count - 3);
        OnPropertyChanged(nameof(RecentAlerts));
        OnPropertyChanged(nameof(HasRecentAlerts));
    }

    public void OpenNotificationSettings()
    {
        SettingsSection = "Notifications";
        ShowSettings = true;
    }

    public void NoticeCleared(NoticeKind kind, string? subject = null)
    {
        // The standing key is the kind, or "kind:subject" when there is a subject. Unknown keys
        // return before anything is saved.
        if (!NoticeLog.Standing.Contains(subject is null ? kind.ToString() : $"{kind}:{subject}")) return;
        NoticeLog.Cleared(kind, subject);
        NoticeLog.Save();
    }

    public void MuteNotice(NoticeKind kind)
    {
        Settings.Notices.Kinds[kind] = false;
        Settings.Save();
        Toast = $"\"{Notices.Info(kind).Title}\" notifications are off. You can turn them back on in Settings.";
        OnPropertyChanged(nameof(NoticeRows));
    }

    public bool NotificationsOn
    {
        get => Settings.Notices.Enabled;
        // NoticeRows is raised too, so the rows are rebuilt against the master switch.
        set { Settings.Notices.Enabled = value; Settings.Save(); OnPropertyChanged(); OnPropertyChanged(nameof(NoticeRows)); }
    }

    public List<NoticeRow> NoticeRows => Notices.All.Select(i => new NoticeRow(i, this)).ToList();
}
