// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// Runs TDS requests (SQL batch, RPC, transaction manager) on PostgreSQL; conventions are in Program.cs.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class Exec : IDisposable
{
    NpgsqlConnection pg;
    NpgsqlTransaction tx;
    long txId;

    public void Open(string cs)
    {
        pg = new NpgsqlConnection(cs); pg.Open();
        try { using var cmd = new NpgsqlCommand(Compat, pg); cmd.ExecuteNonQuery(); }
        catch (PostgresException e) { Console.Error.WriteLine("stand-in: T-SQL operators not installed: " + e.MessageText); }
    }

    /// <summary>Operators T-SQL from LINQ to SQL relies on: bit compared with 1/0, string + string.</summary>
    const string Compat = """
        DO $$ BEGIN
          IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'boolean'::regtype AND oprright = 'integer'::regtype) THEN
            CREATE FUNCTION public.tds_bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
            CREATE FUNCTION public.tds_bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
            CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tds_bool_eq_int, NEGATOR = OPERATOR(public.<>));
            CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tds_bool_ne_int);
            CREATE FUNCTION public.tds_text_add(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
            CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tds_text_add);
          END IF;
        EXCEPTION WHEN duplicate_function OR duplicate_object OR unique_violation THEN NULL;
        END $$
        """;
    public void Dispose() { try { pg?.Dispose(); } catch { } }

    /// <summary>sp_reset_connection (pooled connection reused): drop any open transaction.</summary>
    public void Reset() { if (tx != null) { try { tx.Rollback(); } catch { } tx = null; } }

    sealed class Param { public string Name; public bool ByRef; public object Value; public byte Type; public int Ordinal; }

    // ---- SQL batch ----
    public void Batch(byte[] msg, Wr w)
    {
        var r = new Rd(msg); r.SkipAllHeaders();
        string sql = r.Ucs2((msg.Length - r.P) / 2);
        if (Program.Log) Console.Error.WriteLine("BATCH: " + sql);
        RunText(sql, new List<Param>(), w, false);
    }

    // ---- RPC: sp_executesql or a stored procedure ----
    public void Rpc(byte[] msg, Wr w)
    {
        var r = new Rd(msg); r.SkipAllHeaders();
        int nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Ucs2(nameLen);
        r.U16(); // option flags
        var ps = new List<Param>();
        while (!r.End && r.B[r.P] != 0xFF && r.B[r.P] != 0x80 && r.B[r.P] != 0xFE)
        {
            var p = new Param { Ordinal = ps.Count, Name = r.BVarchar() };
            p.ByRef = (r.U8() & 1) != 0;
            p.Value = r.TypeAndValue(out p.Type);
            ps.Add(p);
        }
        if (Program.Log) Console.Error.WriteLine($"RPC {proc}: " + string.Join(", ", ps.Select(p => $"{p.Name}{(p.ByRef ? " OUT" : "")}=[{p.Type:X2}]{p.Value}")));
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
            RunText((string)ps[0].Value, ps.Skip(2).ToList(), w, true);
        else
            RunProc(proc, ps, w);
    }

    // ---- transaction manager request ----
    public void Tm(byte[] msg, Wr w)
    {
        var r = new Rd(msg); r.SkipAllHeaders();
        int req = r.U16();
        var desc = BitConverter.GetBytes(txId);
        try
        {
            switch (req)
            {
                case 5: // TM_BEGIN_XACT
                    tx?.Rollback();
                    tx = pg.BeginTransaction();
                    desc = BitConverter.GetBytes(++txId);
                    w.EnvChangeBytes(8, desc, Array.Empty<byte>());
                    break;
                case 7: // TM_COMMIT_XACT
                    tx?.Commit(); tx = null;
                    w.EnvChangeBytes(9, Array.Empty<byte>(), desc);
                    break;
                case 8: // TM_ROLLBACK_XACT (to a savepoint when named)
                    string name = r.BVarchar();
                    if (name != "" && tx != null) { tx.Rollback(name); break; }
                    tx?.Rollback(); tx = null;
                    w.EnvChangeBytes(10, Array.Empty<byte>(), desc);
                    break;
                case 9: // TM_SAVE_XACT
                    tx?.Save(r.BVarchar());
                    break;
            }
            if (Program.Log) Console.Error.WriteLine($"TM {req}");
            w.Done(Wr.DONE, 0, 0, 0);
        }
        catch (Exception e) { Error(w, e, Wr.DONE); }
    }

    // ---- text commands ----
    void RunText(string tsql, List<Param> ps, Wr w, bool rpc)
    {
        int doneTok = rpc ? Wr.DONEINPROC : Wr.DONE;
        try
        {
            long last = 0;
            foreach (var st in TranslateAll(tsql))
            {
                string sql = st.Replace("@@ROWCOUNT", last.ToString());
                // a datetime parameter holds only 1/300 s: "col = @p" after WHERE matches within that (LINQ to SQL's update checks)
                int where = Regex.Match(sql, @"\bWHERE\b", RegexOptions.IgnoreCase).Index;
                foreach (var p in ps.Where(p => p.Type is 0x6F or 0x3D or 0x3A && p.Value != null && where > 0))
                    sql = sql[..where] + Regex.Replace(sql[where..], $@"((?:""[^""]+""\.)*""[^""]+"")\s*=\s*{p.Name}\b",
                        m => $"(abs(extract(epoch from {m.Groups[1].Value} - {p.Name})) < 0.0017)");
                if (Program.Log) Console.Error.WriteLine("  PG: " + sql);
                using var cmd = new NpgsqlCommand(sql, pg);
                foreach (var p in ps) cmd.Parameters.Add(Typed(p));
                using var rd = cmd.ExecuteReader();
                if (rd.FieldCount > 0) { ResultSet(rd, w, doneTok, out last); continue; }
                string verb = sql.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                int cur = verb switch { "INSERT" => Wr.INSERT, "UPDATE" => Wr.UPDATE, "DELETE" => Wr.DELETE, "MERGE" => Wr.UPDATE, _ => 0 };
                last = cur == 0 ? 0 : rd.RecordsAffected;
                w.Done(doneTok, Wr.MORE | (cur == 0 ? 0 : Wr.COUNT), cur, last);
            }
            if (rpc) { w.U8(0x79); w.I32(0); w.Done(Wr.DONEPROC, 0, 0xE0, 0); }
            else w.Done(Wr.DONE, 0, 0, 0);
        }
        catch (Exception e) { Error(w, e, rpc ? Wr.DONEPROC : Wr.DONE); }
    }

    // ---- stored procedure = PG function ----
    void RunProc(string proc, List<Param> ps, Wr w)
    {
        var parts = proc.Split('.').Select(n => n.Trim('[', ']', '"').ToLowerInvariant()).ToList();
        if (parts.Count > 1 && parts[^2] == "dbo") parts[^2] = "public";
        string fn = string.Join(".", parts.TakeLast(2).Select(Quote));
        var args = new List<string>();
        using var cmd = new NpgsqlCommand { Connection = pg };
        foreach (var p in ps)
        {
            if (p.ByRef && p.Value == null) continue;   // plain OUT parameter: not an input
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object)Untyped(p.Value) ?? DBNull.Value });
            args.Add($"{Quote(PName(p.Name))} => ${cmd.Parameters.Count}");
        }
        cmd.CommandText = $"SELECT * FROM {fn}({string.Join(", ", args)})";
        if (Program.Log) Console.Error.WriteLine("  PG: " + cmd.CommandText);
        try
        {
            var outs = ps.Where(p => p.ByRef).ToDictionary(p => PName(p.Name));
            using var rd = cmd.ExecuteReader();
            var cols = Enumerable.Range(0, rd.FieldCount).Select(i => (name: rd.GetName(i), type: rd.GetDataTypeName(i))).ToList();
            var outVals = new List<(Param p, Col c, object v)>();
            if (cols.Count == 1 && cols[0].type == "void") { }
            else if (cols.All(c => c.name == "rowsaffected" || outs.ContainsKey(c.name)))
            {
                var row = rd.Read() ? Enumerable.Range(0, cols.Count).Select(i => rd.IsDBNull(i) ? null : Norm(rd.GetValue(i))).ToArray() : new object[cols.Count];
                for (int i = 0; i < cols.Count; i++)
                    if (cols[i].name == "rowsaffected") w.Done(Wr.DONEINPROC, Wr.MORE | Wr.COUNT, Wr.INSERT, Convert.ToInt64(row[i] ?? 0));
                    else outVals.Add((outs[cols[i].name], Col.For("", NormType(rd.GetFieldType(i)), cols[i].type, new[] { row[i] }), row[i]));
            }
            else
            {
                var first = ResultSet(rd, w, Wr.DONEINPROC);
                if (first != null)
                    for (int i = 0; i < cols.Count; i++)
                        if (outs.TryGetValue(cols[i].name, out var op))
                            outVals.Add((op, Col.For("", NormType(rd.GetFieldType(i)), cols[i].type, new[] { first[i] }), first[i]));
            }
            w.U8(0x79); w.I32(0);   // RETURNSTATUS 0
            foreach (var (p, c, v) in outVals)
            {
                w.U8(0xAC); w.U16(p.Ordinal); w.BVarchar(p.Name); w.U8(1); w.I32(0); w.U16(1);
                c.WriteTypeInfo(w); c.WriteValue(w, v);
            }
            w.Done(Wr.DONEPROC, 0, 0xE0, 0);
        }
        catch (Exception e) { Error(w, e, Wr.DONEPROC, proc); }
    }

    static object Norm(object v) => v switch { DateOnly d => d.ToDateTime(TimeOnly.MinValue), TimeOnly t => t.ToTimeSpan(), _ => v };
    static Type NormType(Type t) => t == typeof(DateOnly) ? typeof(DateTime) : t == typeof(TimeOnly) ? typeof(TimeSpan) : t;
    static string PName(string n) => n.TrimStart('@').ToLowerInvariant();
    static string Quote(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

    /// <summary>Writes COLMETADATA, the rows and a DONE for the reader's current result; returns the first row.</summary>
    static object[] ResultSet(NpgsqlDataReader rd, Wr w, int doneTok) => ResultSet(rd, w, doneTok, out _);
    static object[] ResultSet(NpgsqlDataReader rd, Wr w, int doneTok, out long count)
    {
        var rows = new List<object[]>();
        while (rd.Read())
        {
            var row = new object[rd.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetDataTypeName(i) == "void" ? null : Norm(rd.GetValue(i));
            rows.Add(row);
        }
        var cols = Enumerable.Range(0, rd.FieldCount).Select(i =>
            Col.For(rd.GetName(i), rd.GetDataTypeName(i) == "void" ? typeof(string) : NormType(rd.GetFieldType(i)), rd.GetDataTypeName(i), rows.Select(r => r[i]))).ToList();
        w.U8(0x81); w.U16(cols.Count);
        foreach (var c in cols) c.WriteMeta(w);
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < cols.Count; i++) cols[i].WriteValue(w, row[i]);
        }
        w.Done(doneTok, Wr.MORE | Wr.COUNT, Wr.SELECT, count = rows.Count);
        return rows.FirstOrDefault();
    }

    void Error(Wr w, Exception e, int doneTok, string proc = "")
    {
        if (e is NpgsqlException { IsTransient: true } && pg.State != System.Data.ConnectionState.Open) throw new IOException("PostgreSQL connection lost", e);
        string text = e is PostgresException pe ? pe.MessageText + (pe.Detail != null ? " (" + pe.Detail + ")" : "") : e.Message;
        int number = e is PostgresException { SqlState: "23505" } ? 2627 : 50000;
        if (Program.Log) Console.Error.WriteLine("  ERROR: " + text);
        w.Message(true, number, 16, text, proc);
        if (doneTok == Wr.DONEPROC) { w.U8(0x79); w.I32(-6); }
        w.Done(doneTok, Wr.ERROR, 0, 0);
    }

    /// <summary>sp_executesql parameter: passed typed, as SQL Server declared it.</summary>
    static NpgsqlParameter Typed(Param p)
    {
        var np = new NpgsqlParameter { ParameterName = PName(p.Name) };
        var v = p.Value;
        if (v is DateTimeOffset dto) v = dto.UtcDateTime;
        np.Value = v ?? DBNull.Value;
        np.NpgsqlDbType = v switch
        {
            string when p.Type == 0xF1 => NpgsqlDbType.Xml,
            string => NpgsqlDbType.Text,
            short => NpgsqlDbType.Smallint,
            int => NpgsqlDbType.Integer,
            long => NpgsqlDbType.Bigint,
            bool => NpgsqlDbType.Boolean,
            decimal => NpgsqlDbType.Numeric,
            double => NpgsqlDbType.Double,
            float => NpgsqlDbType.Real,
            DateTime d when p.Type == 0x28 => NpgsqlDbType.Date,
            DateTime d when d.Kind == DateTimeKind.Utc => NpgsqlDbType.TimestampTz,
            DateTime => NpgsqlDbType.Timestamp,
            Guid => NpgsqlDbType.Uuid,
            byte[] => NpgsqlDbType.Bytea,
            TimeSpan => NpgsqlDbType.Time,
            _ => p.Type switch
            {
                0x26 or 0x38 => NpgsqlDbType.Integer, 0x7F => NpgsqlDbType.Bigint, 0x34 or 0x30 => NpgsqlDbType.Smallint,
                0x68 or 0x32 => NpgsqlDbType.Boolean, 0x6A or 0x6C or 0x6E or 0x3C or 0x7A => NpgsqlDbType.Numeric,
                0x6D or 0x3E => NpgsqlDbType.Double, 0x3B => NpgsqlDbType.Real,
                0x6F or 0x3D or 0x3A or 0x2A => NpgsqlDbType.Timestamp, 0x28 => NpgsqlDbType.Date, 0x2B => NpgsqlDbType.TimestampTz,
                0xF1 => NpgsqlDbType.Xml, 0x24 => NpgsqlDbType.Uuid, 0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea, 0x29 => NpgsqlDbType.Time,
                _ => NpgsqlDbType.Text
            }
        };
        return np;
    }

    /// <summary>Stored-procedure argument: sent as text of unknown type, so PG converts it to the declared type.</summary>
    static string Untyped(object v) => v switch
    {
        null => null,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        byte[] b => "\\x" + Convert.ToHexString(b),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    // ---- T-SQL -> PostgreSQL rewriting ----
    static readonly Dictionary<string, string> Funcs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SCOPE_IDENTITY()"] = "lastval()", ["@@IDENTITY"] = "lastval()", ["GETDATE()"] = "LOCALTIMESTAMP",
        ["GETUTCDATE()"] = "(now() AT TIME ZONE 'UTC')", ["NEWID()"] = "gen_random_uuid()", ["ISNULL"] = "COALESCE", ["LEN"] = "LENGTH",
        ["UNICODE"] = "ASCII", ["NCHAR"] = "CHR", ["COUNT_BIG"] = "COUNT", ["@@ROWCOUNT"] = "@@ROWCOUNT",
    };
    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["int"] = "integer", ["tinyint"] = "smallint", ["bit"] = "boolean", ["datetime"] = "timestamp", ["datetime2"] = "timestamp",
        ["smalldatetime"] = "timestamp", ["datetimeoffset"] = "timestamptz", ["float"] = "double precision", ["uniqueidentifier"] = "uuid",
        ["varbinary"] = "bytea", ["binary"] = "bytea", ["image"] = "bytea", ["ntext"] = "text", ["nvarchar"] = "varchar", ["nchar"] = "char",
        ["money"] = "numeric", ["smallmoney"] = "numeric", ["decimal"] = "numeric",
    };
    static readonly string[] StartWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "EXEC", "EXECUTE" };

    /// <summary>T-SQL type (e.g. NVarChar(MAX), Int, Decimal(18,2)) to a PostgreSQL type.</summary>
    static string PgType(string t)
    {
        t = t.Trim(); int p = t.IndexOf('(');
        string name = (p < 0 ? t : t[..p]).Trim().Trim('[', ']'), args = p < 0 ? "" : t[p..];
        if (args.Contains("max", StringComparison.OrdinalIgnoreCase)) args = "";
        if (name.Equals("nvarchar", StringComparison.OrdinalIgnoreCase) || name.Equals("varchar", StringComparison.OrdinalIgnoreCase)) return args == "" ? "text" : "varchar" + args;
        if (Types.ContainsKey(name) && Types[name] is "bytea" or "boolean" or "timestamp" or "uuid" or "integer" or "smallint" or "double precision") args = "";
        return (Types.TryGetValue(name, out var m) ? m : name) + args;
    }

    /// <summary>Index just past the parenthesis that closes the one at t[open].</summary>
    static int Close(string t, int open)
    {
        int d = 0, e = open;
        do
        {
            if (t[e] == '\'') { e = t.IndexOf('\'', e + 1); if (e < 0) return t.Length; }
            d += t[e] == '(' ? 1 : t[e] == ')' ? -1 : 0; e++;
        } while (e < t.Length && d > 0);
        return e;
    }

    /// <summary>Splits on commas at parenthesis depth 0 (outside quotes).</summary>
    static List<string> Args(string inner)
    {
        var res = new List<string>(); int d = 0, start = 0; bool q = false;
        for (int i = 0; i < inner.Length; i++)
        {
            char c = inner[i];
            if (c == '\'') q = !q;
            else if (!q && c == '(') d++;
            else if (!q && c == ')') d--;
            else if (!q && c == ',' && d == 0) { res.Add(inner[start..i]); start = i + 1; }
        }
        res.Add(inner[start..]);
        return res;
    }

    static string Translate(string t) => string.Join(";\n", TranslateAll(t));

    /// <summary>T-SQL batch to PostgreSQL statements.</summary>
    public static List<string> TranslateAll(string t)
    {
        var stmts = new List<string>();
        var sb = new StringBuilder();
        var limits = new Dictionary<int, string>();   // paren depth -> pending LIMIT from TOP
        int depth = 0; string prevWord = "", firstWord = ""; bool values = false;
        void EndStatement()
        {
            if (limits.Remove(0, out var l)) sb.Append(" LIMIT " + l);
            var st = sb.ToString().Trim();
            if (st.Length > 0 && !firstWord.Equals("SET", StringComparison.OrdinalIgnoreCase)) stmts.Add(st);
            sb.Clear(); prevWord = firstWord = ""; values = false;
        }
        for (int i = 0; i < t.Length;)
        {
            char c = t[i];
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < t.Length && t[i + 1] == '\'' && (i == 0 || !IsWord(t[i - 1]))))
            {
                int j = c == '\'' ? i + 1 : i + 2;
                while (j < t.Length && !(t[j] == '\'' && (j + 1 >= t.Length || t[j + 1] != '\''))) j += t[j] == '\'' ? 2 : 1;
                sb.Append(t, c == '\'' ? i : i + 1, j + 1 - (c == '\'' ? i : i + 1)); i = j + 1; prevWord = "'";
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                int j = t.IndexOf(close, i + 1); if (j < 0) j = t.Length;
                string name = t.Substring(i + 1, j - i - 1).ToLowerInvariant();
                sb.Append(name == "dbo" && j + 1 < t.Length && t[j + 1] == '.' ? "public" : Quote(name));
                prevWord = "\""; i = j + 1;
            }
            else if (c == '-' && i + 1 < t.Length && t[i + 1] == '-') { int j = t.IndexOf('\n', i); i = j < 0 ? t.Length : j; }
            else if (c == '/' && i + 1 < t.Length && t[i + 1] == '*')
            {
                int j = t.IndexOf("*/", i + 2, StringComparison.Ordinal); i = j < 0 ? t.Length : j + 2;
                sb.Append(' ');
            }
            else if (IsWord(c) || c == '@')
            {
                int j = i; while (j < t.Length && (IsWord(t[j]) || t[j] == '@')) j++;
                string word = t.Substring(i, j - i), up = word.ToUpperInvariant();
                int k = j; while (k < t.Length && char.IsWhiteSpace(t[k])) k++;
                bool paren = k < t.Length && t[k] == '(', call = paren && k + 1 < t.Length && t[k + 1] == ')';
                // T-SQL needs no ';' between statements: a new statement starts at depth 0 with these words
                if (depth == 0 && firstWord != "" && StartWords.Contains(up) && prevWord.ToUpperInvariant() is not ("FOR" or "ON" or "DO" or "OR" or "INSTEAD" or "(" or "UNION" or "ALL" or "EXCEPT" or "INTERSECT")
                    && (firstWord is "SET" or "DECLARE" || (firstWord is "UPDATE" or "DELETE" && up != "SET") || (firstWord == "INSERT" && values) || (firstWord == "SELECT" && up != "SELECT")))
                    EndStatement();
                if (depth == 0 && firstWord == "") firstWord = up;
                if (up == "VALUES" && depth == 0) values = true;
                if (up == "TOP" && prevWord.ToUpperInvariant() is "SELECT" or "DISTINCT")
                {
                    int e = k;
                    if (paren) e = Close(t, k); else while (e < t.Length && (IsWord(t[e]) || t[e] == '@')) e++;
                    limits[depth] = Translate(t.Substring(k, e - k));
                    i = e; continue;
                }
                if (paren && !call && up is "CONVERT" or "CAST" or "COUNT" or "COUNT_BIG")
                {
                    int e = Close(t, k);
                    string inner = t.Substring(k + 1, e - k - 2);
                    if (up == "CONVERT") { var a = Args(inner); sb.Append($"CAST({Translate(a[1])} AS {PgType(a[0])})"); }
                    else if (up == "CAST")
                    {
                        int at = inner.LastIndexOf(" AS ", StringComparison.OrdinalIgnoreCase);
                        sb.Append($"CAST({Translate(inner[..at])} AS {PgType(inner[(at + 4)..])})");
                    }
                    else sb.Append(up == "COUNT" ? $"CAST(COUNT({Translate(inner)}) AS integer)" : $"COUNT({Translate(inner)})");
                    prevWord = ")"; i = e; continue;
                }
                if (call && Funcs.TryGetValue(word + "()", out var f)) { sb.Append(f); i = k + 2; }
                else if (Funcs.TryGetValue(word, out f) && (word.StartsWith('@') || paren)) { sb.Append(f); i = j; }
                else if (up == "DBO" && j < t.Length && t[j] == '.') { sb.Append("public"); i = j; }
                else { sb.Append(word); i = j; }
                prevWord = word;
            }
            else if (c == '(') { depth++; sb.Append(c); i++; prevWord = "("; }
            else if (c == ')')
            {
                if (limits.Remove(depth, out var l)) sb.Append(" LIMIT " + l);
                depth--; sb.Append(c); i++; prevWord = ")";
            }
            else if (c == ';' && depth == 0) { EndStatement(); i++; }
            else { sb.Append(c); i++; if (!char.IsWhiteSpace(c)) prevWord = c.ToString(); }
        }
        EndStatement();
        return stmts;
    }

    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';
}
