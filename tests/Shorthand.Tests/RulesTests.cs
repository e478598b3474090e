/*
 * Checks the hotkey text parser, how program names are normalised and used to scope a match, and
 * the warnings AbbrCheck gives for an abbreviation.
 */
using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>Shortcuts, app names and scopes, and the abbreviation warnings.</summary>
public class RulesTests
{
    [Fact]
    public void HotkeysParseWriteAndRecord()
    {
        // Spacing and case are forgiven on input, and ToString writes the canonical form.
        var h = Hotkey.Parse("ctrl + shift + ;")!;
        Assert.Equal(KeyboardHook.MOD_CONTROL | KeyboardHook.MOD_SHIFT, h.Mods);
        Assert.Equal(0xBAu, h.Vk);
        Assert.Equal("Ctrl+Shift+;", h.ToString());
        Assert.Equal(new Hotkey(KeyboardHook.MOD_CONTROL | KeyboardHook.MOD_ALT, 0x20), Hotkey.Parse("Ctrl+Alt+Space"));
        Assert.Equal(new Hotkey(0, 0x74), Hotkey.Parse("F5"));
        // Refused: Shift alone with a letter, modifiers with no key, and an unknown key name; a
        // function key needs no modifier.
        Assert.Null(Hotkey.Parse("Shift+A"));
        Assert.Null(Hotkey.Parse("Ctrl+Alt"));
        Assert.Null(Hotkey.Parse("Ctrl+Banana"));
        // FromKeys builds the same value from modifier flags and a key code, and refuses some
        // combinations as well as code 0xFF.
        Assert.Equal("Alt+Win+N", Hotkey.FromKeys(false, true, false, true, 'N')!.ToString());
        Assert.Null(Hotkey.FromKeys(false, false, true, false, 'A'));
        Assert.Null(Hotkey.FromKeys(true, false, false, false, 0xFF));
    }

    [Fact]
    public void AppNamesAreNormalisedAndScopeTheMatch()
    {
        // Quotes, spaces and the folder are stripped, the name is lowercased and .exe is added
        // when missing; quotes alone leave an empty name.
        Assert.Equal("winword.exe", Snippet.NormaliseApp(" \"C:\\Program Files\\Office\\WINWORD.EXE\" "));
        Assert.Equal("chrome.exe", Snippet.NormaliseApp("Chrome"));
        Assert.Equal("", Snippet.NormaliseApp(" '' "));
        // Lists split on line breaks, semicolons and commas; blanks and names that repeat after
        // normalising are dropped, keeping the first occurrence.
        Assert.Equal(["word.exe", "code.exe"], Snippet.SplitApps("Word\n\ncode.exe; WORD.exe,"));

        // Apps is normalised before matching, so Word on an OnlyThese snippet matches word.exe.
        var only = new Snippet { Abbr = "x1", Content = "one", Scope = Scope.OnlyThese, Apps = "Word" };
        var except = new Snippet { Abbr = "x2", Content = "two", Scope = Scope.AllExcept, Apps = "word.exe" };
        var m = new Matcher([only, except]);
        Assert.NotNull(m.OnChar("x1 ", "word.exe"));
        Assert.Null(m.OnChar("x1 ", "code.exe"));
        Assert.Null(m.OnChar("x2 ", "word.exe"));
        Assert.NotNull(m.OnChar("x2 ", "code.exe"));
    }

    [Fact]
    public void AbbrCheckWarnsOfEachProblem()
    {
        var ty = new Snippet { Id = 1, Abbr = ";ty", Name = "Thank you" };
        var tyLong = new Snippet { Id = 2, Abbr = ";tyvm", Name = "Thanks a lot" };
        // The snippet under test is in the list too, and the ;new case shows it is not reported as
        // clashing with itself. Serious separates hard warnings from hints.
        string[] Check(Snippet s, bool serious = true) =>
            AbbrCheck.Check(s, [ty, tyLong, s]).Where(w => w.Serious == serious).Select(w => w.Text).ToArray();

        // An empty abbreviation earns only a hint.
        Assert.Single(Check(new Snippet { Id = 3 }, serious: false));
        Assert.Empty(Check(new Snippet { Id = 3, Abbr = ";new" }));
        Assert.Contains("never expands", Assert.Single(Check(new Snippet { Id = 3, Abbr = new string('x', 41) })));
        // Clashes ignore case and name the other snippet.
        Assert.Contains("Thank you", Assert.Single(Check(new Snippet { Id = 3, Abbr = ";TY" })));
        Assert.Contains("everyday word", Assert.Single(Check(new Snippet { Id = 3, Abbr = "Because" })));
        // An immediate ;t would fire before ;ty could be typed, so it warns; with a delimiter
        // trigger it does not.
        Assert.Contains("“;ty”", Assert.Single(Check(new Snippet { Id = 3, Abbr = ";t", Trigger = Trigger.Immediate })));
        Assert.Empty(Check(new Snippet { Id = 3, Abbr = ";t" }));
    }
}
