/*
 * Checks how the usage history store averages samples into minutes and hours, serves series for
 * each range, and loads its JSON file. AppPaths.Data is static and shared, so the class sits in
 * the AppPaths collection, which xUnit runs one test at a time. Each test points it at a fresh
 * temp folder; Dispose deletes that folder and restores the old path.
 */
using System.Text.Json;
using Crumbs.Core;

namespace Crumbs.Tests;

/// <summary>Each test works in its own data folder. None closes five minutes, so no background save
/// outlives it.</summary>
[Collection("AppPaths")]
public sealed class HistoryStoreTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the real data path
    /// before the constructor replaces it.
    /// </summary>
    readonly string old = AppPaths.Data;
    readonly DateTime now = DateTime.Now;

    public HistoryStoreTests() => AppPaths.Data = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(AppPaths.Data, true);
        AppPaths.Data = old;
    }

    /// <summary>
    /// Drops the remainder below step: 10:07:42 floored to one minute gives 10:07:00.
    /// </summary>
    static DateTime Floor(DateTime t, TimeSpan step) => t.AddTicks(-(t.Ticks % step.Ticks));

    [Fact]
    public void SamplesAverageIntoMinutesThatSurviveARestart()
    {
        var t = Floor(now, TimeSpan.FromMinutes(1)).AddMinutes(-5);
        var store = new HistoryStore(false);
        store.Add(20, 1, t);
        store.Add(40, 3, t.AddSeconds(30));
        store.Add(99, 9, t.AddMinutes(1)); // opens the next minute, which stays open
        // The closed minute averages 20 and 40 to 30, and 1 and 3 to 2.
        Assert.Equal([new UsagePoint(t, 30, 2)], store.Minutes);

        store.SaveNow();
        Assert.Equal([new UsagePoint(t, 30, 2)], new HistoryStore(false).Minutes);
    }

    [Fact]
    public void MinutesRollIntoHours()
    {
        var hour = Floor(now, TimeSpan.FromHours(1)).AddHours(-1);
        var store = new HistoryStore(false);
        foreach (var (minute, cpu) in new[] { (58, 10), (59, 30), (60, 50), (61, 70) })
            store.Add(cpu, cpu, hour.AddMinutes(minute));
        // Minutes 60 and 61 fall in the next hour, and 61 is still open. So three minutes are
        // closed, and the finished hour averages only 10 and 30, to 20.
        Assert.Equal([10, 30, 50], store.Minutes.Select(p => p.Cpu));
        // The hour closes when a minute of the next hour closes; each minute counts once.
        Assert.Equal([new UsagePoint(hour, 20, 20)], store.Hours);
    }

    [Fact]
    public void SeriesIsRawForTheHourAndAveragedForLongerRanges()
    {
        var q = Floor(now, TimeSpan.FromMinutes(15)).AddMinutes(-15);
        var store = new HistoryStore(false);
        foreach (var (minute, cpu) in new[] { (0, 10), (1, 30), (2, 99) })
            store.Add(cpu, 0, q.AddMinutes(minute));
        Assert.Equal([10, 30], store.Series(HistoryStore.Range.Hour).Select(p => p.Cpu));
        // The day range averages the two closed minutes into one point at the quarter-hour q: (10
        // + 30) / 2 = 20.
        Assert.Equal([new UsagePoint(q, 20, 0)], store.Series(HistoryStore.Range.Day));
        // No hour has closed yet: the week shows the hour in progress.
        Assert.Empty(store.Hours);
        Assert.Equal([20], store.Series(HistoryStore.Range.Week).Select(p => p.Cpu));
    }

    [Fact]
    public void LoadingDropsEmptyAndExpiredSamplesAndSurvivesABrokenFile()
    {
        var path = Path.Combine(AppPaths.Data, "history.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Minutes = new UsagePoint[] { new(now, 0, 5), new(now.AddDays(-2), 5, 5), new(now, 5, 5) },
            Hours = new UsagePoint[] { new(now.AddDays(-40), 5, 5), new(now.AddDays(-10), 5, 5) },
        }));
        var store = new HistoryStore(false);
        // Of the three minutes only (now, 5, 5) survives: (now, 0, 5) is dropped despite the same
        // time, and the two-day-old one has expired. A 40-day-old hour expires where a 10-day-old
        // one does not.
        Assert.Equal([new UsagePoint(now, 5, 5)], store.Minutes);
        Assert.Equal([new UsagePoint(now.AddDays(-10), 5, 5)], store.Hours);
        Assert.Empty(store.Scans);

        // A truncated file yields an empty store, not an exception.
        File.WriteAllText(path, "{");
        Assert.Empty(new HistoryStore(false).Minutes);
    }
}
