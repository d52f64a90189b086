using System.IO;
using System.Linq;
using System.Text.Json;

namespace Crumbs.Core;

/// <summary>A health score and disk reading at the moment a scan finished. Real scans only — the
/// periodic sampler has nothing to say about clutter.</summary>
public sealed record ScanPoint(DateTime T, int Score, long Junk, long DiskFree);

/// <summary>Bytes a cleanup released, for the reclaimed total.</summary>
public sealed record CleanPoint(DateTime T, long Freed);

/// <summary>History kept twice over: raw samples for the last day, and one average per hour for a
/// month. Saved as one file; empty or missing means it simply starts fresh.</summary>
public sealed class HistoryStore
{
    public List<UsagePoint> Minutes { get; private set; } = [];
    public List<UsagePoint> Hours { get; private set; } = [];
    public List<ScanPoint> Scans { get; private set; } = [];
    public List<CleanPoint> Cleanups { get; private set; } = [];

    public event Action? Changed;

    private static string FilePath => Path.Combine(AppPaths.Data, "history.json");

    /// <summary>
    /// These hold running sums and a sample count, not averages; the average is taken only when a
    /// bucket closes.
    /// </summary>
    private (DateTime t, double cpu, double mem, int n)? minuteBucket, hourBucket;
    private int unsaved;
    private readonly bool demo;
    private long copies, written;
    private readonly object writing = new();

    public HistoryStore(bool demo)
    {
        this.demo = demo;
        if (demo)
        {
            (Minutes, Hours) = Demo.History();
            return;
        }
        try
        {
            // A file that deserializes to null leaves every list empty, as if no file existed.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<FileData>(File.ReadAllText(FilePath))
                is { } data)
            {
                Minutes = data.Minutes ?? [];
                Hours = data.Hours ?? [];
                Scans = data.Scans ?? [];
                Cleanups = data.Cleanups ?? [];
                Minutes.RemoveAll(p => p.Cpu == 0);   // logged samples always read above zero
                Prune();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public void Add(double cpu, double mem, DateTime? at = null)
    {
        var t = at ?? DateTime.Now;
        var minute = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);

        // A minute closes only when a sample from a different minute arrives, so the latest minute
        // stays open until the next call.
        if (minuteBucket is { } closing && closing.t != minute && closing.n > 0)
        {
            var point = Point(closing.t, closing.cpu / closing.n, closing.mem / closing.n);
            Minutes.Add(point);
            RollIntoHour(point);
            Prune();
            // History is written after every fifth closed minute.
            if (++unsaved >= 5) Save();
            minuteBucket = null;
            Changed?.Invoke();   // a closed minute is worth a redraw; the one in progress isn't yet
        }

        // Samples of 20 and 40 in one minute leave a sum of 60 with n of 2, which closes as a
        // point of 30.
        var (tm, c, m, n) = minuteBucket ?? (minute, 0, 0, 0);
        minuteBucket = (tm, c + cpu, m + mem, n + 1);
    }

    private void RollIntoHour(UsagePoint p)
    {
        var h = new DateTime(p.T.Year, p.T.Month, p.T.Day, p.T.Hour, 0, 0, p.T.Kind);
        // Each hour averages its minute points, so every minute counts equally however many
        // samples it held.
        if (hourBucket is { } closing && closing.t != h && closing.n > 0)
        {
            Hours.Add(Point(closing.t, closing.cpu / closing.n, closing.mem / closing.n));
            hourBucket = null;
        }
        var (t, c, m, n) = hourBucket ?? (h, 0, 0, 0);
        hourBucket = (t, c + p.Cpu, m + p.Mem, n + 1);
    }

    // Three decimals keeps the file small without the chart losing a fraction of a percent.
    private static UsagePoint Point(DateTime t, double cpu, double mem) =>
        new(t, Math.Round(cpu, 3), Math.Round(mem, 3));

    /// <summary>Remembered straight away: a reading you leave the page before seeing must survive a
    /// reboot, and the hourly flush in the background isn't soon enough.</summary>
    public void RecordScan(int score, long junk, long diskFree)
    {
        if (demo) return;
        Scans.Add(new ScanPoint(DateTime.Now, score, junk, diskFree));
        // Scans are capped by count, the last 90; cleanups below are capped by age, 90 days.
        if (Scans.Count > 90) Scans.RemoveRange(0, Scans.Count - 90);
        Save();
    }

    public void RecordClean(long freed)
    {
        if (demo || freed <= 0) return;
        Cleanups.Add(new CleanPoint(DateTime.Now, freed));
        Cleanups.RemoveAll(c => c.T < DateTime.Now.AddDays(-90));
        Save();
    }

    /// <summary>Space released since a moment — the number behind “↓ 86 GB since last month”.</summary>
    public long FreedSince(DateTime since) => Cleanups.Where(c => c.T >= since).Sum(c => c.Freed);

    /// <summary>The latest reading at least <paramref name="age"/> old — the comparison point.</summary>
    public ScanPoint? ScanOlderThan(TimeSpan age)
    {
        var cutoff = DateTime.Now - age;
        // Scans are appended as they happen, so the last match is the newest one at or before the
        // cutoff; null when none is that old.
        return Scans.LastOrDefault(s => s.T <= cutoff);
    }

    private void Prune()
    {
        var dayAgo = DateTime.Now.AddDays(-1);
        // Hours are kept 31 days, one more than the month chart reads.
        var monthAgo = DateTime.Now.AddDays(-31);
        Minutes.RemoveAll(p => p.T < dayAgo);
        Hours.RemoveAll(p => p.T < monthAgo);
    }

    public void Save()
    {
        unsaved = 0;
        if (demo) return;
        var (data, n) = Copy();
        Task.Run(() => Write(data, n));
    }

    /// <summary>The flush done in one go, for the moment the app closes.</summary>
    public void SaveNow()
    {
        unsaved = 0;
        if (demo) return;
        var (data, n) = Copy();
        Write(data, n);
    }

    /// <summary>
    /// The lists are copied on the caller's thread, so the background write doesn't read the live
    /// ones; the counter orders snapshots.
    /// </summary>
    private (FileData, long n) Copy() => (new FileData([.. Minutes], [.. Hours], [.. Scans], [.. Cleanups]),
        Interlocked.Increment(ref copies));

    // A snapshot older than the one already written is skipped, so a slower save can never put
    // older history on top of a newer one.
    private void Write(FileData data, long n)
    {
        lock (writing)
        {
            if (n <= written) return;
            try
            {
                Directory.CreateDirectory(AppPaths.Data);
                // Writing a temporary file and moving it over keeps the previous history whole if
                // writing fails partway.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data));
                File.Move(tmp, FilePath, overwrite: true);
                written = n;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public enum Range { Hour, Day, Week, Month }

    /// <summary>The series to draw for a range: raw for the last hour, averaged for the rest.</summary>
    public List<UsagePoint> Series(Range range)
    {
        var now = DateTime.Now;
        return range switch
        {
            Range.Hour => Minutes.Where(p => p.T >= now.AddHours(-1)).ToList(),
            Range.Day => Bucket(Minutes.Where(p => p.T >= now.AddDays(-1)), 900),
            Range.Week => Bucket(Hours.Concat(CurrentHour).Where(p => p.T >= now.AddDays(-7)), 21600),
            _ => Bucket(Hours.Concat(CurrentHour).Where(p => p.T >= now.AddDays(-30)), 86400),
        };
    }

    /// <summary>The hour in progress, averaged so far. Chart and stats read both series, and either
    /// half alone misses the hour you are actually in.</summary>
    private IEnumerable<UsagePoint> CurrentHour =>
        hourBucket is { n: > 0 } b ? [new UsagePoint(b.t, b.cpu / b.n, b.mem / b.n)] : [];

    /// <summary>
    /// Buckets start at multiples of the width in Unix seconds, counted in UTC: 900 gives quarter
    /// hours, and 86400 splits days at UTC midnight rather than local midnight.
    /// </summary>
    private static List<UsagePoint> Bucket(IEnumerable<UsagePoint> points, double seconds) =>
        points.GroupBy(p => Math.Floor(new DateTimeOffset(p.T).ToUnixTimeSeconds() / seconds) * seconds)
            .Select(g => new UsagePoint(DateTimeOffset.FromUnixTimeSeconds((long)g.Key).LocalDateTime,
                g.Average(p => p.Cpu), g.Average(p => p.Mem)))
            .OrderBy(p => p.T).ToList();

    /// <summary>Average CPU and memory over today so far, for the stats line.</summary>
    public (double Cpu, double Mem)? TodayAverage
    {
        get
        {
            var today = Minutes.Where(p => p.T >= DateTime.Today).ToList();
            return today.Count == 0 ? null : (today.Average(p => p.Cpu), today.Average(p => p.Mem));
        }
    }

    private sealed record FileData(List<UsagePoint>? Minutes, List<UsagePoint>? Hours,
        List<ScanPoint>? Scans, List<CleanPoint>? Cleanups);
}
