using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shorthand.Core;

/// <summary>Moving snippets between machines in one shared file format.</summary>
public static class Portability
{
    public sealed class ExportFile
    {
        public string Format { get; set; } = "shorthand-snippets";
        public int Version { get; set; } = 1;
        public string Exported { get; set; } = "";
        public List<ExportGroup> Groups { get; set; } = new();
    }
    public sealed class ExportGroup
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<Snippet> Snippets { get; set; } = new();
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Write the given groups' snippets as the shared format. Returns how many were written.
    /// Ids and groupIds are dropped — snippets are carried inside their groups, which are re-matched
    /// by name on import.</summary>
    public static int Export(Db db, string file, IReadOnlyCollection<long>? groupIds = null)
    {
        // All snippets are loaded once and filtered per group in memory rather than queried per
        // group.
        var snippets = db.Snippets();
        var o = new ExportFile { Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        foreach (Group g in db.Groups().Where(g => groupIds == null || groupIds.Contains(g.Id)))
            o.Groups.Add(new ExportGroup
            {
                Name = g.Name, Enabled = g.Enabled,
                Snippets = snippets.Where(s => s.GroupId == g.Id).Select(s => { Snippet c = s.Clone(); c.Id = c.GroupId = 0; return c; }).ToList(),
            });
        // UTF-8 without a byte-order mark.
        File.WriteAllText(file, JsonSerializer.Serialize(o, Json), new UTF8Encoding(false));
        return o.Groups.Sum(g => g.Snippets.Count);
    }

    /// <summary>Merge an export into this database. Groups are matched by name, and a snippet whose
    /// abbreviation and content already exist in its group is skipped — importing the same file twice
    /// changes nothing. Returns (groups matched or added, snippets added, snippets skipped as already present).</summary>
    public static (int, int, int) Import(Db db, string file)
    {
        ExportFile o = JsonSerializer.Deserialize<ExportFile>(File.ReadAllText(file), Json)
            ?? throw new InvalidDataException("This is not a Shorthand snippets file.");
        // A JSON file of some other shape still deserialises with the default Format, so it passes
        // this check; only an explicit wrong Format is rejected.
        if (o.Format != "shorthand-snippets") throw new InvalidDataException("This is not a Shorthand snippets file.");

        var groups = db.Groups();
        var existing = db.Snippets();
        int nGroups = 0, nAdded = 0, nSkipped = 0;

        foreach (ExportGroup eg in o.Groups)
        {
            // Blank or whitespace-only group names collapse into one "Imported" group.
            string name = eg.Name.Trim().Length > 0 ? eg.Name.Trim() : "Imported";
            Group? target = groups.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (target is null) { target = db.AddGroup(name, "", eg.Enabled); groups.Add(target); }
            // Counts groups processed, whether matched or newly created.
            nGroups++;

            foreach (Snippet s in eg.Snippets)
            {
                // Duplicate test compares the trimmed incoming Abbr with stored trimmed ones,
                // case-sensitively.
                s.Abbr = s.Abbr.Trim();
                if (existing.Any(e => e.GroupId == target.Id && e.Abbr == s.Abbr && e.Content == s.Content)) { nSkipped++; continue; }
                s.Id = 0; s.GroupId = target.Id;
                db.SaveSnippet(s);
                // Added to the in-memory list so a repeat within the same file is also skipped.
                existing.Add(s);
                nAdded++;
            }
        }
        return (nGroups, nAdded, nSkipped);
    }

    /// <summary>Bring in snippets from a CSV — the common three-column shape (abbreviation,
    /// content, name) that spreadsheets and most text expanders can produce. One snippet per
    /// row; rows that are blank, oversized, or already present are skipped. Returns (added, skipped).</summary>
    public static (int, int) ImportCsv(Db db, string file, long groupId)
    {
        List<List<string>> table = ParseCsv(File.ReadAllText(file));
        var existing = db.Snippets();
        int added = 0, skipped = 0;
        for (int i = 0; i < table.Count; i++)
        {
            List<string> row = table[i];
            if (row.Count < 2)
            {
                // A one-cell row that is blank is not counted as skipped at all.
                if (row.Any(c => c.Trim().Length > 0)) skipped++; // a stray cell with nothing to expand into
                continue;
            }
            string abbr = row[0].Trim();
            string content = row[1].Replace("\r\n", "\n");
            // The header is recognised only on the first parsed row and only by the first cell's
            // wording.
            if (i == 0 && abbr.ToLowerInvariant() is "abbreviation" or "abbr" or "shortcut" or "trigger" or "snippet" or "keyword")
                continue; // header row
            // Abbreviations longer than 40 characters are rejected; content is kept exactly,
            // untrimmed.
            if (abbr.Length == 0 || content.Length == 0 || abbr.Length > Matcher.MaxAbbreviation) { skipped++; continue; }
            if (existing.Any(e => e.GroupId == groupId && e.Abbr == abbr && e.Content == content)) { skipped++; continue; }

            var s = new Snippet
            {
                GroupId = groupId,
                Abbr = abbr,
                Content = content.Replace("\r\n", "\n"),
                Name = row.Count > 2 && row[2].Trim().Length > 0 ? row[2].Trim() : FirstLine(content),
                // a CSV import is plain text: fire on a delimiter and keep that delimiter
                Trigger = Trigger.Delimiter,
                KeepDelimiter = true,
                Literal = true,
            };
            db.SaveSnippet(s);
            existing.Add(s);
            added++;
        }
        return (added, skipped);
    }

    private static string FirstLine(string text)
    {
        string t = text.Split('\n')[0].Trim();
        return t.Length <= 40 ? t : t[..40].TrimEnd() + "…";
    }

    /// <summary>Parse CSV the way spreadsheets write it, tolerating what they vary on: a
    /// leading byte-order mark, CRLF or LF line ends, quoted cells with embedded newlines and doubled
    /// quotes, and tabs, commas or semicolons as the delimiter (chosen from the first line).
    /// Blank lines are dropped.</summary>
    public static List<List<string>> ParseCsv(string text)
    {
        // Strips a UTF-8 byte-order mark left by File.ReadAllText when the file carried one twice,
        // or by the source text itself.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];

        // decide the delimiter by counting candidates in the first line
        string first = text.Split('\n')[0];
        // Comma wins ties; tab is preferred over semicolon, e.g. a first line with 2 tabs and 3
        // semicolons but no commas picks tab.
        char sep = first.Count(c => c == '\t') > first.Count(c => c == ',')
            ? '\t' : first.Count(c => c == ';') > first.Count(c => c == ',') ? ';' : ',';

        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false, anyInRow = false;

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (inQuotes)
            {
                // A doubled quote inside a quoted cell yields one literal quote.
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') inQuotes = false;
                else cell.Append(ch);
                continue;
            }
            // A quote opens quoting only at the start of a cell; elsewhere it is literal text.
            if (ch == '"' && cell.Length == 0) { inQuotes = true; anyInRow = true; continue; }
            if (ch == sep) { row.Add(cell.ToString()); cell.Clear(); anyInRow = true; continue; }
            if (ch == '\n' || ch == '\r')
            {
                // CRLF is treated as one line end; a lone CR also ends a line.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                // A line with no separator, quote or text adds no row, which is how blank lines
                // are dropped.
                if (anyInRow || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row); }
                row = new List<string>();
                cell.Clear();
                anyInRow = false;
                continue;
            }
            cell.Append(ch);
        }
        // Flushes the last row when the text does not end in a newline.
        if (anyInRow || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    public const string FileFilter = "Shorthand snippets (*.shorthand)|*.shorthand|All files (*.*)|*.*";
}
