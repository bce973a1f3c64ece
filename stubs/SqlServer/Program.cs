// Stand-in for Microsoft SQL Server, which does not run on Debian. It listens on a loopback port and
// speaks the part of the TDS protocol (MS-TDS 7.4) that System.Data.SqlClient uses: prelogin without
// encryption, login7 (any user and password are accepted), SQL batches, RPC calls of sp_executesql,
// and the bulk load of SqlBulkCopy. The SQL itself runs in SQLite, on the database file given at
// start; SqlTranslator rewrites what SQLite can't read.
//
// Usage: SqlServer --db FILE [--port 14330] [--init FILE.sql ...]
// An --init file is run at start, its batches split on lines that hold only GO.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string dbPath = "sqlserver.db";
        int port = 14330;
        var initFiles = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--db": dbPath = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--init": initFiles.Add(args[i + 1]); break;
                default: throw new ArgumentException($"Unknown option {args[i]}");
            }
        }

        var database = new Database(dbPath);
        foreach (var file in initFiles)
        {
            foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                    database.Execute(batch, new Dictionary<string, object?>());
            }
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, database {dbPath}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, database).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One result of a statement: columns with rows, or only a count of affected rows.</summary>
public sealed record StatementResult(List<Column>? Columns, List<object?[]>? Rows, int RecordsAffected);

/// <summary>A result column with its TDS type.</summary>
public sealed record Column(string Name, SqlType Type, byte Scale = 0);

public enum SqlType { Int, BigInt, Bit, Float, Decimal, DateTime2, NVarChar, NVarCharMax, VarBinary, VarBinaryMax }

/// <summary>The SQLite database behind the stand-in; one connection, one statement at a time.</summary>
public sealed class Database
{
    private readonly SqliteConnection _connection;
    private readonly object _lock = new();

    public Database(string path)
    {
        _connection = new SqliteConnection($"Data Source={path}");
        _connection.Open();
    }

    public List<StatementResult> Execute(string sql, Dictionary<string, object?> parameters)
    {
        lock (_lock)
        {
            var results = new List<StatementResult>();
            var translated = SqlTranslator.Translate(sql);
            if (string.IsNullOrWhiteSpace(translated))
                return results;

            using var command = _connection.CreateCommand();
            command.CommandText = translated;
            foreach (var (name, value) in parameters)
            {
                if (Regex.IsMatch(translated, Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }

            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var rows = new List<object?[]>();
                var typeNames = new string[reader.FieldCount];
                while (reader.Read())
                {
                    var row = new object?[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (rows.Count == 0)
                        for (int i = 0; i < row.Length; i++) typeNames[i] = reader.GetDataTypeName(i);
                    rows.Add(row);
                }
                var columns = new List<Column>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var typeName = typeNames[i] ?? TryTypeName(reader, i);
                    columns.Add(ColumnFor(reader.GetName(i), typeName, rows.Select(r => r[i]).Where(v => v != null).ToList()!));
                }
                results.Add(new StatementResult(columns, rows, -1));
            } while (reader.NextResult());

            if (reader.RecordsAffected >= 0)
                results.Add(new StatementResult(null, null, reader.RecordsAffected));
            return results;
        }
    }

    /// <summary>Columns of a table with the types their declarations give, for the bulk load.</summary>
    public List<Column> TableColumns(string table)
    {
        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = $"SELECT name, type FROM pragma_table_info(@table) ORDER BY cid";
            command.Parameters.AddWithValue("@table", table);
            using var reader = command.ExecuteReader();
            var columns = new List<Column>();
            while (reader.Read())
                columns.Add(ColumnFor(reader.GetString(0), reader.GetString(1), new List<object>()));
            if (columns.Count == 0)
                throw new SqliteException($"Invalid object name '{table}'.", 1);
            return columns;
        }
    }

    private static string TryTypeName(SqliteDataReader reader, int ordinal)
    {
        try { return reader.GetDataTypeName(ordinal); }
        catch (Exception) { return "TEXT"; }
    }

    /// <summary>
    /// The declared type gives the column's type, and a declared DECIMAL(p,s) its scale; where
    /// SQLite knows none (an expression), the values decide. Integers that don't fit an int make a
    /// bigint.
    /// </summary>
    private static Column ColumnFor(string name, string typeName, List<object> values)
    {
        var t = typeName.ToUpperInvariant();
        int paren = t.IndexOf('(');
        bool max = t.Contains("MAX");
        var declaredScale = Regex.Match(t, @",\s*(\d+)\s*\)");
        if (paren >= 0) t = t[..paren];
        SqlType type;
        if (t.Contains("BIGINT")) type = SqlType.BigInt;
        else if (t.Contains("INT")) type = SqlType.Int;
        else if (t == "BIT" || t == "BOOLEAN") type = SqlType.Bit;
        else if (t.Contains("DATE") || t.Contains("TIME")) type = SqlType.DateTime2;
        else if (t.Contains("DEC") || t.Contains("NUMERIC") || t.Contains("MONEY")) type = SqlType.Decimal;
        else if (t.Contains("REAL") || t.Contains("FLOA") || t.Contains("DOUB")) type = SqlType.Float;
        else if (t.Contains("BINARY") || t.Contains("IMAGE") || (t == "BLOB" && values.All(v => v is byte[]))) type = max ? SqlType.VarBinaryMax : SqlType.VarBinary;
        else type = max ? SqlType.NVarCharMax : SqlType.NVarChar;

        if (type == SqlType.Int && values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)))
            type = SqlType.BigInt;
        if (type == SqlType.NVarChar && values.Any(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!.Length > 4000))
            type = SqlType.NVarCharMax;
        if (type == SqlType.VarBinary && values.Any(v => v is byte[] b && b.Length > 8000))
            type = SqlType.VarBinaryMax;
        byte scale = 0;
        if (type == SqlType.Decimal)
            scale = declaredScale.Success ? byte.Parse(declaredScale.Groups[1].Value)
                : values.Select(v => (byte)Values.ToDecimal(v).Scale).DefaultIfEmpty((byte)2).Max();
        return new Column(name, type, scale);
    }
}

/// <summary>Rewrites the T-SQL the library sends into SQL that SQLite reads.</summary>
public static class SqlTranslator
{
    private const string Part = @"(?:\[[^\]]+\]|[A-Za-z_][\w$#]*)";
    private static readonly Regex ThreePartName = new($@"(?:(?=\[)|(?<![\w\[.$#]))({Part})[ \t]*\.[ \t]*({Part})?[ \t]*\.[ \t]*({Part})");
    private static readonly Regex SessionSet = new(
        @"\bSET\s+(NOCOUNT|FMTONLY|NO_BROWSETABLE|XACT_ABORT|ANSI_\w+|QUOTED_IDENTIFIER|ARITHABORT|CONCAT_NULL_YIELDS_NULL|IMPLICIT_TRANSACTIONS|NUMERIC_ROUNDABORT|DATEFORMAT|DATEFIRST|LANGUAGE|TEXTSIZE|LOCK_TIMEOUT|DEADLOCK_PRIORITY|ROWCOUNT|TRANSACTION\s+ISOLATION\s+LEVEL)\b[^;\r\n]*",
        RegexOptions.IgnoreCase);
    private static readonly Regex Top = new(@"\bSELECT\s+TOP\s*(?:\(\s*(@\w+|\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase);
    private static readonly Regex Output = new(@"(?<!\[)\bOUTPUT\s+(.+?)(?=\s+WHERE\b|\s*;?\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Identity = new(@"\b(?:BIG)?INT\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?", RegexOptions.IgnoreCase);

    /// <summary>
    /// Three-part names [Db].[Schema].[Table] become one SQLite name [Db.Schema.Table]; SELECT TOP
    /// (n) becomes LIMIT n; session SET statements, GO and the N before string literals are
    /// dropped; IDENTITY columns become SQLite's auto-increment key; (MAX) sizes are dropped; an
    /// OUTPUT of INSERTED values becomes RETURNING.
    /// String literals are left as they are.
    /// </summary>
    public static string Translate(string sql)
    {
        var parts = Regex.Split(sql, @"('(?:[^']|'')*')");
        var output = new StringBuilder();
        string? limit = null, returning = null;
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (i % 2 == 1)
            {
                output.Append(part);
                continue;
            }
            if (i + 1 < parts.Length && part.EndsWith("N", StringComparison.Ordinal) && (part.Length == 1 || !char.IsLetterOrDigit(part[^2])))
                part = part[..^1];
            part = SessionSet.Replace(part, "");
            part = ThreePartName.Replace(part, m => "[" + string.Join(".", new[] { m.Groups[1], m.Groups[2], m.Groups[3] }
                .Select(g => g.Value.Trim('[', ']')).Where(v => v.Length > 0)) + "]");
            part = Top.Replace(part, m => { limit = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value; return "SELECT"; });
            part = Output.Replace(part, m => { returning = Regex.Replace(m.Groups[1].Value, @"\bINSERTED\.", "", RegexOptions.IgnoreCase); return ""; });
            part = Identity.Replace(part, "INTEGER PRIMARY KEY AUTOINCREMENT");
            part = Regex.Replace(part, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
            part = Regex.Replace(part, @"\b(GETDATE|SYSDATETIME)\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
            part = Regex.Replace(part, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            part = Regex.Replace(part, @"\bLEN\s*\(", "LENGTH(", RegexOptions.IgnoreCase);
            output.Append(part);
        }
        var text = output.ToString().Trim();
        if (limit != null)
            text = text.TrimEnd(';', ' ', '\r', '\n', '\t') + " LIMIT " + limit;
        if (returning != null)
            text = text.TrimEnd(';', ' ', '\r', '\n', '\t') + " RETURNING " + returning;
        return text.Trim(';', ' ', '\r', '\n', '\t').Length == 0 ? "" : text;
    }
}
