using System.Text.Json.Serialization;

namespace Shorthand.Core;

/// <summary>One saved text and how it is triggered. The defaults are the table's.</summary>
public sealed class Snippet
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public string Name { get; set; } = "";
    public string Abbr { get; set; } = "";
    public string Content { get; set; } = "";
    public bool Rich { get; set; }
    public Trigger Trigger { get; set; } = Trigger.Delimiter;
    public bool KeepDelimiter { get; set; } = true;
    public bool CaseSensitive { get; set; }
    public bool MatchCase { get; set; }
    public bool Literal { get; set; }
    public Scope Scope { get; set; }
    /// <summary>The apps of the scope, one normalised name a line.</summary>
    public string Apps { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public long Created { get; set; }
    public long Modified { get; set; }

    [JsonIgnore] public List<string> AppList => SplitApps(Apps);

    /// <summary>The text without formatting.</summary>
    [JsonIgnore] public string PlainContent => Rich ? RichDoc.Parse(Content).ToPlain() : Content;

    public Snippet Clone() => (Snippet)MemberwiseClone();

    /// <summary>"C:\Apps\Word.EXE", "\"word\"" and "WORD" all give "word.exe"; "" when nothing is left.</summary>
    public static string NormaliseApp(string name)
    {
        var t = name.Trim().Trim('"', '\'').Trim();
        // The file name of a path, split by hand so a Windows path reads the same on any system.
        t = t[(t.LastIndexOfAny(['\\', '/']) + 1)..].ToLowerInvariant();
        if (t.Length == 0) return "";
        return Path.HasExtension(t) ? t : t + ".exe";
    }

    /// <summary>One app a line (commas and semicolons split too), normalised, without blanks or repeats.</summary>
    public static List<string> SplitApps(string text) =>
        text.Split(['\n', '\r', ',', ';']).Select(NormaliseApp).Where(a => a.Length > 0).Distinct().ToList();
}
