// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// Runs TDS requests (SQL batch, RPC, transaction manager) on PostgreSQL; conventions are in Program.cs.
using System.Globalization;
using System.Text;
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
        connection?.Dispose();
    }

    /// <summary>sp_reset_connection (pooled connection reused): drop any open transaction.</summary>
    public void Reset()
    {
        // Only rolls back the open transaction. SQL Server's sp_reset_connection also resets
        // session state such as temporary tables and SET options.
        transaction?.Rollback();
        transaction = null;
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
        RunText(reader.ReadUcs2((message.Length - reader.Position) / 2), new List<RpcParameter>(), writer, false);
    }

    // ---- RPC: sp_executesql (SqlClient sends it as ProcID 10) or a stored procedure ----
    public void RunRpc(byte[] message, TdsWriter writer)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        int nameLength = reader.ReadUInt16();
        bool isExecuteSql = nameLength == 0xFFFF;
        string procedureName = isExecuteSql ? "sp_executesql" : reader.ReadUcs2(nameLength);
        reader.Position += isExecuteSql ? 4 : 2;   // ProcID, option flags
        var parameters = new List<RpcParameter>();
        while (!reader.End && reader.Buffer[reader.Position] != 0xFF && reader.Buffer[reader.Position] != 0x80 && reader.Buffer[reader.Position] != 0xFE)
        {
            var parameter = new RpcParameter { Ordinal = parameters.Count, Name = reader.ReadBVarChar() };
            parameter.ByReference = (reader.ReadUInt8() & 1) != 0;
            parameter.Value = reader.ReadTypeAndValue(out parameter.TdsType);
            parameters.Add(parameter);
        }
        if (isExecuteSql)
        {
            RunText((string)parameters[0].Value, parameters.Skip(2).ToList(), writer, true);
        }
        else
        {
            RunProcedure(procedureName, parameters, writer);
        }
    }

    // ---- transaction manager request (LINQ to SQL's SubmitChanges) ----
    public void RunTransactionManagerRequest(byte[] message, TdsWriter writer)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        int requestType = reader.ReadUInt16();
        var descriptor = BitConverter.GetBytes(transactionId);
        try
        {
            // Only begin, commit and rollback are handled. Any other request type, such as a
            // savepoint or promote request, gets a bare DONE here and has no effect, whereas SQL
            // Server acts on it.
            switch (requestType)
            {
                case 5: // TM_BEGIN_XACT
                    transaction = connection.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++transactionId);
                    writer.WriteEnvChangeBytes(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // TM_COMMIT_XACT
                    transaction?.Commit();
                    transaction = null;
                    writer.WriteEnvChangeBytes(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // TM_ROLLBACK_XACT
                    transaction?.Rollback();
                    transaction = null;
                    writer.WriteEnvChangeBytes(10, Array.Empty<byte>(), descriptor);
                    break;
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
            foreach (var sql in TranslateAll(tsql))
            {
                using var command = new NpgsqlCommand(sql, connection);
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(TypedParameter(parameter));
                }
                using var dataReader = command.ExecuteReader();
                if (dataReader.FieldCount > 0)
                {
                    WriteResultSet(dataReader, writer, doneToken);
                    continue;
                }
                string verb = sql.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                int currentCommand = verb switch
                {
                    "INSERT" => TdsWriter.CommandInsert,
                    "UPDATE" => TdsWriter.CommandUpdate,
                    "DELETE" => TdsWriter.CommandDelete,
                    _ => 0
                };
                writer.WriteDone(doneToken, TdsWriter.StatusMore | (currentCommand == 0 ? 0 : TdsWriter.StatusCount), currentCommand, currentCommand == 0 ? 0 : dataReader.RecordsAffected);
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
        // The name is lower-cased and only its last two parts are kept, so a database prefix is
        // dropped. SQL Server honours the full three-part name.
        string functionName = string.Join(".", procedureName.Split('.').Select(part => QuoteIdentifier(part.Trim('[', ']', '"').ToLowerInvariant())).TakeLast(2));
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
                dataReader.Read();
                var row = Enumerable.Range(0, columns.Count).Select(i => dataReader.IsDBNull(i) ? null : dataReader.GetValue(i)).ToArray();
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i].name == "rowsaffected")
                    {
                        // A rowsaffected column is always reported as an INSERT count, whatever
                        // the function did, whereas SQL Server reports the command that actually
                        // ran.
                        writer.WriteDone(TdsWriter.TokenDoneInProc, TdsWriter.StatusMore | TdsWriter.StatusCount, TdsWriter.CommandInsert, Convert.ToInt64(row[i] ?? 0));
                    }
                    else
                    {
                        outputValues.Add((outputParameters[columns[i].name], ResultColumn.For("", dataReader.GetFieldType(i), new[] { row[i] }), row[i]));
                    }
                }
            }
            else
            {
                WriteResultSet(dataReader, writer, TdsWriter.TokenDoneInProc);
            }
            // The return status here is always 0, whereas SQL Server sends the procedure's RETURN
            // value.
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

    static string ParameterName(string name) => name.TrimStart('@').ToLowerInvariant();

    static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Writes COLMETADATA, the rows and a DONE for the reader's current result.</summary>
    static void WriteResultSet(NpgsqlDataReader dataReader, TdsWriter writer, int doneToken)
    {
        var rows = new List<object[]>();
        while (dataReader.Read())
        {
            var row = new object[dataReader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = dataReader.IsDBNull(i) ? null : dataReader.GetDataTypeName(i) == "void" ? null : dataReader.GetValue(i);
            }
            rows.Add(row);
        }
        var columns = Enumerable.Range(0, dataReader.FieldCount).Select(i =>
            ResultColumn.For(dataReader.GetName(i), dataReader.GetDataTypeName(i) == "void" ? typeof(string) : dataReader.GetFieldType(i), rows.Select(row => row[i]))).ToList();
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
        writer.WriteDone(doneToken, TdsWriter.StatusMore | TdsWriter.StatusCount, TdsWriter.CommandSelect, rows.Count);
    }

    void WriteError(TdsWriter writer, Exception exception, int doneToken, string procedureName = "")
    {
        string text = exception is PostgresException postgresException
            ? postgresException.MessageText + (postgresException.Detail != null ? " (" + postgresException.Detail + ")" : "")
            : exception.Message;
        // Only a unique violation (PostgreSQL 23505) maps to SQL Server's 2627. Every other
        // failure is reported as 50000 at severity 16, whereas SQL Server sends each error's own
        // number and severity.
        int number = exception is PostgresException { SqlState: "23505" } ? 2627 : 50000;
        writer.WriteMessage(number, 16, text, procedureName);
        if (doneToken == TdsWriter.TokenDoneProc)
        {
            writer.WriteUInt8(0x79);
            writer.WriteInt32(-6);
        }
        writer.WriteDone(doneToken, TdsWriter.StatusError, 0, 0);
    }

    /// <summary>sp_executesql parameter: passed typed, as SQL Server declared it.</summary>
    static NpgsqlParameter TypedParameter(RpcParameter parameter) => new()
    {
        ParameterName = ParameterName(parameter.Name),
        Value = parameter.Value ?? DBNull.Value,
        NpgsqlDbType = parameter.Value switch
        {
            string => NpgsqlDbType.Text,
            short => NpgsqlDbType.Smallint,
            int => NpgsqlDbType.Integer,
            long => NpgsqlDbType.Bigint,
            bool => NpgsqlDbType.Boolean,
            decimal => NpgsqlDbType.Numeric,
            double => NpgsqlDbType.Double,
            float => NpgsqlDbType.Real,
            DateTime => NpgsqlDbType.Timestamp,
            Guid => NpgsqlDbType.Uuid,
            _ => parameter.TdsType switch
            {
                0x26 => NpgsqlDbType.Integer,
                0x68 => NpgsqlDbType.Boolean,
                0x6A or 0x6C => NpgsqlDbType.Numeric,
                0x6D => NpgsqlDbType.Double,
                0x6F => NpgsqlDbType.Timestamp,
                0x24 => NpgsqlDbType.Uuid,
                _ => NpgsqlDbType.Text
            }
        }
    };

    /// <summary>Stored-procedure argument: sent as text of unknown type, so PG converts it to the declared type.</summary>
    static string UntypedArgument(object value) => value switch
    {
        null => null,
        bool flag => flag ? "1" : "0",
        DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    // ---- T-SQL -> PostgreSQL rewriting (of what LINQ to SQL sends; the program's own SQL is PostgreSQL's) ----

    /// <summary>Index just past the parenthesis that closes the one at text[openIndex].</summary>
    static int IndexAfterClosingParenthesis(string text, int openIndex)
    {
        int depth = 0;
        int index = openIndex;
        do
        {
            depth += text[index] == '(' ? 1 : text[index] == ')' ? -1 : 0;
            index++;
        } while (index < text.Length && depth > 0);
        return index;
    }

    static string Translate(string tsql) => string.Join(";\n", TranslateAll(tsql));

    /// <summary>T-SQL batch to PostgreSQL statements.</summary>
    public static List<string> TranslateAll(string tsql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        string pendingLimit = null;   // from SELECT TOP (n)
        int depth = 0;
        string firstWord = "";
        bool afterValues = false;
        void EndStatement()
        {
            if (pendingLimit != null)
            {
                current.Append(" LIMIT " + pendingLimit);
            }
            var statement = current.ToString().Trim();
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
            current.Clear();
            pendingLimit = null;
            firstWord = "";
            afterValues = false;
        }
        for (int i = 0; i < tsql.Length;)
        {
            char character = tsql[i];
            if (character == '\'')
            {
                int j = i + 1;
                while (j < tsql.Length && !(tsql[j] == '\'' && (j + 1 >= tsql.Length || tsql[j + 1] != '\'')))
                {
                    j += tsql[j] == '\'' ? 2 : 1;
                }
                current.Append(tsql, i, j + 1 - i);
                i = j + 1;
            }
            else if (character == '[')
            {
                int j = tsql.IndexOf(']', i + 1);
                current.Append(QuoteIdentifier(tsql.Substring(i + 1, j - i - 1).ToLowerInvariant()));
                i = j + 1;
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
                // LINQ to SQL's identity query follows its INSERT ... VALUES (...) without a ';'
                if (depth == 0 && firstWord == "INSERT" && afterValues && upperWord == "SELECT")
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
                if (upperWord == "TOP" && hasParenthesis && current.ToString().TrimEnd().EndsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    int end = IndexAfterClosingParenthesis(tsql, nextIndex);
                    pendingLimit = tsql[nextIndex..end];
                    i = end;
                    continue;
                }
                if (hasParenthesis && !isEmptyCall && upperWord is "CONVERT" or "COUNT")
                {
                    int end = IndexAfterClosingParenthesis(tsql, nextIndex);
                    string inner = tsql.Substring(nextIndex + 1, end - nextIndex - 2);
                    int commaIndex = inner.IndexOf(',');
                    current.Append(upperWord == "COUNT" ? $"CAST(COUNT({Translate(inner)}) AS integer)" : $"CAST({Translate(inner[(commaIndex + 1)..])} AS {inner[..commaIndex]})");
                    i = end;
                    continue;
                }
                if (isEmptyCall && upperWord == "SCOPE_IDENTITY")
                {
                    // lastval() gives the last value any sequence produced in this session.
                    // SCOPE_IDENTITY() is limited to the current scope, so an insert made by a
                    // trigger can change the result here but not on SQL Server.
                    current.Append("lastval()");
                    i = nextIndex + 2;
                }
                else
                {
                    current.Append(hasParenthesis && upperWord == "UNICODE" ? "ASCII" : word);
                    i = j;
                }
            }
            else if (character == '(')
            {
                depth++;
                current.Append(character);
                i++;
            }
            else if (character == ')')
            {
                depth--;
                current.Append(character);
                i++;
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
            }
        }
        EndStatement();
        return statements;
    }

    static bool IsWordCharacter(char character) => char.IsLetterOrDigit(character) || character == '_' || character == '#' || character == '$';
}
