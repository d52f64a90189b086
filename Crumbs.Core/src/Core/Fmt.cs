/*
 * Formats byte counts, durations and dates as short strings for display, using the current culture
 * for decimals and dates. The three Bytes overloads all funnel into the double version.
 */
using System.Globalization;

namespace Crumbs.Core;

/// <summary>
/// Every number the UI shows goes through here.
/// </summary>
public static class Fmt
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    public static string Bytes(double n)
    {
        if (n < 0) n = 0;
        // Anything under 1024 bytes shows as a whole KB: "0 KB" below one byte, otherwise "1 KB".
        if (n < 1024) return n < 1 ? "0 KB" : "1 KB";
        var v = n / 1024.0;
        var i = 0;
        // Moves up a unit at 1000 rather than 1024, so no more than three whole digits show, and
        // stops at PB. For example, 1,500,000 bytes is 1464.8 KB, so it divides again to 1.43 MB
        // and prints "1.4 MB" with one decimal.
        while (v >= 1000 && i < Units.Length - 1) { v /= 1024; i++; }
        var digits = i == 0 ? "0" : i == 1 ? "0.#" : "0.##";
        return v.ToString(digits, CultureInfo.CurrentCulture) + " " + Units[i];
    }

    public static string Bytes(long n) => Bytes((double)n);
    public static string Bytes(ulong n) => Bytes((double)n);

    public static string Duration(TimeSpan t)
    {
        // Anything under a minute reads as 1m. Math.Round rounds halves to even, so 1.5 days shows
        // as 2d and 2.5 days also shows as 2d.
        if (t < TimeSpan.FromMinutes(1)) t = TimeSpan.FromMinutes(1);
        if (t.TotalDays >= 1) return $"{(int)Math.Round(t.TotalDays)}d";
        if (t.TotalHours >= 1) return $"{(int)Math.Round(t.TotalHours)}h";
        return $"{(int)Math.Round(t.TotalMinutes)}m";
    }

    public static string Relative(DateTime d)
    {
        var t = DateTime.Now - d;
        if (t.TotalSeconds < 60) return "just now";
        if (t.TotalMinutes < 60) return Plural((int)t.TotalMinutes, "minute") + " ago";
        if (t.TotalHours < 24) return Plural((int)t.TotalHours, "hour") + " ago";
        return Plural((int)t.TotalDays, "day") + " ago";
    }

    /// <summary>"Opened yesterday", "Not opened in 14 months".</summary>
    public static string LastOpened(DateTime when, DateTime now)
    {
        // Counts calendar days, so times later the same day or in the future read as today.
        var days = (int)(now.Date - when.Date).TotalDays;
        if (days <= 0) return "Opened today";
        if (days == 1) return "Opened yesterday";
        if (days < 14) return $"Opened {days} days ago";
        // From 14 to 59 days, whole weeks are shown (20 days is 2 weeks); 60 to 89 days are
        // divided by 30, giving 2 months.
        if (days < 60) return $"Opened {days / 7} weeks ago";
        if (days < 90) return $"Opened {days / 30} months ago";
        if (days < 365)
        {
            // Never under 3 months here; 360 days is 11.8 months, which rounds to 12 and so reads
            // as "a year".
            var months = Math.Max(3, (int)Math.Round(days / 30.44));
            return months < 12 ? $"Not opened in {months} months" : "Not opened in a year";
        }
        // Whole years, truncated; anything below two reads as "a year".
        var years = (int)(days / 365.25);
        return years >= 2 ? $"Not opened in {years} years" : "Not opened in a year";
    }

    public static string Plural(int n, string word, string? plural = null)
        => $"{n} {(n == 1 ? word : plural ?? word + "s")}";

    /// <summary>"s" after a count, for the word the count is attached to: "item" + S(n).</summary>
    public static string S(int n) => n == 1 ? "" : "s";

    public static string ShortDate(DateTime d) => d.ToString("MMM d", CultureInfo.CurrentCulture);
    public static string Time(DateTime d) => d.ToString("t", CultureInfo.CurrentCulture);
}
