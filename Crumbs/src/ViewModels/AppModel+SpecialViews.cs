/*
 * Backs the app's secondary panels: backup status, backups synced from other devices, startup
 * speed, battery ageing, look and theme, settings, slow or hung apps, and the disk-space browser.
 * Most properties are computed on every read from private fields (backup, speed, batteryReport,
 * hungApps, spaceNode) or from Settings, so after those change the code raises OnPropertyChanged
 * by name to make bindings read them again. Slow reads run on Task.Run and hand their results back
 * through Dispatcher.UIThread.Post, where the fields are assigned. Setting setters write Settings,
 * call Settings.Save, then notify, and paid actions return early when RequireLicense fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.Theme;

namespace Crumbs.ViewModels;

public sealed partial class AppModel
{
    // ---- Backup safety --------------------------------------------------

    public string BackupDetail => backup is null ? "" : backup.Configured
        ? string.Join(" · ", backup.Sources.Where(s => s.CoversFiles)
              .Select(s => s.LastBackup is { } t ? s.Name + " " + When(t) : s.Name))
        : "If this PC broke, your files would be gone. File History or OneDrive can keep a copy.";

    // "Set up backup" before anything is found; afterwards the same button
    // becomes the way back into Windows' backup settings.
    public string BackupButtonText => backup is { Configured: true } ? "Backup settings" : "Set up backup";

    /// <summary>
    /// Turns a past time into short text: "today", "yesterday", a day count under 14 days, then a
    /// short date in the current year or month and year before it. The floor of 2 matters for times
    /// past midnight's boundary but under two days old: at 08:00, a time two days ago at 20:00 is
    /// only 1.5 days back, which truncates to 1, so Math.Max makes it "2 days".
    /// </summary>
    internal static string When(DateTime t)
    {
        if (t.Date == DateTime.Today) return "today";
        if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday";
        if (DateTime.Now - t < TimeSpan.FromDays(14)) return Fmt.Plural(Math.Max(2, (int)(DateTime.Now - t).TotalDays), "day") + " ago";
        return t.Year == DateTime.Today.Year ? Fmt.ShortDate(t) : t.ToString("MMM yyyy");
    }

    /// <summary>
    /// Only a configured backup can be old, and IsOld is judged against the current time on each
    /// read.
    /// </summary>
    public bool BackupIsOld => backup is { Configured: true } b && b.IsOld(DateTime.Now);
    public bool BackupMissing => backup is { Configured: false };

    /// <summary>
    /// A null backup means nothing has been read yet and shows Neutral. A configured, recent backup
    /// shows Good. Missing or old shows Caution.
    /// </summary>
    public Color BackupColor => backup is null ? T.Neutral : !BackupMissing && !BackupIsOld ? T.Good : T.Caution;
    /// <summary>
    /// A new brush is built on every read from the current colour.
    /// </summary>
    public IBrush BackupBrush => new SolidColorBrush(BackupColor);

    /// <summary>
    /// Opens the same settings page in both button states.
    /// </summary>
    [RelayCommand]
    static void SetUpBackup() => OpenSettingsUri("ms-settings:backup");


    // ---- Files synced from other devices --------------------------------

    public List<DeviceBackupRow> DeviceBackupRows =>
        deviceBackups.Select((b, i) => new DeviceBackupRow(b, this, i > 0)).ToList();

    public bool HasDeviceBackups => deviceBackups.Count > 0;

    /// <summary>
    /// This is async void, so the code after the await resumes on the calling context and any
    /// exception is not returned to the caller. The protection readers are reloaded whether or not
    /// the move worked, so the list matches the disk.
    /// </summary>
    public async void RemoveDeviceBackup(MobileBackup b)
    {
        if (!RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is moved."; return; }
        // The recycle runs on a worker thread and is given only this one backup's path.
        var outcome = await Task.Run(() => Actions.RecyclePicked([b.Path], PickedKind.DeviceBackup));
        if (outcome.Recycled.Count > 0)
        {
            // ItemCount is fixed at 1 because exactly one path was passed.
            Report = new CleanReport { Freed = outcome.Freed, ItemCount = 1, Recycled = outcome.Recycled };
            ShowDoneCard();
        }
        else
        {
            Toast = "Crumbs couldn't move that backup.";
        }
        LoadProtectionReaders();
    }


    // ---- How fast this PC starts ----------------------------------------

    public void LoadStartupSpeed()
    {
        // Results are cached for six hours once speed is set. For example, after a read at 09:00,
        // calls return at once until 15:00.
        if (speed is not null && DateTime.Now - speedRead < TimeSpan.FromHours(6)) return;
        _ = Task.Run(() =>
        {
            var result = Demo.Active ? Demo.StartupSpeed() : StartupSpeed.Read(90);
            Dispatcher.UIThread.Post(() =>
            {
                speed = result;
                speedRead = DateTime.Now;
                // These strings must match the property names exactly. A renamed property left out
                // of this list keeps showing its old value.
                foreach (var n in new[] { "HasSpeed", "SpeedLatest", "SpeedAverage", "SpeedChange", "SpeedBars", "SlowStartupRows" })
                    OnPropertyChanged(n);
            });
        });
    }

    public bool HasSpeed => speed?.Latest is not null;

    /// <summary>
    /// Shows at most one decimal place, and a dash when there is no latest boot.
    /// </summary>
    public string SpeedLatest => speed?.Latest is { } b ? $"{b.TotalSeconds:0.#} s" : "–";
    public string SpeedAverage => speed?.AverageSeconds is { } a ? $"Usually {a:0.#} s to the sign-in screen" : "";

    /// <summary>
    /// Changes under one second either way count as the same. A change of 2.34 reads "2.3 s
    /// slower", and -1.5 is negated to read "1.5 s faster".
    /// </summary>
    public string SpeedChange => speed?.ChangeSeconds switch
    {
        null => "",
        var v when Math.Abs(v.Value) < 1 => "About the same as before",
        var v when v.Value > 0 => $"{v:0.#} s slower than before",
        var v => $"{-v:0.#} s faster than before",
    };

    /// <summary>
    /// Boots flagged Unusual are skipped. At most 20 usable boots are kept, and their order is
    /// reversed for drawing.
    /// </summary>
    public List<double> SpeedBars =>
        (speed?.Boots ?? []).Where(b => !b.Unusual).Take(20).Reverse().Select(b => b.TotalSeconds).ToList();

    /// <summary>
    /// A single colour, shared by every bar.
    /// </summary>
    public List<Color> SpeedBarColors => [T.Startup];

    /// <summary>
    /// At most five items are shown. The flag is false for the first row and true for every row
    /// after it.
    /// </summary>
    public List<SlowStartupRow> SlowStartupRows =>
        (speed?.SlowItems ?? []).Take(5).Select((s, i) => new SlowStartupRow(s, i > 0)).ToList();


    // ---- How this battery has aged --------------------------------------

    public void LoadBatteryReport()
    {
        // Raised on every call so the offer hides or shows after a licence change, even when
        // nothing is loaded.
        OnPropertyChanged(nameof(ShowBatteryOffer));
        // The report is read at most once, and only on a PC with a battery and a licence. After a
        // report is stored, later calls return here.
        if (Health.Battery is null || batteryReport is not null || !IsLicensed) return;
        _ = Task.Run(() =>
        {
            // The Background scope stays open for the whole read and is disposed when the worker
            // finishes.
            using var background = Background.Enter();
            var r = Demo.Active ? Demo.BatteryReport() : BatteryReport.Read();
            Dispatcher.UIThread.Post(() =>
            {
                batteryReport = r;
                OnPropertyChanged(nameof(HasBatteryReport));
                OnPropertyChanged(nameof(BatteryReportText));
                OnPropertyChanged(nameof(BatteryHistory));
            });
        });
    }

    public bool HasBatteryReport => IsLicensed && batteryReport is not null;
    public bool ShowBatteryOffer => !IsLicensed && Health.Battery is not null;
    /// <summary>
    /// Capacities are divided by 1000 and labelled Wh, so 45230 shows as "45.2 Wh".
    /// </summary>
    public string BatteryReportText => batteryReport is { } b
        ? $"Full charge {b.FullChargeCapacity / 1000.0:0.#} Wh, {b.DesignCapacity / 1000.0:0.#} Wh when new" +
          (b.RuntimeNow is { } r ? $" · about {r.TotalHours:0.#} h on battery" : "")
        : "";

    /// <summary>
    /// Each point becomes a percentage of design capacity, so 40000 of 50000 gives 80. Points with
    /// no design capacity are dropped to avoid dividing by zero, and a missing report gives an
    /// empty list.
    /// </summary>
    public List<double> BatteryHistory => batteryReport?.History
        .Where(p => p.DesignCapacity > 0)
        .Select(p => p.FullChargeCapacity * 100.0 / p.DesignCapacity).ToList() ?? [];

    [RelayCommand]
    void SeeBatteryReport()
    {
        // Checks the licence here so an unlicensed click gets the licence prompt, rather than the
        // silent return inside LoadBatteryReport.
        if (!RequireLicense()) return;
        LoadBatteryReport();
    }


    // ---- Look -------------------------------------------------------------

    public bool IsMinimal => Style == Style.Minimal;
    public bool IsWarm => Style == Style.Warm;
    public bool IsGlass => Style == Style.Glass;
    /// <summary>
    /// All three flags are raised so that only the new style reads as selected.
    /// </summary>
    [RelayCommand]
    void SetStyle(Style s) { Style = s; OnPropertyChanged(nameof(IsMinimal)); OnPropertyChanged(nameof(IsWarm)); OnPropertyChanged(nameof(IsGlass)); }

    public int ThemeIndex
    {
        // Index 0 is System, 1 Light and 2 Dark. Any stored value other than Light or Dark maps to
        // 0.
        get => Settings.Theme switch { "Light" => 1, "Dark" => 2, _ => 0 };
        set
        {
            Settings.Theme = value switch { 1 => "Light", 2 => "Dark", _ => "System" };
            Settings.Save();
            OnPropertyChanged();
            // Lets the window apply ThemeChoice straight away, since ThemeChoice itself raises no
            // change.
            ThemeChoiceChanged?.Invoke();
        }
    }
    /// <summary>
    /// Default follows the system theme.
    /// </summary>
    public Avalonia.Styling.ThemeVariant ThemeChoice => Settings.Theme switch
    {
        "Light" => Avalonia.Styling.ThemeVariant.Light,
        "Dark" => Avalonia.Styling.ThemeVariant.Dark,
        _ => Avalonia.Styling.ThemeVariant.Default,
    };
    public event Action ThemeChoiceChanged;

    // ---- Settings ---------------------------------------------------------

    public bool WeeklyScan
    {
        get => Settings.WeeklyScan;
        set { Settings.WeeklyScan = value; Settings.Save(); OnPropertyChanged(); }
    }

    public int ScheduledCleaningIndex
    {
        get => Settings.ScheduledCleaning switch { "Weekly" => 1, "Monthly" => 2, _ => 0 };
        set
        {
            // Turning cleaning off is free, but Weekly or Monthly needs a licence. On refusal,
            // raising the change without storing anything makes the control read the old value
            // back and snap to it.
            if (value != 0 && !RequireLicense()) { OnPropertyChanged(); return; }
            Settings.ScheduledCleaning = value switch { 1 => "Weekly", 2 => "Monthly", _ => "Off" };
            Settings.Save();
            OnPropertyChanged();
        }
    }

    public bool AutoTidy
    {
        get => Settings.AutoTidy;
        set
        {
            // Same pattern: turning it on needs a licence, while turning it off is always allowed.
            if (value && !RequireLicense()) { OnPropertyChanged(nameof(AutoTidy)); return; }
            Settings.AutoTidy = value;
            Settings.Save();
            OnPropertyChanged();
        }
    }

    public List<IgnoreRow> IgnoreRows => Settings.IgnoreList.Select(p => new IgnoreRow(p, this)).ToList();
    public bool IgnoreListEmpty => Settings.IgnoreList.Count == 0;

    public void Ignore(string pathOrApp)
    {
        // Duplicates are checked ignoring case, so "C:\Temp" and "c:\temp" count as the same
        // entry.
        if (!RequireLicense() || Settings.IgnoreList.Contains(pathOrApp, StringComparer.OrdinalIgnoreCase)) return;
        Settings.IgnoreList.Add(pathOrApp);
        Settings.Save();
        // The trailing backslash is trimmed first so a folder such as "C:\Foo\" shows as "Foo"
        // rather than an empty name.
        Toast = "Crumbs won't clean " + Path.GetFileName(pathOrApp.TrimEnd('\\')) + " anymore. Settings lists what it skips.";
        OnPropertyChanged(nameof(IgnoreRows));
        OnPropertyChanged(nameof(IgnoreListEmpty));
    }

    /// <summary>
    /// Adds every path of the item, applies the list to the current result, and drops the item from
    /// the selection so it is not cleaned.
    /// </summary>
    public void IgnoreItem(CleanItem item)
    {
        if (!RequireLicense()) return;
        foreach (var p in item.Paths)
            if (!Settings.IgnoreList.Contains(p, StringComparer.OrdinalIgnoreCase)) Settings.IgnoreList.Add(p);
        Settings.Save();
        ApplyIgnoreList(Result);
        SelectedClean.Remove(item.Id);
        Toast = "Crumbs won't clean " + item.Name + " anymore. Settings lists what it skips.";
        OnPropertyChanged(nameof(IgnoreRows));
        OnPropertyChanged(nameof(IgnoreListEmpty));
        Refresh();
    }

    void ApplyIgnoreList(ScanResult r)
    {
        // Findings are rebuilt only when Apply returns true.
        if (IgnoreList.Apply(r, Settings.IgnoreList)) r.Findings = Diagnosis.Findings(r, Monitor.Stats);
    }

    public void Unignore(string pathOrApp)
    {
        // Removes every entry that matches ignoring case, not just the first.
        Settings.IgnoreList.RemoveAll(p => p.Equals(pathOrApp, StringComparison.OrdinalIgnoreCase));
        Settings.Save();
        OnPropertyChanged(nameof(IgnoreRows));
        OnPropertyChanged(nameof(IgnoreListEmpty));
    }

    [RelayCommand]
    void RunSetupAgain() => ShowSetup = true;

    [RelayCommand]
    void ReportProblem() => OpenUri(SupportUrl);


    // Third-party software in the installed app.
    public static string NoticesPath =>
        Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    [RelayCommand]
    void OpenNotices() => OpenUri(NoticesPath);

    public int AlertStyleIndex
    {
        // Index 1 means Windows notifications, and 0 means Crumbs pop-ups.
        get => Settings.Notices.UsesWindowsNotifications ? 1 : 0;
        set
        {
            Settings.Notices.ShowAlertsAs = value == 1 ? "Windows" : "Popups";
            Settings.Save();
            // Windows' notification setting is read again only when switching to Windows
            // notifications, so the warning below reflects the present state.
            if (value == 1) windowsNotifications = Crumbs.Notify.Toasts.Setting();
            OnPropertyChanged();
            OnPropertyChanged(nameof(WindowsBlocksNotifications));
            OnPropertyChanged(nameof(WindowsNotificationsText));
        }
    }

    /// <summary>
    /// True when Windows notifications are chosen but Windows reports anything other than
    /// "Enabled".
    /// </summary>
    public bool WindowsBlocksNotifications
        => Settings.Notices.UsesWindowsNotifications && windowsNotifications != "Enabled";

    /// <summary>
    /// Known states get specific advice. Any other value gets the general message.
    /// </summary>
    public string WindowsNotificationsText => windowsNotifications switch
    {
        "Turned off for this user" => "Notifications are turned off in Windows, so alerts show as Crumbs pop-ups. Turn them on in Windows' settings to use Windows notifications.",
        "Turned off for Crumbs" => "Windows is set not to show Crumbs' notifications, so alerts show as Crumbs pop-ups. Turn them on for Crumbs in Windows' settings.",
        "Turned off by group policy" => "Notifications are turned off on this PC by your organization's settings, so alerts show as Crumbs pop-ups.",
        _ => "Windows isn't showing Crumbs' notifications right now, so alerts show as Crumbs pop-ups.",
    };

    [RelayCommand]
    void OpenWindowsNotificationSettings() => OpenUri("ms-settings:notifications");

    public string DensityDescription => IsSimple
        ? "The essentials: your PC's health, what to fix, and one button to fix it."
        : "Everything: live graphs, every app, startup items and 30-day history.";

    public bool StartAtLogin
    {
        // Stored through Actions rather than Settings, so there is no Save here.
        get => Actions.StartAtLogin;
        set { Actions.StartAtLogin = value; OnPropertyChanged(); }
    }

    public bool RestoreBrowserTabs
    {
        get => Settings.RestoreBrowserTabs;
        // Calls Refresh instead of raising a single property change.
        set { Settings.RestoreBrowserTabs = value; Settings.Save(); Refresh(); }
    }

    public bool MoveToRecycleBin
    {
        get => Settings.MoveToRecycleBin;
        set { Settings.MoveToRecycleBin = value; Settings.Save(); OnPropertyChanged(); }
    }

    public bool QuietUninstall
    {
        get => Settings.QuietUninstall;
        set { Settings.QuietUninstall = value; Settings.Save(); OnPropertyChanged(); }
    }

    /// <summary>
    /// Shows only the last four characters of the key.
    /// </summary>
    public string LicenseStatus => License is null ? "" :
        "Unlocked · key ending " + License.Key[^4..];

    public string LicensePitch =>
        "Scanning is free. Cleaning unlocks with a one-time $5 license.";

    public string UnlockPitch =>
        "Scanning and your health score are free. Cleaning, Fix All and startup fixes unlock with a one-time $5 license. No subscription, and it works on up to 3 computers.";

    public string BuyLabel => "Buy for $5";

    public string VersionText => "Crumbs " + Version;

    /// <summary>
    /// Leaves out system processes and Crumbs itself, and keeps apps at 10 percent CPU or more, or
    /// hung apps. Hung apps sort first, so a hung app at 2 percent ranks above a busy one at 50
    /// percent. At most four rows are kept.
    /// </summary>
    public List<SlowRow> SlowRows => Result.Processes
        .Where(g => !g.IsSystem && !Diagnosis.IsCrumbs(g) && (g.Cpu >= 10 || hungApps.Contains(g.Name)))
        .OrderByDescending(g => hungApps.Contains(g.Name)).ThenByDescending(g => g.Cpu)
        .Take(4).Select((g, i) => new SlowRow(g, hungApps.Contains(g.Name), this, i > 0)).ToList();

    /// <summary>
    /// Each of these reads runs the SlowRows query again.
    /// </summary>
    public bool HasSlowRows => SlowRows.Count > 0;
    /// <summary>
    /// Stays false before the first scan, so the empty message does not show too early.
    /// </summary>
    public bool NothingSlow => HasScanned && SlowRows.Count == 0;

    // Which running apps have stopped answering? Checked on a worker so the
    // handful of calls it costs never land on the UI thread. Only apps with
    // a window are looked at; that is where a person sees "Not responding".
    public void CheckHungApps()
    {
        if (Demo.Active) return;
        // The group list is copied on the calling thread before the worker starts, so the worker
        // never enumerates Result.Processes itself.
        var groups = Result.Processes.Where(g => g.HasWindow && !g.IsSystem).ToList();
        _ = Task.Run(() =>
        {
            var hung = new HashSet<string>();
            foreach (var g in groups)
            {
                foreach (var pid in g.Pids)
                {
                    try
                    {
                        // A process can exit between the scan and this check. The caught
                        // exceptions just skip that process.
                        using var p = Process.GetProcessById(pid);
                        if (Processes.IsHung(p)) { hung.Add(g.Name); break; }   // one process per app is enough
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
                }
            }
            Dispatcher.UIThread.Post(() =>
            {
                // Notifications are skipped when the set of hung apps is unchanged.
                if (hung.SetEquals(hungApps)) return;
                hungApps = hung;
                OnPropertyChanged(nameof(SlowRows));
                OnPropertyChanged(nameof(HasSlowRows));
                OnPropertyChanged(nameof(NothingSlow));
            });
        });
    }

    // One named app, given up on.
    public void ForceQuit(ProcessGroup group)
    {
        if (!RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is closed."; return; }
        int closed = AppCloser.ForceQuit(group.Pids);
        Toast = closed > 0 ? group.Name + " was closed." : "Couldn't close " + group.Name + ".";
        // The name is cleared at once so the closed app is not shown as hung while the new scan
        // runs.
        hungApps.Remove(group.Name);   // and back to Scan, so the list is current
        Scan();
    }


    // ---- What takes the space -------------------------------------------

    public bool SpaceBrowsing => SpaceView == 0;
    public bool SpaceLargeOld => SpaceView == 1;
    public bool SpaceDuplicates => SpaceView == 2;

    /// <summary>
    /// The parameter is a digit string from the view: 0 for browsing, 1 for large and old files, 2
    /// for duplicates. int.Parse throws on anything else.
    /// </summary>
    [RelayCommand]
    void ShowSpaceView(string index) => SpaceView = int.Parse(index);

    public bool SpaceBusy => spaceBusy;

    void SetSpaceBusy(bool busy)
    {
        spaceBusy = busy;
        OnPropertyChanged(nameof(SpaceBusy));

        // "Adding things up" was frozen because the repaint loop had gone
        // to sleep and nothing wakes it until the mouse moves.
        if (busy) Controls.CalmRenderTimer.Wake(1000);
    }

    /// <summary>
    /// Does nothing when no space scan has set a cancellation source.
    /// </summary>
    [RelayCommand]
    void CancelSpace() => spaceCancel?.Cancel();

    public SpaceNode SpaceNode => spaceNode;
    public bool HasSpaceNode => spaceNode is not null;
    public string SpaceTitle => spaceNode is not null ? (spaceNode.Parent is null ? spaceNode.Name : spaceNode.Name) : "";
    /// <summary>
    /// Adds a note when some folders of the node could not be read.
    /// </summary>
    public string SpaceSummary => spaceNode is null ? ""
        : $"{Fmt.Bytes(spaceNode.Bytes)} in {spaceNode.Items:N0} files" + (spaceNode.Incomplete ? " (some folders couldn't be read)" : "");

    public List<SpaceCrumb> SpaceCrumbs
    {
        get
        {
            var crumbs = new List<SpaceCrumb>();
            // Walks from the current node up to the root, inserting each crumb at the front so the
            // root comes first. The root crumb and the current one are flagged.
            for (var n = spaceNode; n is not null; n = n.Parent)
                crumbs.Insert(0, new SpaceCrumb(n, this, n.Parent is null, n == spaceNode));
            return crumbs;
        }
    }

    public List<SpaceRow> SpaceRows
    {
        get
        {
            if (spaceNode is null) return [];
            // Widths are measured against the first child, which is taken as the largest. Math.Max
            // keeps the divisor at 1 or more for empty or zero-byte folders. With the first child
            // at 8 GB, a 2 GB child gets 0.25.
            var top = Math.Max(spaceNode.Children.FirstOrDefault()?.Bytes ?? 1, 1);
            // Only the first 300 children become rows.
            return spaceNode.Children.Take(300).Select(c => new SpaceRow(c, (double)c.Bytes / top, this)).ToList();
        }
    }

    /// <summary>
    /// Lists only fixed drives that are ready.
    /// </summary>
    public List<string> SpaceDrives => System.IO.DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
        .Select(d => d.Name).ToList();

    public void LoadSpace()
    {
        // Starts a scan only when nothing is loaded and no scan is running. It begins at the root
        // of the drive that holds the system directory, such as "C:\".
        if (spaceNode is null && !spaceBusy) ScanSpace(Path.GetPathRoot(Environment.SystemDirectory), false);
    }
}
