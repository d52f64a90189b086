/*
 * Builds every screen's data for a demo session out of fixed, made-up values and hands back the
 * same model types the real screens consume. All dates count back from one instant captured when
 * the class is initialised. LiveStats is the only member that draws random numbers, so every other
 * builder returns equal data on each call. Small internal helpers (Folder, BrowserData, AppUse,
 * Extension, StartupEntry, Installed) fill in repeated fields. Result assembles processes, memory
 * and app events, cleanup categories and startup items, then hands the finished object to
 * Diagnosis.Findings.
 */
using System.IO;
using P = System.Environment.SpecialFolder;

namespace Crumbs.Core;

/// <summary>
/// Demo mode. Set Demo.Active and Demo.Pro before opening a screen and you'll see what the paid version
/// shows for a busy, lived-in PC. Nothing here touches the disk or the registry; every number is made up.
/// </summary>
public static class Demo
{
    /// <summary>
    /// A plain flag with no logic behind it: no member of this class reads Active, so setting it
    /// changes nothing here by itself.
    /// </summary>
    public static bool Active { get; set; }
    /// <summary>
    /// Read only by License below, on every access, so a change takes effect at the next read.
    /// </summary>
    public static bool Pro { get; set; }

    /// <summary>
    /// Returns a new token on each read while Pro is set and null otherwise, so two reads are never
    /// the same instance.
    /// </summary>
    public static License.Token? License => Pro ? new License.Token(1, "DEMO", "", 0, "") : null;

    /// <summary>
    /// Captured once when the class is initialised; Ago, History, LiveStats-free dates and Health's
    /// LastChecked all hang off it, so a long session shows data frozen at that moment. Builders
    /// that call DateTime.UtcNow directly follow the real clock instead.
    /// </summary>
    static readonly DateTime Now = DateTime.Now;
    /// <summary>
    /// Used only by LiveStats, whose CpuPercent is 18 plus up to 9, so it lands in [18, 27) and
    /// differs on every read.
    /// </summary>
    static readonly Random Rng = new();

    /// <summary>
    /// Counts back from Now, and both parts may be fractional: Ago(0, 2) is two hours earlier and
    /// Ago(1.5) is a day and twelve hours earlier.
    /// </summary>
    static DateTime Ago(double days = 0, double hours = 0) => Now.AddDays(-days).AddHours(-hours);

    /// <summary>
    /// Binary units, GB = 2^30 and MB = 2^20, declared long so products such as 84 * GB (about
    /// 9.0e10) stay in 64-bit arithmetic.
    /// </summary>
    const long GB = 1_073_741_824, MB = 1024 * 1024;

    /// <summary>A live reading for the sidebar: quiet, healthy, a touch of load.</summary>
    public static LiveStats LiveStats => new()
    {
        CpuPercent = 18 + Rng.NextDouble() * 9,
        MemoryUsed = (ulong)(10.1 * GB), MemoryTotal = (ulong)(16 * GB),
        PressureLevel = 1
    };

    // ---- How it runs ---------------------------------------------------------------------------

    /// <summary>A day of usage: by the minute for the last day, by the hour for the last month.</summary>
    public static (List<UsagePoint> MinuteLog, List<UsagePoint> HourLog) History()
    {
        // Maps a timestamp to a level between 0.02 and 0.98 from the hour of day and the absolute
        // time only, so the same instant always gives the same value; seed shifts the phase so
        // differently seeded series don't move in step.
        static double Wave(DateTime t, double baseLevel, double swing, double seed)
        {
            // Time of day as fractional hours, e.g. 14:30 gives 14.5.
            var day = t.Hour + t.Minute / 60.0;
            // Half a sine wave across the 14 hours from 08:00 to 22:00, held at 0 outside it by
            // Max. At 15:00 the argument is (15 - 8) / 14 × π = π/2, so active is 1; at 03:00 the
            // sine is negative and becomes 0.
            var active = Math.Max(0, Math.Sin((day - 8) / 14 * Math.PI));     // busiest mid-afternoon
            // Unix seconds feed the noise so it keeps drifting across days rather than repeating
            // every 24 hours.
            var secs = new DateTimeOffset(t).ToUnixTimeSeconds();
            // Two sines with periods of about 9.4 hours (5400 × 2π s) and 3.7 hours (2100 × 2π s);
            // their amplitudes add to at most 0.055.
            var noise = Math.Sin(secs / 5400.0 + seed) * 0.035
                      + Math.Sin(secs / 2100.0 + seed * 2) * 0.02;            // quick, not random
            // For baseLevel .08 and swing .24 at 15:00 this is 0.32 ± 0.055. With the parameters
            // used below the lowest possible value is 0.025 and the highest 0.695, so the clamp
            // never changes them.
            return Math.Clamp(baseLevel + swing * active + noise, 0.02, 0.98);
        }
        // Range(1, 1440).Reverse() yields 1440 down to 1, so the list runs oldest first and ends
        // one minute before Now; Now itself is not a point.
        var minutes = Enumerable.Range(1, 1440).Reverse()
            .Select(m => { var t = Now.AddMinutes(-m); return new UsagePoint(t, Wave(t, .08, .24, 1), Wave(t, .52, .12, 4)); })
            .ToList();
        // 720 hourly points, thirty days, oldest first; seeds 2 and 5 and slightly different
        // swings keep this log from matching the minute log where the two overlap.
        var hours = Enumerable.Range(1, 720).Reverse()
            .Select(h => { var t = Now.AddHours(-h); return new UsagePoint(t, Wave(t, .08, .22, 2), Wave(t, .50, .13, 5)); })
            .ToList();
        return (minutes, hours);
    }

    /// <summary>
    /// Number of samples in each LiveHistory series.
    /// </summary>
    public const int LiveHistoryLength = 60;

    /// <summary>Two streams for the live usage sparklines: CPU bursts up and settles, memory drifts.</summary>
    public static (List<double> Cpu, List<double> Memory) LiveHistory()
    {
        // Depends only on the index, so every call returns the same curve; it stays within 0.20 ±
        // 0.11, and index 0 gives exactly 0.20.
        var cpu = Enumerable.Range(0, LiveHistoryLength).Select(i => 0.20 + 0.07 * Math.Sin(i / 4.0) + 0.04 * Math.Sin(i * 1.7)).ToList();
        // A slow drift of ±0.01 around 0.63, completing one cycle about every 57 samples (2π × 9).
        var mem = Enumerable.Range(0, LiveHistoryLength).Select(i => 0.63 + 0.01 * Math.Sin(i / 9.0)).ToList();
        return (cpu, mem);
    }

    // ---- Space ---------------------------------------------------------------------------------

    public static SpaceNode Space()
    {
        // A believable PC: a few big tops, each a tree, and real files at the top level.
        SpaceNode Leaf(string name, long bytes, long items) => new(name, null, SpaceNode.Kind.Folder)
        { Bytes = bytes, Items = items, ModifiedUtc = DateTime.UtcNow.AddDays(-(items % 30)) };
        // Each file counts as one item and is dated a day back, unlike Leaf above, which ages a
        // folder by its item count.
        SpaceNode File(string name, long bytes) => new(name, null, SpaceNode.Kind.File)
        { Bytes = bytes, Items = 1, ModifiedUtc = DateTime.UtcNow.AddDays(-1) };

        // Leaf ages a folder by items mod 30 days, e.g. 1240 % 30 = 10 gives ten days back; leaves
        // have no children, only Bytes and Items that feed the totals.
        var videos = Leaf("Videos", 84 * GB, 1240);
        var games = Leaf("Games", 61 * GB, 38420);
        var downloads = Leaf("Downloads", 23 * GB, 2130);
        var documents = Leaf("Documents", 9 * GB, 14890);
        var pictures = Leaf("Pictures", 6 * GB, 9204);
        var appData = Leaf("AppData", 31 * GB, 212400);
        // Folder sums its kids when called, so the leaves must be final first: this user folder
        // comes to 214 GB and 278,284 items.
        var user = Folder("Alex", videos, games, downloads, documents, pictures, appData);

        // The root totals 395 GB. Its children are sorted largest first, so Users (214 GB) leads,
        // and the 12 GB tie keeps argument order: Program Files (x86) before pagefile.sys.
        return Folder(@"C:\",
            Leaf("Windows", 38 * GB, 214300),
            Folder("Users", user),
            Leaf("Program Files", 47 * GB, 96120),
            Leaf("Program Files (x86)", 12 * GB, 41870),
            Leaf("ProgramData", 7 * GB, 32500),
            Leaf("XboxGames", 52 * GB, 18600),
            File("pagefile.sys", 12 * GB),
            File("hiberfil.sys", 13 * GB));
    }

    /// <summary>Big files nobody opened in a while.</summary>
    public static List<LargeOldFile> LargeOld()
    {
        // Paths are rooted in the real profile folder so they read like local files; Path.Combine
        // only joins strings and nothing is looked up on disk.
        var home = Environment.GetFolderPath(P.UserProfile);
        // Every entry has both flags set except the 40-day-old recording, whose last flag is
        // false.
        return new()
        {
            new(Path.Combine(home, "Videos", "Trip to Lisbon 4K.mp4"), 18 * GB,
                DateTime.UtcNow.AddDays(-420), true, true),
            new(Path.Combine(home, "Downloads", "Ubuntu-24.04-desktop-amd64.iso"), 6 * GB,
                DateTime.UtcNow.AddDays(-510), true, true),
            new(Path.Combine(home, "Videos", "Screen recording 2025-03-02.mp4"), 3 * GB,
                DateTime.UtcNow.AddDays(-40), true, false),
            new(Path.Combine(home, "Documents", "Old taxes 2019.zip"), 240 * MB,
                DateTime.UtcNow.AddDays(-900), true, true),
            new(Path.Combine(home, "Pictures", "Wedding RAW backup.7z"), 2 * GB,
                DateTime.UtcNow.AddDays(-700), true, true),
        };
    }

    /// <summary>
    /// Three groups of identical copies plus a fixed checked-file count that is not derived from
    /// the groups.
    /// </summary>
    public static DuplicateResult Duplicates()
    {
        var home = Environment.GetFolderPath(P.UserProfile);

        // Builds one group from a file name, a single copy's size and the folders that hold a
        // copy, one copy per folder.
        DuplicateGroup G(string name, long bytes, params string[] folders)
        {
            // The index i ages each copy by 30 days, so the first folder's copy is dated now, the
            // second 30 days back and the third 60. A folder argument containing a backslash
            // becomes a nested path.
            var files = folders.Select((f, i) => new DuplicateFile(Path.Combine(home, f, name), bytes,
                DateTime.UtcNow.AddDays(-i * 30))).ToList();
            // bytes is the size of one copy, not the group total: the first group is 2 GB + 52 MB
            // = 2,202,009,600 bytes per copy across three copies.
            return new DuplicateGroup(bytes, files);
        }

        return new()
        {
            FilesChecked = 3056,
            Groups = new()
            {
                G("Holiday video.mov", 2 * GB + 52 * MB, @"Videos", @"Downloads", @"Desktop\Old stuff"),
                G("Project backup.zip", 840 * MB, @"Documents", @"Downloads"),
                G("Setup.exe", 312 * MB, @"Downloads", @"Downloads\Older"),
            },
        };
    }

    public static List<BrowserPrivacy> Privacy()
    {
        // Built separately because its history is a different kind of item from the other
        // browsers'.
        BrowserPrivacy Firefox()
        {
            // No History pair is passed, so BrowserData creates only the SiteData and Cache items
            // here.
            var b = BrowserData("Firefox", null, null, (PrivacyKind.SiteData, 64 * MB), (PrivacyKind.Cache, 230 * MB));
            // History is added by hand because it needs fields BrowserData never sets: a database
            // edit instead of a delete, an entry count and EmptyInPlace off. Its Bytes stays at
            // the default.
            b.Items[PrivacyKind.History] = new CleanItem
            {
                Name = "Firefox history and downloads list",
                Removal = Removal.EditDatabase, EmptyInPlace = false, Entries = 4812
            };
            return b;
        }

        // Only the first browser gets an OwnerApp, which BrowserData copies onto each of its
        // items; none passes a history note.
        return new()
        {
            BrowserData("Google Chrome", new OwnerApp("Google Chrome", "chrome"), null,
               (PrivacyKind.History, 84 * MB), (PrivacyKind.SiteData, 412 * MB), (PrivacyKind.Cache, 1430 * MB)),
            BrowserData("Microsoft Edge", null, null,
               (PrivacyKind.History, 12 * MB), (PrivacyKind.SiteData, 96 * MB), (PrivacyKind.Cache, 870 * MB)),
            Firefox(),
        };
    }

    /// <summary>
    /// Five checks, one needing attention and four fine, each ending with a settings URI for that
    /// area.
    /// </summary>
    public static List<SecurityCheck> Security() => new()
    {
        new("encryption", "Drive encryption", CheckStatus.Attention,
            "The system drive isn't encrypted. If the PC were stolen, its files could be read.",
            "ms-settings:deviceencryption"),
        new("firewall", "Firewall", CheckStatus.Ok, "On for every network.", "windowsdefender://network"),
        new("malware", "Virus protection", CheckStatus.Ok, "Microsoft Defender is on and up to date.", "windowsdefender://threat"),
        new("updates", "Windows Update", CheckStatus.Ok, "Up to date. Last checked today.", "ms-settings:windowsupdate"),
        new("screenlock", "Screen lock", CheckStatus.Ok, "The PC locks after 5 minutes away.", "ms-settings:signinoptions")
    };

    /// <summary>
    /// Four capabilities with all three flags set. AppUse rows give days since last use, so 1.2 is
    /// about a day and five hours back; the one microphone row at 0 days is also marked in use.
    /// </summary>
    public static List<CapabilityAccess> Access() => new()
    {
        new(PrivacyCapability.Camera, "Camera", "ms-settings:privacy-webcam",
            true, true, true, new()
            {
                AppUse(PrivacyCapability.Camera, "Zoom", 1.2),
                AppUse(PrivacyCapability.Camera, "Microsoft Teams", 3),
                AppUse(PrivacyCapability.Camera, "Discord", 12),
            }),
        new(PrivacyCapability.Microphone, "Microphone", "ms-settings:privacy-microphone",
            true, true, true, new()
            {
                AppUse(PrivacyCapability.Microphone, "Discord", 0, inUse: true),
                AppUse(PrivacyCapability.Microphone, "Zoom", 1.2),
                AppUse(PrivacyCapability.Microphone, "OBS Studio", 9),
            }),
        new(PrivacyCapability.Location, "Location", "ms-settings:privacy-location",
            true, true, true, new()
            {
                AppUse(PrivacyCapability.Location, "Weather", 0.3),
                AppUse(PrivacyCapability.Location, "Maps", 20),
            }),
        new(PrivacyCapability.ScreenCapture, "Screen capture", "ms-settings:privacy-graphicscaptureprogrammatic",
            true, true, true, new()
            {
                AppUse(PrivacyCapability.ScreenCapture, "Snipping Tool", 2),
            }),
    };

    /// <summary>
    /// Two browsers with their executable and extensions-page addresses; Extension fills in the
    /// profile and id, and one extension is passed on: false.
    /// </summary>
    public static List<ExtensionBrowser> Extensions() => new()
    {
        new("Google Chrome", "C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe", "chrome://extensions", true, new()
        {
            Extension("Google Chrome", "uBlock Origin Lite", "2025.1"),
            Extension("Google Chrome", "Bitwarden", "2025.2.0"),
            Extension("Google Chrome", "Grammarly", "14.1201"),
            Extension("Google Chrome", "Coupon Finder", "3.2.1", on: false),
        }),
        new("Microsoft Edge", "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe", "edge://extensions", true, new()
        {
            Extension("Microsoft Edge", "Bitwarden", "2025.2.0"),
        }),
    };

    /// <summary>
    /// Two enabled sources, one last run two hours ago (Ago(0, 2)) and one 19 days ago.
    /// </summary>
    public static BackupInfo Backup() => new()
    {
        Sources = new()
        {
            new(BackupKind.OneDriveFolders, "OneDrive", true, Ago(0, 2), "Desktop, Documents and Pictures"),
            new(BackupKind.FileHistory, "File History", true, Ago(19), @"To E:\")
        }
    };

    /// <summary>
    /// Backup folders sit under the profile's MobileSync\Backup path. One was last backed up 410
    /// days ago and one 6 days ago, and they differ in the first flag.
    /// </summary>
    public static List<MobileBackup> DeviceBackups()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "Apple", "MobileSync", "Backup");
        return new()
        {
            new(Path.Combine(dir, "00008030-001A2D3C"), "Sam's iPhone", "iPhone12,1", "iPhone 11",
                "17.4", Ago(410), 38 * GB, false, true),
            new(Path.Combine(dir, "00008110-000E5B21"), "Sam's iPhone", "iPhone15,2", "iPhone 14 Pro",
                "18.3", Ago(6), 61 * GB, true, true),
        };
    }

    /// <summary>
    /// Fifteen boots with timings, two slow startup items, and averages of the newest and the
    /// preceding window.
    /// </summary>
    public static StartupSpeedInfo StartupSpeed()
    {
        // Total boot seconds, newest first.
        var windows = new[] { 31.4, 29.8, 33.1, 30.2, 32.6, 27.1, 26.4, 28.0, 25.9, 26.8, 27.5, 25.2, 26.1, 24.8, 25.7 };
        // Index 0 is dated nine hours back and each later index 1.3 days older, so index 14 is
        // 18.2 days and nine hours back. The fixed 6 s firmware part is subtracted so the two
        // parts add back to the total, e.g. 31.4 splits into 25.4 + 6.
        var r = new StartupSpeedInfo
        {
            Boots = windows.Select((t, i) => new BootTime
            {
                Date = Ago(i * 1.3, 9), WindowsSeconds = t - 6, FirmwareSeconds = 6,
                Source = BootSource.StartupEvents
            }).ToList(),
            Source = BootSource.StartupEvents
        };
        // Assigned after the initializer; these rows don't depend on the boots.
        r.SlowItems = new()
        {
            new("Logitech Download Assistant", "LogiLDA.exe", 4.2, 4.6, 5),
            new("Spotify", "Spotify.exe", 1.8, 2.1, 5),
        };
        // Averages the whole totals, not WindowsSeconds, over the newest Recent boots.
        r.AverageSeconds = windows.Take(StartupSpeedInfo.Recent).Average();
        // The next Recent boots after those. Average throws on an empty sequence, so Recent must
        // be between 1 and 14, and above 7 this window holds fewer boots than the first.
        r.PreviousAverageSeconds = windows.Skip(StartupSpeedInfo.Recent).Take(StartupSpeedInfo.Recent).Average();
        return r;
    }

    /// <summary>
    /// History has twelve monthly points, index 0 dated 330 days back and index 11 today. The third
    /// value drops 370 per step to 57000 − 11 × 370 = 52,930, near the pack's 52,900, and the last
    /// climbs from 16 by 15 to 181, near the pack's 186.
    /// </summary>
    public static BatteryReportInfo BatteryReport() => new()
    {
        Batteries = new()
        {
            new BatteryPack("Primary", "LGC", "LiP", 57000, 52900, 186)
        },
        History = Enumerable.Range(0, 12).Select(i => new CapacityPoint(Ago((11 - i) * 30), 57000, 57000 - i * 370, 15 * i + 16)).ToList(),
        RuntimeNow = TimeSpan.FromHours(7.6),
        RuntimeWhenNew = TimeSpan.FromHours(8.2)
    };

    /// <summary>
    /// Six suggestions of four kinds, all located in the profile's Desktop and Downloads folders.
    /// </summary>
    public static List<TidySuggestion> Tidy()
    {
        var home = Environment.GetFolderPath(P.UserProfile);
        // Desk and Down only join a file name onto those two folders.
        string Desk(string n) => Path.Combine(home, "Desktop", n);
        string Down(string n) => Path.Combine(home, "Downloads", n);
        // Reason texts are fixed strings, not computed from Date or Bytes; only the Duplicate row
        // sets Kept, and only the installer rows set App.
        return new()
        {
            new() { Kind = TidyKind.Installer, Path = Down("SpotifySetup.exe"), Bytes = 1_400_000, Date = Ago(64),
                Reason = "Spotify is already installed", App = "Spotify" },
            new() { Kind = TidyKind.Installer, Path = Down("ZoomInstallerFull.exe"), Bytes = 92 * MB, Date = Ago(120),
                Reason = "Zoom Workplace is already installed", App = "Zoom Workplace" },
            new() { Kind = TidyKind.Duplicate, Path = Down("Lease agreement (1).pdf"), Bytes = 3 * MB, Date = Ago(40),
                Reason = "Same as Lease agreement.pdf", Kept = Down("Lease agreement.pdf") },
            new() { Kind = TidyKind.OldDownload, Path = Down("vacation-photos.zip"), Bytes = 1240 * MB, Date = Ago(212),
                Reason = "Downloaded 7 months ago" },
            new() { Kind = TidyKind.OldScreenshot, Path = Desk("Screenshot 2026-07-02 101533.png"), Bytes = 2 * MB, Date = Ago(104),
                Reason = "Taken 3 months ago" },
            new() { Kind = TidyKind.OldScreenshot, Path = Desk("Screenshot 2026-06-18 172210.png"), Bytes = MB, Date = Ago(118),
                Reason = "Taken 4 months ago" },
        };
    }

    // ---- Apps ----------------------------------------------------------------------------------

    internal static InstalledApp Installed(string name, string publisher, string version, long mb,
                          double installed, double? used, string? icon = null) => new()
    {
        Name = name, Publisher = publisher, Version = version,
        EstimatedBytes = mb * MB * 9 / 10, InstallDate = Ago(installed),
        Key = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name,
        UninstallString = "uninstall.exe", DisplayIcon = icon,
        MeasuredBytes = mb * MB, LastUsed = used is { } u ? Ago(u) : null
    };

    static InstalledApp Store(string name, string publisher, string package, long mb,
                              double installed, double used)
    {
        // The family name is the package name plus a fixed suffix. Key inserts version and
        // architecture before that suffix, and AppUserModelId appends "!App" to the family.
        var family = package + "_8wekyb3d8bbwe";
        return new InstalledApp
        {
            Name = name, Publisher = publisher, Version = "1.0.0.0",
            Key = package + "_1.0.0.0_x64__8wekyb3d8bbwe", IsStore = true,
            PackageFamilyName = family, AppUserModelId = family + "!App",
            InstallDate = Ago(installed), MeasuredBytes = mb * MB, LastUsed = Ago(used)
        };
    }

    /// <summary>
    /// Most rows go through Installed. It sets MeasuredBytes to mb MB and EstimatedBytes to nine
    /// tenths of that in integer arithmetic (6 gives 6,291,456 and 5,662,310 bytes), and keys each
    /// row by name under the machine uninstall path.
    /// </summary>
    public static List<InstalledApp> InstalledApps()
    {
        // Known folders of the running machine, so icon paths follow its layout; only strings are
        // built.
        var programFiles = Environment.GetFolderPath(P.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(P.ProgramFilesX86);
        var appData = Environment.GetFolderPath(P.ApplicationData);
        var localAppData = Environment.GetFolderPath(P.LocalApplicationData);
        // A null last-used argument leaves LastUsed null. One row is written out in full because
        // it needs UninstallerMissing and a per-user key, and it has no measured size or last use.
        return new()
        {
            Installed("7-Zip 24.08 (x64)", "Igor Pavlov", "24.08", 6, 420, 70,
               Path.Combine(programFiles, "7-Zip", "7zFM.exe")),
            Installed("Adobe Acrobat (64-bit)", "Adobe", "25.001.20432", 1420, 380, 2,
               Path.Combine(programFiles, "Adobe", "Acrobat DC", "Acrobat", "Acrobat.exe")),
            Installed("Audacity 3.6.4", "Audacity Team", "3.6.4", 98, 520, 210,
               Path.Combine(programFiles, "Audacity", "Audacity.exe")),
            Installed("Blender 4.2", "Blender Foundation", "4.2.3", 1050, 300, 160,
               Path.Combine(programFiles, "Blender Foundation", "Blender 4.2", "blender.exe")),
            Installed("Discord", "Discord Inc.", "1.0.9171", 410, 610, 0.1,
               Path.Combine(localAppData, "Discord", "app.ico")),
            Installed("Epic Games Launcher", "Epic Games, Inc.", "17.2.0", 3480, 700, 95,
               Path.Combine(programFilesX86, "Epic Games", "Launcher", "Portal", "Binaries", "Win32", "EpicGamesLauncher.exe")),
            Installed("GIMP 2.10.38", "The GIMP Team", "2.10.38", 1240, 900, 400,
               Path.Combine(programFiles, "GIMP 2", "bin", "gimp-2.10.exe")),
            Installed("Google Chrome", "Google LLC", "130.0.6723.92", 590, 800, 0.0,
               Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe")),
            Store("HP Smart", "HP Inc.", "AD2F1837.HPPrinterControl", 180, 640, 300),
            Installed("Logi Options+", "Logitech", "1.82.6", 980, 260, null,
               Path.Combine(programFiles, "LogiOptionsPlus", "logioptionsplus.exe")),
            Store("Microsoft To Do", "Microsoft Corporation", "Microsoft.Todos", 120, 200, 12),
            Store("Netflix", "Netflix, Inc.", "4DF9E0F8.Netflix", 94, 150, 45),
            Installed("Notion", "Notion Labs, Inc.", "4.3.0", 360, 120, 1,
               Path.Combine(localAppData, "Programs", "Notion", "Notion.exe")),
            Installed("OBS Studio", "OBS Project", "31.0.1", 520, 330, 30,
               Path.Combine(programFiles, "obs-studio", "bin", "64bit", "obs64.exe")),
            new InstalledApp     // The uninstaller is missing.
            {
                Name = "PhotoSync Helper", Publisher = "PhotoSync", Version = "4.2",
                EstimatedBytes = 64 * MB, InstallDate = Ago(900),
                Key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\PhotoSync Helper",
                UninstallString = @"C:\Program Files\PhotoSync\uninst.exe", UninstallerMissing = true
            },
            Installed("Spotify", "Spotify AB", "1.2.50.335", 380, 400, 0.3,
               Path.Combine(appData, "Spotify", "Spotify.exe")),
            Installed("Steam", "Valve Corporation", "2.10.91.91", 1920, 1_100, 3,
               Path.Combine(programFilesX86, "Steam", "steam.exe")),
            Installed("Microsoft Visual Studio Code (User)", "Microsoft Corporation", "1.95.1", 610, 500, 0.05,
               Path.Combine(localAppData, "Programs", "Microsoft VS Code", "Code.exe")),
            Installed("VLC media player", "VideoLAN", "3.0.21", 160, 700, 140,
               Path.Combine(programFiles, "VideoLAN", "VLC", "vlc.exe")),
            Installed("WinRAR 7.01 (64-bit)", "win.rar GmbH", "7.01", 12, 820, 260,
               Path.Combine(programFiles, "WinRAR", "WinRAR.exe")),
            Installed("Zoom Workplace", "Zoom Video Communications, Inc.", "6.2.10", 300, 90, 20,
               Path.Combine(appData, "Zoom", "bin", "Zoom.exe")),
        };
    }

    /// <summary>
    /// Pairs a minimal app record with its leftovers; only the first asks for an install folder, so
    /// it gets six entries and the second five.
    /// </summary>
    public static List<(InstalledApp App, List<Leftover> Leftovers)> LeftoverGroups()
    {
        return new()
        {
            (new InstalledApp { Name = "Old VPN", Publisher = "Old VPN Ltd", Key = "demo-old-vpn" },
             Leftovers("Old VPN", installFolder: true)),
            (new InstalledApp { Name = "Corsair iCUE", Publisher = "Corsair", Key = "demo-icue" },
             Leftovers("iCUE")),
        };
    }

    /// <summary>
    /// Leftover entries for an app name, built from the name alone across app data, Start menu,
    /// desktop and the registry.
    /// </summary>
    public static List<Leftover> Leftovers(string app, bool installFolder = false)
    {
        var appData = Environment.GetFolderPath(P.ApplicationData);
        var localAppData = Environment.GetFolderPath(P.LocalApplicationData);
        var desktop = Environment.GetFolderPath(P.DesktopDirectory);
        var programFiles = Environment.GetFolderPath(P.ProgramFiles);

        // Five entries are always present, totalling 260 MB plus 17,584 bytes; a name N gives
        // paths such as AppData\N and Desktop\N.lnk and the key HKCU\Software\N.
        var list = new List<Leftover>
        {
            new() { Kind = LeftoverKind.Folder,
                Path = Path.Combine(appData, app), Bytes = 212 * MB, Reason = "Its data folder in AppData" },
            new() { Kind = LeftoverKind.Folder,
                Path = Path.Combine(localAppData, app), Bytes = 48 * MB, Reason = "Its data folder in local AppData" },
            new() { Kind = LeftoverKind.Shortcut,
                Path = Path.Combine(appData, @"Microsoft\Windows\Start Menu\Programs", app + ".lnk"),
                Bytes = 2 * 1024, Reason = "Start menu shortcut to a program that's gone" },
            new() { Kind = LeftoverKind.DesktopShortcut,
                Path = Path.Combine(desktop, app + ".lnk"), Bytes = 1536, Reason = "Desktop shortcut to a program that's gone" },
            new() { Kind = LeftoverKind.RegistryKey,
                Path = @"HKCU\Software\" + app, Bytes = 14_000, Reason = "Its settings in the registry" },
        };
        // Inserted at index 0 so the install folder is listed first; it is the only entry flagged
        // NeedsAdmin and adds 96 MB.
        if (installFolder)
            list.Insert(0, new Leftover
            {
                Kind = LeftoverKind.InstallFolder,
                Path = Path.Combine(programFiles, app), Bytes = 96 * MB, NeedsAdmin = true,
                Reason = "Its install folder, still there after uninstalling"
            });
        return list;
    }

    // ---- What the PC is doing ------------------------------------------------------------------

    public static ScanResult Result()
    {
        // User processes: mem is in GB and becomes bytes, e.g. 2.4 gives 2,576,980,377 after
        // truncation, and each has a window and an exe path.
        ProcessGroup App(string name, string exe, double cpu, double mem, int count) => new()
        {
            Name = name, Cpu = cpu, MemoryBytes = (ulong)(mem * GB), Count = count,
            IsSystem = false, ExePath = exe, HasWindow = true
        };

        // System processes are always a single instance, with no exe path and no window set.
        ProcessGroup Sys(string name, double cpu, double mem) => new()
        {
            Name = name, Cpu = cpu, MemoryBytes = (ulong)(mem * GB), Count = 1, IsSystem = true
        };

        var local = Environment.GetFolderPath(P.LocalApplicationData);
        // Each cleanup item gets one path, its own name under a demo folder in local app data, and
        // defaults to Removal.Delete.
        CleanItem Item(string name, long bytes, Removal removal = Removal.Delete, OwnerApp? owner = null) => new()
        {
            Name = name, Paths = new() { Path.Combine(local, "Crumbs-demo", name) },
            Bytes = bytes, Removal = removal, Owner = owner
        };

        // The whole result goes into one initializer because Findings below reads it.
        var r = new ScanResult
        {
            Snapshot = new()
            {
                Model = "Surface Laptop (7th Edition)", CpuName = "Intel Core Ultra 7 268V", Cores = 8,
                RamBytes = (ulong)(16 * GB), BootTime = Ago(3, 5), PagefileUsed = 0,
                DiskFree = 211 * GB, DiskTotal = 476 * GB, AppsBytes = 41 * GB
            },
            Processes = new()
            {
                // Right now: a busy afternoon.
                App("Google Chrome", @"C:\Program Files\Google\Chrome\Application\chrome.exe", 3.2, 2.4, 11),
                App("Visual Studio Code", @"C:\Program Files\Microsoft VS Code\Code.exe", 1.4, 1.9, 4),
                App("Photos", @"C:\Program Files\WindowsApps\Microsoft.Windows.Photos\Photos.exe", 0.5, 1.1, 3),
                App("Outlook", @"C:\Program Files\WindowsApps\Microsoft.OutlookForWindows\olk.exe", 0.3, 0.62, 3),
                App("Spotify", @"C:\Users\Public\Spotify\Spotify.exe", 0.7, 0.48, 2),
                App("Microsoft Word", @"C:\Program Files\Microsoft Office\root\Office16\WINWORD.EXE", 0.0, 0.39, 1),
                App("Notepad", @"C:\Windows\notepad.exe", 0.0, 0.21, 2),
                App("Microsoft Teams", @"C:\Program Files\WindowsApps\MSTeams\ms-teams.exe", 0.0, 0.18, 2),
                Sys("Desktop Window Manager", 2.1, 0.7),
                Sys("Windows Search", 0.2, 0.3),
                Sys("Antimalware Service Executable", 0.0, 0.25),
            },

            // Recent memory kills, so the memory history screen has something to show.
            MemoryEvents = new()
            {
                new(Ago(23, 3), "Photos", 7730941132),      // ~7.2 GB
                new(Ago(11, 6), "Visual Studio Code", 6549825126),
                new(Ago(4, 2), "Photos", 7301444403),
            },

            // Apps that die on their own, for the "Keeping apps alive" screen.
            AppEvents = new()
            {
                new(Ago(6), "Windows Search", "Stopped responding", IsSystem: true),
                new(Ago(2), "Windows Search", "Stopped responding", IsSystem: true),
                new(Ago(9), "Windows Explorer", "Crashed", IsSystem: true),
            },

            // What a Clean would remove: every rule has something to say on a lived-in PC.
            Cleanup = new List<CleanupCategory>
            {
                new CleanupCategory
                {
                    // This category totals 1210 + 640 + 310 + 220 + 96 = 2476 MB. Only the
                    // installer rows pass Recycle, only one browser row carries an owner, and four
                    // of the six categories are selected by default.
                    Id = "caches", Name = "App caches", Summary = "Temporary files apps rebuild on their own",
                    Icon = "Stack", SelectedByDefault = true, Items = new()
                    {
                        Item("Visual Studio Code", 1210 * MB),
                        Item("Discord", 640 * MB),
                        Item("Zoom", 310 * MB),
                        Item("Slack", 220 * MB),
                        Item("Figma", 96 * MB),
                    }
                },
                new CleanupCategory
                {
                    Id = "browsers", Name = "Browser caches", Summary = "Saved web page files. You stay signed in.",
                    Icon = "Globe", SelectedByDefault = true, Items = new()
                    {
                        Item("Google Chrome", 1430 * MB, owner: new("Google Chrome", "chrome")),
                        Item("Microsoft Edge", 870 * MB),
                    }
                },
                new CleanupCategory
                {
                    Id = "temp", Name = "Temporary files", Summary = "Files programs left behind over a week ago",
                    Icon = "Timer", SelectedByDefault = true, Items = new()
                    {
                        Item("Small temporary files", 210 * MB),
                        Item("chrome_installer", 64 * MB),
                    }
                },
                new CleanupCategory
                {
                    Id = "installers", Name = "Old installers", Summary = "App installers in Downloads, over a week old",
                    Icon = "Box", SelectedByDefault = true, Items = new()
                    {
                        Item("SpotifySetup.exe", 210 * MB, Removal.Recycle),
                        Item("FigmaSetup.exe", 410 * MB, Removal.Recycle),
                        Item("LogiOptionsPlusInstaller.exe", 1240 * MB, Removal.Recycle),
                    }
                },
                new CleanupCategory
                {
                    Id = "dev", Name = "Developer files",
                    Summary = "Safe to clear; the next install or build downloads them again.",
                    Icon = "Wrench", SelectedByDefault = false, Items = new()
                    {
                        Item("npm cache", 4900 * MB),
                        Item("NuGet cache", 1350 * MB),
                        Item("pip cache", 680 * MB),
                    }
                },
                new CleanupCategory
                {
                    Id = "trash", Name = "Recycle Bin", Summary = "Files you already threw away",
                    Icon = "Delete", SelectedByDefault = false, Items = new()
                    {
                        Item("Old screen recordings", 1820 * MB),
                    }
                },
            },

            // A few plausible startup items, two pointing at programs that are gone.
            Startup = new()
            {
                StartupEntry("PhotoSync Helper", "PhotoSyncHelper", true, missing: true),
                StartupEntry("Old VPN Launcher", "OldVPN", true, missing: true),
                StartupEntry("Google Updater", @"\GoogleUpdaterTaskUser", false, source: StartupSource.ScheduledTask),
                StartupEntry("Spotify", "Spotify", true, source: StartupSource.RunKey),
                StartupEntry("Zoom", "ZoomUpdater", true, enabled: false, source: StartupSource.RunKey),
                StartupEntry("Logitech Download Assistant", "Logitech Download Assistant", false, source: StartupSource.RunKey),
                StartupEntry("Microsoft Teams", "MSTeams", true, source: StartupSource.StoreApp),
            }
        };
        // Runs last, on the finished result and a fresh LiveStats reading, whose CPU figure is
        // random on each call.
        r.Findings = Diagnosis.Findings(r, LiveStats);
        return r;
    }

    /// <summary>
    /// Links kids to a new folder, orders them and rolls up their sizes; the kids' own values must
    /// already be final.
    /// </summary>
    internal static SpaceNode Folder(string name, params SpaceNode[] kids)
    {
        // Parent stays null here and is set only if this folder is later passed to another Folder
        // call, as the user folder is to Users.
        var folder = new SpaceNode(name, null, SpaceNode.Kind.Folder);
        // Each kid gets its parent link; a node passed to two Folder calls keeps only the last
        // parent.
        foreach (var kid in kids) kid.Parent = folder;
        // Sorted largest first; OrderByDescending is stable, so equal sizes keep argument order.
        folder.children = kids.OrderByDescending(k => k.Bytes).ToArray();
        // An empty kids array gives 0 bytes and 0 items.
        folder.Bytes = kids.Sum(k => k.Bytes);
        folder.Items = kids.Sum(k => k.Items);
        // Every folder built here is stamped two hours back, regardless of its contents.
        folder.ModifiedUtc = DateTime.UtcNow.AddHours(-2);
        return folder;
    }

    /// <summary>
    /// Makes one browser entry with an item for each (kind, bytes) pair, keyed by kind.
    /// </summary>
    internal static BrowserPrivacy BrowserData(string name, OwnerApp? owner, string? note,
                                     params (PrivacyKind Kind, long Bytes)[] kinds)
    {
        var b = new BrowserPrivacy { Browser = name, Owner = owner, HistoryNote = note };
        // Each item takes the browser's name and owner; the kind is used only as the key.
        foreach (var (kind, bytes) in kinds)
            b.Items[kind] = new CleanItem { Name = name, Bytes = bytes, Owner = owner };
        return b;
    }

    /// <summary>
    /// A name N gets the path C:\Program Files\N\N.exe and a fixed false flag; a null daysAgo
    /// leaves last use null.
    /// </summary>
    internal static AppAccess AppUse(PrivacyCapability c, string name, double? daysAgo, bool inUse = false, bool allowed = true) =>
        new(c, name, $@"C:\Program Files\{name}\{name}.exe", false, allowed, daysAgo is { } d ? Ago(d) : null, inUse);

    /// <summary>
    /// Every extension sits in the same fixed profile, and its id is the lowercased display name,
    /// so "Coupon Finder" gives "coupon finder".
    /// </summary>
    internal static BrowserExtension Extension(string browser, string name, string version, bool on = true) =>
        new(browser, "Person 1", "Default", name.ToLowerInvariant(), name, version, on);

    /// <summary>
    /// Defaults to a per-source RunKey entry that is enabled with its target present; RunsAtLogin
    /// is always true.
    /// </summary>
    internal static StartupItem StartupEntry(string name, string label, bool user, bool missing = false, bool enabled = true,
        StartupSource source = StartupSource.RunKey) => new()
        {
            DisplayName = name, Label = label, IsUserScope = user,
            TargetMissing = missing, Enabled = enabled, Source = source, RunsAtLogin = true
        };

    /// <summary>
    /// Fixed health figures; LastChecked is the captured Now, not the time of this call.
    /// </summary>
    public static HealthInfo Health() => new()
    {
        Battery = new BatteryInfo { HealthPercent = 93, Cycles = 186, ChargePercent = 82, TemperatureC = 29.5 },
        Drive = new DriveInfo
        {
            Name = "Samsung SSD 990 PRO 512GB", SizeBytes = 512_110_190_592L,
            MediaType = "SSD", Status = "Healthy", WearPercent = 1,
            BytesWritten = 14.6e12, PowerOnHours = 2380, TemperatureC = 33, MediaErrors = 0
        },
        Windows = new WindowsInfo
        {
            Name = "Windows 11 Home", Version = "24H2", Build = "26100.4061",
            Updates = new() { new WindowsUpdateItem { Title = "2026-10 Cumulative Update for Windows 11",
                SizeBytes = 3_225_000_000L, IsWindows = true } }
        },
        AppUpdates = new() { new AppUpdate { Name = "Spotify", Id = "Spotify.Spotify", Installed = "1.2.50", Latest = "1.2.52" } },
        ReliabilityIndex = 9.1,
        LastChecked = Now
    };
}
