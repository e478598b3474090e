namespace Shorthand.Core;

/// <summary>The warnings shown under the Snippets page's form about an abbreviation.</summary>
public static class AbbrCheck
{
    public static List<AbbrWarning> Check(Snippet s, IEnumerable<Snippet> all)
    {
        var warnings = new List<AbbrWarning>();
        string abbr = s.Abbr;
        if (abbr.Length == 0)
        {
            warnings.Add(new("No abbreviation: this snippet can only be inserted from the search popup.", false));
            return warnings;
        }
        var others = all.Where(o => o.Id != s.Id && o.Abbr.Length > 0).ToList();
        if (abbr.Length > Matcher.MaxAbbreviation)
            warnings.Add(new($"Longer than {Matcher.MaxAbbreviation} characters: this abbreviation never expands.", true));
        if (others.FirstOrDefault(o => o.Abbr.Equals(abbr, StringComparison.OrdinalIgnoreCase)) is { } twin)
            warnings.Add(new($"“{Named(twin)}” has the same abbreviation.", true));
        if (Defaults.CommonWords.Contains(abbr))
            warnings.Add(new($"“{abbr}” is an everyday word: it would expand in ordinary writing.", true));
        // An immediate abbreviation fires as soon as it is typed, so a longer one that begins with
        // it never gets the chance.
        if (s.Trigger == Trigger.Immediate
            && others.FirstOrDefault(o => o.Abbr.Length > abbr.Length && o.Abbr.StartsWith(abbr, StringComparison.OrdinalIgnoreCase)) is { } longer)
            warnings.Add(new($"This expands as soon as it is typed, so “{longer.Abbr}” ({Named(longer)}) can never be typed.", true));
        return warnings;
    }

    static string Named(Snippet s) => s.Name.Length > 0 ? s.Name : s.Abbr;
}
