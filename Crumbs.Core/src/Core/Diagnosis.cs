/*
 * Builds the list of Finding records shown to the user from a ScanResult and LiveStats. It runs
 * these checks in this order: memory pressure, page file use, heavy processes, virtual machines,
 * recent out-of-memory events, crashes, repeatedly failing apps, broken startup entries, disk
 * space, cleanable files, uptime and busy system processes. Notes supplies the case-insensitive
 * name tables that the virtual machine and system-process checks look up. IsCrumbs keeps this
 * app's own process out of the memory and CPU checks. The list is sorted by severity before it is
 * returned.
 */
namespace Crumbs.Core;

/// <summary>
/// Turns a raw scan into the short list of things worth saying.
/// </summary>
public static class Diagnosis
{
    public static List<Finding> Findings(ScanResult r, LiveStats live)
    {
        var findings = new List<Finding>();
        var s = r.Snapshot;
        // RAM size as a double, floored at 1 byte so the percentage and quarter-of-RAM tests below
        // never divide by zero.
        var ram = (double)Math.Max(s.RamBytes, 1);
        // Local-time cutoff fourteen days back, shared by the out-of-memory and app-failure
        // checks.
        var twoWeeks = DateTime.Now.AddDays(-14);

        // --- Memory ---------------------------------------------------------

        if (live.PressureLevel >= 4)
            findings.Add(new Finding
            {
                Severity = Severity.Critical,
                Icon = "Ram",
                Title = "Memory is maxed out",
                Subtitle = "Close apps you're not using",
                FixLabel = "See Apps",
                Fix = new FixAction.Open(Page.Apps),
            });
        else if (live.PressureLevel >= 2)
            findings.Add(new Finding
            {
                Severity = Severity.Warning,
                Icon = "Ram",
                Title = "Memory is under pressure",
                Subtitle = "Your PC is juggling apps to keep up",
                FixLabel = "See Apps",
                Fix = new FixAction.Open(Page.Apps),
            });

        // Flags page file use above 4 GiB (4 × 1024³ bytes); the comparison is strict, so exactly
        // 4 GiB is not flagged.
        if (s.PagefileUsed > 4UL * 1024 * 1024 * 1024)
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "ArrowSwap",
                Title = "Using the disk as extra memory",
                Subtitle = $"{Fmt.Bytes(s.PagefileUsed)} in the page file. A restart clears it.",
            });

        // --- What's using it ------------------------------------------------

        var users = r.Processes.Where(g => !g.IsSystem && !IsCrumbs(g)).ToList();

        // Every non-system process holding more than a quarter of RAM, largest first. With 16 GiB
        // of RAM the bar is 4 GiB, and a 6 GiB process shows as 37%, since 6/16 = 0.375 is
        // truncated by the int cast.
        foreach (var g in users.OrderByDescending(g => g.MemoryBytes)
                               .Where(g => g.MemoryBytes > ram * 0.25))
        {
            // Close is offered only when the process has a window; background ones send the user
            // to the Apps page instead.
            findings.Add(new Finding
            {
                Severity = Severity.Warning,
                Icon = "Ram",
                Title = $"{g.Name} is using {Fmt.Bytes(g.MemoryBytes)} of memory",
                Subtitle = $"{(int)(g.MemoryBytes / ram * 100)}% of your PC's memory",
                FixLabel = g.HasWindow ? "Close" : "See Apps",
                Fix = g.HasWindow ? new FixAction.Quit(g) : new FixAction.Open(Page.Apps),
            });
        }

        // Take(3) runs before the filter, so only the three highest-CPU processes are ever tested.
        // The test scales Cpu by the core count: on 8 cores, 30 gives 0.3 × 8 = 2.4 and is
        // flagged, while 25 gives exactly 2.0 and is not.
        foreach (var g in users.OrderByDescending(g => g.Cpu).Take(3).Where(g => g.Cpu / 100 * r.Snapshot.Cores > 2.0))
        {
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "DeveloperBoard",
                Title = $"{g.Name} is working hard",
                Subtitle = $"Using {(int)Math.Round(g.Cpu)}% of the processor",
                FixLabel = g.HasWindow ? "Close" : null,
                Fix = g.HasWindow ? new FixAction.Quit(g) : null,
            });
        }

        // Scans all processes, system ones included, for the virtual machine names in
        // Notes.VmNames.
        foreach (var g in r.Processes.Where(g => Notes.VmNames.Contains(g.Name)))
        {
            // Skips a VM already named by an earlier finding, such as the memory or CPU ones whose
            // titles begin with the process name, so it is not reported twice.
            if (findings.Any(x => x.Title.StartsWith(g.Name))) continue;
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "Server",
                Title = $"{g.Name} is running a virtual machine",
                Subtitle = $"It's holding {Fmt.Bytes(g.MemoryBytes)} of memory",
                FixLabel = g.HasWindow ? "Close" : null,
                Fix = g.HasWindow ? new FixAction.Quit(g) : null,
            });
        }

        // --- What the machine has been doing -------------------------------

        var ramFull = r.MemoryEvents.Where(e => e.Date >= twoWeeks).ToList();
        if (ramFull.Count > 0)
        {
            // The culprit is the LargestName that appears in the most events. GroupBy keeps
            // first-appearance order and OrderByDescending is stable, so on a tie the name whose
            // first event came earliest in the list wins.
            var culprit = ramFull.GroupBy(e => e.LargestName)
                .OrderByDescending(g => g.Count()).First().Key;
            // Matches the culprit against every running process by name, ignoring case.
            var running = r.Processes.Any(p => p.Name.Equals(culprit, StringComparison.OrdinalIgnoreCase));

            // Critical only when the culprit is still running and memory ran out at least three
            // times; otherwise Warning, so three events from a process that has since exited stay
            // a Warning.
            findings.Add(new Finding
            {
                Severity = running && ramFull.Count >= 3 ? Severity.Critical : Severity.Warning,
                Icon = "Warning",
                Title = $"Ran out of memory {ramFull.Count}× in 2 weeks",
                Subtitle = running
                    ? $"Mostly caused by {culprit}"
                    : $"Caused by {culprit}, which isn't running now",
                FixLabel = "Details",
                Fix = new FixAction.Open(Page.History),
                // The warning only matters while it's true.
                Penalty = running ? null : 2,
            });
        }

        // CrashCount is taken from the scan as is; no date filter is applied here.
        if (r.CrashCount > 0)
            findings.Add(new Finding
            {
                Severity = Severity.Critical,
                Icon = "ErrorCircle",
                Title = $"Crashed {r.CrashCount}× this month",
                Subtitle = "Blue screens are usually a driver or a hardware problem",
                FixLabel = "Details",
                Fix = new FixAction.Open(Page.History),
            });

        // Non-system app events from the last two weeks, grouped by app; only apps flagged at
        // least twice count, and at most the two most frequent are reported.
        foreach (var g in r.AppEvents.Where(e => e.Date >= twoWeeks && !e.IsSystem)
                         .GroupBy(e => e.App)
                         .Where(g => g.Count() >= 2)
                         .OrderByDescending(g => g.Count())
                         .Take(2))
        {
            // Freezing wins only with a strict majority of hang events. g.Count() / 2 is integer
            // division: with 3 events it is 1, so 2 hangs are needed; with 4 it is 2, so 3 are
            // needed and a 2–2 split reads as crashing.
            var hangs = g.Count(e => e.Kind == "Stopped responding") > g.Count() / 2;
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "Fire",
                Title = $"{g.Key} keeps {(hangs ? "freezing" : "crashing")}",
                Subtitle = $"Flagged by Windows {g.Count()}× in 2 weeks",
                FixLabel = "Details",
                Fix = new FixAction.Open(Page.History),
            });
        }

        // Only user-scope entries whose target is gone. All of them go into one finding whose
        // single RemoveStartup fix carries the whole list.
        var orphans = r.Startup.Where(i => i.TargetMissing && i.IsUserScope).ToList();
        if (orphans.Count > 0)
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "Power",
                Title = $"Broken startup item{Fmt.S(orphans.Count)}",
                Subtitle = $"{orphans.Count} leftover startup entr{(orphans.Count == 1 ? "y" : "ies")} from a deleted app",
                FixLabel = "Remove",
                Fix = new FixAction.RemoveStartup(orphans),
                Penalty = 4,
            });

        // --- Space ----------------------------------------------------------

        if (s.DiskTotal > 0)
        {
            // Share of the disk that is free, guarded above against a zero total. A 500 GB disk
            // with 20 GB free gives 0.04, which is Critical; with 40 GB free it gives 0.08, a
            // Warning; at 10% or more nothing is added.
            var free = (double)s.DiskFree / s.DiskTotal;
            if (free < 0.05)
                findings.Add(new Finding
                {
                    Severity = Severity.Critical,
                    Icon = "HardDrive",
                    Title = "Storage is almost full",
                    Subtitle = $"Only {Fmt.Bytes(s.DiskFree)} left",
                    FixLabel = "Free Up Space",
                    Fix = new FixAction.Open(Page.Cleanup),
                });
            else if (free < 0.10)
                findings.Add(new Finding
                {
                    Severity = Severity.Warning,
                    Icon = "HardDrive",
                    Title = "Storage is getting full",
                    Subtitle = $"{Fmt.Bytes(s.DiskFree)} left",
                    FixLabel = "Free Up Space",
                    Fix = new FixAction.Open(Page.Cleanup),
                });
        }

        var junk = r.DefaultCleanBytes;
        // Reported from 500 MiB of cleanable data upward; the penalty rises from 2 to 5 once it
        // passes 20 GiB.
        if (junk >= 500L * 1024 * 1024)
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "Sparkle",
                Title = "Clear caches and temporary files",
                Subtitle = $"{Fmt.Bytes(junk)} can be safely cleared",
                FixLabel = "Clean",
                Fix = new FixAction.Clean(),
                Penalty = junk > 20L * 1024 * 1024 * 1024 ? 5 : 2,
            });

        // --- Uptime ---------------------------------------------------------

        if (s.Uptime > TimeSpan.FromDays(14))
            findings.Add(new Finding
            {
                Severity = Severity.Notice,
                Icon = "ArrowClockwise",
                Title = "Time for a restart",
                Subtitle = $"Running for {Fmt.Duration(s.Uptime)} straight",
            });

        // --- Context -------------------------------------------------------

        var said = new HashSet<string>();
        // System processes busier than 0.4 of a core by the same Cpu × cores / 100 scaling,
        // busiest first; on 4 cores, 12 gives 0.48 and qualifies. The said set holds each activity
        // label once, so several search or update processes produce a single finding.
        foreach (var g in r.Processes.Where(g => g.IsSystem && g.Cpu / 100 * s.Cores > 0.4).OrderByDescending(g => g.Cpu))
        {
            // ActivityName is null for processes like dwm or System that have a note but no
            // activity label, and those are skipped.
            var note = Notes.ActivityName(g.Name);
            if (note != null && said.Add(note))
                findings.Add(new Finding
                {
                    Severity = Severity.Info,
                    Icon = "Settings",
                    Title = note,
                    Subtitle = Notes.SystemNotes.GetValueOrDefault(g.Name, "Part of Windows"),
                });
        }

        // Highest Severity value first. The sort is stable, so findings of equal severity keep the
        // order in which the checks above added them.
        return findings.OrderByDescending(f => f.Severity).ToList();
    }

    /// <summary>Is this group one of ours. Keyed by path, never by name.</summary>
    public static bool IsCrumbs(ProcessGroup g)
        => g.ExePath != null && g.ExePath.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Notes about the processes Windows names in a way that means nothing to a person.
/// </summary>
public static class Notes
{
    /// <summary>
    /// Process and display names mapped, ignoring case, to a one-line explanation. Names that share
    /// the Search, Defender or Update constant are grouped by ActivityName under one label;
    /// Findings supplies its own fallback text for unlisted names.
    /// </summary>
    public static readonly Dictionary<string, string> SystemNotes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Windows Search"] = Search,
        ["SearchIndexer"] = Search,
        ["SearchProtocolHost"] = Search,
        ["SearchFilterHost"] = Search,
        ["Antimalware Service Executable"] = Defender,
        ["MsMpEng"] = Defender,
        ["MpDefenderCoreService"] = Defender,
        ["Microsoft Defender"] = Defender,
        ["TiWorker"] = Update,
        ["TrustedInstaller"] = Update,
        ["MoUsoCoreWorker"] = Update,
        ["usocoreworker"] = Update,
        ["Windows Modules Installer Worker"] = Update,
        ["wuauclt"] = Update,
        ["Desktop Window Manager"] = "Draws everything on screen.",
        ["dwm"] = "Draws everything on screen.",
        ["System"] = "Windows itself. High use usually means a driver is busy.",
        ["Memory Compression"] = "Windows squeezing memory so more fits.",
        ["CompatTelRunner"] = "Windows checking app compatibility.",
        ["Windows Explorer"] = "The taskbar, Start and File Explorer.",
    };

    /// <summary>
    /// Process names treated as virtual machine hosts, compared ignoring case.
    /// </summary>
    public static readonly HashSet<string> VmNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "VirtualBox", "VirtualBox Headless Frontend", "VBoxHeadless",
        "VMware Workstation", "VMware Workstation VMX", "vmware-vmx",
        "Hyper-V", "vmmem", "vmmemWSL",
        "QEMU", "qemu-system-x86_64",
        "Docker Desktop",
    };

    /// <summary>
    /// Maps a process name to a short activity label by first fetching its note, then matching that
    /// note by value against the shared constants. CompatTelRunner has a unique note, so it is
    /// matched by its own name. Every other listed process returns null, as does any unlisted one.
    /// </summary>
    public static string? ActivityName(string process)
    {
        if (!SystemNotes.TryGetValue(process, out var note)) return null;
        return note switch
        {
            Search => "Windows Search indexing",
            Defender => "Malware scan",
            Update => "Windows Update",
            _ when process.Equals("CompatTelRunner", StringComparison.OrdinalIgnoreCase) => "Compatibility check",
            _ => null,
        };
    }

    /// <summary>
    /// Each constant is both the note text and the value ActivityName matches on, so rewording one
    /// keeps the two in step.
    /// </summary>
    const string Search = "Windows Search is indexing. Normal after updates.";
    const string Defender = "Microsoft Defender is checking files.";
    const string Update = "Windows Update is installing or tidying up.";
}
