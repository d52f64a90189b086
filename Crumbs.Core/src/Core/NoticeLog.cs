using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Crumbs.Core;

/// <summary>
/// Remembers which notices were shown and what is still standing — under
/// data\notices.json, inside Crumbs's own folder. The schedule only names
/// the notices; this file is what lets a standing one show only once and
/// lets a resolved one count as resolved.
/// </summary>
public sealed class NoticeLog
{
    /// <summary>When each kind of notice was last shown.</summary>
    public Dictionary<NoticeKind, DateTime> LastShown { get; set; } = new();

    /// <summary>
    /// Standing notices already shown once. A user can dismiss a
    /// notification, so a condition that is still there must never be
    /// announced a second time.
    /// </summary>
    public HashSet<string> Standing { get; set; } = new();

    /// <summary>How many notices were shown, and when, for the daily cap.</summary>
    public List<DateTime> ShownTimes { get; set; } = new();

    /// <summary>
    /// Startup items the log has seen, so one that appears later and was
    /// never declared can be announced.
    /// </summary>
    public HashSet<string> KnownStartup { get; set; } = new();

    private static string FilePath => Path.Combine(AppPaths.Data, "notices.json");

    /// <summary>
    /// Enums are written by name, so reordering NoticeKind does not change what a saved file means.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// A null subject gives the bare kind name. Otherwise each subject gets its own standing entry.
    /// </summary>
    private static string Key(NoticeKind k, string? subject) =>
        subject is null ? k.ToString() : $"{k}:{subject}";

    /// <summary>
    /// Whether a notice may be shown now: allowed, not a duplicate, not
    /// over the cap. Pro notices refuse themselves on the free tier.
    /// </summary>
    public bool MayShow(NoticeKind kind, NoticeSettings settings, DateTime now,
        string? subject = null, bool licensed = false)
    {
        var info = Notices.Info(kind);
        if (!settings.Enabled || !settings.IsOn(kind) || (info.Pro && !licensed)) return false;

        // A standing notice is announced once, not every time it is noticed
        if (info.OncePerCondition && Standing.Contains(Key(kind, subject))) return false;

        // The same notice is not repeated within the same day
        if (LastShown.TryGetValue(kind, out var last) && last.Date == now.Date) return false;

        // At most three notices a day across all kinds, and only today's entries count. For
        // example, two shown earlier today allow one more, then refuse.
        return ShownTimes.Count(t => t.Date == now.Date) < Notices.DailyLimit;
    }

    /// <summary>Records that a notice was shown.</summary>
    public void Shown(NoticeKind kind, DateTime now, string? subject = null)
    {
        // Keyed by kind only, so two subjects of one kind still share one showing per day.
        LastShown[kind] = now;
        ShownTimes.RemoveAll(t => t < now.AddDays(-2)); // only today matters; keep the file small
        ShownTimes.Add(now);
        if (Notices.Info(kind).OncePerCondition) Standing.Add(Key(kind, subject));
    }

    /// <summary>The standing condition ended — the next occurrence is new.</summary>
    public void Cleared(NoticeKind kind, string? subject = null) => Standing.Remove(Key(kind, subject));

    public static NoticeLog Load()
    {
        try
        {
            // A file holding only null also yields an empty log.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<NoticeLog>(File.ReadAllText(FilePath), Json) ?? new NoticeLog()
                : new NoticeLog();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file starts an empty log, so notices already shown may
            // show again.
            return new NoticeLog();
        }
    }

    public void Save()
    {
        if (Demo.Active) return; // a screenshot changes nothing on disk
        // A failed write is dropped, and the next Load sees the previous file.
        try
        {
            // The data folder may not exist before the first save.
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
