using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>A Db of its own in a temporary folder, seeded as on a first start.</summary>
static class Seeded
{
    public static Db NewDb(bool seed = true)
    {
        var db = new Db(Path.Combine(Directory.CreateTempSubdirectory("shorthand").FullName, "shorthand.db"));
        if (seed) Defaults.Seed(db);
        return db;
    }

    public static Snippet ByAbbr(this Db db, string abbr) => db.Snippets().Single(s => s.Abbr == abbr);

    /// <summary>The snippet's plain text as the engine would deliver it, looked up as the program does.</summary>
    public static string Plain(Rendered r) => string.Concat(r.Segments.Select(s => s switch
    {
        TextSeg t => t.Text,
        RichSeg rs => rs.Doc.ToPlain(),
        _ => "",
    }));
}
