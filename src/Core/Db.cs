/*
 * Stores groups, snippets, per-day usage counters and JSON-serialized state in one SQLite file,
 * and creates the schema on construction. Each method that touches the database takes the one
 * instance lock, opens a fresh pooled connection, runs its SQL and disposes the connection, so
 * calls through one instance never overlap. Exec and Scalar are the shared helpers that bind named
 * parameters. Snippet rows are read through the Columns list and Read, whose column positions must
 * stay aligned. Usage rows are keyed by snippet and day and are removed by hand when their snippet
 * or group is deleted.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Shorthand.Core;

/// <summary>SQLite store for groups, snippets, usage counts and saved state.</summary>
public sealed class Db
{
    /// <summary>
    /// Built once in the constructor; with pooling on, each Open reuses the underlying connections
    /// instead of reopening the file.
    /// </summary>
    readonly string _conn;
    /// <summary>
    /// Guards every database method of this instance; separate Db instances on the same file do not
    /// share it.
    /// </summary>
    readonly object _gate = new();

    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        _conn = new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile, Pooling = true }.ToString();
        using var c = Open();
        // WAL mode is stored in the database file and lets readers run while a writer is active.
        Exec(c, "PRAGMA journal_mode=WAL");
        // Flags are stored as INTEGER 0/1 and enums as their int values. There are no foreign
        // keys, so dependent usage and snippet rows are deleted explicitly.
        Exec(c, """
            CREATE TABLE IF NOT EXISTS groups (
                id INTEGER PRIMARY KEY, name TEXT NOT NULL, sort INTEGER NOT NULL DEFAULT 0,
                enabled INTEGER NOT NULL DEFAULT 1, kind TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS snippets (
                id INTEGER PRIMARY KEY, group_id INTEGER NOT NULL, name TEXT NOT NULL DEFAULT '', abbr TEXT NOT NULL DEFAULT '',
                content TEXT NOT NULL DEFAULT '', rich INTEGER NOT NULL DEFAULT 0, trigger INTEGER NOT NULL DEFAULT 1,
                keep_delim INTEGER NOT NULL DEFAULT 1, case_sensitive INTEGER NOT NULL DEFAULT 0, match_case INTEGER NOT NULL DEFAULT 0,
                literal INTEGER NOT NULL DEFAULT 0, scope INTEGER NOT NULL DEFAULT 0, apps TEXT NOT NULL DEFAULT '',
                enabled INTEGER NOT NULL DEFAULT 1, created INTEGER NOT NULL DEFAULT 0, modified INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS snippets_group ON snippets(group_id);
            CREATE TABLE IF NOT EXISTS usage (
                snippet_id INTEGER NOT NULL, day INTEGER NOT NULL, count INTEGER NOT NULL DEFAULT 0, saved INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (snippet_id, day));
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    SqliteConnection Open() { var c = new SqliteConnection(_conn); c.Open(); return c; }

    static void Exec(SqliteConnection c, string sql, params (string name, object? val)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull so it reaches SQLite as NULL.
        foreach (var (name, val) in args) cmd.Parameters.AddWithValue(name, val ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    static long Scalar(SqliteConnection c, string sql, params (string name, object? val)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, val) in args) cmd.Parameters.AddWithValue(name, val ?? DBNull.Value);
        var o = cmd.ExecuteScalar();
        // Returns 0 when there is no row or the value is NULL; otherwise it widens the integer to
        // long.
        return o is null || o is DBNull ? 0 : Convert.ToInt64(o);
    }

    // -- state -----------------------------------------------------------------
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT value FROM state WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            // Returns null for a missing key; otherwise the stored JSON is deserialized into T.
            return cmd.ExecuteScalar() is string s ? JsonSerializer.Deserialize<T>(s) : null;
        }
    }

    public void SetState<T>(string key, T value)
    {
        lock (_gate)
        {
            using var c = Open();
            // Upsert: a new key is inserted and an existing key has its value replaced; $v is
            // bound once and used in both branches.
            Exec(c, "INSERT INTO state(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v",
                ("$k", key), ("$v", JsonSerializer.Serialize(value)));
        }
    }

    /// <summary>
    /// When nothing is saved, returns defaults with the standard excluded apps, without writing
    /// them until SaveSettings is called.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings { Excluded = new(Defaults.ExcludedApps) };
    public void SaveSettings(Settings s) => SetState("settings", s);

    // -- groups ----------------------------------------------------------------
    public List<Group> Groups()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Rows with the same sort value keep insertion order through id.
            cmd.CommandText = "SELECT id,name,sort,enabled,kind FROM groups ORDER BY sort,id";
            using var r = cmd.ExecuteReader();
            var list = new List<Group>();
            while (r.Read()) list.Add(new Group { Id = r.GetInt64(0), Name = r.GetString(1), Sort = r.GetInt32(2), Enabled = r.GetInt64(3) != 0, Kind = r.GetString(4) });
            return list;
        }
    }

    public Group AddGroup(string name, string kind = "", bool enabled = true)
    {
        lock (_gate)
        {
            using var c = Open();
            // Appends after the highest sort value: an empty table gives COALESCE(NULL,0)+1 = 1,
            // and sorts 1, 2 and 5 give 6.
            var sort = (int)Scalar(c, "SELECT COALESCE(MAX(sort),0)+1 FROM groups");
            Exec(c, "INSERT INTO groups(name,sort,enabled,kind) VALUES($n,$s,$e,$k)",
                ("$n", name), ("$s", sort), ("$e", enabled ? 1 : 0), ("$k", kind));
            // last_insert_rowid is per connection, so it must run on c right after the insert.
            return new Group { Id = Scalar(c, "SELECT last_insert_rowid()"), Name = name, Sort = sort, Enabled = enabled, Kind = kind };
        }
    }

    public void SaveGroup(Group g)
    {
        lock (_gate)
        {
            using var c = Open();
            // Only name, sort and enabled change; kind keeps its creation value, and an unknown id
            // updates nothing.
            Exec(c, "UPDATE groups SET name=$n, sort=$s, enabled=$e WHERE id=$id",
                ("$n", g.Name), ("$s", g.Sort), ("$e", g.Enabled ? 1 : 0), ("$id", g.Id));
        }
    }

    public void DeleteGroup(long id)
    {
        lock (_gate)
        {
            using var c = Open();
            // All three deletes commit together; disposing an uncommitted transaction rolls them
            // back. Usage goes first because its subquery needs the group's snippet rows to still
            // exist.
            using var tx = c.BeginTransaction();
            Exec(c, "DELETE FROM usage WHERE snippet_id IN (SELECT id FROM snippets WHERE group_id=$id)", ("$id", id));
            Exec(c, "DELETE FROM snippets WHERE group_id=$id", ("$id", id));
            Exec(c, "DELETE FROM groups WHERE id=$id", ("$id", id));
            tx.Commit();
        }
    }

    // -- snippets --------------------------------------------------------------
    const string Columns = "id,group_id,name,abbr,content,rich,trigger,keep_delim,case_sensitive,match_case,literal,scope,apps,enabled,created,modified";

    /// <summary>
    /// The ordinals match the order of the fields in Columns.
    /// </summary>
    static Snippet Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), GroupId = r.GetInt64(1), Name = r.GetString(2), Abbr = r.GetString(3), Content = r.GetString(4),
        Rich = r.GetInt64(5) != 0, Trigger = (Trigger)r.GetInt32(6), KeepDelimiter = r.GetInt64(7) != 0,
        CaseSensitive = r.GetInt64(8) != 0, MatchCase = r.GetInt64(9) != 0, Literal = r.GetInt64(10) != 0,
        Scope = (Scope)r.GetInt32(11), Apps = r.GetString(12), Enabled = r.GetInt64(13) != 0,
        Created = r.GetInt64(14), Modified = r.GetInt64(15)
    };

    public List<Snippet> Snippets()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Orders case-insensitively by name, then by abbreviation, with id breaking ties.
            cmd.CommandText = $"SELECT {Columns} FROM snippets ORDER BY name COLLATE NOCASE, abbr COLLATE NOCASE, id";
            using var r = cmd.ExecuteReader();
            var list = new List<Snippet>();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    /// <summary>Snippets eligible to fire: own flag, parent group flag.</summary>
    public List<Snippet> ActiveSnippets()
    {
        // Groups and snippets are read in two separate locked calls. A snippet whose group id
        // matches no enabled group is left out.
        var on = Groups().Where(g => g.Enabled).Select(g => g.Id).ToHashSet();
        return Snippets().Where(s => s.Enabled && on.Contains(s.GroupId)).ToList();
    }

    public void SaveSnippet(Snippet s)
    {
        lock (_gate)
        {
            using var c = Open();
            // One timestamp serves as both created and modified on insert.
            var now = Fmt.Now;
            // $id is kept last so the insert can drop it with args[..^1].
            var args = new[] {
                ("$g", (object?)s.GroupId), ("$n", s.Name), ("$a", s.Abbr), ("$c", s.Content),
                ("$r", s.Rich ? 1 : 0), ("$t", (int)s.Trigger), ("$k", s.KeepDelimiter ? 1 : 0),
                ("$cs", s.CaseSensitive ? 1 : 0), ("$mc", s.MatchCase ? 1 : 0), ("$l", s.Literal ? 1 : 0),
                ("$sc", (int)s.Scope), ("$ap", s.Apps), ("$e", s.Enabled ? 1 : 0), ("$now", now),
                ("$id", s.Id) };
            // An Id of 0 marks a snippet that has not been stored yet.
            if (s.Id == 0)
            {
                Exec(c, """
                    INSERT INTO snippets(group_id,name,abbr,content,rich,trigger,keep_delim,case_sensitive,match_case,literal,scope,apps,enabled,created,modified)
                    VALUES($g,$n,$a,$c,$r,$t,$k,$cs,$mc,$l,$sc,$ap,$e,$now,$now)
                    """, args[..^1]);
                // The new rowid and creation time are written back onto the caller's object.
                s.Id = Scalar(c, "SELECT last_insert_rowid()");
                s.Created = now;
            }
            else
                Exec(c, """
                    UPDATE snippets SET group_id=$g,name=$n,abbr=$a,content=$c,rich=$r,trigger=$t,keep_delim=$k,case_sensitive=$cs,match_case=$mc,
                        literal=$l,scope=$sc,apps=$ap,enabled=$e,modified=$now WHERE id=$id
                    """, args);
            // Modified is refreshed on both paths, while Created is set only on insert.
            s.Modified = now;
        }
    }

    public void DeleteSnippet(long id)
    {
        lock (_gate)
        {
            using var c = Open();
            // Usage rows are removed before the snippet. The two statements run without a
            // transaction.
            Exec(c, "DELETE FROM usage WHERE snippet_id=$id", ("$id", id));
            Exec(c, "DELETE FROM snippets WHERE id=$id", ("$id", id));
        }
    }

    /// <summary>
    /// A negative by undoes uses and scales saved the same way. The MAX calls clamp at zero: a row
    /// with count 1 and saved 30 becomes 0 and 0 after CountUse(id, 30, -1), and stays there after
    /// another call.
    /// </summary>
    public void CountUse(long snippetId, int saved, int by = 1)
    {
        lock (_gate)
        {
            using var c = Open();
            Exec(c, """
                INSERT INTO usage(snippet_id,day,count,saved) VALUES($s,$d,MAX($n,0),MAX($v,0))
                ON CONFLICT(snippet_id,day) DO UPDATE SET count=MAX(count+$n,0), saved=MAX(saved+$v,0)
                """, ("$s", snippetId), ("$d", Fmt.Day(DateTime.Now)), ("$n", by), ("$v", saved * by));
        }
    }

    public UsageTotals Totals(int fromDay)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // COALESCE turns an empty range into zeros instead of NULL.
            cmd.CommandText = "SELECT COALESCE(SUM(count),0), COALESCE(SUM(saved),0) FROM usage WHERE day>=$d";
            cmd.Parameters.AddWithValue("$d", fromDay);
            using var r = cmd.ExecuteReader();
            // An aggregate without GROUP BY always yields exactly one row, so the Read result is
            // not checked.
            r.Read();
            return new(r.GetInt64(0), r.GetInt64(1));
        }
    }

    public List<UsageRow> UsageBySnippet(int fromDay)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // The join drops usage of deleted snippets, and HAVING drops snippets whose counts net
            // to zero. MAX(u.day) gives the last day each snippet was used.
            cmd.CommandText = """
                SELECT s.id, s.name, s.abbr, SUM(u.count), SUM(u.saved), MAX(u.day)
                FROM usage u JOIN snippets s ON s.id=u.snippet_id
                WHERE u.day>=$d GROUP BY s.id HAVING SUM(u.count)>0 ORDER BY SUM(u.count) DESC, s.name COLLATE NOCASE
                """;
            cmd.Parameters.AddWithValue("$d", fromDay);
            using var r = cmd.ExecuteReader();
            var list = new List<UsageRow>();
            while (r.Read()) list.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4), r.GetInt32(5)));
            return list;
        }
    }

    public void ClearUsage()
    {
        // Deletes all usage history; groups, snippets and state are kept.
        lock (_gate) { using var c = Open(); Exec(c, "DELETE FROM usage"); }
    }
}
