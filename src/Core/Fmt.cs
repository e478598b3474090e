using System.Globalization;

namespace Shorthand.Core;

/// <summary>UI copy formatting: counts of things and durations in the shapes the UI reads.</summary>
public static class Fmt
{
    /// <summary>Seconds as you'd read them: "12 seconds", "8 minutes", "1 h 36 min".</summary>
    public static string Duration(double seconds)
    {
        // Each unit is chosen after rounding, so 59.7 s reads "1 minute" and 3590 s "1 h 0 min".
        if (Math.Round(seconds) < 60) return Count((long)Math.Round(seconds), "second", "seconds");
        var minutes = Math.Round(seconds / 60);
        if (minutes < 60) return Count((long)minutes, "minute", "minutes");
        // From an hour up the format switches, e.g. 5760 s becomes "1 h 36 min"; TotalHours is
        // truncated, so days fold into hours.
        var t = TimeSpan.FromMinutes(minutes);
        return $"{(int)t.TotalHours} h {t.Minutes} min";
    }

    /// <summary>"1 snippet" / "3 snippets".</summary>
    public static string Count(long n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Calendar day as yyyymmdd, so "today" and "the last 7 days" are cheap integer compares
    /// instead of date arithmetic on every keystroke.</summary>
    public static int Day(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;
}
