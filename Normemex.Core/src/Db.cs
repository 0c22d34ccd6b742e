/*
 * Wraps one SQLite connection so callers write SQL with '?' placeholders and plain .NET values.
 * Every query path runs through Number to rename placeholders and ToDb to convert values, then
 * attaches the current Transaction. Query, Strings and Longs read all rows into memory, while
 * Cursor streams them lazily. Statement compiles one command up front and rebinds its parameters
 * on each call. Whatever Transaction is set when a command is built is the one it runs in.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace Normemex.Core;

/// <summary>Thin wrapper over a SQLite connection. Queries use '?' placeholders (converted to named
/// parameters) so call sites stay readable and values are always passed as parameters.</summary>
public sealed class Db
{
    public SqliteConnection Connection { get; }
    /// <summary>
    /// Read each time a command or Statement is created, so it must be set before building the
    /// commands meant to run inside it.
    /// </summary>
    internal SqliteTransaction? Transaction { get; set; }

    internal Db(SqliteConnection connection) => Connection = connection;

    /// <summary>Converts '?' placeholders into positional names and counts them.</summary>
    internal static (string Sql, int Count) Number(string sql)
    {
        // Rewrites '?' outside quotes as @p0, @p1 and so on. For example, "SELECT ? WHERE a = '?'
        // AND b = ?" becomes "SELECT @p0 WHERE a = '?' AND b = @p1" with a count of 2.
        var b = new StringBuilder(sql.Length + 16);
        int n = 0;
        char quote = '\0';
        foreach (var c in sql)
        {
            // Inside a quoted run everything is copied unchanged until the same quote character
            // appears again. A doubled '' closes the run and reopens it at once, so escaped quotes
            // are handled too.
            if (quote != '\0') { b.Append(c); if (c == quote) quote = '\0'; continue; }
            if (c is '\'' or '"') { quote = c; b.Append(c); continue; }
            if (c == '?') b.Append("@p").Append(n++);
            else b.Append(c);
        }
        return (b.ToString(), n);
    }

    /// <summary>
    /// Booleans are stored as 1 or 0. A DateTime becomes Unix seconds as a double with a
    /// millisecond fraction, where a Utc kind is taken as UTC and any other kind as local time.
    /// </summary>
    private static object ToDb(object? v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => (double)new DateTimeOffset(d).ToUnixTimeMilliseconds() / 1000,
        _ => v,
    };

    private SqliteCommand Command(string sql, object?[] args)
    {
        var (text, named) = Number(sql);
        // A wrong argument count fails here, before any SQL runs, and the message includes the
        // original SQL.
        if (named != args.Length) throw new ArgumentException($"SQL has {named} placeholders, {args.Length} values given: {sql}");
        var cmd = Connection.CreateCommand();
        cmd.CommandText = text;
        cmd.Transaction = Transaction;
        for (int i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
        return cmd;
    }

    public int Execute(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the text as-is, with no placeholder rewriting and no parameters, so a '?' in it is left
    /// for SQLite to interpret.
    /// </summary>
    public void ExecuteScript(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = Transaction;
        cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public long? Long(string sql, params object?[] args)
        => Scalar(sql, args) is { } v ? Convert.ToInt64(v) : null;

    /// <summary>
    /// A NULL result or an empty result set gives 0.
    /// </summary>
    public int Int(string sql, params object?[] args) => (int)(Long(sql, args) ?? 0);

    public string? Str(string sql, params object?[] args)
        => Scalar(sql, args) is { } v ? Convert.ToString(v) : null;

    public List<Row> Query(string sql, params object?[] args)
    {
        var rows = new List<Row>();
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(ReadRow(r));
        return rows;
    }

    public Row? QueryOne(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadRow(r) : null;
    }

    public List<string> Strings(string sql, params object?[] args)
    {
        var list = new List<string>();
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
        return list;
    }

    public List<long> Longs(string sql, params object?[] args)
    {
        var list = new List<long>();
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetInt64(0));
        return list;
    }

    /// <summary>Streams rows from a live reader — for large results. Enumerate once.</summary>
    public IEnumerable<Row> Cursor(string sql, params object?[] args)
    {
        // Nothing runs until enumeration starts, because this is an iterator. The command and
        // reader stay open until the loop finishes or the enumerator is disposed.
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read()) yield return ReadRow(r);
    }

    private static Row ReadRow(SqliteDataReader r)
    {
        var dict = new Dictionary<string, object?>(r.FieldCount, StringComparer.Ordinal);
        for (int i = 0; i < r.FieldCount; i++)
            dict[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
        return new Row(dict);
    }

    /// <summary>A reusable compiled statement for hot loops.</summary>
    public Statement Prepare(string sql) => new(this, sql);

    public sealed class Statement : IDisposable
    {
        private readonly SqliteCommand _cmd;
        private readonly int _count;

        internal Statement(Db db, string sql)
        {
            var (text, count) = Number(sql);
            _count = count;
            _cmd = db.Connection.CreateCommand();
            _cmd.CommandText = text;
            // The transaction is captured now, so a Statement made before a transaction is set
            // will not run inside that transaction.
            _cmd.Transaction = db.Transaction;
            // Parameters are added in @p0, @p1 order, so Bind can assign values by index.
            for (int i = 0; i < count; i++) _cmd.Parameters.Add(new SqliteParameter("@p" + i, null));
            _cmd.Prepare();
        }

        private void Bind(object?[] args)
        {
            if (args.Length != _count) throw new ArgumentException($"statement takes {_count} values, {args.Length} given");
            for (int i = 0; i < args.Length; i++) _cmd.Parameters[i].Value = ToDb(args[i]);
        }

        public int Execute(params object?[] args)
        { Bind(args); return _cmd.ExecuteNonQuery(); }

        public object? Scalar(params object?[] args)
        { Bind(args); var v = _cmd.ExecuteScalar(); return v is DBNull ? null : v; }

        public Row? QueryOne(params object?[] args)
        {
            Bind(args);
            using var r = _cmd.ExecuteReader();
            return r.Read() ? ReadRow(r) : null;
        }

        public void Dispose() => _cmd.Dispose();
    }

    /// <summary>
    /// Both values are read through the same connection, so they reflect the last statement run on
    /// it.
    /// </summary>
    public long LastInsertedRowId => (long)(Scalar("SELECT last_insert_rowid()") ?? 0L);
    public int ChangesCount => (int)(Long("SELECT changes()") ?? 0);
}
