/*
 * Turns the health readings (app updates, drive, battery) and the 30-day event results into
 * bindable properties for the health and security pages. It also starts the background reads
 * behind the security page. Nearly every public property is recomputed on each read, and most
 * lists and brushes are built fresh. Background work runs in Task.Run and posts its results back
 * to the UI thread, where the fields are assigned and OnPropertyChanged is raised for every
 * dependent name. Actions that change the PC first check the license, then demo mode, and only
 * then act.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.Theme;

namespace Crumbs.ViewModels
{
public sealed partial class AppModel : ObservableObject
{
    /// <summary>
    /// A new brush is built on every read, so the brush always matches the current
    /// ReliabilityColor.
    /// </summary>
    public IBrush ReliabilityBrush => new SolidColorBrush(ReliabilityColor);
    public IBrush ReliabilityBackground => new SolidColorBrush(T.WithOpacity(ReliabilityColor, 0.15));
    /// <summary>
    /// The button also shows when the Windows check could not run, so the user can still open
    /// Windows Update.
    /// </summary>
    public bool ShowWindowsButton => HasWindowsUpdate || WindowsCheckUnavailable;
    public string WindowsButtonText => HasWindowsUpdate ? "Update" : "Open Windows Update";

    /// <summary>
    /// The toolkit's source generator turns this into an OpenWindowsUpdateCommand property for
    /// binding.
    /// </summary>
    [RelayCommand]
    private void OpenWindowsUpdate() => OpenUri(WindowsUpdateUri);

    // Background app updates (winget)
    public bool CheckingApps => Health.CheckingAppUpdates;

    /// <summary>The one place the "X updates available" rule is read, panel and summary.</summary>
    public string AppUpdatesSubtitle => CheckingApps ? "Checking with Windows Package Manager…"
        : Health.AppUpdates.Count == 0 ? "All your apps are up to date"
        : $"{Health.AppUpdates.Count} update{Fmt.S(Health.AppUpdates.Count)} available";

    /// <summary>
    /// Both this and HasAppUpdates are false while a check runs, so neither state flashes up
    /// mid-check.
    /// </summary>
    public bool AppsAllUpToDate => !CheckingApps && Health.AppUpdates.Count == 0;
    public bool HasAppUpdates => !CheckingApps && Health.AppUpdates.Count > 0;

    /// <summary>
    /// The flag is true for every row but the first, and the rows are rebuilt from
    /// Health.AppUpdates on each read.
    /// </summary>
    public System.Collections.Generic.List<Crumbs.ViewModels.UpdateRow> AppUpdateRows =>
        Health.AppUpdates.Select((u, i) => new UpdateRow(u, this, i > 0)).ToList();

    public bool HealthBusy => Health.CheckingAppUpdates || Health.CheckingSystemUpdates;

    /// <summary>
    /// Order matters: an unlicensed user is stopped before the demo check, and demo mode returns
    /// before Actions is touched.
    /// </summary>
    public void UpgradeApp(AppUpdate u)
    {
        if (!RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is installed."; return; }
        Actions.UpgradeApp(u);
        Toast = "Updating " + u.Name + " in a separate window.";
    }

    [RelayCommand]
    private void UpgradeAll()
    {
        if (!RequireLicense()) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is installed."; return; }
        Actions.UpgradeAll();
        Toast = "Updating every app in a separate window.";
    }

    // The drive's own record of its health
    public bool HasDrive => Health.Drive != null;
    /// <summary>
    /// Defaults to true while no drive has been read, so the drive ring shows the healthy colour
    /// rather than an alarm during the check.
    /// </summary>
    public bool DriveHealthy => Health.Drive?.IsHealthy ?? true;

    /// <summary>How much of the drive's life is left, from 0 (worn out) to 1 (new).</summary>
    public double DriveLife => (Health.Drive is { } drive ? 100 - (drive.WearPercent ?? 0) : 0) / 100.0;

    /// <summary>
    /// ScoreColors returns a pair of colours; index 0 and index 1 are the two ends of the ring's
    /// gradient.
    /// </summary>
    public Avalonia.Media.Color DriveColorA => T.ScoreColors(DriveHealthy ? 100 : 0)[0];
    public Avalonia.Media.Color DriveColorB => T.ScoreColors(DriveHealthy ? 100 : 0)[1];
    public IBrush DriveBrush => new SolidColorBrush(DriveColorB);
    /// <summary>
    /// The null check comes first, so an unread drive shows "Checking…" even though DriveHealthy is
    /// true then.
    /// </summary>
    public string DriveStatus => Health.Drive == null ? "Checking…" : !DriveHealthy ? "Needs attention" : "Healthy";

    /// <summary>
    /// Gives "Name · size" when a size is known and just the name otherwise, for example a drive
    /// with SizeBytes 0 shows only its name.
    /// </summary>
    public string DriveName => Health.Drive is { } d
        ? d.Name + (d.SizeBytes > 0 ? " · " + Fmt.Bytes(d.SizeBytes) : "")
        : "";

    public System.Collections.Generic.List<Crumbs.ViewModels.InfoRow> DriveRows
    {
        get
        {
            var d = Health.Drive;
            // With no drive the list is empty, never null.
            if (d == null) return new();
            var rows = new System.Collections.Generic.List<Crumbs.ViewModels.InfoRow>();
            // Each optional reading adds a row only when present; the status row is always added,
            // and the status "Healthy" is shown as "Verified".
            if (d.WearPercent is int used) rows.Add(new InfoRow("Life used", $"{used}%"));
            rows.Add(new InfoRow("Status check",
                d.Status == "Healthy" ? "Verified" : d.Status));
            if (d.BytesWritten is double written) rows.Add(new InfoRow("Data written", Fmt.Bytes(written)));
            // Integer division drops the remainder: 47 hours shows as "47 hours", 48 as "2 days",
            // and 100 as "4 days".
            if (d.PowerOnHours is int hrs)
                rows.Add(new InfoRow("Powered on", hrs >= 48 ? $"{hrs / 24} days" : $"{hrs} hours"));
            if (d.TemperatureC is int c) rows.Add(new InfoRow("Temperature", $"{c}°C"));
            return rows;
        }
    }

    [RelayCommand]
    private void OpenDisks() => OpenUri("ms-settings:disksandvolumes");

    // Battery health, on computers that have one
    public bool HasBattery => Health.Battery != null;
    /// <summary>
    /// Without a battery card, the drive panel spans all three columns.
    /// </summary>
    public int DriveSpan => HasBattery ? 1 : 3;   // the list panel spans the whole row

    /// <summary>How much of the battery's design capacity is left, from 0 (worn out) to 1 (new).</summary>
    private double BatteryHealth => Health.Battery?.HealthPercent is int h ? h / 100.0 : 1.0;

    /// <summary>Green while the battery is in good shape, through to amber and red as it wears down.</summary>
    private Avalonia.Media.Color[] BatteryColors =>
        BatteryHealth >= 0.8 ? T.ScoreColors(100) :
        BatteryHealth >= 0.65 ? T.ScoreColors(70) : T.ScoreColors(0);

    /// <summary>
    /// BatteryHealth is 1.0 when no percentage is known. The colours follow thresholds: 0.85 gives
    /// ScoreColors(100), 0.70 gives ScoreColors(70), and 0.60 gives ScoreColors(0).
    /// </summary>
    public double BatteryFraction => BatteryHealth;   // the ring takes values from 0 to 1
    public double BatteryPercent => BatteryHealth * 100;
    public Avalonia.Media.Color BatteryColorA => BatteryColors[0];
    public Avalonia.Media.Color BatteryColorB => BatteryColors[1];
    public IBrush BatteryBrush => new SolidColorBrush(BatteryColorB);

    public string BatteryCondition => Health.Battery?.Condition ?? "Checking…";

    public System.Collections.Generic.List<Crumbs.ViewModels.InfoRow> BatteryRows
    {
        get
        {
            var b = Health.Battery;
            if (b == null) return new();
            var rows = new System.Collections.Generic.List<Crumbs.ViewModels.InfoRow>();
            // "N0" groups thousands by the current culture, for example 1234 cycles as "1,234" in
            // English.
            if (b.Cycles is int cycles) rows.Add(new InfoRow("Charge cycles", cycles.ToString("N0")));
            // Charging takes precedence over plugged in, and a missing charge reading shows a dash
            // with no suffix.
            rows.Add(new InfoRow("Charge", b.ChargePercent is int p
                ? $"{p}%" + (b.Charging ? " · charging" : b.PluggedIn ? " · plugged in" : "")
                : "–"));
            // The format rounds to a whole degree, so 36.6 shows as "37°C".
            if (b.TemperatureC is double t) rows.Add(new InfoRow("Temperature", $"{t:0}°C"));
            return rows;
        }
    }

    // How this PC's time has been going, over the past 30 days.
    public int MemoryEventCount => Result.MemoryEvents.Count;
    /// <summary>
    /// Only exactly one takes the singular, so zero reads "times".
    /// </summary>
    public string MemoryEventsLabel => MemoryEventCount == 1
        ? "time your PC ran out of memory" : "times your PC ran out of memory";

    /// <summary>Events per day for the past 30 days, oldest first, days with none filled in.</summary>
    private System.Collections.Generic.List<(DateTime Day, int Count)> Days
    {
        get
        {
            // Events are grouped by calendar day; events outside the 30-day window are counted
            // here but never looked up below.
            var counts = Result.MemoryEvents.GroupBy(e => e.Date.Date)
                                 .ToDictionary(g => g.Key, g => g.Count());
            // Range(0,30) reversed gives offsets 29 down to 0, so index 0 is 29 days ago and index
            // 29 is today; days without events get 0 from GetValueOrDefault.
            return Enumerable.Range(0, 30).Reverse()
                .Select(d => DateTime.Today.AddDays(-d))
                .Select(d => (d, counts.GetValueOrDefault(d)))
                .ToList();
        }
    }

    /// <summary>
    /// One value per day, in the same oldest-first order, for the chart.
    /// </summary>
    public System.Collections.Generic.List<double> DayValues => Days.Select(d => (double)d.Count).ToList();

    // Mark the first day of each week, lettered so they never run together.
    public System.Collections.Generic.Dictionary<int, string> DayLabels
    {
        get
        {
            var days = Days;
            var labels = new System.Collections.Generic.Dictionary<int, string>();
            // Labels are placed from today backwards in steps of 7, at indexes 29, 22, 15, 8 and
            // 1, so index 0 has no label.
            for (int i = days.Count - 1; i >= 0; i -= 7) labels[i] = Fmt.ShortDate(days[i].Day);
            return labels;
        }
    }

    // What the events called out, from the cause written into each one.
    private (string Name, int Count, ulong Bytes)? MainCause =>
        Result.MemoryEvents.GroupBy(e => e.LargestName)
              .OrderByDescending(g => g.Count())
              .Select(g => ((string Name, int Count, ulong Bytes)?)(g.Key, g.Count(), g.Max(e => e.LargestBytes)))
              .FirstOrDefault();

    /// <summary>
    /// MainCause is null when there are no memory events, giving an empty name. It picks the name
    /// with the most events; on a tie, the group met first wins because the sort keeps order. Bytes
    /// is the largest size recorded in that group.
    /// </summary>
    public string MainCauseName => MainCause?.Name ?? "";
    /// <summary>
    /// For example: "  ·  3 of 5, up to " followed by the formatted size; the two leading spaces
    /// separate it from the name.
    /// </summary>
    public string MainCauseDetail => MainCause is { } c
        ? $"  ·  {c.Count} of {MemoryEventCount}, up to {Fmt.Bytes(c.Bytes)}" : "";

    public StatusCard CrashCard => new("Crashes", Result.CrashCount, "ErrorCircle",
        "Blue screens in the last 30 days");

    public StatusCard ShutdownCard => new("Unexpected shutdowns", Result.UnexpectedShutdowns, "Power",
        "Times the PC turned off without shutting down: power loss, a forced restart, or a freeze");

    /// <summary>
    /// Counts distinct apps, leaving out system events, whereas the offender list below includes
    /// them.
    /// </summary>
    public StatusCard AppsCrashingCard => new("Apps crashing",
        Result.AppEvents.Where(e => !e.IsSystem).Select(e => e.App).Distinct().Count(), "Fire",
        "Apps that crashed or stopped responding in the last 30 days");

    /// <summary>Which apps crashed or stopped responding, named so they can be fixed.</summary>
    public System.Collections.Generic.List<Crumbs.ViewModels.OffenderRow> OffenderRows
    {
        get
        {
            // "Stopped responding" wins only with a strict majority, by integer half: 3 of 5
            // qualifies (3 > 2), but 2 of 4 does not (2 > 2 is false) and reads "Crashed".
            // Non-system apps sort first because false orders before true, then by count
            // descending. IsSystem is taken from each group's first event.
            var rows = Result.AppEvents.GroupBy(e => e.App)
                .Select(g => (Name: g.Key,
                              What: g.Count(e => e.Kind == "Stopped responding") > g.Count() / 2
                                    ? "Stopped responding" : "Crashed",
                              Count: g.Count(), IsSystem: g.First().IsSystem))
                .OrderBy(o => o.IsSystem).ThenByDescending(o => o.Count).ToList();

            // max is at least 1, so the division below never divides by zero, and the busiest
            // app's bar comes out at 1.0.
            double max = Math.Max(rows.Select(g => g.Count).DefaultIfEmpty(1).Max(), 1);
            return rows.Select((o, i) =>
                new OffenderRow(o.Name, o.What, o.Count, o.IsSystem, o.Count / max, i > 0)).ToList();
        }
    }

    /// <summary>
    /// True for system events as well, so the list can show while the crash card reads zero.
    /// </summary>
    public bool HasOffenders => Result.AppEvents.Count > 0;

    // ---- Privacy residue ----

    public System.Collections.Generic.List<Crumbs.ViewModels.PrivacyRow> PrivacyRows
        => privacy.Select(b => new PrivacyRow(b, this)).ToList();

    public bool HasPrivacy => privacy.Count > 0;

    public void LoadProtection()
    {
        // While a privacy scan is pending, a second call returns at once, which also skips the
        // readers below; the flag is cleared only on the UI thread once results arrive.
        if (protectionLoading) return;
        protectionLoading = true;
        // The whole Security page reads together, and the Check-up reruns on it on demand.
        LoadProtectionReaders();
        Task.Run(() =>
        {
            var found = Demo.Active ? Demo.Privacy() : Privacy.Scan();
            // The fields are assigned only on the UI thread, so bindings never see them change
            // mid-read.
            Dispatcher.UIThread.Post(() =>
            {
                privacy = found;
                protectionLoading = false;
                OnPropertyChanged(nameof(PrivacyRows));
                OnPropertyChanged(nameof(HasPrivacy));
            });
        });
    }

    public void ClearPrivacy(BrowserPrivacy browser, System.Collections.Generic.IReadOnlyCollection<PrivacyKind> kinds)
    {
        // The checks run in order: an empty selection does nothing, demo mode only shows a toast,
        // and a clean already running or a missing license stops it.
        if (kinds.Count == 0) return;
        if (Demo.Active) { Toast = "Demo mode: nothing is cleared."; return; }
        if (IsCleaning || !RequireLicense()) return;

        // Only what's actually there.
        var items = kinds.Where(browser.Items.ContainsKey).Select(k => browser.Items[k]).ToList();
        // Kinds that the browser doesn't have were dropped above. The task is not awaited, and the
        // privacy scan runs again after the clean so the rows reflect what is left.
        RunCleanThen(items, LoadProtection);
    }

    private async Task RunCleanThen(System.Collections.Generic.List<CleanItem> items, Action after)
    {
        // RunClean is given no startup items; after runs only once the clean has finished.
        await RunClean(items, System.Array.Empty<StartupItem>());
        after();
    }

    private void LoadProtectionReaders()
    {
        // The readers re-read the disk, and the results change as software is installed, so
        // they read again whenever you return. Only the security checkup is kept, for an hour
        // at a time, before it is read again.
        bool checkup = IsLicensed && (security == null || DateTime.Now - securityRead > TimeSpan.FromHours(1));
        // Whether to rerun the checkup is decided on the calling thread, before the task starts.
        Task.Run(() =>
        {
            // The scope returned by Background.Enter is disposed when the task's delegate ends.
            using var _ = Background.Enter();

            // The readers run one after another; sec stays null when the checkup is skipped, so
            // the earlier security result and its read time are kept below.
            var sec = checkup ? (Demo.Active ? Demo.Security() : SecurityCheckup.Run()) : null;
            var acc = Demo.Active ? Demo.Access() : CameraMicAccess.Scan();
            var ext = Demo.Active ? Demo.Extensions() : BrowserExtensions.Scan();
            var bak = Demo.Active ? Demo.Backup() : BackupStatus.Read();
            var dev = Demo.Active ? Demo.DeviceBackups() : MobileDeviceBackups.Scan();
            Dispatcher.UIThread.Post(() =>
            {
                if (sec != null) { security = sec; securityRead = DateTime.Now; }
                access = acc;
                extensions = ext;
                backup = bak;
                deviceBackups = dev;
                // Every property that depends on these fields must be listed here, or its binding
                // will not refresh.
                foreach (var p in new[] { nameof(SecurityRows), nameof(HasSecurity), nameof(ShowCheckupOffer),
                                          nameof(AccessRows), nameof(ExtensionRows), nameof(HasExtensions),
                                          nameof(BackupTitle), nameof(BackupDetail), nameof(BackupIsOld),
                                          nameof(BackupMissing), nameof(BackupColor), nameof(BackupBrush),
                                          nameof(BackupButtonText), nameof(DeviceBackupRows), nameof(HasDeviceBackups),
                                          nameof(SidebarRows) })
                    OnPropertyChanged(p);
            });
        });
    }

    public void LoadBackup()
    {
        // Synced folders and restore points are read off disk, and each change rereads them,
        // so it's quiet: no spinner, and the readouts update when they're done.
        Task.Run(() =>
        {
            var found = Demo.Active ? Demo.Backup() : BackupStatus.Read();
            Dispatcher.UIThread.Post(() =>
            {
                backup = found;
                // Only the backup-dependent names are raised, since only the backup field changed.
                foreach (var p in new[] { nameof(BackupTitle), nameof(BackupDetail), nameof(BackupIsOld),
                                          nameof(BackupMissing), nameof(BackupColor), nameof(BackupBrush),
                                          nameof(BackupButtonText), nameof(SidebarRows) })
                    OnPropertyChanged(p);
            });
        });
    }

    /// <summary>
    /// Opens the URI through the shell; the two exception types thrown when it can't be launched
    /// are ignored, and the Process handle, if any, is disposed at once.
    /// </summary>
    private static void OpenSettingsUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
        {
        }
    }

    [RelayCommand]
    private void RunCheckup()
    {
        if (!RequireLicense()) return;
        // With security null, LoadProtectionReaders sees it as unread and reruns the checkup for a
        // licensed user.
        security = null;               // reruns the indicators too
        LoadProtectionReaders();
    }


    // ---- What apps use (Check-up) ----

    public System.Collections.Generic.List<Crumbs.ViewModels.CapabilityRow> AccessRows =>
        access.Where(c => c.Capability != PrivacyCapability.Location).Select(c =>
            new CapabilityRow(c, c.Capability == PrivacyCapability.Microphone
                ? access.FirstOrDefault(a => a.Capability == PrivacyCapability.Location) : null)).ToList();

    /// <summary>
    /// Browsers with no extensions are left out, matching HasExtensions below.
    /// </summary>
    public System.Collections.Generic.List<Crumbs.ViewModels.ExtensionBrowserRow> ExtensionRows
        => extensions.Where(b => b.Extensions.Count > 0).Select(b => new ExtensionBrowserRow(b)).ToList();

    public bool HasExtensions => extensions.Any(b => b.Extensions.Count > 0);

    // ---- Backup ----

    public string BackupTitle => backup == null ? "Checking…"
        : backup.Configured ? (backup.LastBackup is DateTime last ? "Last backed up " + When(last) : "Backup is set up")
        : "No backup set up";

    

    // The security checkup
    private int SecurityAttention => IsLicensed
        ? (security?.Count(c => c.Status == CheckStatus.Attention) ?? 0) : 0;

    /// <summary>
    /// The first match wins: items needing attention, then no backup, then an old backup, then a
    /// backup not yet read, then "Backed up"; two items give Fmt.Plural(2, "thing") followed by "
    /// to check".
    /// </summary>
    private string ProtectionStatus => SecurityAttention > 0
        ? Fmt.Plural(SecurityAttention, "thing") + " to check"
        : BackupMissing ? "No backup set up"
        : BackupIsOld ? "Backup is old"
        : backup == null ? "Security and privacy"
        : "Backed up";

    /// <summary>
    /// Before the checkup has run, this is an empty list rather than null.
    /// </summary>
    public System.Collections.Generic.List<Crumbs.ViewModels.SecurityRow> SecurityRows =>
        (security ?? new System.Collections.Generic.List<SecurityCheck>())
        .Select((c, i) => new SecurityRow(c, i > 0)).ToList();

    /// <summary>
    /// An unlicensed user never sees checkup rows, even if a result is held; ShowCheckupOffer
    /// covers that case.
    /// </summary>
    public bool HasSecurity => IsLicensed && security is { Count: > 0 };
    public bool ShowCheckupOffer => !IsLicensed;
}

}
