/*
 * Parses a short date expression against a supplied moment and returns the shifted DateTime.
 * TryParse lowercases the input and splits it into sign, number and word tokens, and it rejects
 * input that contains punctuation other than plus and minus signs. An optional leading anchor word
 * moves the date once. Each count-and-unit term is then applied in order, so later terms start
 * from the result of earlier ones.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Shorthand.Core;

/// <summary>
/// Small expression language over a given date, e.g. <c>next friday + 3 workdays</c>,
/// <c>tomorrow</c>, <c>2 weeks</c>. Malformed input fails to parse.
/// </summary>
/// <remarks>The grammar is optional-prefix + operand-atoms:
/// [today|now|tomorrow|yesterday|&lt;weekday&gt;|(this|next|last) (&lt;weekday&gt;|week|month|year)]
/// { [+|-] &lt;count&gt; &lt;unit&gt; }.
/// Units: second/minute/hour/day/week/month/year and the business forms
/// workday(s)/weekday(s) or working|business|work|week followed by day|days, which skip
/// Sat and Sun.</remarks>
public static partial class DateMath
{
    /// <summary>
    /// Whitespace matches no alternative, so it only separates tokens; the third sign is the
    /// Unicode minus, which the term loop treats like a hyphen.
    /// </summary>
    [GeneratedRegex(@"[+\-−]|\d+|[a-z]+", RegexOptions.IgnoreCase)]
    private static partial Regex Tokens();

    static readonly string[] Days =
        ["sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"];

    /// <summary>
    /// A full name or a three- or four-letter prefix matches, so "tues" and "thur" are accepted and
    /// "we" is not; the array index doubles as the DayOfWeek value.
    /// </summary>
    static bool Weekday(string word, out DayOfWeek day)
    {
        // Unambiguous prefixes are accepted — Mon/Tue/Tues/Thu/Fri/Sat/Sun, but not "we".
        for (int i = 0; i < Days.Length; i++)
            if (word == Days[i] || (word.Length >= 3 && word.Length < Days[i].Length &&
                Days[i].StartsWith(word) && word.Length <= 4))
            { day = (DayOfWeek)i; return true; }
        day = default;
        return false;
    }

    public static bool TryParse(string expr, DateTime now, out DateTime result)
    {
        // On every false return, result keeps the value now, because it is reassigned only at the
        // end.
        result = now;
        var tokens = Tokens().Matches(expr.ToLowerInvariant()).Select(m => m.Value).ToList();
        if (expr.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)
             && c is not ('+' or '-' or '\u2212'))) return false;

        int i = 0;
        var d = now;

        if (i < tokens.Count && char.IsLetter(tokens[i][0]))
            switch (tokens[i])
            {
                case "today" or "now": i++; break;
                case "tomorrow": d = d.AddDays(1); i++; break;
                case "yesterday": d = d.AddDays(-1); i++; break;
                // A lone next, last or this with no following token falls through to default,
                // where it fails because it is not a weekday.
                case "next" or "last" or "this" when i + 1 < tokens.Count:
                {
                    var word = tokens[i + 1];
                    int dir = tokens[i] == "next" ? 1 : tokens[i] == "last" ? -1 : 0;
                    if (Weekday(word, out var wd))
                    {
                        // diff is the number of days forward to the named weekday, from 0 to 6.
                        // Example from a Wednesday to friday: diff is 2, so next and this give +2
                        // and last gives 2-7 = -5. On the same weekday, next gives +7, last gives
                        // -7 and this leaves the date as it is.
                        int diff = ((int)wd - (int)d.DayOfWeek + 7) % 7;
                        d = dir > 0 ? d.AddDays(diff == 0 ? 7 : diff)
                          : dir < 0 ? d.AddDays(diff == 0 ? -7 : diff - 7)
                          : d.AddDays(diff);
                    }
                    else if (word == "week") d = d.AddDays(7 * dir);
                    else if (word == "month") d = d.AddMonths(dir);
                    else if (word == "year") d = d.AddYears(dir);
                    else return false;
                    i += 2;
                    break;
                }
                default:
                    // Bare weekday: the next occurrence, never today.
                    if (Weekday(tokens[i], out var wk))
                    {
                        int diff = ((int)wk - (int)d.DayOfWeek + 7) % 7;
                        d = d.AddDays(diff == 0 ? 7 : diff);
                        i++;
                        break;
                    }
                    return false;
            }

        bool first = true;
        // Only the first term may omit its sign, so "2 weeks" parses but "2 days 3 hours" fails at
        // the second number.
        while (i < tokens.Count)
        {
            int sign = 1;
            if (tokens[i] is "+" or "-" or "\u2212")
            {
                sign = tokens[i] == "+" ? 1 : -1;
                i++;
            }
            else if (!first) return false;
            first = false;
            // NumberStyles.None accepts bare digits only. The 100000 cap keeps 7*n within int
            // range and bounds the workday loop.
            if (i >= tokens.Count || !int.TryParse(tokens[i], NumberStyles.None,
                CultureInfo.InvariantCulture, out int n) || n > 100000) return false;
            i++;
            if (i >= tokens.Count) return false;
            var unit = tokens[i++];
            // A two-word unit such as "working days" or "week day" collapses into workdays and
            // consumes the second word.
            if (unit is "working" or "business" or "work" or "week"
                && i < tokens.Count && tokens[i] is "day" or "days")
            { unit = "workdays"; i++; }

            n *= sign;
            // An Add that leaves the DateTime range throws ArgumentOutOfRangeException, which
            // becomes a failed parse.
            try
            {
                switch (unit)
                {
                    case "sec" or "secs" or "second" or "seconds" or "s": d = d.AddSeconds(n); break;
                    case "min" or "mins" or "minute" or "minutes": d = d.AddMinutes(n); break;
                    case "hr" or "hrs" or "hour" or "hours" or "h": d = d.AddHours(n); break;
                    case "d" or "day" or "days": d = d.AddDays(n); break;
                    case "w" or "wk" or "wks" or "week" or "weeks": d = d.AddDays(7 * n); break;
                    case "mo" or "mos" or "month" or "months": d = d.AddMonths(n); break;
                    case "y" or "yr" or "yrs" or "year" or "years": d = d.AddYears(n); break;
                    case "workday" or "workdays" or "weekday" or "weekdays":
                        // Steps one calendar day at a time in the direction of n's sign, and a
                        // weekend day adds its step back so it is not counted. Example: Friday
                        // plus 1 workday passes Saturday and Sunday and ends on Monday.
                        for (int s = Math.Abs(n); s > 0; s--)
                        {
                            d = d.AddDays(Math.Sign(n));
                            if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) s++;
                        }
                        break;
                    default: return false;
                }
            }
            catch (ArgumentOutOfRangeException) { return false; }
        }
        result = d;
        return true;
    }

    /// <summary>Format with the current culture; null when the format string is invalid.</summary>
    public static string? Format(DateTime d, string format)
    {
        try { return d.ToString(format, CultureInfo.CurrentCulture); }
        catch (FormatException) { return null; }
    }
}
