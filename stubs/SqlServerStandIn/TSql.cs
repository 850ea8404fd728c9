// Stand-in for Microsoft SQL Server used only for local runs/tests: splits T-SQL batches (IF/ELSE,
// BEGIN/END) and rewrites the T-SQL the project sends into SQLite SQL.
using System.Text;

namespace SqlServerStandIn;

enum TokKind { Word, String, Number, Var, SysVar, Punct, Raw }

readonly record struct Tok(TokKind Kind, string Text)
{
    public string Upper => Kind == TokKind.Word ? Text.ToUpperInvariant() : Text;
    public bool Is(string s) => (Kind == TokKind.Word || Kind == TokKind.Punct) && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
    public override string ToString() => Text;
}

abstract class Node { }
sealed class Stmt : Node { public List<Tok> Toks = new(); }
sealed class IfStmt : Node { public List<Tok> Cond = new(); public Node Then, Else; }
sealed class Block : Node { public List<Node> Body = new(); }

static class TSql
{
    private static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "IF", "ELSE", "BEGIN", "END",
        "PRINT", "SET", "EXEC", "EXECUTE", "TRUNCATE", "DECLARE"
    };

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                if (c != '\'') i++;
                int st = i++;
                while (i < s.Length) { if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') i += 2; else break; } else i++; }
                i++;
                list.Add(new Tok(TokKind.String, s.Substring(st, Math.Min(i, s.Length) - st)));
                continue;
            }
            if (c == '[') { int e = s.IndexOf(']', i); e = e < 0 ? s.Length - 1 : e; list.Add(new Tok(TokKind.Word, s.Substring(i, e - i + 1))); i = e + 1; continue; }
            if (c == '@')
            {
                int st = i; i++;
                bool sys = i < s.Length && s[i] == '@';
                if (sys) i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                list.Add(new Tok(sys ? TokKind.SysVar : TokKind.Var, s.Substring(st, i - st)));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#')
            {
                int st = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                list.Add(new Tok(TokKind.Word, s.Substring(st, i - st)));
                continue;
            }
            if (char.IsDigit(c))
            {
                int st = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok(TokKind.Number, s.Substring(st, i - st)));
                continue;
            }
            if (i + 1 < s.Length && (s.Substring(i, 2) is "!=" or "<>" or "<=" or ">=" or "||"))
            {
                list.Add(new Tok(TokKind.Punct, s.Substring(i, 2))); i += 2; continue;
            }
            list.Add(new Tok(TokKind.Punct, c.ToString()));
            i++;
        }
        return list;
    }

    /// <summary>Toplu komutu deyimlere ayırır; IF/ELSE ve BEGIN/END bloklarını ağaç yapar.</summary>
    public static List<Node> Parse(string batch)
    {
        var t = Tokenize(batch);
        int i = 0;
        var nodes = new List<Node>();
        while (true)
        {
            while (i < t.Count && t[i].Is(";")) i++;
            if (i >= t.Count) break;
            nodes.Add(ParseOne(t, ref i));
        }
        return nodes;
    }

    private static Node ParseOne(List<Tok> t, ref int i)
    {
        if (t[i].Is("IF"))
        {
            var n = new IfStmt();
            i++;
            int depth = 0;
            while (i < t.Count && !(depth == 0 && n.Cond.Count > 0 && t[i].Kind == TokKind.Word && Starts.Contains(t[i].Text)))
            {
                if (t[i].Is("(")) depth++; else if (t[i].Is(")")) depth--;
                n.Cond.Add(t[i++]);
            }
            n.Then = ParseOne(t, ref i);
            while (i < t.Count && t[i].Is(";")) i++;
            if (i < t.Count && t[i].Is("ELSE")) { i++; n.Else = ParseOne(t, ref i); }
            return n;
        }
        if (t[i].Is("BEGIN"))
        {
            var b = new Block();
            i++;
            while (true)
            {
                while (i < t.Count && t[i].Is(";")) i++;
                if (i >= t.Count) break;
                if (t[i].Is("END")) { i++; break; }
                b.Body.Add(ParseOne(t, ref i));
            }
            return b;
        }
        var s = new Stmt();
        bool isUpdate = t[i].Is("UPDATE");
        s.Toks.Add(t[i++]);
        int d = 0, cases = 0;
        while (i < t.Count)
        {
            var k = t[i];
            if (k.Is("(")) d++;
            else if (k.Is(")")) d--;
            else if (d == 0)
            {
                if (k.Is(";")) break;
                if (k.Is("CASE")) cases++;
                else if (k.Is("END")) { if (cases == 0) break; cases--; }
                else if (cases == 0 && k.Kind == TokKind.Word && Starts.Contains(k.Text) && !(isUpdate && k.Is("SET"))) break;
            }
            s.Toks.Add(k);
            i++;
        }
        return s;
    }

    /// <summary>T-SQL deyimini SQLite'a çevirir (yalnızca projenin kullandığı yapılar).</summary>
    public static List<Tok> Translate(List<Tok> t)
    {
        var o = new List<Tok>();
        string limit = null;
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            var u = k.Upper;
            bool call = i + 1 < t.Count && t[i + 1].Is("(");
            if (k.Kind == TokKind.SysVar)
            {
                // @@TRANCOUNT is always 0 here, even inside a transaction. Any system variable
                // other than @@ROWCOUNT and @@IDENTITY reads as NULL, where SQL Server returns its
                // real value.
                o.Add(new Tok(TokKind.Raw, u.ToUpperInvariant() switch { "@@TRANCOUNT" => "0", "@@ROWCOUNT" => "changes()", "@@IDENTITY" => "last_insert_rowid()", _ => "NULL" }));
                continue;
            }
            if (k.Kind != TokKind.Word) { o.Add(k); continue; }
            if (u == "ISNULL" && call) { o.Add(new Tok(TokKind.Word, "IFNULL")); continue; }
            if (u == "GETDATE" && call) { o.Add(new Tok(TokKind.Raw, Now)); i += 2; continue; }
            if (u == "SCOPE_IDENTITY" && call) { o.Add(new Tok(TokKind.Raw, "last_insert_rowid()")); i += 2; continue; }
            // OBJECT_ID yields its argument text, so unlike in SQL Server it is never NULL, even
            // for an object that does not exist.
            if (u == "OBJECT_ID" && call) { o.Add(t[i + 2]); i += 3; continue; }
            if (u == "DATEADD" && call)
            {
                var args = Args(t, i + 1, out int end);
                // Only the minute, hour, day and second units are handled, and any other unit
                // throws. SQL Server also accepts units such as month, year and week.
                string unit = args[0][0].Upper switch { "MINUTE" or "MI" or "N" => "minutes", "HOUR" or "HH" => "hours", "DAY" or "DD" or "D" => "days", "SECOND" or "SS" or "S" => "seconds", var x => throw new NotSupportedException("DATEADD " + x) };
                o.Add(new Tok(TokKind.Raw, $"(strftime('%Y-%m-%d %H:%M:%f', {Join(Translate(args[2]))}, ({Join(Translate(args[1]))}) || ' {unit}') || '0000')"));
                i = end;
                continue;
            }
            if (u == "TOP")
            {
                if (t[i + 1].Is("(")) { var a = Args(t, i + 1, out int end); limit = Join(Translate(a[0])); i = end; }
                else limit = t[++i].Text;
                continue;
            }
            if (u is "NONCLUSTERED" or "CLUSTERED") continue;
            if (u == "INCLUDE" && call) { Args(t, i + 1, out int end); i = end; continue; }
            if (u == "MAX" && o.Count >= 2 && o[^1].Is("(") && i + 1 < t.Count && t[i + 1].Is(")")) { o.RemoveAt(o.Count - 1); i++; continue; }
            if (u == "IDENTITY" && call)
            {
                // INT/BIGINT IDENTITY(1,1) PRIMARY KEY -> SQLite rowid sütunu
                Args(t, i + 1, out int end);
                i = end;
                o[^1] = new Tok(TokKind.Word, "INTEGER");
                if (i + 2 < t.Count && t[i + 1].Is("PRIMARY") && t[i + 2].Is("KEY")) { o.Add(new Tok(TokKind.Raw, "PRIMARY KEY AUTOINCREMENT")); i += 2; }
                continue;
            }
            if (u == "SYS" && i + 2 < t.Count && t[i + 1].Is("."))
            {
                // Only sys.tables and sys.indexes exist here, rebuilt from sqlite_master with the
                // name standing in for object_id. Any other catalog view throws
                // NotSupportedException, though SQL Server has many more.
                string view = t[i + 2].Upper switch
                {
                    "TABLES" => "(SELECT name, name AS object_id FROM sqlite_master WHERE type = 'table')",
                    "INDEXES" => "(SELECT name, tbl_name AS object_id FROM sqlite_master WHERE type = 'index')",
                    var x => throw new NotSupportedException("sys." + x)
                };
                o.Add(new Tok(TokKind.Raw, view));
                i += 2;
                continue;
            }
            if (u == "ON" && o.Count == 3 && o[0].Is("DROP") && o[1].Is("INDEX")) { i++; continue; }
            o.Add(k);
        }
        if (limit != null) { o.Add(new Tok(TokKind.Word, "LIMIT")); o.Add(new Tok(TokKind.Raw, limit)); }
        return o;
    }

    /// <summary>Yerel saat, 'yyyy-MM-dd HH:mm:ss.fffffff' biçiminde (saklanan tarihlerle aynı).</summary>
    public const string Now = "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime') || '0000')";

    /// <summary>t[open] '(' ile başlayan çağrının virgülle ayrılmış argümanları; end = kapanan ')'.</summary>
    public static List<List<Tok>> Args(List<Tok> t, int open, out int end)
    {
        var args = new List<List<Tok>> { new() };
        int d = 0;
        for (end = open; end < t.Count; end++)
        {
            if (t[end].Is("(")) { if (d++ == 0) continue; }
            else if (t[end].Is(")")) { if (--d == 0) break; }
            else if (d == 1 && t[end].Is(",")) { args.Add(new()); continue; }
            args[^1].Add(t[end]);
        }
        return args;
    }

    public static string Join(IEnumerable<Tok> t)
    {
        var sb = new StringBuilder();
        foreach (var k in t) { if (sb.Length > 0) sb.Append(' '); sb.Append(k.Text); }
        return sb.ToString();
    }

    /// <summary>SELECT listesinin üst düzey öğeleri (FROM'a kadar).</summary>
    public static List<List<Tok>> SelectItems(List<Tok> t)
    {
        var items = new List<List<Tok>> { new() };
        int d = 0;
        for (int i = 1; i < t.Count; i++)
        {
            var k = t[i];
            if (d == 0 && (k.Is("FROM") || k.Is("LIMIT") || k.Is("WHERE") || k.Is("ORDER"))) break;
            if (i == 1 && k.Is("DISTINCT")) continue;
            if (k.Is("(")) d++; else if (k.Is(")")) d--;
            if (d == 0 && k.Is(",")) { items.Add(new()); continue; }
            items[^1].Add(k);
        }
        return items;
    }
}
