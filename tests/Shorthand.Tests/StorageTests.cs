/*
 * Checks the Db and Portability against fresh databases in temporary folders. Snippets and groups
 * are saved, updated and deleted along with their usage, settings round-trip, exports re-import
 * without duplicates and CSV files are read leniently. The edge class also covers the start-up
 * switches held in static Paths state and the display formats in Fmt. Seeded.NewDb gives each test
 * its own file, so tests share no stored data.
 */
using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>Groups, snippets and usage in the Db, and moving snippets in and out of it.</summary>
public class StorageTests
{
    [Fact]
    public void SnippetsGroupsAndUsageAreSavedCountedAndDeleted()
    {
        var db = Seeded.NewDb(seed: false);
        var g = db.AddGroup("Work");
        var s = new Snippet { GroupId = g.Id, Abbr = ";w", Name = "Work", Content = "work text" };
        // Saving assigns the new snippet an Id and leaves the trigger at Delimiter.
        db.SaveSnippet(s);
        var other = new Snippet { GroupId = g.Id, Abbr = ";o", Content = "other" };
        db.SaveSnippet(other);
        Assert.True(s.Id > 0);
        Assert.Equal(Trigger.Delimiter, db.ByAbbr(";w").Trigger);

        s.Content = "changed";
        // A second save with the same Id updates the row; ByAbbr uses Single, so a duplicate row
        // would fail the check.
        db.SaveSnippet(s);
        Assert.Equal("changed", db.ByAbbr(";w").Content);

        // Usage adds up: two uses of 7 characters and one of 3 give 3 uses and 17 characters
        // overall, and 2 uses and 14 characters for the first snippet, which heads the per-snippet
        // list.
        db.CountUse(s.Id, 7);
        db.CountUse(s.Id, 7);
        db.CountUse(other.Id, 3);
        Assert.Equal(new UsageTotals(3, 17), db.Totals(0));
        // Totals count usage from the given day number on, so a day after today counts nothing.
        Assert.Equal(new UsageTotals(0, 0), db.Totals(Fmt.Day(DateTime.Today.AddDays(1))));
        var rows = db.UsageBySnippet(0);
        Assert.Equal([s.Id, other.Id], rows.Select(r => r.Id));
        Assert.Equal(new UsageRow(s.Id, "Work", ";w", 2, 14, Fmt.Day(DateTime.Now)), rows[0]);

        // Deleting a snippet removes its usage, and deleting the group removes its remaining
        // snippets and their usage.
        db.DeleteSnippet(s.Id);
        Assert.Equal(new UsageTotals(1, 3), db.Totals(0));
        db.DeleteGroup(g.Id);
        Assert.Empty(db.Snippets());
        Assert.Empty(db.Groups());
        Assert.Equal(new UsageTotals(0, 0), db.Totals(0));
    }

    [Fact]
    public void SettingsRoundTripAndStartFromTheDefaults()
    {
        var db = Seeded.NewDb(seed: false);
        // A database without saved settings returns the defaults.
        var s = db.LoadSettings();
        Assert.Contains("keepass.exe", s.Excluded);
        Assert.Equal("Ctrl+Alt+Space", s.HotkeySearch);
        s.TypeMaxChars = 50;
        s.Excluded.Add("word.exe");
        db.SaveSettings(s);
        Assert.Equal(50, db.LoadSettings().TypeMaxChars);
        Assert.Contains("word.exe", db.LoadSettings().Excluded);
    }

    [Fact]
    public void ExportImportsIntoAFreshDbOnce()
    {
        var from = Seeded.NewDb();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "all.shorthand");
        // Export returns the number of snippets written and leaves PlainContent out of the file.
        int n = Portability.Export(from, file);
        Assert.Equal(from.Snippets().Count, n);
        Assert.DoesNotContain("PlainContent", File.ReadAllText(file));

        var to = Seeded.NewDb(seed: false);
        // Import reports groups, added snippets and skipped snippets. The second import adds
        // nothing and skips every snippet, and its groups are matched by name instead of being
        // added again.
        Assert.Equal((2, n, 0), Portability.Import(to, file));
        Assert.Equal((2, 0, n), Portability.Import(to, file));
        var sig = to.ByAbbr(";sig");
        // Rich formatting and group order survive the round trip.
        Assert.True(sig.Rich);
        Assert.Equal(from.ByAbbr(";sig").Content, sig.Content);
        Assert.Equal(["Examples", "Common typos"], to.Groups().Select(g => g.Name));
    }

    [Fact]
    public void ImportCsvReadsHeaderQuotesAndBlankLines()
    {
        var db = Seeded.NewDb(seed: false);
        var g = db.AddGroup("Csv");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.csv");
        // The file has a header, a quoted field holding a comma, doubled quotes and a line break,
        // a blank line, a row without a name and a row without an abbreviation.
        File.WriteAllText(file, "abbreviation,text,name\r\n;hi,\"Hello, \"\"you\"\"\nthere\",Greeting\r\n\r\n;bye,Bye\r\n,no abbreviation\r\n");
        // Two rows are added and the row without an abbreviation is skipped. CSV snippets are
        // stored as literal, and a missing name is taken from the text.
        Assert.Equal((2, 1), Portability.ImportCsv(db, file, g.Id));
        var hi = db.ByAbbr(";hi");
        Assert.Equal("Hello, \"you\"\nthere", hi.Content);
        Assert.Equal("Greeting", hi.Name);
        Assert.True(hi.Literal);
        Assert.Equal("Bye", db.ByAbbr(";bye").Name);
        // A second run skips all three rows, including the two abbreviations that now exist.
        Assert.Equal((0, 3), Portability.ImportCsv(db, file, g.Id));
    }
}

/// <summary>The edges of storage, import, the start's switches and the figures shown.</summary>
public class StorageEdgeTests
{
    [Fact]
    public void SeedingHappensOnceAndCountsNeverGoBelowZero()
    {
        var db = Seeded.NewDb();
        int n = db.Snippets().Count;
        // Seeding a database that already holds the defaults adds nothing.
        Defaults.Seed(db);
        Assert.Equal(n, db.Snippets().Count);
        Assert.Equal(["examples", "typos"], db.Groups().Select(g => g.Kind));

        var ty = db.ByAbbr(";ty");
        db.CountUse(ty.Id, 6);
        // Counts are clamped at zero, and a snippet left with no uses drops out of the per-snippet
        // list.
        db.CountUse(ty.Id, 6, by: -3);
        Assert.Equal(new UsageTotals(0, 0), db.Totals(0));
        Assert.Empty(db.UsageBySnippet(0));
    }

    [Fact]
    public void ImportRefusesOtherFilesAndNamesBlankGroups()
    {
        var db = Seeded.NewDb(seed: false);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "other.json"), "{\"Format\":\"something-else\"}");
        // A file whose Format names something else is refused, while the next file has no Format
        // at all and is accepted.
        Assert.Throws<InvalidDataException>(() => Portability.Import(db, Path.Combine(dir, "other.json")));

        File.WriteAllText(Path.Combine(dir, "blank.shorthand"), "{\"Groups\":[{\"Name\":\"  \",\"Enabled\":false,\"Snippets\":[{\"Abbr\":\" ;b \",\"Content\":\"b\"}]}]}");
        // A blank group name becomes Imported, the group's disabled flag is kept and the
        // abbreviation is trimmed.
        Assert.Equal((1, 1, 0), Portability.Import(db, Path.Combine(dir, "blank.shorthand")));
        var group = Assert.Single(db.Groups());
        Assert.Equal(("Imported", false), (group.Name, group.Enabled));
        Assert.Equal(";b", Assert.Single(db.Snippets()).Abbr);

        // ParseCsv drops a byte order mark and blank lines, detects tab or semicolon separators,
        // keeps a separator inside quotes and treats a lone carriage return as a line end.
        Assert.Equal([["a", "b;c"]], Portability.ParseCsv("\uFEFFa\t\"b;c\"\n\n"));
        Assert.Equal([["1", "2", "3"], ["x"]], Portability.ParseCsv("1;2;3\rx"));
    }

    [Fact]
    public void DataSwitchAndFiguresReadAsShown()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A --data with no value after it is accepted without failing; when --data is given twice,
        // the first value wins.
        Paths.Init(["--tray", "--data"]);
        Assert.NotEqual(Path.Combine(dir, "shorthand.db"), Paths.DbFile);
        Paths.Init(["--data", dir, "--data", "elsewhere"]);
        Assert.Equal(Path.Combine(dir, "shorthand.db"), Paths.DbFile);
        Assert.True(Paths.Overridden);

        Assert.Equal("1 snippet", Fmt.Count(1, "snippet", "snippets"));
        Assert.Equal("0 snippets", Fmt.Count(0, "snippet", "snippets"));
        Assert.Equal("45 seconds", Fmt.Duration(45));
        // Durations round to whole minutes: 100 seconds becomes 2 minutes, and 5760 seconds is 96
        // minutes, shown as 1 h 36 min.
        Assert.Equal("2 minutes", Fmt.Duration(100));
        Assert.Equal("1 h 36 min", Fmt.Duration(5760));
        // Day packs the year, month and day into one integer.
        Assert.Equal(20261216, Fmt.Day(new DateTime(2026, 12, 16)));
    }
}
