/*
 * Checks the template parser, the date expressions and the renderer through their public results.
 * Template.Parse turns text into parts, DateMath resolves relative dates against a given moment,
 * and Renderer.Render joins parts into segments while listing what it could not resolve. Malformed
 * or unresolvable tokens are expected to survive as the text that was typed.
 */
using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>The template language, date expressions and the renderer's edge cases.</summary>
public class LanguageTests
{
    [Fact]
    public void TemplateTokensParseAndMalformedOnesStayLiteral()
    {
        // The backslash keeps the brace literal, and the escaped text merges with the text around
        // it into one literal part.
        Assert.Equal([new Lit("a {b} "), new CursorPart()], Template.Parse(@"a \{b} {cursor}"));
        // Spaces around the key name and the repeat are tolerated, and 3 becomes the repeat count.
        Assert.Equal([new KeyPart("down", 0x28, 3)], Template.Parse("{key: down * 3}"));
        Assert.Equal([new KeyPart("tab", 0x09, 1)], Template.Parse("{TAB}"));
        // Each token is refused as a whole and kept verbatim: an unknown key, a negative or too
        // long wait, a key without a name, an unclosed brace, a line break inside, and a repeat of
        // 51.
        foreach (var literal in new[] { "{key: nope}", "{wait: -5}", "{wait: 20000}", "{key}", "{name", "{a\nb}", "{key: up * 51}" })
            Assert.Equal([new Lit(literal)], Template.Parse(literal));

        // The kind name is trimmed but the text after the equals sign keeps its leading space, so
        // the default is " a".
        var lines = Assert.IsType<FieldPart>(Assert.Single(Template.Parse("{notes: lines = a}"))).Field;
        Assert.Equal(("notes", FieldKind.Lines, " a"), (lines.Name, lines.Kind, lines.Default));
        // Choice options are trimmed and blanks dropped, and the first option becomes the default.
        var choice = Assert.IsType<FieldPart>(Assert.Single(Template.Parse("{size:choice= S | | M }"))).Field;
        Assert.Equal("S", choice.Default);
        Assert.Equal(["S", "M"], choice.Options);
        // A name that merely begins with date is read as a field, not as a date part.
        Assert.Equal("dated", Assert.IsType<FieldPart>(Assert.Single(Template.Parse("{dated}"))).Field.Name);
        Assert.Equal(new DatePart("+ 1 day", "yyyy", false, "{date + 1 day:yyyy}"), Assert.Single(Template.Parse("{date + 1 day:yyyy}")));
    }

    [Fact]
    public void DateExpressionsCountDaysWeekdaysAndWorkdays()
    {
        var wednesday = new DateTime(2026, 12, 16, 10, 0, 0);
        // The helper keeps only the day, and throws with the expression so that a failed parse
        // names itself.
        DateTime At(string expr) => DateMath.TryParse(expr, wednesday, out var d) ? d.Date : throw new Xunit.Sdk.XunitException(expr);
        Assert.Equal(new DateTime(2026, 12, 18), At("next friday"));
        Assert.Equal(new DateTime(2026, 12, 11), At("last Fri"));
        // Naming the current weekday, with or without next, jumps a full week ahead instead of
        // returning today.
        Assert.Equal(new DateTime(2026, 12, 23), At("next wednesday"));
        Assert.Equal(new DateTime(2026, 12, 23), At("wed"));
        // Workdays skip the weekend: tomorrow is Thursday, and two workdays on lands on Monday;
        // week day and working days count the same way.
        Assert.Equal(new DateTime(2026, 12, 21), At("tomorrow + 2 workdays"));
        Assert.Equal(new DateTime(2026, 12, 21), At("friday + 1 week day"));
        Assert.Equal(new DateTime(2026, 12, 14), At("- 2 working days"));
        Assert.Equal(new DateTime(2027, 1, 16), At("next month"));
        Assert.Equal(new DateTime(2026, 12, 13), At("3 days - 6 days"));
        // Refused: a bare keyword or number, a comma, an unknown unit, two terms with no sign
        // between them, and a two-letter weekday stub.
        foreach (var bad in new[] { "next", "3", "today, 2 days", "+ 2 parsecs", "2 days 3 days", "we" })
            Assert.False(DateMath.TryParse(bad, wednesday, out _), bad);
        Assert.Null(DateMath.Format(wednesday, "%"));
    }

    /// <summary>
    /// Renders the content as snippet 99, resolving snippet references only among the snippets
    /// passed in.
    /// </summary>
    static Rendered Render(string content, bool literal = false, CaseStyle style = CaseStyle.AsWritten, params Snippet[] others) =>
        Renderer.Render(new Snippet { Id = 99, Content = content, Literal = literal },
            new RenderContext { Lookup = n => others.FirstOrDefault(o => o.Abbr == n) }, style);

    [Fact]
    public void RendererReportsWhatItCannotWorkOut()
    {
        // An unknown reference and an unparsable date stay as typed and are listed in Problems in
        // the order they appear.
        var missing = Render("a {snippet:nope} {date next:yyyy} b");
        Assert.Equal("a {snippet:nope} {date next:yyyy} b", Seeded.Plain(missing));
        Assert.Equal(["{snippet:nope}", "{date next:yyyy}"], missing.Problems);

        var s1 = new Snippet { Id = 1, Abbr = "s1", Content = "x{snippet:s2}" };
        var s2 = new Snippet { Id = 2, Abbr = "s2", Content = "y{snippet:s1}" };
        // s1 includes s2, which includes s1 again; that second visit is left as its token and
        // reported, so expansion stops after one round.
        var loop = Renderer.Render(s1, new RenderContext { Lookup = n => n == "s1" ? s1 : s2 });
        Assert.Equal("xy{snippet:s1}", Seeded.Plain(loop));
        Assert.Equal(["{snippet:s1}"], loop.Problems);

        Assert.Equal("{date} {name}", Seeded.Plain(Render("{date} {name}", literal: true)));
        Assert.Empty(Render("").Segments);
    }

    [Fact]
    public void RendererCasesNestsAndPreviews()
    {
        var db = Seeded.NewDb();
        var sig = db.ByAbbr(";sig");
        Assert.Equal("Regards: Kind regards,\nJane Doe\nexample.com", Seeded.Plain(Render("Regards: {snippet:;sig}", others: sig)));
        Assert.Equal("HI THERE", Seeded.Plain(Render("hi {optional:x}there{/optional}", style: CaseStyle.Upper)));
        Assert.Equal("Hi", Seeded.Plain(Render("hi", style: CaseStyle.Capitalised)));

        // The cursor sits four characters from the end (cdef), and all six letters are typed; the
        // wait adds no keystrokes.
        var r = Render("ab{cursor}cd{wait:10}ef");
        Assert.Equal(4, r.CursorBack);
        Assert.Equal(6, r.Keystrokes);
        // A key press after the cursor turns the count back into -1.
        Assert.Equal(-1, Render("a{cursor}b{key:tab}").CursorBack);

        // The preview marks fields, the cursor and Tab with symbols and includes the optional
        // text; nothing is referenced, so the null lookup is never needed.
        var preview = Renderer.Preview(new Snippet { Content = "{name} {cursor}{key:tab}{optional:o}x{/optional}" }, _ => null, out var problems);
        Assert.Equal("‹name› ▮⇥x", preview.ToPlain());
        Assert.Empty(problems);
    }
}
