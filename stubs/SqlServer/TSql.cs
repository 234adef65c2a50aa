/*
 * Runs each client's T-SQL on SQLite by rewriting the tokens of every statement, so types,
 * collations, identity values and error numbers follow SQLite wherever the rewrite does not map
 * them to SQL Server's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServer
{
    // A SQL Server error, sent to the client as an ERROR token (the client throws SqlException).
    sealed class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    // The T-SQL of one connection. A batch is split into statements; IF [ELSE], BEGIN..END and
    // EXEC(N'...') are run here, every other statement is translated into SQLite's dialect and run
    // there: no dbo. prefix, [names], TOP n -> LIMIT n, GETDATE(), DATEADD, CAST, LEN, ISNULL,
    // OBJECT_ID, COL_LENGTH, @@ROWCOUNT, DB_NAME(), parameters as literals, T-SQL column types kept as
    // declared types (read back to type the result columns), text columns compared without case.
    sealed class TSql
    {
        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "IF", "ELSE",
            "BEGIN", "END", "SET", "DECLARE", "TRUNCATE", "WHILE", "RETURN", "PRINT" };

        readonly SqliteConnection _db;
        public string DbName = "master";
        public Action<string[], string[], List<object[]>> OnRows;
        public Action<ushort, long> OnCount;
        long _rowCount;
        List<Tok> _t;
        int _p;
        Dictionary<string, object> _pars;

        public TSql(SqliteConnection db) { _db = db; }

        public static string D(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }

        public void Run(string text, Dictionary<string, object> pars)
        {
            lock (_db)
            {
                try { Batch(text, pars); }
                catch (SqliteException ex)
                {
                    var msg = ex.Message.Split('\n').Last().Trim();
                    var name = msg.Substring(msg.IndexOf(':') + 1).Trim();
                    name = name.Substring(name.LastIndexOf('.') + 1);
                    if (msg.StartsWith("no such table")) throw new SqlError(208, "Invalid object name '" + name + "'.");
                    if (msg.StartsWith("no such column")) throw new SqlError(207, "Invalid column name '" + name + "'.");
                    // Every SQLite UNIQUE failure becomes 2627, while SQL Server gives 2601 when
                    // the duplicate hits a unique index rather than a constraint.
                    if (msg.StartsWith("UNIQUE constraint")) throw new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE constraint: " + msg);
                    if (msg.StartsWith("NOT NULL constraint")) throw new SqlError(515, "Cannot insert the value NULL into column '" + name + "'.");
                    // Other SQLite errors, syntax and type errors among them, all get number 50000
                    // and SQLite's own message, not SQL Server's numbers and texts.
                    throw new SqlError(50000, msg);
                }
            }
        }

        void Batch(string text, Dictionary<string, object> pars)
        {
            var t = _t; var p = _p; var ps = _pars;
            _t = Lex(text); _p = 0; _pars = pars;
            try { while (_p < _t.Count) Stmt(true); }
            finally { _t = t; _p = p; _pars = ps; }
        }

        // Parses one statement at _p and runs it when `run`.
        void Stmt(bool run)
        {
            while (_p < _t.Count && _t[_p].Is(";")) _p++;
            if (_p >= _t.Count) return;
            if (_t[_p].Is("IF"))
            {
                int a = ++_p, b = End(a, "IF");
                bool c = run && Scalar("SELECT CASE WHEN " + Tr(_t, a, b) + " THEN 1 ELSE 0 END") == 1;
                _p = b;
                Stmt(c);
                int q = _p;
                while (q < _t.Count && _t[q].Is(";")) q++;
                if (q < _t.Count && _t[q].Is("ELSE")) { _p = q + 1; Stmt(run && !c); }
                return;
            }
            if (_t[_p].Is("BEGIN") && !(_p + 1 < _t.Count && (_t[_p + 1].Is("TRAN") || _t[_p + 1].Is("TRANSACTION"))))
            {
                for (_p++; ; Stmt(run))
                {
                    while (_p < _t.Count && _t[_p].Is(";")) _p++;
                    if (_p >= _t.Count || _t[_p].Is("END")) break;
                }
                _p++;
                return;
            }
            int s = _p, e = End(s + 1, _t[s].S.ToUpperInvariant());
            _p = e;
            if (run) Exec(_t.GetRange(s, e - s));
        }

        // Where the statement (or IF condition) that begins before `a` ends: at ';' or at the next
        // statement keyword outside parentheses and CASE..END.
        int End(int a, string kw)
        {
            bool body = false;
            for (int i = a, d = 0; i < _t.Count; i++)
            {
                var k = _t[i];
                if (k.Is("(") || k.Is("CASE")) d++;
                else if (k.Is(")") || k.Is("END") && d > 0) d--;
                else if (d == 0)
                {
                    if (k.Is(";")) return i;
                    if (k.K == 'w' && Starters.Contains(k.S))
                    {
                        bool part = kw == "INSERT" && !body && k.Is("SELECT") || kw == "UPDATE" && k.Is("SET")
                            || k.Is("SELECT") && (_t[i - 1].Is("UNION") || _t[i - 1].Is("ALL") || _t[i - 1].Is("EXCEPT") || _t[i - 1].Is("INTERSECT"))
                            || i + 1 < _t.Count && (_t[i + 1].Is("COLUMN") || _t[i + 1].Is("CONSTRAINT"));
                        if (!part) return i;
                    }
                    if (k.Is("VALUES") || k.Is("SELECT")) body = true;
                }
            }
            return _t.Count;
        }

        void Exec(List<Tok> s)
        {
            string kw = s[0].K == 'w' ? s[0].S.ToUpperInvariant() : "";
            switch (kw)
            {
                case "SELECT": case "WITH":
                    Query(Tr(s, 0, s.Count));
                    return;
                case "INSERT": case "UPDATE": case "DELETE":
                    _rowCount = NonQuery(Tr(s, 0, s.Count));
                    OnCount((ushort)(kw == "INSERT" ? 0xC3 : kw == "DELETE" ? 0xC4 : 0xC5), _rowCount);
                    return;
                case "EXEC": case "EXECUTE":
                    if (s.Count > 3 && s[1].Is("(") && s[2].K == 's')
                    {
                        var sb = new StringBuilder();
                        for (int i = 2; i < s.Count && !s[i].Is(")"); i++)
                            if (s[i].K == 's') sb.Append(s[i].S);
                        Batch(sb.ToString(), null);
                        return;
                    }
                    throw new SqlError(2812, "Could not find stored procedure '" + (s.Count > 1 ? s[1].S : "") + "'.");
                case "CREATE":
                    if (s.Count > 2 && s[1].Is("TABLE"))
                    {
                        int k = 2;
                        while (!s[k].Is("(")) k++;
                        var cols = Split(s, k + 1, Close(s, k)).Select(c => Column(s, c.Item1, c.Item2));
                        NonQuery("CREATE TABLE " + Tr(s, 2, k) + " (" + string.Join(", ", cols) + ")");
                        return;
                    }
                    break;
                case "ALTER":
                    int add = s.FindIndex(x => x.Is("ADD"));
                    if (s.Count > 2 && s[1].Is("TABLE") && add > 0)
                    {
                        foreach (var c in Split(s, add + 1, s.Count))
                            NonQuery("ALTER TABLE " + Tr(s, 2, add) + " ADD " + Column(s, c.Item1, c.Item2));
                        return;
                    }
                    break;
                case "SET":   // session options (NOCOUNT, ...) change nothing here
                    return;
                case "DECLARE": case "WHILE": case "":
                    throw new SqlError(102, "Incorrect syntax near '" + s[0].S + "' (not supported by this stand-in).");
            }
            NonQuery(Tr(s, 0, s.Count));
        }

        // One column definition of CREATE TABLE / ALTER TABLE ADD, or a table constraint.
        string Column(List<Tok> s, int a, int b)
        {
            if (s[a].Is("CONSTRAINT")) a += 2;
            if (s[a].Is("PRIMARY") || s[a].Is("UNIQUE") || s[a].Is("FOREIGN") || s[a].Is("CHECK")) return Tr(s, a, b);
            string name = Tr(s, a, a + 1), type = s[a + 1].S;
            int i = a + 2;
            if (i < b && s[i].Is("("))
            {
                int j = Close(s, i);
                type += "(" + (s[i + 1].Is("max") ? "-1" : Tr(s, i + 1, j).Trim()) + ")";
                i = j + 1;
            }
            bool identity = false;
            var rest = new StringBuilder();
            for (; i < b; i++)
            {
                if (s[i].Is("IDENTITY"))
                {
                    identity = true;
                    // The seed and increment of IDENTITY are dropped: numbering follows SQLite's
                    // AUTOINCREMENT from 1 by 1, where SQL Server starts an IDENTITY(100, 5)
                    // column at 100 and steps by 5.
                    if (i + 1 < b && s[i + 1].Is("(")) i = Close(s, i + 1);
                }
                else if (s[i].Is("CONSTRAINT")) i++;
                else if (s[i].Is("PRIMARY") && identity) i++;
                else if (s[i].Is("DEFAULT"))
                {
                    // a literal, a signed number, (expr) or a function call like GETDATE()
                    int e = s[i + 1].Is("-") || s[i + 1].Is("+") ? i + 3
                        : s[i + 1].Is("(") ? Close(s, i + 1) + 1
                        : i + 2 < b && s[i + 2].Is("(") ? Close(s, i + 2) + 1 : i + 2;
                    var v = Tr(s, i + 1, e);
                    rest.Append("DEFAULT ").Append(s[i + 1].K == 'w' && e > i + 2 ? "(" + v + ")" : v);
                    i = e - 1;
                }
                else rest.Append(Tr(s, i, i + 1));
            }
            var lower = type.ToLowerInvariant();
            // SQLite's NOCASE folds only ASCII letters, so 'É' and 'é' compare as different here,
            // while SQL Server's case-insensitive collation treats them as equal.
            return name + (identity ? "INTEGER PRIMARY KEY AUTOINCREMENT " : type + (lower.Contains("char") || lower.Contains("text") ? " COLLATE NOCASE " : " ")) + rest;
        }

        // Tokens [a, b) as SQLite text.
        string Tr(List<Tok> s, int a, int b)
        {
            var o = new StringBuilder();
            string limit = null;
            // '+' becomes '||' only when a neighbouring token is a string literal or string
            // parameter; two text columns joined by '+' are added as numbers by SQLite, whereas
            // SQL Server concatenates them.
            for (int i = a; i < b; i++)
            {
                var k = s[i];
                var u = k.S.ToUpperInvariant();
                if (k.K != 's' && u == "DBO" && i + 1 < b && s[i + 1].Is(".")) { i++; continue; }
                if (k.K == 's') o.Append(Quote(k.S));
                else if (k.K == 'q') o.Append('[').Append(k.S).Append(']');
                else if (k.K == 'v') o.Append(Var(k.S));
                else if (k.Is("("))
                {
                    int j = Close(s, i);
                    o.Append('(').Append(Tr(s, i + 1, j)).Append(')');
                    i = j;
                }
                else if (k.K == 'w' && i + 1 < b && s[i + 1].Is("("))
                {
                    int j = Close(s, i + 1);
                    o.Append(Func(k.S, s, i + 2, j));
                    i = j;
                }
                else if (u == "TOP" && k.K == 'w')
                {
                    int j = s[i + 1].Is("(") ? Close(s, i + 1) : i + 1;
                    limit = Tr(s, i + 1, j + 1);
                    i = j;
                }
                else if (u == "CLUSTERED" || u == "NONCLUSTERED") continue;
                else if (u == "CURRENT_TIMESTAMP") o.Append(Now);
                else if (k.Is("+") && (IsText(s, i - 1) || IsText(s, i + 1))) o.Append("||");
                else o.Append(k.S);
                o.Append(' ');
            }
            if (limit != null) o.Append("LIMIT ").Append(limit);
            return o.ToString();
        }

        // A function call name(args), args being tokens [a, b).
        string Func(string name, List<Tok> s, int a, int b)
        {
            var args = Split(s, a, b);
            Func<int, string> arg = n => Tr(s, args[n].Item1, args[n].Item2);
            switch (name.ToUpperInvariant())
            {
                case "GETDATE": case "SYSDATETIME": return Now;
                case "GETUTCDATE": case "SYSUTCDATETIME": return "strftime('%Y-%m-%d %H:%M:%f','now')";
                case "DB_NAME": return Quote(DbName);
                // last_insert_rowid() belongs to the one SQLite connection that all sessions
                // share, so after another client's INSERT it returns that client's id; SQL
                // Server's SCOPE_IDENTITY keeps to the caller's own session and scope.
                case "SCOPE_IDENTITY": return "last_insert_rowid()";
                case "LEN": return "length(rtrim(" + arg(0) + "))";
                case "ISNULL": return "ifnull(" + arg(0) + ", " + arg(1) + ")";
                case "DATEADD":
                {
                    var unit = s[a].S.ToLowerInvariant();
                    unit = unit.StartsWith("y") ? "years" : unit == "month" || unit == "mm" || unit == "m" ? "months"
                        : unit.StartsWith("d") ? "days" : unit.StartsWith("h") ? "hours"
                        : unit == "minute" || unit == "mi" || unit == "n" ? "minutes" : "seconds";
                    // Units not matched above, such as week, quarter or millisecond, are added as
                    // seconds here, while SQL Server adds that unit.
                    return "strftime('%Y-%m-%d %H:%M:%f', " + arg(2) + ", (" + arg(1) + ") || ' " + unit + "')";
                }
                case "CAST":
                {
                    int at = a;
                    for (int d = 0; !(d == 0 && s[at].Is("AS")); at++) d += s[at].Is("(") ? 1 : s[at].Is(")") ? -1 : 0;
                    return Cast(Tr(s, a, at), s[at + 1].S);
                }
                // The style argument of CONVERT is ignored, so dates and numbers keep SQLite's
                // text form instead of the requested style.
                case "CONVERT": return Cast(arg(1), s[a].S);
                case "OBJECT_ID":
                    // Gives 1 rather than the object's id, looks only at tables and views, and
                    // ignores a type argument.
                    return Table(Text(s, a)) ? "1" : "NULL";
                case "COL_LENGTH":
                {
                    string table = Name(Text(s, args[0].Item1)), col = Text(s, args[1].Item1), type = null;
                    using (var c = new SqliteCommand("PRAGMA table_info([" + table + "])", _db))
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                            if (string.Equals(Convert.ToString(r["name"]), col, StringComparison.OrdinalIgnoreCase)) type = Convert.ToString(r["type"]).ToLowerInvariant();
                    if (type == null) return "NULL";
                    int p = type.IndexOf('('), len;
                    if (p > 0 && int.TryParse(type.Substring(p + 1).TrimEnd(')'), out len)) return len < 0 ? "-1" : (type[0] == 'n' ? 2 * len : len).ToString();
                    return type == "bit" ? "1" : type == "date" ? "3" : type.Contains("int") && !type.Contains("big") ? "4" : "8";
                }
                default: return name + "(" + Tr(s, a, b) + ")";
            }
        }

        static string Cast(string expr, string type)
        {
            var t = type.ToUpperInvariant();
            if (t == "DATE") return "date(" + expr + ")";
            if (t.Contains("DATETIME")) return "strftime('%Y-%m-%d %H:%M:%f', " + expr + ")";
            // The length of (n)varchar(n) is ignored, so nothing is cut, where SQL Server's
            // CAST('abcd' AS varchar(2)) gives 'ab'; decimal, numeric and money fall through to
            // REAL below.
            if (t.Contains("CHAR") || t.Contains("TEXT")) return "CAST(" + expr + " AS TEXT)";
            if (t.Contains("INT") || t == "BIT") return "CAST(" + expr + " AS INTEGER)";
            return "CAST(" + expr + " AS REAL)";
        }

        bool Table(string name)
        {
            using (var c = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type IN ('table','view') AND name = @n COLLATE NOCASE", _db))
            {
                c.Parameters.Add(new SqliteParameter("@n", Name(name)));
                return Convert.ToInt64(c.ExecuteScalar()) > 0;
            }
        }

        // 'dbo.X' / '[dbo].[X]' -> X
        static string Name(string n) { return n.Substring(n.LastIndexOf('.') + 1).Trim('[', ']'); }

        // The text of a string literal or string parameter.
        string Text(List<Tok> s, int i) { return s[i].K == 's' ? s[i].S : Convert.ToString(Value(s[i].S)); }

        bool IsText(List<Tok> s, int i)
        {
            if (i < 0 || i >= s.Count) return false;
            return s[i].K == 's' || s[i].K == 'v' && !s[i].S.StartsWith("@@") && Value(s[i].S) is string;
        }

        string Var(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@ROWCOUNT": return _rowCount.ToString(CultureInfo.InvariantCulture);
                case "@@SERVERNAME": return Quote(Environment.MachineName);
                case "@@IDENTITY": return "last_insert_rowid()";
            }
            return Lit(Value(name));
        }

        object Value(string name)
        {
            object v;
            if (_pars != null && _pars.TryGetValue(name, out v)) return v;
            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
        }

        static string Lit(object v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (v is string) return Quote((string)v);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is DateTime) return Quote(D((DateTime)v));
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static string Quote(string s) { return "'" + s.Replace("'", "''") + "'"; }

        static int Close(List<Tok> s, int open)
        {
            for (int i = open, d = 0; i < s.Count; i++)
            {
                if (s[i].Is("(")) d++;
                else if (s[i].Is(")") && --d == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: a '(' is not closed.");
        }

        // [a, b) split at commas outside parentheses.
        static List<Tuple<int, int>> Split(List<Tok> s, int a, int b)
        {
            var r = new List<Tuple<int, int>>();
            for (int i = a, d = 0, start = a; i <= b; i++)
            {
                if (i == b || d == 0 && s[i].Is(",")) { if (i > start) r.Add(Tuple.Create(start, i)); start = i + 1; }
                else if (s[i].Is("(")) d++;
                else if (s[i].Is(")")) d--;
            }
            return r;
        }

        long Scalar(string sql)
        {
            using (var c = new SqliteCommand(sql, _db)) return Convert.ToInt64(c.ExecuteScalar());
        }

        int NonQuery(string sql)
        {
            using (var c = new SqliteCommand(sql, _db)) return c.ExecuteNonQuery();
        }

        void Query(string sql)
        {
            var rows = new List<object[]>();
            string[] names, decls;
            using (var c = new SqliteCommand(sql, _db))
            using (var r = c.ExecuteReader())
            {
                names = new string[r.FieldCount];
                decls = new string[r.FieldCount];
                for (int i = 0; i < names.Length; i++) { names[i] = r.GetName(i); decls[i] = r.GetDataTypeName(i); }
                while (r.Read())
                {
                    var row = new object[names.Length];
                    r.GetValues(row);
                    rows.Add(row);
                }
            }
            _rowCount = rows.Count;
            OnRows(names, decls, rows);
        }

        sealed class Tok
        {
            public readonly char K;   // w word, q [quoted] name, s string, n number, v @variable, p punctuation
            public readonly string S;
            public Tok(char k, string s) { K = k; S = s; }
            public bool Is(string w) { return (K == 'w' || K == 'p') && string.Equals(S, w, StringComparison.OrdinalIgnoreCase); }
        }

        static List<Tok> Lex(string s)
        {
            var t = new List<Tok>();
            Func<int, char> at = n => n < s.Length ? s[n] : '\0';
            for (int i = 0; i < s.Length; )
            {
                char c = s[i];
                int j = i + 1;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && at(j) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && at(j) == '*') { int e = s.IndexOf("*/", j, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
                if (c == '\'' || (c == 'N' || c == 'n') && at(j) == '\'')
                {
                    var sb = new StringBuilder();
                    for (i = s.IndexOf('\'', i) + 1; ; i++)
                    {
                        if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string.");
                        if (s[i] == '\'' && at(i + 1) == '\'') { sb.Append('\''); i++; }
                        else if (s[i] == '\'') break;
                        else sb.Append(s[i]);
                    }
                    t.Add(new Tok('s', sb.ToString()));
                    i++;
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    int e = s.IndexOf(c == '[' ? ']' : '"', j);
                    if (e < 0) throw new SqlError(105, "Unclosed quoted name.");
                    t.Add(new Tok('q', s.Substring(j, e - j)));
                    i = e + 1;
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || "_@#$".IndexOf(s[j]) >= 0)) j++;
                    t.Add(new Tok(c == '@' ? 'v' : 'w', s.Substring(i, j - i)));
                }
                else if (char.IsDigit(c) || c == '.' && char.IsDigit(at(j)))
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '.')) j++;
                    t.Add(new Tok('n', s.Substring(i, j - i)));
                }
                else
                {
                    var two = s.Substring(i, Math.Min(2, s.Length - i));
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=") j++;
                    t.Add(new Tok('p', s.Substring(i, j - i)));
                }
                i = j;
            }
            return t;
        }
    }
}
