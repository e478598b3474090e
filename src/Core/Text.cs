using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shorthand.Core;

/// <summary>
/// One stretch of text sharing a single style; short JSON names keep stored bodies compact.
/// </summary>
public sealed class Run
{
    [JsonPropertyName("t")] public string Text { get; set; } = "";
    [JsonPropertyName("b")] public bool Bold { get; set; }
    [JsonPropertyName("i")] public bool Italic { get; set; }
    [JsonPropertyName("u")] public bool Underline { get; set; }
    [JsonPropertyName("a")] public string? Link { get; set; }

    public Run With(string text) => new() { Text = text, Bold = Bold, Italic = Italic, Underline = Underline, Link = Link };
    /// <summary>
    /// Runs with equal style can be merged, as Append does.
    /// </summary>
    public bool SameStyle(Run o) => Bold == o.Bold && Italic == o.Italic && Underline == o.Underline && Link == o.Link;
}

public sealed class Block
{
    [JsonPropertyName("r")] public List<Run> Runs { get; set; } = new();
    [JsonPropertyName("k")] public BlockKind Kind { get; set; }
    /// <summary>
    /// Concatenated run text of the block, without any bullet or number prefix.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>Snippet body: a list of blocks, where a block is a paragraph, a bullet item or a
/// numbered item, and a block is a sequence of runs each with one run of formatting.</summary>
public sealed class RichDoc
{
    [JsonPropertyName("blocks")] public List<Block> Blocks { get; set; } = new();

    // ------------------------------------------------------------------ json

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RichDoc Parse(string json)
    {
        try
        {
            // Only text that looks like an object is tried as JSON; anything else, or JSON that
            // fails, is read as plain text.
            if (json.TrimStart().StartsWith('{'))
            {
                RichDoc? d = JsonSerializer.Deserialize<RichDoc>(json, Json);
                if (d is not null) return d;
            }
        }
        catch (JsonException) { }
        return FromPlain(json); // legacy rows were stored as a plain string
    }

    public static RichDoc FromPlain(string text)
    {
        var d = new RichDoc();
        // Each line becomes one paragraph block; an empty line becomes a block with no runs.
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            d.Blocks.Add(new Block { Runs = line.Length == 0 ? new() : new() { new Run { Text = line } } });
        return d;
    }

    // -------------------------------------------------------------- queries

    /// <summary>True when there is nothing to paste: every run is empty.</summary>
    public bool IsEmpty => Blocks.All(b => b.Runs.All(r => r.Text.Length == 0));

    /// <summary>True when any run is bold, italic, underlined or a link, or any block is not an
    /// ordinary paragraph; otherwise the body can go out as plain text.</summary>
    public bool HasFormatting => Blocks.Any(b => b.Kind != BlockKind.Para || b.Runs.Any(r => r.Bold || r.Italic || r.Underline || r.Link != null));

    public string ToPlain()
    {
        var sb = new System.Text.StringBuilder();
        int n = 0;
        for (int i = 0; i < Blocks.Count; i++)
        {
            Block b = Blocks[i];
            if (i > 0) sb.Append('\n');
            // Numbering restarts at 1 after any non-numbered block, e.g. Number, Para, Number
            // gives "1." then "1.".
            n = b.Kind == BlockKind.Number ? n + 1 : 0;
            if (b.Kind == BlockKind.Bullet) sb.Append("• ");
            else if (b.Kind == BlockKind.Number) sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append(". ");
            sb.Append(b.Text);
        }
        return sb.ToString();
    }

    /// <summary>Code points the engine has to delete to take back an expansion of this size: the
    /// body plus one per separator between blocks.</summary>
    public int CaretLength()
    {
        // Blocks are joined by one newline each, so N blocks add N-1; bullet and number prefixes
        // are not counted.
        int n = Math.Max(0, Blocks.Count - 1);
        foreach (Block b in Blocks) n += Text.CodePoints(b.Text);
        return n;
    }

    // -------------------------------------------------------------- output

    private static string RunHtml(Run r)
    {
        // Tabs become an entity so they survive HTML whitespace collapsing.
        string h = System.Net.WebUtility.HtmlEncode(r.Text).Replace("\t", "&#9;");
        if (r.Bold) h = "<b>" + h + "</b>";
        if (r.Italic) h = "<i>" + h + "</i>";
        // Links get no separate underline because the anchor already renders underlined.
        if (r.Underline && r.Link == null) h = "<u>" + h + "</u>";
        if (r.Link != null) h = $"<a href=\"{System.Net.WebUtility.HtmlEncode(r.Link)}\">{h}</a>";
        return h;
    }

    public string ToHtmlFragment()
    {
        // A single paragraph is sent bare, without a div, so it pastes inline.
        if (Blocks.Count == 1 && Blocks[0].Kind == BlockKind.Para)
            return string.Concat(Blocks[0].Runs.Select(RunHtml));

        var sb = new System.Text.StringBuilder();
        BlockKind open = BlockKind.Para;
        foreach (Block b in Blocks)
        {
            if (b.Kind != open)
            {
                if (open != BlockKind.Para) sb.Append(open == BlockKind.Bullet ? "</ul>" : "</ol>");
                if (b.Kind != BlockKind.Para) sb.Append(b.Kind == BlockKind.Bullet ? "<ul>" : "<ol>");
                open = b.Kind;
            }
            string inner = string.Concat(b.Runs.Select(RunHtml));
            // An empty paragraph needs a br, or the div would collapse and the blank line vanish.
            if (b.Kind == BlockKind.Para) sb.Append("<div>").Append(inner.Length == 0 ? "<br>" : inner).Append("</div>");
            else sb.Append("<li>").Append(inner).Append("</li>");
        }
        if (open != BlockKind.Para) sb.Append(open == BlockKind.Bullet ? "</ul>" : "</ol>");
        return sb.ToString();
    }

    /// <summary>CF_HTML — the format rich-text targets read off the clipboard, so that a bold snippet
    /// stays bold instead of being flattened to plain text.</summary>
    public byte[] ToClipboardHtml()
    {
        string frag = ToHtmlFragment();
        const string pre = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // Header length is fixed because every offset is printed as ten digits, so it can be
        // measured with zeros.
        int startHtml = string.Format(CultureInfo.InvariantCulture, pre, 0, 0, 0, 0).Length;
        int startFrag = startHtml + "<html><body><!--StartFragment-->".Length;
        // Offsets are byte counts, so the fragment is measured in UTF-8 bytes; the surrounding
        // tags are ASCII, so their char length equals byte length.
        int endFrag = startFrag + System.Text.Encoding.UTF8.GetByteCount(frag);
        int endHtml = endFrag + "<!--EndFragment--></body></html>".Length;
        string header = string.Format(CultureInfo.InvariantCulture, pre, startHtml, endHtml, startFrag, endFrag);
        // Trailing NUL terminates the clipboard data and lies after EndHTML.
        return System.Text.Encoding.UTF8.GetBytes(header + "<html><body><!--StartFragment-->" + frag + "<!--EndFragment--></body></html>\0");
    }

    private static void RtfText(System.Text.StringBuilder sb, string text)
    {
        foreach (char c in text)
        {
            switch (c)
            {
                case '\r': break;
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\t': sb.Append("\\tab "); break;
                case '\n': sb.Append("\\line "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append("\\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                    break;
                // astral-plane characters are written as their two UTF-16 code units, each escaped on its own
            }
        }
    }

    private static void RtfRun(System.Text.StringBuilder sb, Run r)
    {
        if (r.Link is not null)
        {
            sb.Append("{\\field{\\*\\fldinst{HYPERLINK \"");
            // Quotes would end the field instruction's quoted URL, so they are percent-encoded.
            RtfText(sb, r.Link.Replace("\"", "%22"));
            sb.Append("\"}}{\\fldrslt{\\ul\\cf1 ");
        }
        else sb.Append('{');
        if (r.Bold) sb.Append("\\b ");
        if (r.Italic) sb.Append("\\i ");
        if (r.Underline && r.Link == null) sb.Append("\\ul ");
        RtfText(sb, r.Text);
        // A link closes the fldrslt, field and outer groups opened above; a plain run closes its
        // one group.
        sb.Append(r.Link is null ? "}" : "}}}");
    }

    /// <summary>RTF for targets that read it. Bullets and numbers become a real list (\pntext with a
    /// \pnlvlblt/\pnlvlbody definition) rather than a literal glyph typed at the left margin.</summary>
    public string ToRtf()
    {
        var sb = new System.Text.StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0\uc1{\fonttbl{\f0\fnil Calibri;}{\f1\fnil\fcharset2 Symbol;}}{\colortbl ;\red5\green99\blue193;}\f0\fs22 ");
        int n = 0;
        for (int i = 0; i < Blocks.Count; i++)
        {
            Block b = Blocks[i];
            n = b.Kind == BlockKind.Number ? n + 1 : 0;
            sb.Append(@"\pard");
            // \'B7 in the Symbol font (\f1) is the bullet glyph; \fi-360\li720 hangs the marker
            // left of the text.
            if (b.Kind == BlockKind.Bullet) sb.Append(@"{\pntext\f1\'B7\tab}{\*\pn\pnlvlblt\pnf1\pnindent0{\pntxtb\'B7}}\fi-360\li720 ");
            else if (b.Kind == BlockKind.Number) sb.Append("{\\pntext\\f0 ").Append(n).Append(@".\tab}{\*\pn\pnlvlbody\pnf0\pnindent0\pnstart1\pndec{\pntxta.}}\fi-360\li720 ");
            else sb.Append(' ');
            foreach (Run r in b.Runs) RtfRun(sb, r);
            // No \par after a final paragraph avoids a trailing blank line on paste; list items
            // always end with one.
            if (i < Blocks.Count - 1 || b.Kind != BlockKind.Para) sb.Append(@"\par ");
        }
        return sb.Append('}').ToString();
    }

    // -------------------------------------------------------------- editing

    /// <summary>Append styled text, splitting on newlines into blocks of the same kind.</summary>
    public void Append(Run style, string text)
    {
        if (text.Length == 0) return;
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (Blocks.Count == 0) Blocks.Add(new Block());
            // Each new line starts a block of the same kind as the previous one.
            if (i > 0) Blocks.Add(new Block { Kind = Blocks[^1].Kind });
            if (lines[i].Length == 0) continue;
            List<Run> r = Blocks[^1].Runs;
            // Adjacent text in the same style is merged into the last run rather than adding a
            // run.
            if (r.Count > 0 && r[^1].SameStyle(style)) r[^1].Text += lines[i];
            else r.Add(style.With(lines[i]));
        }
    }

    public void Transform(Func<string, string> f)
    {
        // Changes run text in place; styles and block structure are untouched.
        foreach (Block b in Blocks) foreach (Run r in b.Runs) r.Text = f(r.Text);
    }
}

public static class Text
{
    /// <summary>Length in code points: a CRLF pair counts once, and so does a surrogate pair.</summary>
    public static int CodePoints(string s)
    {
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // A CR followed by LF is skipped so the pair counts once at the LF.
            if (s[i] == '\r' && i + 1 < s.Length && s[i + 1] == '\n') continue;
            // A low surrogate after a high surrogate is skipped so the pair counts once.
            if (char.IsLowSurrogate(s[i]) && i > 0 && char.IsHighSurrogate(s[i - 1])) continue;
            n++;
        }
        return n;
    }

    /// <summary>Capitalise the first letter, leaving anything before it untouched.</summary>
    public static string UpperFirst(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            if (char.IsLetter(s[i]))
                return string.Concat(s.AsSpan(0, i), char.ToUpper(s[i], CultureInfo.CurrentCulture).ToString(), s.AsSpan(i + 1));
        }
        return s;
    }
}
