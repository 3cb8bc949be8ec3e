namespace NorviRia.Data;

using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>Connection factory: every caller gets its own short-lived connection from the pool, PRAGMAs on open, schema migrated on startup.</summary>
internal sealed class Db
{
    private readonly string _connectionString;

    /// <summary>The whole DDL below is the spec: it is applied verbatim at DB creation. From here on, additions only via migrations in Migrate().</summary>
    private const string SchemaV1 = """
        CREATE TABLE IF NOT EXISTS sources (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          name TEXT NOT NULL,
          kind TEXT NOT NULL,
          url TEXT NOT NULL,
          username TEXT,
          password TEXT,
          epg_url TEXT,
          epg_urls_auto TEXT,
          epg_shift INTEGER NOT NULL DEFAULT 0,
          user_agent TEXT,
          output TEXT NOT NULL DEFAULT 'ts',
          enabled INTEGER NOT NULL DEFAULT 1,
          sort INTEGER NOT NULL DEFAULT 0,
          created_at INTEGER NOT NULL,
          refreshed_at INTEGER,
          epg_refreshed_at INTEGER,
          status TEXT,
          status_message TEXT,
          account TEXT,
          counts TEXT
        );
        CREATE TABLE IF NOT EXISTS categories (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          source_id INTEGER NOT NULL,
          kind TEXT NOT NULL,
          ext_id TEXT NOT NULL,
          name TEXT NOT NULL,
          sort INTEGER NOT NULL,
          gen INTEGER NOT NULL,
          UNIQUE (source_id, kind, ext_id)
        );
        CREATE TABLE IF NOT EXISTS channels (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          category_id INTEGER,
          num INTEGER,
          name TEXT NOT NULL,
          logo TEXT,
          epg_key TEXT,
          url TEXT,
          catchup TEXT,
          catchup_days INTEGER NOT NULL DEFAULT 0,
          catchup_source TEXT,
          headers TEXT,
          sort INTEGER NOT NULL,
          gen INTEGER NOT NULL,
          UNIQUE (source_id, ext_id)
        );
        CREATE INDEX IF NOT EXISTS ix_channels_cat ON channels (category_id, sort);
        CREATE INDEX IF NOT EXISTS ix_channels_epg ON channels (epg_key);
        CREATE TABLE IF NOT EXISTS movies (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          category_id INTEGER,
          name TEXT NOT NULL,
          poster TEXT,
          rating REAL,
          year INTEGER,
          added INTEGER,
          container TEXT,
          url TEXT,
          sort INTEGER NOT NULL,
          gen INTEGER NOT NULL,
          UNIQUE (source_id, ext_id)
        );
        CREATE INDEX IF NOT EXISTS ix_movies_cat ON movies (category_id, sort);
        CREATE TABLE IF NOT EXISTS series (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          category_id INTEGER,
          name TEXT NOT NULL,
          poster TEXT,
          rating REAL,
          year INTEGER,
          added INTEGER,
          plot TEXT,
          genre TEXT,
          sort INTEGER NOT NULL,
          gen INTEGER NOT NULL,
          UNIQUE (source_id, ext_id)
        );
        CREATE INDEX IF NOT EXISTS ix_series_cat ON series (category_id, sort);
        CREATE TABLE IF NOT EXISTS episodes (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          series_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          season INTEGER NOT NULL,
          episode INTEGER NOT NULL,
          title TEXT,
          url TEXT,
          sort INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_episodes_series ON episodes (series_id, season, episode);
        CREATE TABLE IF NOT EXISTS info_cache (
          kind TEXT NOT NULL,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          fetched_at INTEGER NOT NULL,
          json TEXT NOT NULL,
          PRIMARY KEY (kind, source_id, ext_id)
        );
        CREATE TABLE IF NOT EXISTS epg_channels (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          epg_key TEXT NOT NULL UNIQUE,
          name TEXT,
          icon TEXT
        );
        CREATE TABLE IF NOT EXISTS programs (
          epg_channel INTEGER NOT NULL,
          start INTEGER NOT NULL,
          stop INTEGER NOT NULL,
          title TEXT NOT NULL,
          subtitle TEXT,
          descr TEXT,
          category TEXT,
          episode TEXT,
          icon TEXT,
          PRIMARY KEY (epg_channel, start)
        ) WITHOUT ROWID;
        CREATE TABLE IF NOT EXISTS favorites (
          kind TEXT NOT NULL,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          sort INTEGER NOT NULL DEFAULT 0,
          added_at INTEGER NOT NULL,
          PRIMARY KEY (kind, source_id, ext_id)
        );
        CREATE TABLE IF NOT EXISTS history (
          kind TEXT NOT NULL,
          source_id INTEGER NOT NULL,
          ext_id TEXT NOT NULL,
          title TEXT,
          image TEXT,
          parent_ext_id TEXT,
          position REAL NOT NULL DEFAULT 0,
          duration REAL NOT NULL DEFAULT 0,
          watched_at INTEGER NOT NULL,
          PRIMARY KEY (kind, source_id, ext_id)
        );
        CREATE INDEX IF NOT EXISTS ix_history_time ON history (kind, watched_at DESC);
        CREATE TABLE IF NOT EXISTS hidden_categories (
          source_id INTEGER NOT NULL,
          kind TEXT NOT NULL,
          ext_id TEXT NOT NULL,
          PRIMARY KEY (source_id, kind, ext_id)
        );
        CREATE TABLE IF NOT EXISTS settings (
          key TEXT PRIMARY KEY,
          value TEXT NOT NULL
        );
        """;

    public Db(string file)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Pooling = true,
            DefaultTimeout = 30
        }.ToString();
        using SqliteConnection conn = Open();
        conn.Exec("PRAGMA journal_mode=WAL;");
        Migrate(conn);
    }

    /// <summary>Each call opens a new connection drawn from the pool and applies the per-connection PRAGMAs (synchronous, temp_store, cache_size).</summary>
    public SqliteConnection Open()
    {
        SqliteConnection conn = new(_connectionString);
        conn.Open();
        conn.Exec("PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-32000;");
        return conn;
    }

    private static void Migrate(SqliteConnection c)
    {
        long version = c.Scalar<long>("PRAGMA user_version");
        if (version < 1)
        {
            using SqlTx tx = new(c);
            c.Exec(SchemaV1);
            c.Exec("PRAGMA user_version = 1;");
            tx.Commit();
            version = 1;
        }
        if (version < 2)
        {
            using SqlTx tx = new(c);
            c.Exec("ALTER TABLE categories ADD COLUMN adult INTEGER NOT NULL DEFAULT 0;");
            c.Exec("PRAGMA user_version = 2;");
            tx.Commit();
        }
        if (version < 3)
        {
            using SqlTx tx = new(c);
            c.Exec("CREATE TABLE IF NOT EXISTS reminders (source_id INTEGER NOT NULL, channel_ext TEXT NOT NULL, start INTEGER NOT NULL, stop INTEGER NOT NULL, title TEXT NOT NULL, created_at INTEGER NOT NULL, PRIMARY KEY (source_id, channel_ext, start));");
            c.Exec("PRAGMA user_version = 3;");
            tx.Commit();
        }
        if (version < 4)
        {
            using SqlTx tx = new(c);
            c.Exec("CREATE TABLE IF NOT EXISTS epg_titles (title TEXT PRIMARY KEY) WITHOUT ROWID;");
            c.Exec("PRAGMA user_version = 4;");
            tx.Commit();
        }
        if (version < 5)
        {
            using SqlTx tx = new(c);
            c.Exec("CREATE TABLE IF NOT EXISTS recordings (id INTEGER PRIMARY KEY AUTOINCREMENT, channel_id INTEGER NOT NULL, title TEXT NOT NULL, channel TEXT NOT NULL, logo TEXT, start INTEGER NOT NULL, stop INTEGER NOT NULL, file TEXT, state TEXT NOT NULL);");
            c.Exec("PRAGMA user_version = 5;");
            tx.Commit();
        }
    }
}

/// <summary>Transaction scope: no nesting, no retries. Commit() ends it; disposing without a commit rolls it back.</summary>
internal sealed class SqlTx : IDisposable
{
    private readonly SqliteConnection _c;
    private bool _done;

    public SqlTx(SqliteConnection c)
    {
        _c = c;
        // BEGIN IMMEDIATE takes the write lock up front (waiting up to the busy timeout) instead of failing mid-transaction when another writer holds it.
        c.Exec("BEGIN IMMEDIATE;");
    }

    public void Commit()
    {
        _c.Exec("COMMIT;");
        _done = true;
    }

    public void Checkpoint()
    {
        _c.Exec("COMMIT; BEGIN IMMEDIATE;");
    }

    public void Dispose()
    {
        if (_done)
            return;
        try
        {
            _c.Exec("ROLLBACK;");
        }
        catch (SqliteException)
        {
        }
    }
}

/// <summary>One-liner helpers on top of SqliteCommand so the SQL layer stays readable without bringing in an ORM.</summary>
internal static class Sql
{
    public static SqliteCommand Cmd(this SqliteConnection c, string sql, params (string P, object? V)[] ps)
    {
        SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string p, object? v) in ps)
            cmd.Parameters.AddWithValue(p, v ?? DBNull.Value);
        return cmd;
    }

    public static int Exec(this SqliteConnection c, string sql, params (string P, object? V)[] ps)
    {
        using SqliteCommand cmd = c.Cmd(sql, ps);
        return cmd.ExecuteNonQuery();
    }

    public static T? Scalar<T>(this SqliteConnection c, string sql, params (string P, object? V)[] ps)
    {
        using SqliteCommand cmd = c.Cmd(sql, ps);
        object? v = cmd.ExecuteScalar();
        if (v is null or DBNull)
            return default;
        Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T?)Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }

    public static List<T> Query<T>(this SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params (string P, object? V)[] ps)
    {
        using SqliteCommand cmd = c.Cmd(sql, ps);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<T> list = [];
        while (r.Read())
            list.Add(map(r));
        return list;
    }

    public static string? S(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    public static long L(this SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);
    public static long? LN(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
    public static int I(this SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt32(i);
    public static double D(this SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);
    public static double? DN(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
    public static bool B(this SqliteDataReader r, int i) => !r.IsDBNull(i) && r.GetInt64(i) != 0;

    /// <summary>Visibility rule: a row's source shows in listings only when it is enabled AND it is the active source (the user's pick); when the active source is disabled or gone, every enabled source shows instead.</summary>
    public static string Shown(string alias) =>
        $"{alias}.enabled = 1 AND {alias}.id = "
        + $"COALESCE((SELECT ap.id FROM sources ap JOIN settings ak "
        + $"ON ak.key = 'activePlaylist' AND ap.id = CAST(ak.value AS INTEGER) WHERE ap.enabled = 1), {alias}.id)";

    /// <summary>LIKE pattern for user search text: backslash, % and _ are escaped so they match literally; the pattern is meant for use with ESCAPE '\'.</summary>
    public static string LikePattern(string q) =>
        "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
}

/// <summary>The same helpers as plain static calls, for files that import them with <c>using static</c> (which brings extension methods in only in extension form).</summary>
internal static class SqlCalls
{
    public static SqliteCommand Cmd(SqliteConnection c, string sql, params (string P, object? V)[] ps) => c.Cmd(sql, ps);
    public static int Exec(SqliteConnection c, string sql, params (string P, object? V)[] ps) => c.Exec(sql, ps);
    public static T? Scalar<T>(SqliteConnection c, string sql, params (string P, object? V)[] ps) => c.Scalar<T>(sql, ps);
    public static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params (string P, object? V)[] ps) => c.Query(sql, map, ps);
    public static string? S(SqliteDataReader r, int i) => r.S(i);
    public static long L(SqliteDataReader r, int i) => r.L(i);
    public static double D(SqliteDataReader r, int i) => r.D(i);
}
