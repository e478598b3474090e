namespace Shorthand.Core;

/// <summary>An expansion, and everything needed to deliver it.</summary>
/// <param name="Snippet">What to expand to.</param>
/// <param name="Typed">What was actually there — it may have been matched
/// case-insensitively, so this may not be what is in Snippet.Abbr.</param>
/// <param name="Delimiter">The key that triggered it, to be replayed after
/// the text (the space in "btw ").</param>
/// <param name="Case">The shape to capitalise the expansion to.</param>
public sealed record Match(Snippet Snippet, string Typed, char Delimiter, CaseStyle Case);

/// <summary>
/// Decides which snippet, if any, the text just typed completes. Immediate
/// snippets fire as soon as their abbreviation is typed; delimited ones once
/// a word-ending character follows it. The longest matching abbreviation wins.
/// </summary>
public sealed class Matcher
{
    /// <summary>Longest abbreviation that is indexed; longer ones are skipped.</summary>
    public const int MaxAbbreviation = 40;

    public int MaxLength { get; }
    public int Count { get; }

    // Keyed by the last character of the abbreviation, folded.
    readonly Dictionary<char, List<Entry>> _immediate = [];
    readonly Dictionary<char, List<Entry>> _delimited = [];

    public Matcher(IEnumerable<Snippet> snippets)
    {
        foreach (var s in snippets)
        {
            // Empty abbreviations and ones over MaxAbbreviation are never indexed and never match.
            if (s.Abbr.Length == 0 || s.Abbr.Length > MaxAbbreviation) continue;
            var bucket = s.Trigger == Trigger.Immediate ? _immediate : _delimited;
            // The bucket key is folded, so a case-sensitive snippet still shares a bucket with its
            // other casings. EndsWith does the exact check.
            var key = Fold(s.Abbr[^1]);
            if (!bucket.TryGetValue(key, out var entry)) bucket[key] = entry = [];
            // Each entry copies the app list into a set that ignores case, so app names match
            // regardless of case.
            entry.Add(new(s, new(s.AppList, StringComparer.OrdinalIgnoreCase)));
            // Only indexed abbreviations count toward MaxLength and Count.
            MaxLength = Math.Max(MaxLength, s.Abbr.Length);
            Count++;
        }
    }

    // Invariant — the same character matches under any locale.
    static char Fold(char c) => char.ToLowerInvariant(c);

    /// <summary>What ends a word: it is what a delimited snippet arrives with
    /// (the space in "btw ").</summary>
    public static bool IsDelimiter(char c) => c is ' ' or '\t' or '\n'
        or '\r' or ',' or '.' or ';' or ':' or '!' or '?' or ')' or ']' or '}' or '"' or '\'';

    /// <summary>
    /// Any scope besides these two allows every app.
    /// </summary>
    static bool Allowed(Entry e, string app) => e.Snippet.Scope switch
    {
        Scope.OnlyThese => e.Apps.Contains(app),
        Scope.AllExcept => !e.Apps.Contains(app),
        _ => true,
    };

    static bool EndsWith(ReadOnlySpan<char> text, Snippet s, bool midWordAtStart)
    {
        var abbr = s.Abbr;
        int start = text.Length - abbr.Length;
        if (start < 0) return false;
        for (int i = 0; i < abbr.Length; i++)
            if (abbr[i] != text[start + i] && (s.CaseSensitive || Fold(abbr[i]) != Fold(text[start + i]))) return false;
        // A word-shaped abbreviation must start at a word's edge.
        // Without this "btw" expanded inside "Lobtw".
        if (char.IsLetterOrDigit(abbr[0])
            && (start > 0 ? char.IsLetterOrDigit(text[start - 1]) : midWordAtStart)) return false;
        return true;
    }

    static Entry? Longest(Dictionary<char, List<Entry>> map, ReadOnlySpan<char> text, string app, bool midWordAtStart)
    {
        // The last character picks the bucket. With no bucket for it, nothing ends here.
        if (text.Length == 0 || !map.TryGetValue(Fold(text[^1]), out var bucket)) return null;
        Entry? best = null;
        // > not >=: on a tie the first one in the bucket wins.
        foreach (var e in bucket)
            if ((best is null || e.Snippet.Abbr.Length > best.Snippet.Abbr.Length))
                if (EndsWith(text, e.Snippet, midWordAtStart) && Allowed(e, app))
                    best = e;
        return best;
    }

    /// <summary>What a keystroke completes in <paramref name="buffer"/>, which
    /// is what is in the editor after that keystroke.</summary>
    public Match? OnChar(ReadOnlySpan<char> buffer, string app, bool midWordAtStart = false)
    {
        if (buffer.Length == 0) return null;

        // Immediate.
        var best = Longest(_immediate, buffer, app, midWordAtStart);
        if (best is not null)
        {
            // The typed span is the last Abbr.Length characters. With buffer "xbtw" and abbr
            // "btw", from is 1.
            int from = buffer.Length - best.Snippet.Abbr.Length;
            return Make(best.Snippet, buffer[from..], '\0');
        }

        // Delimited — only once the delimiter is down. Longest match with
        // the delimiter left off.
        var last = buffer[^1];
        if (!IsDelimiter(last)) return null;
        // The delimiter is cut off before matching, so the abbreviation must end just before it.
        best = Longest(_delimited, buffer[..^1], app, midWordAtStart);
        if (best is null) return null;
        // The abbreviation sits before the delimiter. With buffer "btw " and abbr "btw", from2 is
        // 0, typed is "btw" and the delimiter is ' '.
        int from2 = buffer.Length - best.Snippet.Abbr.Length - 1;
        return Make(best.Snippet, buffer[from2..^1], last);
    }

    /// <summary>Whether a delimiter typed now would complete a delimited
    /// abbreviation at the end of <paramref name="buffer"/>.</summary>
    public bool DelimiterWouldMatch(ReadOnlySpan<char> buffer, string app, bool midWordAtStart = false)
        => Longest(_delimited, buffer, app, midWordAtStart) is not null;

    static Match Make(Snippet s, ReadOnlySpan<char> typed, char delimiter)
    {
        string text = typed.ToString();  // the one string that must outlive the call
        return new(s, text, delimiter, s.MatchCase ? StyleOf(text, s.Abbr) : CaseStyle.AsWritten);
    }

    /// <summary>How the user wrote it — "btw" lowercase, "BTW" upper, "Btw"
    /// capitalised. Decided from the letters only. Typed exactly as the
    /// abbreviation, or starting lowercase, it is left as written.</summary>
    public static CaseStyle StyleOf(string typed, string abbr)
    {
        // An exact match keeps the expansion as written, even if the abbreviation itself is
        // uppercase.
        if (typed == abbr) return CaseStyle.AsWritten;
        int letters = 0, upper = 0;
        bool first = false;
        foreach (var c in typed)
        {
            if (!char.IsLetter(c)) continue;
            if (letters++ == 0) first = char.IsUpper(c);
            if (char.IsUpper(c)) upper++;
        }
        // At least two letters are needed. "BTW" gives Upper, while a single "I" counts as
        // Capitalised.
        if (letters >= 2 && upper == letters) return CaseStyle.Upper;
        // A lowercase first letter, or no letters at all, leaves the expansion as written. "bTW"
        // gives AsWritten.
        if (!first) return CaseStyle.AsWritten;
        // The first letter is upper but not all of them are, as in "Btw".
        return CaseStyle.Capitalised;
    }

    sealed record Entry(Snippet Snippet, HashSet<string> Apps);
}
