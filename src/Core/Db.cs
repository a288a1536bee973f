/*
 * Keeps the app's user state in one SQLite file through a single connection that Db opens and
 * guards with one lock, so calls from different threads take turns. A key-value table holds JSON
 * values such as Settings and plain-text lifetime counters, while presets, history and the
 * Continue journal each have their own table. The constructor creates the tables and seeds the
 * built-in presets once, so it runs before any other call. Reads return the plain Preset,
 * HistoryRow and JournalRow classes.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Squeeze.Core;

/// <summary>
/// Stored whole as one JSON value under the state key "settings"; any property missing from the
/// saved JSON keeps the initializer default shown here.
/// </summary>
public sealed class Settings
{
    public string Theme { get; set; } = "system";
    public bool IncludeSubfolders { get; set; }
    public string Recipe { get; set; } = "";
    public string PresetName { get; set; } = "";
    public bool PresetEdited { get; set; }
    public string LastOutputFolder { get; set; } = "";
    public List<double> SizePresets { get; set; } = [9, 25, 50, 100, 200];
    public bool SoundWhenDone { get; set; }
    public bool ToastWhenDone { get; set; }
    public bool UseEverything { get; set; }
    public double SampleSeconds { get; set; } = 10;
    public bool AdvancedOpen { get; set; }
}

/// <summary>
/// Mirrors one presets row, with Recipe as the stored JSON text; the table's sort column is not
/// carried.
/// </summary>
public sealed class Preset
{
    public long Id;
    public string Name = "";
    public string About = "";
    public string Recipe = "";
    public bool BuiltIn;
    public bool Pinned;
}

public sealed class HistoryRow
{
    public long Id;
    public long Ts;
    public string Name = "";
    public string Path = "";
    public string Output = "";
    public long BytesBefore;
    public long BytesAfter;
    /// <summary>
    /// Counts only rows whose verdict text is Done, and never goes negative: before 100 and after
    /// 120 gives 0, not -20.
    /// </summary>
    public long Saved => Verdict == "Done" ? Math.Max(0, BytesBefore - BytesAfter) : 0;
    public double Seconds;
    public string Recipe = "";
    public string Edits = "";
    public string Label = "";
    public string Verdict = "";
}

/// <summary>
/// One journal row; Part stays empty until JournalStart sets one for the path.
/// </summary>
public sealed class JournalRow
{
    public string Path = "";
    public string Recipe = "";
    public string Edits = "";
    public bool Own;
    public string Part = "";
}

/// <summary>
/// User state in SQLite: GUI settings, the preset library (recipes stored as name + JSON),
/// the Continue journal, and history.
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// Every command runs while this lock is held, and readers are drained before it is released.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // A 5000 ms busy timeout makes a locked database wait instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS lets this run on every start without touching existing tables; COLLATE
        // NOCASE makes preset names and journal paths unique regardless of case.
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS presets (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, about TEXT NOT NULL DEFAULT '',
                recipe TEXT NOT NULL, builtin INTEGER NOT NULL DEFAULT 0, pinned INTEGER NOT NULL DEFAULT 0, sort INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, name TEXT NOT NULL, path TEXT NOT NULL, out_path TEXT NOT NULL,
                bytes_before INTEGER NOT NULL, bytes_after INTEGER NOT NULL, seconds REAL NOT NULL, recipe TEXT NOT NULL, edits TEXT NOT NULL, label TEXT NOT NULL, verdict TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS journal (path TEXT PRIMARY KEY COLLATE NOCASE, recipe TEXT NOT NULL, edits TEXT NOT NULL, own INTEGER NOT NULL, part TEXT NOT NULL DEFAULT '');
            """);
        // Seeding happens only once, marked by the presets-seeded key, so built-ins deleted or
        // renamed later are not restored; n++ gives them sort 0, 1, 2 in StarterPresets order.
        if (GetState<string>("presets-seeded") == null)
        {
            var n = 0;
            foreach (var (name, about, recipe) in StarterPresets.All()) SavePreset(name, recipe.Save(), about, builtIn: true, sort: n++);
            SetState("presets-seeded", "1");
        }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Builds a command without locking, so callers must already hold _gate; a null argument is
    /// bound as DBNull, which SQL sees as NULL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts the value as JSON text, so even a string is stored with its surrounding quotes.
    /// </summary>
    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null both for a missing key and for text that fails to deserialize as T, so callers
    /// cannot tell the two apart; deserializing runs after the lock is released.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? v;
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            v = c.ExecuteScalar() as string;
            if (v == null) return null;
        }
        try { return JsonSerializer.Deserialize<T>(v); }
        catch { return null; }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // presets

    public List<Preset> Presets()
    {
        var list = new List<Preset>();
        lock (_gate)
        {
            // Built-ins come first, then rows by sort value, then by name ignoring case; user
            // presets default to sort 1000.
            using var c = Cmd("SELECT id, name, about, recipe, builtin, pinned FROM presets ORDER BY builtin DESC, sort, name COLLATE NOCASE");
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new Preset { Id = r.GetInt64(0), Name = r.GetString(1), About = r.GetString(2),
                    Recipe = r.GetString(3), BuiltIn = r.GetInt64(4) != 0, Pinned = r.GetInt64(5) != 0 });
        }
        return list;
    }

    /// <summary>
    /// Loads the full list and matches the trimmed name with OrdinalIgnoreCase, trimming as
    /// SavePreset does; returns null when nothing matches.
    /// </summary>
    public Preset? Preset(string name) => Presets().FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Pass <paramref name="about"/> null to keep the existing note.</summary>
    public void SavePreset(string name, string recipe, string? about = null, bool builtIn = false, int sort = 1000) =>
        Exec("""
            INSERT INTO presets (name, about, recipe, builtin, sort) VALUES (@n, @a, @r, @b, @s)
            ON CONFLICT(name) DO UPDATE SET recipe = excluded.recipe, about = CASE WHEN @keep = 1 THEN about ELSE excluded.about END
            """, ("@n", name.Trim()), ("@a", about ?? ""), ("@r", recipe), ("@b", builtIn ? 1 : 0), ("@s", sort), ("@keep", about == null ? 1 : 0));

    public void PinPreset(long id, bool pinned) =>
        Exec("UPDATE presets SET pinned = @p WHERE id = @i", ("@p", pinned ? 1 : 0), ("@i", id));

    /// <summary>
    /// Trims as SavePreset does; a name another preset already uses, compared case-insensitively,
    /// breaks the UNIQUE constraint and the update throws.
    /// </summary>
    public void RenamePreset(long id, string name) => Exec("UPDATE presets SET name = @n WHERE id = @i", ("@n", name.Trim()), ("@i", id));

    /// <summary>
    /// Built-in rows can be deleted too, and they do not come back because presets-seeded stays
    /// set.
    /// </summary>
    public void DeletePreset(long id) => Exec("DELETE FROM presets WHERE id = @i", ("@i", id));

    // history (+ the lifetime saved counter)

    /// <summary>Records that <paramref name="r"/> ran with <paramref name="recipe"/> and, when it is done, adds the saved
    /// space and the video to the lifetime counters; returns the new history row's id.</summary>
    public long AddHistory(ItemResult r, Recipe recipe, string label)
    {
        // The insert and both counter updates run under one lock, so no other call on this Db runs
        // between them.
        lock (_gate)
        {
            // The trailing SELECT makes ExecuteScalar return the new row's id.
            using var c = Cmd("""
                INSERT INTO history (ts, name, path, out_path, bytes_before, bytes_after, seconds, recipe, edits, label, verdict)
                VALUES (@ts, @n, @p, @o, @b, @a, @s, @r, @e, @l, @v); SELECT last_insert_rowid();
                """,
                ("@ts", Fmt.Now), ("@n", r.Item.Name), ("@p", r.Item.Path), ("@o", r.Output), ("@b", r.Before),
                ("@a", r.After), ("@s", r.Took.TotalSeconds), ("@r", recipe.Save()), ("@e", r.Item.Edits.Save()),
                ("@l", label), ("@v", r.Verdict.ToString()));
            var id = (long)c.ExecuteScalar()!;
            // Only Done runs change the lifetime counters; other verdicts are recorded in history
            // alone.
            if (r.Verdict == Verdict.Done)
            {
                // Counters are plain number text, not JSON, and are added to in SQL: a stored 500
                // plus a saving of 200 becomes 700, and a negative saving adds 0.
                using var s = Cmd("""
                    INSERT INTO state (key, value) VALUES ('lifetime-saved', @v)
                    ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + @v AS TEXT)
                    """, ("@v", Math.Max(0, r.Saved).ToString()));
                s.ExecuteNonQuery();
                using var v = Cmd("""
                    INSERT INTO state (key, value) VALUES ('lifetime-videos', '1')
                    ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT)
                    """);
                v.ExecuteNonQuery();
            }
            return id;
        }
    }

    /// <summary>
    /// Strips quotes so a value written as JSON text also parses; a missing or non-numeric value
    /// reads as 0.
    /// </summary>
    private long Counter(string key)
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            var v = c.ExecuteScalar() as string;
            return v != null && long.TryParse(v.Trim('"'), out var n) ? n : 0;
        }
    }

    public long LifetimeSaved => Counter("lifetime-saved");
    public long LifetimeVideos => Counter("lifetime-videos");

    public List<HistoryRow> History(int limit = 1000)
    {
        var list = new List<HistoryRow>();
        lock (_gate)
        {
            using var c = Cmd("SELECT id, ts, name, path, out_path, bytes_before, bytes_after, seconds, recipe, edits, label, verdict FROM history ORDER BY id DESC LIMIT @l", ("@l", limit));
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new HistoryRow
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), Name = r.GetString(2), Path = r.GetString(3), Output = r.GetString(4),
                    BytesBefore = r.GetInt64(5), BytesAfter = r.GetInt64(6), Seconds = r.GetDouble(7),
                    Recipe = r.GetString(8), Edits = r.GetString(9), Label = r.GetString(10), Verdict = r.GetString(11),
                });
        }
        return list;
    }

    /// <summary>Removes one history row (not the file it produced).</summary>
    public void DeleteHistory(long id) => Exec("DELETE FROM history WHERE id = @i", ("@i", id));

    /// <summary>The folder of the newest still-existing output, or null when there is none.</summary>
    public string? LastOutputFolder() => History(50)
        .Where(h => h.Output.Length > 0).Select(h => Path.GetDirectoryName(h.Output) ?? "")
        .FirstOrDefault(f => f.Length > 0 && Directory.Exists(f));

    // what Continue picks up from

    /// <summary>Records a run's item list; everything not yet Done becomes the Continue list.</summary>
    public void JournalBegin(IEnumerable<(string Path, string Recipe, string Edits, bool Own)> items)
    {
        // The delete and all inserts share one transaction, so the journal is replaced as a whole;
        // if a step throws before Commit, disposing the transaction rolls it back.
        lock (_gate)
        {
            using var t = _c.BeginTransaction();
            // Each command gets the transaction explicitly, because Microsoft.Data.Sqlite will not
            // run a command on a connection with a pending transaction unless that transaction is
            // set.
            using (var d = Cmd("DELETE FROM journal")) { d.Transaction = t; d.ExecuteNonQuery(); }
            foreach (var (path, recipe, edits, own) in items)
            {
                // When a path repeats, compared case-insensitively, only the later item is kept.
                using var c = Cmd("INSERT OR REPLACE INTO journal (path, recipe, edits, own, part) VALUES (@p, @r, @e, @o, '')",
                    ("@p", path), ("@r", recipe), ("@e", edits), ("@o", own ? 1 : 0));
                c.Transaction = t;
                c.ExecuteNonQuery();
            }
            t.Commit();
        }
    }

    /// <summary>
    /// A path not yet in the journal gets a row with empty recipe and edits and Own false; for an
    /// existing row only part changes.
    /// </summary>
    public void JournalStart(string path, string part) =>
        Exec("INSERT INTO journal (path, recipe, edits, own, part) VALUES (@p, '', '', 0, @f) " +
             "ON CONFLICT(path) DO UPDATE SET part = excluded.part", ("@p", path), ("@f", part));

    /// <summary>Removes a finished item from the Continue list.</summary>
    public void JournalDone(string path) => Exec("DELETE FROM journal WHERE path = @p", ("@p", path));

    /// <summary>Empties the Continue list.</summary>
    public void JournalClear() => Exec("DELETE FROM journal");

    /// <summary>
    /// Returns rows in rowid order; rows created only by JournalStart have empty Recipe and Edits.
    /// </summary>
    public List<JournalRow> Journal()
    {
        var list = new List<JournalRow>();
        lock (_gate)
        {
            using var c = Cmd("SELECT path, recipe, edits, own, part FROM journal ORDER BY rowid");
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new JournalRow { Path = r.GetString(0), Recipe = r.GetString(1), Edits = r.GetString(2),
                    Own = r.GetInt64(3) != 0, Part = r.GetString(4) });
        }
        return list;
    }
}
