namespace Shorthand.Core;

public enum Scope { Everywhere, OnlyThese, AllExcept }
public enum Trigger { Immediate, Delimiter }
/// <summary>
/// Optional is the kind Fields gives each include-or-not section question.
/// </summary>
public enum FieldKind { Text, Lines, Choice, Optional }
public enum CaseStyle { AsWritten, Capitalised, Upper }
public enum BlockKind { Para, Bullet, Number }

/// <summary>A folder of snippets. Kind is "" for the user's own groups, "examples" or "typos" for the seeded ones.</summary>
public sealed class Group
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Sort { get; set; }
    public bool Enabled { get; set; } = true;
    public string Kind { get; set; } = "";
}

/// <summary>Everything on the settings pages, stored by Db as one JSON value.</summary>
public sealed class Settings
{
    /// <summary>Empty here; Db.LoadSettings starts it from Defaults.ExcludedApps.</summary>
    public List<string> Excluded { get; set; } = [];
    public bool Seeded { get; set; }
    public string Theme { get; set; } = "system";
    public int TypeMaxChars { get; set; } = 200;
    public int ClipboardRestoreMs { get; set; } = 400;
    public int Wpm { get; set; } = 40;
    public string HotkeySearch { get; set; } = "Ctrl+Alt+Space";
    public string HotkeyNew { get; set; } = "Ctrl+Alt+N";
    public string HotkeyPause { get; set; } = "Ctrl+Alt+P";
}

public sealed record UsageTotals(long Count, long Saved);
public sealed record UsageRow(long Id, string Name, string Abbr, long Count, long Saved, int LastDay);

/// <summary>Every clipboard format Clip.Save could copy, byte for byte.</summary>
public sealed class ClipSnapshot
{
    public List<(uint Format, byte[] Data)> Items { get; } = [];
}
