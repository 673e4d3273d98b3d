// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// Runs TDS requests (SQL batch, RPC, transaction manager) on PostgreSQL; conventions are in Program.cs.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class PostgresExecutor : IDisposable
{
    NpgsqlConnection connection;
    NpgsqlTransaction transaction;
    long transactionId;

    public void Open(string connectionString)
    {
        connection = new NpgsqlConnection(connectionString);
        connection.Open();
        try
        {
            using var command = new NpgsqlCommand(CompatibilityOperators, connection);
            command.ExecuteNonQuery();
        }
        catch (PostgresException exception)
        {
            Console.Error.WriteLine("stand-in: T-SQL operators not installed: " + exception.MessageText);
        }
    }

    /// <summary>Operators T-SQL from LINQ to SQL relies on: bit compared with 1/0, string + string.</summary>
    const string CompatibilityOperators = """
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

    public void Dispose()
    {
        try
        {
            connection?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>sp_reset_connection (pooled connection reused): drop any open transaction.</summary>
    public void Reset()
    {
        if (transaction != null)
        {
            try
            {
                transaction.Rollback();
            }
            catch
            {
            }
            transaction = null;
        }
    }

    sealed class RpcParameter
    {
        public string Name;
        public bool ByReference;
        public object Value;
        public byte TdsType;
        public int Ordinal;
    }

    // ---- SQL batch ----
    public void RunBatch(byte[] message, TdsWriter writer)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        string sql = reader.ReadUcs2((message.Length - reader.Position) / 2);
        if (Program.LogRequests)
        {
            Console.Error.WriteLine("BATCH: " + sql);
        }
        RunText(sql, new List<RpcParameter>(), writer, false);
    }

    // ---- RPC: sp_executesql or a stored procedure ----
    public void RunRpc(byte[] message, TdsWriter writer)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        int nameLength = reader.ReadUInt16();
        string procedureName = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : reader.ReadUcs2(nameLength);
        reader.ReadUInt16(); // option flags
        var parameters = new List<RpcParameter>();
        while (!reader.End && reader.Buffer[reader.Position] != 0xFF && reader.Buffer[reader.Position] != 0x80 && reader.Buffer[reader.Position] != 0xFE)
        {
            var parameter = new RpcParameter { Ordinal = parameters.Count, Name = reader.ReadBVarChar() };
            parameter.ByReference = (reader.ReadUInt8() & 1) != 0;
            parameter.Value = reader.ReadTypeAndValue(out parameter.TdsType);
            parameters.Add(parameter);
        }
        if (Program.LogRequests)
        {
            Console.Error.WriteLine($"RPC {procedureName}: " + string.Join(", ", parameters.Select(parameter => $"{parameter.Name}{(parameter.ByReference ? " OUT" : "")}=[{parameter.TdsType:X2}]{parameter.Value}")));
        }
        if (procedureName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || procedureName.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            RunText((string)parameters[0].Value, parameters.Skip(2).ToList(), writer, true);
        }
        else
        {
            RunProcedure(procedureName, parameters, writer);
        }
    }

    // ---- transaction manager request ----
    public void RunTransactionManagerRequest(byte[] message, TdsWriter writer)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        int requestType = reader.ReadUInt16();
        var descriptor = BitConverter.GetBytes(transactionId);
        try
        {
            switch (requestType)
            {
                case 5: // TM_BEGIN_XACT
                    transaction?.Rollback();
                    transaction = connection.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++transactionId);
                    writer.WriteEnvChangeBytes(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // TM_COMMIT_XACT
                    transaction?.Commit();
                    transaction = null;
                    writer.WriteEnvChangeBytes(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // TM_ROLLBACK_XACT (to a savepoint when named)
                    string savepointName = reader.ReadBVarChar();
                    if (savepointName != "" && transaction != null)
                    {
                        transaction.Rollback(savepointName);
                        break;
                    }
                    transaction?.Rollback();
                    transaction = null;
                    writer.WriteEnvChangeBytes(10, Array.Empty<byte>(), descriptor);
                    break;
                case 9: // TM_SAVE_XACT
                    transaction?.Save(reader.ReadBVarChar());
                    break;
            }
            if (Program.LogRequests)
            {
                Console.Error.WriteLine($"TM {requestType}");
            }
            writer.WriteDone(TdsWriter.TokenDone, 0, 0, 0);
        }
        catch (Exception exception)
        {
            WriteError(writer, exception, TdsWriter.TokenDone);
        }
    }

    // ---- text commands ----
    void RunText(string tsql, List<RpcParameter> parameters, TdsWriter writer, bool isRpc)
    {
        int doneToken = isRpc ? TdsWriter.TokenDoneInProc : TdsWriter.TokenDone;
        try
        {
            long lastRowCount = 0;
            foreach (var statement in TranslateAll(tsql))
            {
                string sql = statement.Replace("@@ROWCOUNT", lastRowCount.ToString());
                // a datetime parameter holds only 1/300 s: "col = @p" after WHERE matches within that (LINQ to SQL's update checks)
                int whereIndex = Regex.Match(sql, @"\bWHERE\b", RegexOptions.IgnoreCase).Index;
                foreach (var parameter in parameters.Where(parameter => parameter.TdsType is 0x6F or 0x3D or 0x3A && parameter.Value != null && whereIndex > 0))
                {
                    sql = sql[..whereIndex] + Regex.Replace(sql[whereIndex..], $@"((?:""[^""]+""\.)*""[^""]+"")\s*=\s*{parameter.Name}\b",
                        match => $"(abs(extract(epoch from {match.Groups[1].Value} - {parameter.Name})) < 0.0017)");
                }
                if (Program.LogRequests)
                {
                    Console.Error.WriteLine("  PG: " + sql);
                }
                using var command = new NpgsqlCommand(sql, connection);
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(TypedParameter(parameter));
                }
                using var dataReader = command.ExecuteReader();
                if (dataReader.FieldCount > 0)
                {
                    WriteResultSet(dataReader, writer, doneToken, out lastRowCount);
                    continue;
                }
                string verb = sql.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                int currentCommand = verb switch
                {
                    "INSERT" => TdsWriter.CommandInsert,
                    "UPDATE" => TdsWriter.CommandUpdate,
                    "DELETE" => TdsWriter.CommandDelete,
                    "MERGE" => TdsWriter.CommandUpdate,
                    _ => 0
                };
                lastRowCount = currentCommand == 0 ? 0 : dataReader.RecordsAffected;
                writer.WriteDone(doneToken, TdsWriter.StatusMore | (currentCommand == 0 ? 0 : TdsWriter.StatusCount), currentCommand, lastRowCount);
            }
            if (isRpc)
            {
                writer.WriteUInt8(0x79);
                writer.WriteInt32(0);
                writer.WriteDone(TdsWriter.TokenDoneProc, 0, 0xE0, 0);
            }
            else
            {
                writer.WriteDone(TdsWriter.TokenDone, 0, 0, 0);
            }
        }
        catch (Exception exception)
        {
            WriteError(writer, exception, isRpc ? TdsWriter.TokenDoneProc : TdsWriter.TokenDone);
        }
    }

    // ---- stored procedure = PG function ----
    void RunProcedure(string procedureName, List<RpcParameter> parameters, TdsWriter writer)
    {
        var nameParts = procedureName.Split('.').Select(part => part.Trim('[', ']', '"').ToLowerInvariant()).ToList();
        if (nameParts.Count > 1 && nameParts[^2] == "dbo")
        {
            nameParts[^2] = "public";
        }
        string functionName = string.Join(".", nameParts.TakeLast(2).Select(QuoteIdentifier));
        var arguments = new List<string>();
        using var command = new NpgsqlCommand { Connection = connection };
        foreach (var parameter in parameters)
        {
            if (parameter.ByReference && parameter.Value == null)
            {
                continue;   // plain OUT parameter: not an input
            }
            command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object)UntypedArgument(parameter.Value) ?? DBNull.Value });
            arguments.Add($"{QuoteIdentifier(ParameterName(parameter.Name))} => ${command.Parameters.Count}");
        }
        command.CommandText = $"SELECT * FROM {functionName}({string.Join(", ", arguments)})";
        if (Program.LogRequests)
        {
            Console.Error.WriteLine("  PG: " + command.CommandText);
        }
        try
        {
            var outputParameters = parameters.Where(parameter => parameter.ByReference).ToDictionary(parameter => ParameterName(parameter.Name));
            using var dataReader = command.ExecuteReader();
            var columns = Enumerable.Range(0, dataReader.FieldCount).Select(i => (name: dataReader.GetName(i), type: dataReader.GetDataTypeName(i))).ToList();
            var outputValues = new List<(RpcParameter parameter, ResultColumn column, object value)>();
            if (columns.Count == 1 && columns[0].type == "void")
            {
            }
            else if (columns.All(column => column.name == "rowsaffected" || outputParameters.ContainsKey(column.name)))
            {
                var row = dataReader.Read()
                    ? Enumerable.Range(0, columns.Count).Select(i => dataReader.IsDBNull(i) ? null : NormalizeValue(dataReader.GetValue(i))).ToArray()
                    : new object[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i].name == "rowsaffected")
                    {
                        writer.WriteDone(TdsWriter.TokenDoneInProc, TdsWriter.StatusMore | TdsWriter.StatusCount, TdsWriter.CommandInsert, Convert.ToInt64(row[i] ?? 0));
                    }
                    else
                    {
                        outputValues.Add((outputParameters[columns[i].name], ResultColumn.For("", NormalizeType(dataReader.GetFieldType(i)), columns[i].type, new[] { row[i] }), row[i]));
                    }
                }
            }
            else
            {
                var firstRow = WriteResultSet(dataReader, writer, TdsWriter.TokenDoneInProc);
                if (firstRow != null)
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        if (outputParameters.TryGetValue(columns[i].name, out var outputParameter))
                        {
                            outputValues.Add((outputParameter, ResultColumn.For("", NormalizeType(dataReader.GetFieldType(i)), columns[i].type, new[] { firstRow[i] }), firstRow[i]));
                        }
                    }
                }
            }
            writer.WriteUInt8(0x79);   // RETURNSTATUS 0
            writer.WriteInt32(0);
            foreach (var (parameter, column, value) in outputValues)
            {
                writer.WriteUInt8(0xAC);
                writer.WriteUInt16(parameter.Ordinal);
                writer.WriteBVarChar(parameter.Name);
                writer.WriteUInt8(1);
                writer.WriteInt32(0);
                writer.WriteUInt16(1);
                column.WriteTypeInfo(writer);
                column.WriteValue(writer, value);
            }
            writer.WriteDone(TdsWriter.TokenDoneProc, 0, 0xE0, 0);
        }
        catch (Exception exception)
        {
            WriteError(writer, exception, TdsWriter.TokenDoneProc, procedureName);
        }
    }

    static object NormalizeValue(object value) => value switch
    {
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        TimeOnly time => time.ToTimeSpan(),
        _ => value
    };

    static Type NormalizeType(Type type) => type == typeof(DateOnly) ? typeof(DateTime) : type == typeof(TimeOnly) ? typeof(TimeSpan) : type;

    static string ParameterName(string name) => name.TrimStart('@').ToLowerInvariant();

    static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Writes COLMETADATA, the rows and a DONE for the reader's current result; returns the first row.</summary>
    static object[] WriteResultSet(NpgsqlDataReader dataReader, TdsWriter writer, int doneToken) => WriteResultSet(dataReader, writer, doneToken, out _);

    static object[] WriteResultSet(NpgsqlDataReader dataReader, TdsWriter writer, int doneToken, out long rowCount)
    {
        var rows = new List<object[]>();
        while (dataReader.Read())
        {
            var row = new object[dataReader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = dataReader.IsDBNull(i) ? null : dataReader.GetDataTypeName(i) == "void" ? null : NormalizeValue(dataReader.GetValue(i));
            }
            rows.Add(row);
        }
        var columns = Enumerable.Range(0, dataReader.FieldCount).Select(i =>
            ResultColumn.For(dataReader.GetName(i), dataReader.GetDataTypeName(i) == "void" ? typeof(string) : NormalizeType(dataReader.GetFieldType(i)), dataReader.GetDataTypeName(i), rows.Select(row => row[i]))).ToList();
        writer.WriteUInt8(0x81);
        writer.WriteUInt16(columns.Count);
        foreach (var column in columns)
        {
            column.WriteMetadata(writer);
        }
        foreach (var row in rows)
        {
            writer.WriteUInt8(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].WriteValue(writer, row[i]);
            }
        }
        rowCount = rows.Count;
        writer.WriteDone(doneToken, TdsWriter.StatusMore | TdsWriter.StatusCount, TdsWriter.CommandSelect, rowCount);
        return rows.FirstOrDefault();
    }

    void WriteError(TdsWriter writer, Exception exception, int doneToken, string procedureName = "")
    {
        if (exception is NpgsqlException { IsTransient: true } && connection.State != System.Data.ConnectionState.Open)
        {
            throw new IOException("PostgreSQL connection lost", exception);
        }
        string text = exception is PostgresException postgresException
            ? postgresException.MessageText + (postgresException.Detail != null ? " (" + postgresException.Detail + ")" : "")
            : exception.Message;
        int number = exception is PostgresException { SqlState: "23505" } ? 2627 : 50000;
        if (Program.LogRequests)
        {
            Console.Error.WriteLine("  ERROR: " + text);
        }
        writer.WriteMessage(true, number, 16, text, procedureName);
        if (doneToken == TdsWriter.TokenDoneProc)
        {
            writer.WriteUInt8(0x79);
            writer.WriteInt32(-6);
        }
        writer.WriteDone(doneToken, TdsWriter.StatusError, 0, 0);
    }

    /// <summary>sp_executesql parameter: passed typed, as SQL Server declared it.</summary>
    static NpgsqlParameter TypedParameter(RpcParameter parameter)
    {
        var npgsqlParameter = new NpgsqlParameter { ParameterName = ParameterName(parameter.Name) };
        var value = parameter.Value;
        if (value is DateTimeOffset dateTimeOffset)
        {
            value = dateTimeOffset.UtcDateTime;
        }
        npgsqlParameter.Value = value ?? DBNull.Value;
        npgsqlParameter.NpgsqlDbType = value switch
        {
            string when parameter.TdsType == 0xF1 => NpgsqlDbType.Xml,
            string => NpgsqlDbType.Text,
            short => NpgsqlDbType.Smallint,
            int => NpgsqlDbType.Integer,
            long => NpgsqlDbType.Bigint,
            bool => NpgsqlDbType.Boolean,
            decimal => NpgsqlDbType.Numeric,
            double => NpgsqlDbType.Double,
            float => NpgsqlDbType.Real,
            DateTime when parameter.TdsType == 0x28 => NpgsqlDbType.Date,
            DateTime dateTime when dateTime.Kind == DateTimeKind.Utc => NpgsqlDbType.TimestampTz,
            DateTime => NpgsqlDbType.Timestamp,
            Guid => NpgsqlDbType.Uuid,
            byte[] => NpgsqlDbType.Bytea,
            TimeSpan => NpgsqlDbType.Time,
            _ => parameter.TdsType switch
            {
                0x26 or 0x38 => NpgsqlDbType.Integer,
                0x7F => NpgsqlDbType.Bigint,
                0x34 or 0x30 => NpgsqlDbType.Smallint,
                0x68 or 0x32 => NpgsqlDbType.Boolean,
                0x6A or 0x6C or 0x6E or 0x3C or 0x7A => NpgsqlDbType.Numeric,
                0x6D or 0x3E => NpgsqlDbType.Double,
                0x3B => NpgsqlDbType.Real,
                0x6F or 0x3D or 0x3A or 0x2A => NpgsqlDbType.Timestamp,
                0x28 => NpgsqlDbType.Date,
                0x2B => NpgsqlDbType.TimestampTz,
                0xF1 => NpgsqlDbType.Xml,
                0x24 => NpgsqlDbType.Uuid,
                0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea,
                0x29 => NpgsqlDbType.Time,
                _ => NpgsqlDbType.Text
            }
        };
        return npgsqlParameter;
    }

    /// <summary>Stored-procedure argument: sent as text of unknown type, so PG converts it to the declared type.</summary>
    static string UntypedArgument(object value) => value switch
    {
        null => null,
        bool flag => flag ? "1" : "0",
        DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        byte[] bytes => "\\x" + Convert.ToHexString(bytes),
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        float number => number.ToString("R", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    // ---- T-SQL -> PostgreSQL rewriting ----
    static readonly Dictionary<string, string> FunctionRewrites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SCOPE_IDENTITY()"] = "lastval()", ["@@IDENTITY"] = "lastval()", ["GETDATE()"] = "LOCALTIMESTAMP",
        ["GETUTCDATE()"] = "(now() AT TIME ZONE 'UTC')", ["NEWID()"] = "gen_random_uuid()", ["ISNULL"] = "COALESCE", ["LEN"] = "LENGTH",
        ["UNICODE"] = "ASCII", ["NCHAR"] = "CHR", ["COUNT_BIG"] = "COUNT", ["@@ROWCOUNT"] = "@@ROWCOUNT",
    };
    static readonly Dictionary<string, string> TypeRewrites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["int"] = "integer", ["tinyint"] = "smallint", ["bit"] = "boolean", ["datetime"] = "timestamp", ["datetime2"] = "timestamp",
        ["smalldatetime"] = "timestamp", ["datetimeoffset"] = "timestamptz", ["float"] = "double precision", ["uniqueidentifier"] = "uuid",
        ["varbinary"] = "bytea", ["binary"] = "bytea", ["image"] = "bytea", ["ntext"] = "text", ["nvarchar"] = "varchar", ["nchar"] = "char",
        ["money"] = "numeric", ["smallmoney"] = "numeric", ["decimal"] = "numeric",
    };
    static readonly string[] StatementStartWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "EXEC", "EXECUTE" };

    /// <summary>T-SQL type (e.g. NVarChar(MAX), Int, Decimal(18,2)) to a PostgreSQL type.</summary>
    static string PostgresType(string tsqlType)
    {
        tsqlType = tsqlType.Trim();
        int parenthesisIndex = tsqlType.IndexOf('(');
        string typeName = (parenthesisIndex < 0 ? tsqlType : tsqlType[..parenthesisIndex]).Trim().Trim('[', ']');
        string typeArguments = parenthesisIndex < 0 ? "" : tsqlType[parenthesisIndex..];
        if (typeArguments.Contains("max", StringComparison.OrdinalIgnoreCase))
        {
            typeArguments = "";
        }
        if (typeName.Equals("nvarchar", StringComparison.OrdinalIgnoreCase) || typeName.Equals("varchar", StringComparison.OrdinalIgnoreCase))
        {
            return typeArguments == "" ? "text" : "varchar" + typeArguments;
        }
        if (TypeRewrites.ContainsKey(typeName) && TypeRewrites[typeName] is "bytea" or "boolean" or "timestamp" or "uuid" or "integer" or "smallint" or "double precision")
        {
            typeArguments = "";
        }
        return (TypeRewrites.TryGetValue(typeName, out var postgresName) ? postgresName : typeName) + typeArguments;
    }

    /// <summary>Index just past the parenthesis that closes the one at text[openIndex].</summary>
    static int IndexAfterClosingParenthesis(string text, int openIndex)
    {
        int depth = 0;
        int index = openIndex;
        do
        {
            if (text[index] == '\'')
            {
                index = text.IndexOf('\'', index + 1);
                if (index < 0)
                {
                    return text.Length;
                }
            }
            depth += text[index] == '(' ? 1 : text[index] == ')' ? -1 : 0;
            index++;
        } while (index < text.Length && depth > 0);
        return index;
    }

    /// <summary>Splits on commas at parenthesis depth 0 (outside quotes).</summary>
    static List<string> SplitArguments(string inner)
    {
        var arguments = new List<string>();
        int depth = 0;
        int start = 0;
        bool inQuotes = false;
        for (int i = 0; i < inner.Length; i++)
        {
            char character = inner[i];
            if (character == '\'')
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && character == '(')
            {
                depth++;
            }
            else if (!inQuotes && character == ')')
            {
                depth--;
            }
            else if (!inQuotes && character == ',' && depth == 0)
            {
                arguments.Add(inner[start..i]);
                start = i + 1;
            }
        }
        arguments.Add(inner[start..]);
        return arguments;
    }

    static string Translate(string tsql) => string.Join(";\n", TranslateAll(tsql));

    /// <summary>T-SQL batch to PostgreSQL statements.</summary>
    public static List<string> TranslateAll(string tsql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        var pendingLimits = new Dictionary<int, string>();   // paren depth -> pending LIMIT from TOP
        int depth = 0;
        string previousWord = "";
        string firstWord = "";
        bool afterValues = false;
        void EndStatement()
        {
            if (pendingLimits.Remove(0, out var limit))
            {
                current.Append(" LIMIT " + limit);
            }
            var statement = current.ToString().Trim();
            if (statement.Length > 0 && !firstWord.Equals("SET", StringComparison.OrdinalIgnoreCase))
            {
                statements.Add(statement);
            }
            current.Clear();
            previousWord = firstWord = "";
            afterValues = false;
        }
        for (int i = 0; i < tsql.Length;)
        {
            char character = tsql[i];
            if (character == '\'' || ((character == 'N' || character == 'n') && i + 1 < tsql.Length && tsql[i + 1] == '\'' && (i == 0 || !IsWordCharacter(tsql[i - 1]))))
            {
                int j = character == '\'' ? i + 1 : i + 2;
                while (j < tsql.Length && !(tsql[j] == '\'' && (j + 1 >= tsql.Length || tsql[j + 1] != '\'')))
                {
                    j += tsql[j] == '\'' ? 2 : 1;
                }
                current.Append(tsql, character == '\'' ? i : i + 1, j + 1 - (character == '\'' ? i : i + 1));
                i = j + 1;
                previousWord = "'";
            }
            else if (character == '[' || character == '"')
            {
                char closingCharacter = character == '[' ? ']' : '"';
                int j = tsql.IndexOf(closingCharacter, i + 1);
                if (j < 0)
                {
                    j = tsql.Length;
                }
                string name = tsql.Substring(i + 1, j - i - 1).ToLowerInvariant();
                current.Append(name == "dbo" && j + 1 < tsql.Length && tsql[j + 1] == '.' ? "public" : QuoteIdentifier(name));
                previousWord = "\"";
                i = j + 1;
            }
            else if (character == '-' && i + 1 < tsql.Length && tsql[i + 1] == '-')
            {
                int j = tsql.IndexOf('\n', i);
                i = j < 0 ? tsql.Length : j;
            }
            else if (character == '/' && i + 1 < tsql.Length && tsql[i + 1] == '*')
            {
                int j = tsql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = j < 0 ? tsql.Length : j + 2;
                current.Append(' ');
            }
            else if (IsWordCharacter(character) || character == '@')
            {
                int j = i;
                while (j < tsql.Length && (IsWordCharacter(tsql[j]) || tsql[j] == '@'))
                {
                    j++;
                }
                string word = tsql.Substring(i, j - i);
                string upperWord = word.ToUpperInvariant();
                int nextIndex = j;
                while (nextIndex < tsql.Length && char.IsWhiteSpace(tsql[nextIndex]))
                {
                    nextIndex++;
                }
                bool hasParenthesis = nextIndex < tsql.Length && tsql[nextIndex] == '(';
                bool isEmptyCall = hasParenthesis && nextIndex + 1 < tsql.Length && tsql[nextIndex + 1] == ')';
                // T-SQL needs no ';' between statements: a new statement starts at depth 0 with these words
                if (depth == 0 && firstWord != "" && StatementStartWords.Contains(upperWord) && previousWord.ToUpperInvariant() is not ("FOR" or "ON" or "DO" or "OR" or "INSTEAD" or "(" or "UNION" or "ALL" or "EXCEPT" or "INTERSECT")
                    && (firstWord is "SET" or "DECLARE" || (firstWord is "UPDATE" or "DELETE" && upperWord != "SET") || (firstWord == "INSERT" && afterValues) || (firstWord == "SELECT" && upperWord != "SELECT")))
                {
                    EndStatement();
                }
                if (depth == 0 && firstWord == "")
                {
                    firstWord = upperWord;
                }
                if (upperWord == "VALUES" && depth == 0)
                {
                    afterValues = true;
                }
                if (upperWord == "TOP" && previousWord.ToUpperInvariant() is "SELECT" or "DISTINCT")
                {
                    int end = nextIndex;
                    if (hasParenthesis)
                    {
                        end = IndexAfterClosingParenthesis(tsql, nextIndex);
                    }
                    else
                    {
                        while (end < tsql.Length && (IsWordCharacter(tsql[end]) || tsql[end] == '@'))
                        {
                            end++;
                        }
                    }
                    pendingLimits[depth] = Translate(tsql.Substring(nextIndex, end - nextIndex));
                    i = end;
                    continue;
                }
                if (hasParenthesis && !isEmptyCall && upperWord is "CONVERT" or "CAST" or "COUNT" or "COUNT_BIG")
                {
                    int end = IndexAfterClosingParenthesis(tsql, nextIndex);
                    string inner = tsql.Substring(nextIndex + 1, end - nextIndex - 2);
                    if (upperWord == "CONVERT")
                    {
                        var arguments = SplitArguments(inner);
                        current.Append($"CAST({Translate(arguments[1])} AS {PostgresType(arguments[0])})");
                    }
                    else if (upperWord == "CAST")
                    {
                        int asIndex = inner.LastIndexOf(" AS ", StringComparison.OrdinalIgnoreCase);
                        current.Append($"CAST({Translate(inner[..asIndex])} AS {PostgresType(inner[(asIndex + 4)..])})");
                    }
                    else
                    {
                        current.Append(upperWord == "COUNT" ? $"CAST(COUNT({Translate(inner)}) AS integer)" : $"COUNT({Translate(inner)})");
                    }
                    previousWord = ")";
                    i = end;
                    continue;
                }
                if (isEmptyCall && FunctionRewrites.TryGetValue(word + "()", out var replacement))
                {
                    current.Append(replacement);
                    i = nextIndex + 2;
                }
                else if (FunctionRewrites.TryGetValue(word, out replacement) && (word.StartsWith('@') || hasParenthesis))
                {
                    current.Append(replacement);
                    i = j;
                }
                else if (upperWord == "DBO" && j < tsql.Length && tsql[j] == '.')
                {
                    current.Append("public");
                    i = j;
                }
                else
                {
                    current.Append(word);
                    i = j;
                }
                previousWord = word;
            }
            else if (character == '(')
            {
                depth++;
                current.Append(character);
                i++;
                previousWord = "(";
            }
            else if (character == ')')
            {
                if (pendingLimits.Remove(depth, out var limit))
                {
                    current.Append(" LIMIT " + limit);
                }
                depth--;
                current.Append(character);
                i++;
                previousWord = ")";
            }
            else if (character == ';' && depth == 0)
            {
                EndStatement();
                i++;
            }
            else
            {
                current.Append(character);
                i++;
                if (!char.IsWhiteSpace(character))
                {
                    previousWord = character.ToString();
                }
            }
        }
        EndStatement();
        return statements;
    }

    static bool IsWordCharacter(char character) => char.IsLetterOrDigit(character) || character == '_' || character == '#' || character == '$';
}
