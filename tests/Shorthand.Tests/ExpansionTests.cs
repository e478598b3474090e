using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>The seeded examples, matched and rendered through Core as the engine joins it.</summary>
public class ExpansionTests
{
    /// <summary>
    /// Matching sees only the active snippets, but nested snippets are looked up among all of them,
    /// as in the engine.
    /// </summary>
    static Rendered? Expand(Db db, string typed, DateTime? now = null, Dictionary<string, string>? values = null)
    {
        var all = db.Snippets();
        var match = new Matcher(db.ActiveSnippets()).OnChar(typed, "notepad.exe");
        if (match is null) return null;
        var ctx = new RenderContext
        {
            Now = now ?? DateTime.Now,
            Lookup = n => all.FirstOrDefault(s => s.Abbr == n),
            Values = values ?? new Dictionary<string, string>(),
        };
        return Renderer.Render(match.Snippet, ctx, match.Case);
    }

    [Fact]
    public void AbbreviationsExpandWithTheirCaseAndTyposFollowTheirGroup()
    {
        var db = Seeded.NewDb();
        Assert.Equal("thank you", Seeded.Plain(Expand(db, ";ty ")!));
        Assert.Equal("Thank you", Seeded.Plain(Expand(db, ";Ty ")!));
        Assert.Equal("THANK YOU", Seeded.Plain(Expand(db, ";TY ")!));
        // A delimiter-triggered abbreviation does not expand until a delimiter follows.
        Assert.Null(Expand(db, ";ty"));
        Assert.Equal("the", Seeded.Plain(Expand(db, "teh ")!));

        var typos = db.Groups().Single(g => g.Kind == "typos");
        typos.Enabled = false;
        db.SaveGroup(typos);
        // Turning the typos group off takes its snippets out of matching.
        Assert.Null(Expand(db, "teh "));
    }

    [Fact]
    public void ReplyAsksItsFieldsAndRendersWithTheAnswers()
    {
        var db = Seeded.NewDb();
        var all = db.Snippets();
        var fields = Renderer.Fields(db.ByAbbr(";reply"), n => all.FirstOrDefault(s => s.Abbr == n));
        // Fields come in the order they appear, nested snippets included.
        Assert.Equal(["name", "order number", "Mention delivery", "courier"], fields.Select(f => f.Name));
        Assert.Equal(FieldKind.Optional, fields[2].Kind);
        Assert.Equal(["Royal Mail", "DHL", "FedEx"], fields[3].Options);

        // An optional section is answered under "?" and its name in lower case; an empty answer
        // leaves the section out.
        var r = Expand(db, ";reply ", values: new() { ["name"] = "Ann", ["order number"] = "42", ["?mention delivery"] = "", ["courier"] = "DHL" })!;
        Assert.Empty(r.Problems);
        Assert.Equal("Hi Ann,\n\nThank you for your order 42. It was sent by DHL.\n\nthank you for shopping with us.", Seeded.Plain(r));

        // A bullet that only an optional section answered empty fills is left out, whether the
        // section sits in one run or spans several.
        var bullets = new RichDoc { Blocks = [
            new Block { Kind = BlockKind.Bullet, Runs = [new Run { Text = "a" }] },
            new Block { Kind = BlockKind.Bullet, Runs = [new Run { Text = "{optional:Extra}b{/optional}" }] },
            new Block { Kind = BlockKind.Bullet, Runs = [new Run { Text = "{optional:Extra}" }, new Run { Text = "Note:", Bold = true }, new Run { Text = " {/optional}c" }] }] };
        var hidden = Renderer.Render(new Snippet { Rich = true, Content = bullets.ToJson() }, new RenderContext { Values = new Dictionary<string, string> { ["?extra"] = "" } });
        // The third bullet keeps only "c", which stands outside the section.
        Assert.Equal("• a\n• c", Seeded.Plain(hidden));
    }

    [Fact]
    public void SignatureRendersAsOneRichSegmentWithBoldAndLink()
    {
        var r = Expand(Seeded.NewDb(), ";sig ")!;
        // The whole signature stays one rich segment so its bold and link reach the clipboard as
        // HTML.
        var doc = Assert.IsType<RichSeg>(Assert.Single(r.Segments)).Doc;
        var html = System.Text.Encoding.UTF8.GetString(doc.ToClipboardHtml());
        Assert.Contains("<b>Jane Doe</b>", html);
        Assert.Contains("<a href=\"https://example.com\">example.com</a>", html);
        Assert.Equal("Kind regards,\nJane Doe\nexample.com", doc.ToPlain());
    }

    [Fact]
    public void DueDateIsAWeekFromNow()
    {
        var r = Expand(Seeded.NewDb(), ";due ", new DateTime(2026, 3, 2, 9, 0, 0))!;
        // The expected text uses the same culture as the renderer, so the test holds in any
        // locale.
        Assert.Equal("Due by " + new DateTime(2026, 3, 9).ToString("dddd, d MMMM"), Seeded.Plain(r));
    }

    [Fact]
    public void FormKeysAndCursorBecomeTheirSegments()
    {
        var db = Seeded.NewDb();
        var form = Expand(db, ";form ")!;
        Assert.Equal(new KeySeg(0x09, 1), form.Segments[1]);
        // The count comes to 2 + 8 + 16 − 1 = 25.
        Assert.Equal(2 + "Jane Doe".Length + "jane@example.com".Length - 1, form.Keystrokes);

        var link = Renderer.Render(db.ByAbbr(";a"), new RenderContext { Clipboard = () => "https://x.org" });
        Assert.Equal("<a href=\"https://x.org\"></a>", Seeded.Plain(link));
        // The cursor ends 4 characters back, before "</a>".
        Assert.Equal(4, link.CursorBack);
    }
}
