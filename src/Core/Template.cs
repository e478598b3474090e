using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Shorthand.Core;

/// <summary>
/// The expansion template language: pure text → parts, with no Win32, no clipboard and no SQL.
///
/// Grammar
/// =======
///
/// A token is `{` … `}` on one line, no more than 300 characters, with `\{` as the escape for a literal brace. An unknown or malformed token stays literal text.
///
/// `{cursor}`, `{clipboard}`, `{tab}`, `{enter}`, `{key: NAME}` / `{key: NAME * N}`, `{wait: MS}`, `{snippet:NAME}`, `{optional:NAME}` … `{/optional}`, `{date …}` / `{time …}` with an optional `: format`.
///
/// `{field}` (free) / `{field = default}` / `{field: lines = …}` / `{field: choice = a | b | c}` — the first choice is the default.
/// </summary>
public static partial class Template
{
    /// <summary>Key names accepted by `{key: NAME}`, mapped to virtual-key codes.</summary>
    public static readonly Dictionary<string, ushort> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tab"] = 0x09, ["enter"] = 0x0D, ["return"] = 0x0D, ["esc"] = 0x1B, ["escape"] = 0x1B,
        ["space"] = 0x20, ["backspace"] = 0x08, ["delete"] = 0x2E, ["del"] = 0x2E,
        ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pgup"] = 0x21,
        ["pagedown"] = 0x22, ["pgdn"] = 0x22,
        ["f1"] = 0x70, ["f2"] = 0x71, ["f3"] = 0x72, ["f4"] = 0x73, ["f5"] = 0x74, ["f6"] = 0x75,
        ["f7"] = 0x76, ["f8"] = 0x77, ["f9"] = 0x78, ["f10"] = 0x79, ["f11"] = 0x7A, ["f12"] = 0x7B,
    };

    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "date", "time", "clipboard", "cursor", "snippet", "key", "wait", "optional", "tab", "enter",
    };

    /// <summary>
    /// A name starts with a letter and runs to 40 characters; the lazy quantifier leaves trailing
    /// spaces to \s* rather than to the name.
    /// </summary>
    [GeneratedRegex(@"^(?<name>\p{L}[\p{L}\p{N} _\-]{0,39}?)\s*(?::\s*(?<kind>text|lines|choice)\s*)?(?:=(?<def>.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex FieldPattern();

    public static List<Part> Parse(string text)
    {
        var parts = new List<Part>();
        var lit = new StringBuilder();
        void Flush(){ if (lit.Length>0){ parts.Add(new Lit(lit.ToString())); lit.Clear();} }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Only a brace can be escaped: a backslash before any other character, "\}" included,
            // stays as typed.
            if (c=='\\' && i+1<text.Length && text[i+1]=='{') { lit.Append('{'); i++; continue; }
            // When no closing brace is found, or Classify rejects the body, this brace falls
            // through as literal text and scanning resumes at the next character.
            if (c=='{')
            {
                // no nested braces, no newlines, hard length cap.
                int j=i+1;
                while (j<text.Length && text[j] is not ('\n' or '\r' or '{' or '}') && j-i<=300) j++;
                // The body passed on is at most 300 characters, because the scan stops once j
                // reaches i+301.
                if (j<text.Length && text[j]=='}' && Classify(text[(i+1)..j]) is {} done){ Flush(); parts.Add(done); i=j; continue; }
            }
            lit.Append(c);
        }
        Flush();
        return parts;
    }

    private static Part? Classify(string inner)
    {
        string t = inner.Trim();
        if (t.Length==0) return null;
        string k = t.ToLowerInvariant();

        if (k=="cursor") return new CursorPart();
        if (k=="clipboard") return new ClipPart();
        if (k=="/optional") return new OptEnd();
        // Both names are in Keys, so this indexer cannot throw.
        if (k is "tab" or "enter") return new KeyPart(k, Keys[k], Count: 1);

        // {optional:NAME} opens an optional run that {/optional} closes.
        if (k.StartsWith("optional:"))
        {
            // The name is cut from t, not k, so it keeps its original casing; "optional:" is 9
            // characters long.
            string n = t[9..].Trim();
            return n.Length is > 0 and <= 60 ? new OptStart(n) : null;
        }

        // The raw token is kept alongside the name, so the original text is still there for the
        // part to use.
        if (k.StartsWith("snippet:")) { string n = t[8..].Trim(); return n.Length>0 ? new NestedPart(n, "{"+inner+"}") : null; }
        // NumberStyles.None rejects signs, so only 1 to 10000 ms is accepted.
        if (k.StartsWith("wait:"))    { return int.TryParse(t[5..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int ms) && ms is > 0 and <= 10_000 ? new WaitPart(ms) : null; }
        if (k.StartsWith("key:"))
        {
            string body = t[4..].Trim(); int repeat=1;
            int star = body.IndexOf('*');
            // Only a '*' after the name means a repeat: "{key: down * 3}" gives down, 3, and the
            // count must be 1 to 50.
            if (star>0) { if (!int.TryParse(body[(star+1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out repeat) || repeat is <1 or >50) return null; body = body[..star].Trim(); }
            return Keys.TryGetValue(body, out ushort vk) ? new KeyPart(body.ToLowerInvariant(), vk, repeat) : null;
        }

        // The character after "date"/"time" must end or separate the word, so a name like "dated"
        // is read as a field instead.
        if ((k.StartsWith("date") || k.StartsWith("time")) && (t.Length==4 || t[4]==' '|| t[4]=='+' || t[4]=='-'||t[4]==':'))
        {
            // Everything after the first colon is the format, so the expression before it cannot
            // contain a colon.
            int sep = t.IndexOf(':');
            string expr = (sep>=0 ? t[4..sep] : t[4..]).Trim();
            string? format = sep>=0 ? t[(sep+1)..] : null;
            if (format!=null && format.Length==0) format=null;
            return new DatePart(expr, format, k.StartsWith("time"), "{"+inner+"}");
        }

        var m = FieldPattern().Match(t);
        if (!m.Success) return null;
        string name = m.Groups["name"].Value.Trim();
        // Bare reserved words such as "{key}" or "{snippet}" are not fields and stay literal.
        if (Reserved.Contains(name)) return null;
        string kind = m.Groups["kind"].Value.ToLowerInvariant();
        // A default keeps its surrounding spaces, except in choice lists, where each option is
        // trimmed.
        string def = m.Groups["def"].Success ? m.Groups["def"].Value : "";

        if (kind=="choice")
        {
            // Empty options are dropped; with none left the token stays literal.
            var opts = def.Split('|', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
            return opts.Length>0 ? new FieldPart(new Field(name, FieldKind.Choice, opts[0], opts)) : null;
        }
        return new FieldPart(new Field(name, kind=="lines" ? FieldKind.Lines : FieldKind.Text, def, []));
    }
}
