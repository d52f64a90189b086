using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// How long each start-up took, read from what Windows already logs - nothing
/// is measured here.
///
/// Where the Diagnostics-Performance log holds boot records, those are used.
/// Otherwise the Kernel-Boot, Kernel-General and Winlogon records in the
/// System log are joined with the shell's desktop and startup-program records.
///
/// Whole boots only: boots of type 2 are resumes rather than start-ups, so
/// they are left out rather than timed.
/// </summary>
public static class StartupSpeed
{
    /// <summary>
    /// Boot must stay the first member, so a default BootEvent has Mark Boot; the searches below
    /// tell "none found" apart by checking for SignIn, Desktop or ClockSynced, which would break if
    /// one of those became zero.
    /// </summary>
    internal enum BootMark { Boot, Firmware, KernelStart, ClockSynced, SignIn, Desktop }

    /// A sign-in counts as part of a start-up only if it came no later than
    /// this after the start.
    static readonly TimeSpan SignInLimit = TimeSpan.FromMinutes(10);
    const string DiagnosticsLog = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// Each program a command line names, from the last path separator to its
    /// extension - a name may hold spaces.
    static readonly Regex ProgramName = new(
        @"([^\\/"":,]+?\.(?:exe|dll|com|bat|cmd|vbs|js|ps1|lnk))(?=$|[\s,""])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Programs that run something else; the program named after them is the
    /// one that counts.
    static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
        { "rundll32.exe", "wscript.exe", "cscript.exe", "cmd.exe", "powershell.exe", "pwsh.exe" };

    /// One mark on the way to the desktop.
    internal readonly record struct BootEvent(BootMark Mark, DateTime Time, int BootType = 0,
        long ResetEnd = 0, long LoaderStart = 0, long LoaderEnd = 0);

    /// A program started at sign-in, from its start record to its end record.
    /// Those with no end record are left out.
    internal readonly record struct StartupLaunch(string Command, DateTime Start, DateTime End);

    public static StartupSpeedInfo Read(int days = 90)
    {
        using var background = Background.Enter();
        var system = SystemEvents(days);
        // The System marks are read first because both paths use them. The Diagnostics log wins
        // whenever it yields at least one boot.
        if (Diagnostics(days, system) is var (logged, seen)) return Summarize(logged, BootSource.Diagnostics, seen);
        var (desktops, launched) = ShellEvents();

        var events = system.Concat(desktops);
        var perBoot = Assemble(events, launched);
        return Summarize(perBoot.Select(b => b.Boot).ToList(), BootSource.StartupEvents, SlowItems(perBoot.Select(b => b.Launches)));
    }

    /// The boot marks from the System log within the last given days - when a
    /// boot was recorded and of which type, the firmware's phases, when the
    /// kernel started, when the clock was set, and when a user signed in.
    static List<BootEvent> SystemEvents(int days)
    {
        // The L keeps this in long: 90 days is 7,776,000,000 ms, past the range of int.
        var seconds = days * 86_400_000L;   // timediff is in milliseconds
        var xpath = "*[System[TimeCreated[timediff(@SystemTime) <= " + seconds + "] and (" +
            "(Provider[@Name='Microsoft-Windows-Kernel-Boot'] and (EventID=27 or EventID=30)) or " +
            "(Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=1 or EventID=12)) or " +
            "(Provider[@Name='Microsoft-Windows-Winlogon'] and EventID=7001))]]";

        var events = new List<BootEvent>();
        foreach (var (id, provider, time, data) in Query("System", xpath))
        {
            BootEvent? e = (provider, id) switch
            {
                ("Microsoft-Windows-Kernel-Boot", 27) => new(BootMark.Boot, time, (int)Number(data, "BootType")),
                ("Microsoft-Windows-Kernel-Boot", 30) => new(BootMark.Firmware, time,
                    ResetEnd: Number(data, "ResetEndStart"), LoaderStart: Number(data, "LoadOSImageStart"),
                    LoaderEnd: Number(data, "ExitBootServicesExit")),

                // The kernel's own start time, carried in the record's data.
                ("Microsoft-Windows-Kernel-General", 12) => ParseTime(data.GetValueOrDefault("StartTime")) is { } then
                    ? new BootEvent(BootMark.KernelStart, then) : null,

                // A clock change, kept only for reason 2.
                ("Microsoft-Windows-Kernel-General", 1) when Number(data, "Reason") == 2
                    => new(BootMark.ClockSynced, time),

                ("Microsoft-Windows-Winlogon", 7001) => new BootEvent(BootMark.SignIn, time),
                _ => null,
            };
            if (e is { } mark) events.Add(mark);
        }
        return events;
    }

    /// The shell's desktop records and the startup programs it ran.
    static (List<BootEvent> Events, List<StartupLaunch> Launches) ShellEvents()
    {
        var events = new List<BootEvent>();
        var launched = new List<StartupLaunch>();
        // Keyed by command line, ignoring case. A second start before an end replaces the first.
        // An end with no open start, or one earlier than its start, is dropped.
        var open = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        foreach (var (id, _, time, data) in Query("Microsoft-Windows-Shell-Core/Operational",
                     "*[System[(EventID=9649 or EventID=9707 or EventID=9708 or EventID=62408 or EventID=62409)]]"))
        {
            switch (id)
            {
                // The switch to the desktop.
                case 9649:
                    // The data may be named or only numbered - both forms get checked.
                    if ((data.GetValueOrDefault("psz") ?? data.GetValueOrDefault("#0")) == "SignalDesktopSwitch")
                        events.Add(new(BootMark.Desktop, time));
                    break;

                // A program Windows started at sign-in: 9707/62408 open it,
                // 9708/62409 close it, matched by command line.
                case 9707 or 9708 or 62408 or 62409
                     when data.GetValueOrDefault("Command") is { Length: > 0 } command:
                    if (id is 9707 or 62408) open[command] = time;
                    else if (open.Remove(command, out var started) && time >= started)
                        launched.Add(new(command, started, time));
                    break;
            }
        }
        return (events, launched);
    }

    /// The records a log holds for a query, at most max of them, or none if the
    /// log cannot be read. Each carries its data fields by name, or by position
    /// where a field has no name.
    static IEnumerable<(int Id, string Provider, DateTime Time, Dictionary<string, string> Data)>
        Query(string log, string xpath, int max = 20000)
    {
        var found = new List<(int, string, DateTime, Dictionary<string, string>)>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath));
            // Stops at max records even if the log holds more.
            for (var i = 0; i < max; i++)
            {
                using var record = reader.ReadEvent();
                if (record is null) break;
                if (record.TimeCreated is { } t) found.Add((record.Id, record.ProviderName ?? "", t, Data(record)));
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            // No such log, or we cannot read it.
        }
        return found;
    }

    static Dictionary<string, string> Data(EventRecord e)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var doc = XDocument.Parse(e.ToXml());
            var position = 0;
            foreach (var node in doc.Descendants().Where(x => x.Name.LocalName == "Data"))
            {
                var name = node.Attribute("Name")?.Value;
                // Position counts every Data node, named or not, so the third node, if unnamed, is
                // "#2". A repeated name keeps its last value.
                data[name is { Length: > 0 } ? name : $"#{position}"] = node.Value.Trim();
                position++;
            }
        }
        catch (Exception ex) when (ex is XmlException or EventLogException)
        {
            // Malformed XML, or a record that cannot be rendered.
        }
        return data;
    }

    static long Number(IReadOnlyDictionary<string, string> data, string name)
        => long.TryParse(data.GetValueOrDefault(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// Event times may carry more fractional digits than DateTime parses, so
    /// those past the seventh are cut first. A time with no zone is taken as UTC.
    internal static DateTime? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Fractional seconds are cut to seven digits: ".123456789" becomes ".1234567".
        text = Regex.Replace(text.Trim(), @"(\.\d{7})\d+", "$1");
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)) return null;
        // Always returned as local time.
        return (time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time).ToLocalTime();
    }

    /// Oldest first. One <c>BootTime</c> per whole boot that led to a sign-in,
    /// paired with the startup programs that began within fifteen minutes of
    /// that sign-in and before the next boot.
    internal static List<(BootTime Boot, List<StartupLaunch> Launches)>
        Assemble(IEnumerable<BootEvent> events, IReadOnlyList<StartupLaunch> launches)
    {
        // The searches below depend on time order: FirstOrDefault finds the earliest match and
        // LastOrDefault the latest.
        var all = events.OrderBy(e => e.Time).ToList();
        var boots = all.Where(e => e.Mark == BootMark.Boot).ToList();
        var result = new List<(BootTime, List<StartupLaunch>)>();

        for (var i = 0; i < boots.Count; i++)
        {
            var boot = boots[i];
            // Boot type 2 is a resume, not a start-up: left out rather than timed.
            if (boot.BootType == 2) continue;

            // Sign-in and desktop records are looked for only up to the next boot.
            var previous = i > 0 ? boots[i - 1].Time : DateTime.MinValue;
            var next = i + 1 < boots.Count ? boots[i + 1].Time : DateTime.MaxValue;

            // A cold boot starts when the kernel says it started, if that was
            // recorded within two minutes of the boot record; otherwise at the
            // boot record itself.
            var start = boot.Time;
            if (boot.BootType == 0)
            {
                if (Nearest(all, BootMark.KernelStart, boot.Time, TimeSpan.FromMinutes(2)) is { } kernel)
                    start = kernel.Time;
            }
            // Any other boot starts at a clock sync in the minute before its
            // boot record, where there is one.
            else if (all.LastOrDefault(e => e.Mark == BootMark.ClockSynced && e.Time <= boot.Time &&
                     e.Time > previous && boot.Time - e.Time < TimeSpan.FromMinutes(1)) is { Mark: BootMark.ClockSynced } sync)
                start = sync.Time;

            var signIn = all.FirstOrDefault(e => e.Mark == BootMark.SignIn && e.Time >= start && e.Time < next);
            // FirstOrDefault gives a default BootEvent when nothing matches, so a mark other than
            // SignIn means no sign-in. Boots with no sign-in, or one more than ten minutes after
            // the start, are dropped.
            if (signIn.Mark != BootMark.SignIn || signIn.Time - start > SignInLimit) continue;

            var firstRun = all.FirstOrDefault(e => e.Mark == BootMark.Desktop && e.Time >= signIn.Time && e.Time < next &&
                e.Time - signIn.Time < TimeSpan.FromMinutes(5));

            double? firmware = null, loader = null;
            // A LoaderStart of 0 is also what Number returns for a missing field, so such records
            // carry no timing.
            if (Nearest(all, BootMark.Firmware, boot.Time, TimeSpan.FromSeconds(30)) is { } gap && gap.LoaderStart > 0)
            {
                // The firmware fields are in milliseconds: LoaderStart 9,500 and ResetEnd 2,000
                // give 7.5 s. Values outside 0-600 s for the firmware, or 0-120 s for the loader,
                // are treated as absent.
                var hand = (gap.LoaderStart - gap.ResetEnd) / 1000.0;
                var load = (gap.LoaderEnd - gap.LoaderStart) / 1000.0;
                if (hand is > 0 and < 600) firmware = Math.Round(hand, 1);
                if (load is >= 0 and < 120) loader = load;
            }

            // Programs count for this start-up if they began within fifteen
            // minutes of sign-in and before the next boot.
            var until = signIn.Time + TimeSpan.FromMinutes(15) < next ? signIn.Time + TimeSpan.FromMinutes(15) : next;
            var seen = launches.Where(l => l.Start >= signIn.Time && l.Start < until).ToList();

            result.Add((new BootTime
            {
                Date = start,
                FastStartup = boot.BootType == 1,
                FirmwareSeconds = firmware,
                WindowsSeconds = Math.Round((signIn.Time - start).TotalSeconds + (loader ?? 0), 1),
                DesktopSeconds = firstRun.Mark == BootMark.Desktop ? Math.Round((firstRun.Time - signIn.Time).TotalSeconds, 1) : null,
                StartupAppsSeconds = seen.Count > 0
                    ? Math.Round((seen.Max(l => l.End) - seen.Min(l => l.Start)).TotalSeconds, 1) : null,
                Source = BootSource.StartupEvents,
            }, seen));
        }

        return result;
    }

    static BootEvent? Nearest(List<BootEvent> all, BootMark mark, DateTime near, TimeSpan within)
    {
        BootEvent? best = null;
        foreach (var e in all)
        {
            if (e.Mark != mark || (e.Time - near).Duration() > within) continue;
            // With equal distances, the earlier record in the list is kept. Null when nothing lies
            // within the window on either side.
            if (best is not null && (e.Time - near).Duration() >= (best.Value.Time - near).Duration()) continue;
            best = e;
        }
        return best;
    }

    /// The boots newest first, with those over three times the median marked
    /// unusual, and the average of the five latest usual boots beside that of
    /// the five before them.
    internal static StartupSpeedInfo Summarize(List<BootTime> boots, BootSource source, List<SlowStartupItem> slow)
    {
            var newest = boots.OrderByDescending(b => b.Date).ToList();
            if (newest.Count >= 3)
            {
                var totals = newest.Select(b => b.TotalSeconds).OrderBy(x => x).ToList();
                // Median: totals 20, 30, 100 and 200 give 65, so only the 200 s boot, which is
                // over 195, is unusual.
                var typical = totals.Count % 2 == 1 ? totals[totals.Count / 2] : (totals[totals.Count / 2 - 1] + totals[totals.Count / 2]) / 2;
                // A median of zero marks nothing.
                foreach (var b in newest) b.Unusual = typical > 0 && b.TotalSeconds > 3 * typical;
            }
            // Still newest first, so Take(StartupSpeedInfo.Recent) is the latest five usual boots.
            var recent = newest.Where(b => !b.Unusual).ToList();

            return new StartupSpeedInfo
            {
                Boots = newest,
                Source = source,
                SlowItems = slow,
                AverageSeconds = Avg(recent.Take(StartupSpeedInfo.Recent)),
                PreviousAverageSeconds = Avg(recent.Skip(StartupSpeedInfo.Recent).Take(StartupSpeedInfo.Recent)),
            };
        }

    internal static List<SlowStartupItem> SlowItems(IEnumerable<List<StartupLaunch>> perBoot)
    {
        var seen = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var launches in perBoot)
            foreach (var launch in launches)
            {
                var exe = ExeOf(launch.Command);
                if (exe is null) continue;
                if (!seen.TryGetValue(exe, out var times)) seen[exe] = times = [];
                times.Add((launch.End - launch.Start).TotalSeconds);
            }

        // Only programs averaging at least 2 s are kept, the five slowest. [^1] is the last
        // duration in the order the boots were given.
        return seen.Select(s => new SlowStartupItem(AppNames.ForExe(s.Key), s.Key,
                    Math.Round(s.Value.Average(), 1), Math.Round(s.Value[^1], 1), s.Value.Count))
            .Where(i => i.AverageSeconds >= 2)
            .OrderByDescending(i => i.AverageSeconds).Take(5).ToList();
    }

    internal static string? ExeOf(string command)
    {
        // Matches come left to right, and the first one that is not a host wins. In
        // "C:\Windows\System32\rundll32.exe foo.dll,Entry" the first match is rundll32.exe, a
        // host, and the second is " foo.dll", trimmed to foo.dll.
        foreach (Match m in ProgramName.Matches(command))
        {
            var exe = m.Groups[1].Value.Trim();
            if (!Hosts.Contains(exe)) return exe;
        }
        // Null when nothing matched or only hosts did; SlowItems skips such launches.
        return null;
    }

    /// The boots the Diagnostics-Performance log timed within the last given
    /// days and what slowed them, or null where it holds no boot records.
    /// Event 100 times one whole boot; 101 to 110 name what held one up.
    static (List<BootTime> Boots, List<SlowStartupItem> Slow)? Diagnostics(int days, List<BootEvent> system)
    {
        var xpath = $"*[System[(EventID>=100 and EventID<=110) and TimeCreated[timediff(@SystemTime) <= {days * 86_400_000L}]]]";
        var logged = Query(DiagnosticsLog, xpath, 5000).ToList();
        var boots = logged.Where(e => e.Id == 100)
            .Select(e => ParseDiagnosticsBoot(e.Data, e.Time, system)).OfType<BootTime>().ToList();
        // Null sends Read back to the System and shell records.
        if (boots.Count == 0) return null;

        return (boots, DiagnosticsSlowItems(logged.Where(e => e.Id is >= 101 and <= 110)
            .Select(e => (e.Time, e.Data))));
    }

    /// One start-up from a 100 record, starting at its BootStartTime, or at the
    /// time it was logged where that is missing.
    internal static BootTime? ParseDiagnosticsBoot(IReadOnlyDictionary<string, string> data, DateTime logged, IReadOnlyList<BootEvent> system)
    {
        var windows = Number(data, "MainPathBootTime");
        var startup = Number(data, "BootPostBootTime");
        // A missing or non-positive main-path time drops the record.
        if (windows <= 0) return null;

        var start = ParseTime(data.GetValueOrDefault("BootStartTime")) ?? logged;
        // Copied because Nearest takes a List.
        var all = system.ToList();

        double? firmware = null;
        // The window here is two minutes, against thirty seconds in Assemble.
        if (Nearest(all, BootMark.Firmware, start, TimeSpan.FromMinutes(2)) is { } gap && gap.LoaderStart > 0)
        {
            var hand = (gap.LoaderStart - gap.ResetEnd) / 1000.0;
            if (hand is > 0 and < 600) firmware = Math.Round(hand, 1);
        }

        return new BootTime
        {
            Date = start,
            FastStartup = Nearest(all, BootMark.Boot, start, TimeSpan.FromMinutes(2)) is { } b && b.BootType == 1,
            FirmwareSeconds = firmware,
            WindowsSeconds = Math.Round(windows / 1000.0, 1),
            StartupAppsSeconds = startup > 0 ? Math.Round(startup / 1000.0, 1) : null,
            Source = BootSource.Diagnostics,
        };
    }

    internal static List<SlowStartupItem> DiagnosticsSlowItems(IEnumerable<(DateTime Logged, Dictionary<string, string> Data)> events)
    {
        var seen = new Dictionary<string, (string Exe, List<double> Times)>(StringComparer.OrdinalIgnoreCase);
        // Sorted by logged time, so Times[^1] is the latest delay.
        foreach (var (logged, data) in events.OrderBy(e => e.Logged))
        {
            var path = data.GetValueOrDefault("Name") ?? "";
            // Grouping is by FriendlyName, or else the file name without extension, ignoring case.
            // The file name kept is the one from the first record.
            var name = data.GetValueOrDefault("FriendlyName") is { Length: > 0 } f ? f : Path.GetFileNameWithoutExtension(path);
            var ms = Number(data, "DegradationTime");
            // Unlike SlowItems, there is no two-second floor here.
            if (name.Length == 0 || ms <= 0) continue;
            if (!seen.TryGetValue(name, out var item))
                seen[name] = item = (Path.GetFileName(path), []);
            item.Times.Add(ms / 1000.0);
        }

        return seen.Select(s => new SlowStartupItem(s.Key, s.Value.Exe,
                    Math.Round(s.Value.Times.Average(), 1), Math.Round(s.Value.Times[^1], 1), s.Value.Times.Count))
            .OrderByDescending(i => i.AverageSeconds).Take(5).ToList();
    }

    /// <summary>
    /// Null for an empty list, so an average slot with no boots stays empty rather than zero.
    /// </summary>
    internal static double? Avg(IEnumerable<BootTime> list) => list.Any() ? Math.Round(list.Average(b => b.TotalSeconds), 1) : null;
}
