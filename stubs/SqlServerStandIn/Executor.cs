// Stand-in for Microsoft SQL Server used only for local runs/tests: runs the translated statements on
// SQLite (one file per database) and turns results into TDS tokens.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string message) : base(message) => Number = number;
}

sealed class Executor : IDisposable
{
    private static readonly object SeedLock = new();
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    private readonly SqliteConnection _db;
    private SqliteTransaction _tx;
    private bool _fmtOnly;
    private string _bulkTable;
    private long _txId;

    public Executor(string dataDir, string database)
    {
        var file = Path.Combine(dataDir, Regex.Replace(database, @"[^\w\-]", "_") + ".db");
        lock (SeedLock)
        {
            bool fresh = !File.Exists(file);
            _db = new SqliteConnection($"Data Source={file}");
            _db.Open();
            if (fresh)
            {
                // Yeni veritabanı: ERP tabloları (L_CAPIFIRM, LG_xxx_CLCARD) ve örnek kayıtlar
                using var cmd = _db.CreateCommand();
                cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
                cmd.ExecuteNonQuery();
            }
        }
        using var wal = _db.CreateCommand();
        wal.CommandText = "PRAGMA journal_mode=WAL";
        wal.ExecuteNonQuery();
    }

    public void Dispose() { _tx?.Dispose(); _db.Dispose(); }

    /// <summary>Bir T-SQL toplu komutunu çalıştırır; sonuç ve DONE belirteçlerini yazar.</summary>
    public void Run(string tsql, Dictionary<string, object> prms, TokenWriter w, bool rpc)
    {
        byte done = rpc ? TokenWriter.DoneInProc : TokenWriter.Done;
        try
        {
            foreach (var n in TSql.Parse(tsql)) Exec(n, prms, w, done);
        }
        catch (Exception ex)
        {
            // The first failing statement ends the whole batch in this stub. SQL Server carries on
            // with the next statement after many statement-level errors, such as a duplicate key.
            var (number, msg) = ex switch
            {
                SqlError e => (e.Number, e.Message),
                SqliteException e when e.SqliteErrorCode == 19 => (2627, "Violation of UNIQUE KEY constraint: " + e.Message),
                SqliteException e when e.Message.Contains("no such table") => (208, "Invalid object name: " + e.Message),
                _ => (50000, ex.Message)
            };
            w.Message(true, number, 16, msg);
            w.DoneToken(rpc ? TokenWriter.DoneProc : TokenWriter.Done, TokenWriter.DoneError, 0, 0);
            return;
        }
        if (rpc) { w.ReturnStatus(0); w.DoneToken(TokenWriter.DoneProc, 0, 0, 0); }
        else w.DoneToken(TokenWriter.Done, 0, 0, 0);
    }

    private void Exec(Node n, Dictionary<string, object> prms, TokenWriter w, byte done)
    {
        switch (n)
        {
            case Block b:
                foreach (var c in b.Body) Exec(c, prms, w, done);
                break;
            case IfStmt f:
                {
                    using var cmd = Command("SELECT CASE WHEN " + TSql.Join(TSql.Translate(f.Cond)) + " THEN 1 ELSE 0 END", prms);
                    var branch = Convert.ToInt64(cmd.ExecuteScalar()) == 1 ? f.Then : f.Else;
                    if (branch != null) Exec(branch, prms, w, done);
                    break;
                }
            case Stmt s:
                ExecStmt(s.Toks, prms, w, done);
                break;
        }
    }

    private void ExecStmt(List<Tok> t, Dictionary<string, object> prms, TokenWriter w, byte done)
    {
        string first = t[0].Upper;
        switch (first)
        {
            case "PRINT":
                // PRINT produces no message in this stub, whereas SQL Server sends the printed
                // text to the client as an informational message.
                return;
            case "SET":
                if (t.Count > 2 && t[1].Is("FMTONLY")) _fmtOnly = t[2].Is("ON");
                return;
            case "EXEC": case "EXECUTE":
                // Any procedure other than the table-collation ones fails with 2812 in this stub,
                // whereas SQL Server runs any procedure that exists.
                if (!t.Any(k => k.Is("sp_tablecollations_100") || k.Is("sp_tablecollations_90")))
                    throw new SqlError(2812, "Could not find stored procedure.");
                TableCollations(Unquote(t.Last(k => k.Kind == TokKind.String).Text), w, done);
                return;
            case "TRUNCATE":
                {
                    var table = Unquote(t[^1].Text);
                    using (var del = Command($"DELETE FROM [{table}]", prms)) del.ExecuteNonQuery();
                    using (var seq = Command("DELETE FROM sqlite_sequence WHERE name = @__t", new() { ["@__t"] = table })) seq.ExecuteNonQuery();
                    w.DoneToken(done, TokenWriter.DoneMore, 0, 0);
                    return;
                }
            case "INSERT" when t.Count > 2 && t[1].Is("BULK"):
                _bulkTable = Unquote(t[2].Text);
                w.DoneToken(done, TokenWriter.DoneMore, 0, 0);
                return;
        }

        var sql = TSql.Translate(t);
        using var command = Command(TSql.Join(sql), prms);
        if (first != "SELECT")
        {
            int count = command.ExecuteNonQuery();
            ushort cmdCode = first switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            bool dml = cmdCode != 0;
            w.DoneToken(done, (ushort)(TokenWriter.DoneMore | (dml ? TokenWriter.DoneCount : 0)), cmdCode, dml ? count : 0);
            return;
        }

        using var r = command.ExecuteReader();
        var schema = r.GetSchemaTable();
        var rows = new List<object[]>();
        if (!_fmtOnly)
            while (r.Read())
            {
                var v = new object[r.FieldCount];
                for (int i = 0; i < v.Length; i++) v[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(v);
            }
        var items = TSql.SelectItems(sql);
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var cols = new List<Column>();
        for (int i = 0; i < r.FieldCount; i++)
        {
            var row = schema.Rows[i];
            string baseTable = row["BaseTableName"] as string, baseCol = row["BaseColumnName"] as string, decl = null;
            bool identity = false;
            if (!string.IsNullOrEmpty(baseTable))
            {
                TableTypes(baseTable, tables).TryGetValue(baseCol, out decl);
                identity = row["IsAutoIncrement"] is true;
            }
            else if (i < items.Count && items.Count == r.FieldCount)
                decl = Hint(items[i], sql, tables);
            cols.Add(MakeColumn(r.GetName(i), decl, identity, rows, i));
        }
        w.ColMetadata(cols);
        foreach (var v in rows) w.Row(cols, v);
        w.DoneToken(done, TokenWriter.DoneMore | TokenWriter.DoneCount, 0xC1, rows.Count);
    }

    /// <summary>İfade sütununun tipi: CAST(... AS tip) ya da içindeki ilk tablo sütununun tipi.</summary>
    private string Hint(List<Tok> item, List<Tok> stmt, Dictionary<string, Dictionary<string, string>> tables)
    {
        string cast = null;
        int d = 0;
        for (int i = 0; i < item.Count; i++)
        {
            if (item[i].Is("(")) d++; else if (item[i].Is(")")) d--;
            else if (d > 0 && item[i].Is("AS") && i + 1 < item.Count && item[i + 1].Kind == TokKind.Word)
                cast = item[i + 1].Text + (i + 3 < item.Count && item[i + 2].Is("(") && item[i + 3].Kind == TokKind.Number ? $"({item[i + 3].Text})" : "");
        }
        if (cast != null) return cast;
        foreach (var k in stmt.Where(k => k.Kind == TokKind.Word).Select(k => Unquote(k.Text)).Distinct())
            if (IsTable(k)) TableTypes(k, tables);
        for (int i = 0; i < item.Count; i++)
        {
            if (item[i].Kind != TokKind.Word || (i + 1 < item.Count && (item[i + 1].Is("(") || item[i + 1].Is(".")))) continue;
            foreach (var tt in tables.Values)
                if (tt.TryGetValue(Unquote(item[i].Text), out var type)) return type;
        }
        return null;
    }

    private bool IsTable(string name)
    {
        using var cmd = Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @__n COLLATE NOCASE", new() { ["@__n"] = name });
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    private Dictionary<string, string> TableTypes(string table, Dictionary<string, Dictionary<string, string>> cache)
    {
        if (cache.TryGetValue(table, out var d)) return d;
        d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, type) in TableInfo(table)) d[name] = type;
        return cache[table] = d;
    }

    private List<(string Name, string Type)> TableInfo(string table)
    {
        var list = new List<(string, string)>();
        using var cmd = Command("SELECT name, type FROM pragma_table_info(@__t)", new() { ["@__t"] = table });
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>Bildirilen tipi TDS tipine çevirir; değerler uymazsa değerlere bakar. Değerleri de dönüştürür.</summary>
    private static Column MakeColumn(string name, string decl, bool identity, List<object[]> rows, int i)
    {
        var c = new Column { Name = name, Identity = identity };
        var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+))?");
        SqlType? type = m.Groups[1].Value.ToUpperInvariant() switch
        {
            "INTEGER" or "BIGINT" => SqlType.BigInt,
            "INT" => SqlType.Int,
            "SMALLINT" => SqlType.SmallInt,
            "TINYINT" => SqlType.TinyInt,
            "BIT" => SqlType.Bit,
            "FLOAT" or "REAL" or "DOUBLE" or "DECIMAL" or "NUMERIC" or "MONEY" => SqlType.Float,
            "DATETIME2" => SqlType.DateTime2,
            "DATETIME" or "SMALLDATETIME" or "DATE" => SqlType.DateTime,
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "TEXT" or "NTEXT" => SqlType.NVarChar,
            _ => null
        };
        if (type == SqlType.NVarChar && int.TryParse(m.Groups[2].Value, out int len) && len <= 4000) c.MaxChars = len;
        var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
        bool fits = type switch
        {
            null => false,
            SqlType.Float => values.All(v => v is long or double),
            SqlType.NVarChar => values.All(v => v is string or long or double),
            SqlType.DateTime or SqlType.DateTime2 => values.All(v => v is string s && TryDate(s, out _)),
            _ => values.All(v => v is long)
        };
        if (!fits)
        {
            c.MaxChars = 4000;
            type = values.Count > 0 && values.All(v => v is long) ? (values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt)
                 : values.Count > 0 && values.All(v => v is long or double) ? SqlType.Float
                 : values.Count == 0 && decl == null ? SqlType.Int : SqlType.NVarChar;
        }
        c.Type = type.Value;
        foreach (var r in rows)
        {
            if (r[i] == null) continue;
            if (c.Type is SqlType.DateTime or SqlType.DateTime2) { TryDate((string)r[i], out var dt); r[i] = dt; }
            else if (c.Type == SqlType.NVarChar)
            {
                r[i] = r[i] is byte[] b ? Convert.ToHexString(b) : Convert.ToString(r[i], CultureInfo.InvariantCulture);
                if (((string)r[i]).Length > c.MaxChars) c.MaxChars = -1;
            }
        }
        return c;
    }

    private static bool TryDate(string s, out DateTime d) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>SqlBulkCopy'nin ilk sorgusundaki sp_tablecollations_100: her sütun için harmanlama.</summary>
    private void TableCollations(string name, TokenWriter w, byte done)
    {
        var table = Unquote(name.Split('.')[^1]);
        var cols = new List<Column>
        {
            new() { Name = "colid", Type = SqlType.Int },
            new() { Name = "name", Type = SqlType.NVarChar, MaxChars = 128 },
            new() { Name = "tds_collation", Type = SqlType.NVarChar, MaxChars = 10 },
            new() { Name = "collation_name", Type = SqlType.NVarChar, MaxChars = 128 }
        };
        var info = TableInfo(table);
        if (info.Count == 0) throw new SqlError(208, $"Invalid object name '{table}'.");
        w.ColMetadata(cols);
        int id = 0;
        foreach (var (col, type) in info)
        {
            bool text = Regex.IsMatch(type, "CHAR|TEXT", RegexOptions.IgnoreCase);
            // tds_collation is always null in this stub, whereas SQL Server fills it for character
            // columns.
            w.Row(cols, new object[] { (long)++id, col, null, text ? TokenWriter.CollationName : null });
        }
        w.DoneToken(done, TokenWriter.DoneMore | TokenWriter.DoneCount, 0xC1, id);
    }

    /// <summary>BULK LOAD iletisi: COLMETADATA + ROW belirteçleri; 'insert bulk' ile bildirilen tabloya eklenir.</summary>
    public void BulkLoad(byte[] data, TokenWriter w)
    {
        var rd = new TdsReader(data);
        int rowsDone = 0;
        try
        {
            if (_bulkTable == null || rd.Byte() != 0x81) throw new SqlError(4860, "Bulk load without 'insert bulk'.");
            int n = rd.U16();
            var names = new List<string>();
            var types = new List<TdsReader.TypeInfo>();
            for (int i = 0; i < n; i++)
            {
                rd.I32(); rd.U16();
                var ti = rd.ReadTypeInfo();
                if (ti.Type is 0x63 or 0x23 or 0x22) { int parts = rd.Byte(); for (int p = 0; p < parts; p++) rd.Unicode(rd.U16()); }
                types.Add(ti);
                names.Add(rd.BVarChar());
            }
            var sql = $"INSERT INTO [{_bulkTable}] ({string.Join(", ", names.Select(x => $"[{x}]"))}) VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
            var own = _tx == null ? _db.BeginTransaction() : null;
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = _tx ?? own;
                cmd.CommandText = sql;
                for (int i = 0; i < n; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, null));
                while (!rd.End)
                {
                    byte tok = rd.Byte();
                    if (tok == 0xFD) break;
                    if (tok != 0xD1) throw new SqlError(4815, $"Unexpected token 0x{tok:X2} in bulk load.");
                    for (int i = 0; i < n; i++) cmd.Parameters[i].Value = ToSqlite(rd.ReadValue(types[i]));
                    cmd.ExecuteNonQuery();
                    rowsDone++;
                }
            }
            own?.Commit();
            own?.Dispose();
        }
        catch (Exception ex)
        {
            w.Message(true, ex is SqlError e ? e.Number : 4815, 16, ex.Message);
            w.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
            return;
        }
        finally { _bulkTable = null; }
        w.DoneToken(TokenWriter.Done, TokenWriter.DoneCount, 0xF0, rowsDone);
    }

    /// <summary>İşlem yöneticisi istekleri (TM_BEGIN_XACT, TM_COMMIT_XACT, TM_ROLLBACK_XACT).</summary>
    public void Transaction(int request, TokenWriter w)
    {
        var id = BitConverter.GetBytes(_txId);
        switch (request)
        {
            case 5:
                _tx = _db.BeginTransaction();
                id = BitConverter.GetBytes(++_txId);
                w.EnvChangeBytes(8, id, Array.Empty<byte>());
                break;
            case 7:
                _tx?.Commit(); _tx?.Dispose(); _tx = null;
                w.EnvChangeBytes(9, Array.Empty<byte>(), id);
                break;
            case 8:
                _tx?.Rollback(); _tx?.Dispose(); _tx = null;
                w.EnvChangeBytes(10, Array.Empty<byte>(), id);
                break;
            default:
                w.Message(true, 3906, 16, "Transaction request not supported.");
                w.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
                return;
        }
        w.DoneToken(TokenWriter.Done, 0, 0, 0);
    }

    private SqliteCommand Command(string sql, Dictionary<string, object> prms)
    {
        var cmd = _db.CreateCommand();
        cmd.Transaction = _tx;
        cmd.CommandText = sql;
        foreach (var p in prms) if (sql.Contains(p.Key, StringComparison.OrdinalIgnoreCase)) cmd.Parameters.AddWithValue(p.Key, ToSqlite(p.Value));
        return cmd;
    }

    /// <summary>Tarihler metin olarak saklanır: sıralama ve karşılaştırma metin üzerinden doğru çalışır.</summary>
    private static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        _ => v
    };

    private static string Unquote(string s) => s.Trim('[', ']', '\'', '"');
}
