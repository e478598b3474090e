/*
 * Checks Matcher, which is built from a list of snippets and, given the text typed so far and the
 * active program, reports the snippet that the last keystroke completes. StyleOf compares the
 * typed letters with the abbreviation to pick a case style.
 */
using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>Which abbreviation a keystroke completes, and how it was capitalised.</summary>
public class MatchingTests
{
    static Snippet S(string abbr, Trigger trigger = Trigger.Delimiter, bool caseSensitive = false) =>
        new() { Abbr = abbr, Content = abbr + "!", Trigger = trigger, CaseSensitive = caseSensitive };

    [Fact]
    public void LongestWholeWordAbbreviationWins()
    {
        // Six snippets go in but five are kept, because the 41-character abbreviation is dropped,
        // so the longest kept one is three long.
        var m = new Matcher([S("tw"), S("btw"), S("BRB", caseSensitive: true), S(";x"), S("zz", Trigger.Immediate), S(new string('q', 41))]);
        Assert.Equal(5, m.Count);
        Assert.Equal(3, m.MaxLength);
        // btw wins over its suffix tw, and the comma acts as the delimiter.
        Assert.Equal("btw", m.OnChar("btw,", "a.exe")!.Snippet.Abbr);
        // Letters before the abbreviation make it mid-word, and so does midWordAtStart.
        Assert.Null(m.OnChar("lobtw ", "a.exe"));
        Assert.Null(m.OnChar("btw ", "a.exe", midWordAtStart: true));
        // An abbreviation starting with a semicolon still matches right after a letter.
        Assert.NotNull(m.OnChar("a;x ", "a.exe"));
        Assert.Null(m.OnChar("brb ", "a.exe"));
        Assert.NotNull(m.OnChar("BRB ", "a.exe"));
        // With no delimiter typed yet, the snippet does not fire, though DelimiterWouldMatch
        // reports that it would.
        Assert.Null(m.OnChar("btw", "a.exe"));
        Assert.True(m.DelimiterWouldMatch("btw", "a.exe"));
        // An immediate snippet fires on its last letter, so no delimiter is recorded.
        var immediate = m.OnChar("zz", "a.exe")!;
        Assert.Equal(("zz", '\0'), (immediate.Typed, immediate.Delimiter));
    }

    [Fact]
    public void CaseStyleFollowsTheLettersTyped()
    {
        // Typing the stored case keeps it as written. All capitals give Upper, a leading capital
        // or a lone capital letter gives Capitalised, and other mixes or abbreviations without
        // letters stay AsWritten.
        Assert.Equal(CaseStyle.AsWritten, Matcher.StyleOf("btw", "btw"));
        Assert.Equal(CaseStyle.AsWritten, Matcher.StyleOf("BTW", "BTW"));
        Assert.Equal(CaseStyle.Upper, Matcher.StyleOf(";TY", ";ty"));
        Assert.Equal(CaseStyle.Capitalised, Matcher.StyleOf(";Ty", ";ty"));
        Assert.Equal(CaseStyle.Capitalised, Matcher.StyleOf("I", "i"));
        Assert.Equal(CaseStyle.AsWritten, Matcher.StyleOf("bTW", "btw"));
        Assert.Equal(CaseStyle.AsWritten, Matcher.StyleOf(";;", ";;"));
    }
}
