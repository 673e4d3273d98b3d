// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// It listens for TDS 7.4 on 127.0.0.1 and hands every request to PostgreSQL 15 through Npgsql.
//   dotnet SqlServerStandIn.dll port "npgsql connection string"
// Clients: Mono 6.8's System.Data.SqlClient and System.Data.Linq (LINQ to SQL, SqlProvider Sql2008 mode). Connection string
// (MARS is required: after login every request comes in SMP frames):
//   Data Source=127.0.0.1,1433;Initial Catalog=VellevanX;User ID=sa;Password=standin;MultipleActiveResultSets=True
// Conventions for db/*.sql:
// - Names fold to lower case. T-SQL [Name] becomes "name"; create tables/columns unquoted.
//   Schema VellevanX -> vellevanx; unqualified names live in public.
// - Stored procedure RPC Schema.Proc(@a, @b) runs  SELECT * FROM schema.proc(a => $1, b => $2)
//   (one PG function per name; arguments untyped so PG fits them to the declared types; parameters
//   the caller leaves out take the function's DEFAULTs). Booleans arrive as '1'/'0'.
//   - RETURNS TABLE(...)/SETOF ...        -> a result set
//   - RETURNS scalar (e.g. text)          -> a one-row one-column result set (ExecuteScalar)
//   - RETURNS void                        -> nothing (ExecuteNonQuery gives -1)
//   - OUT rowsaffected int (its only OUT) -> no result set; the value is the "rows affected" count
//     (compute it with GET DIAGNOSTICS rowsaffected = ROW_COUNT;)
//   - OUT columns named as the caller's output parameters (@x Direction=Output -> x), with or without
//     rowsaffected -> no result set; the parameters get the values. An Output parameter sent as NULL is not
//     passed in. Return status is 0.
// - Text (batches, sp_executesql) runs on PG as sent (the program's SQL is PostgreSQL's) after the rewrites
//   LINQ to SQL's T-SQL needs: [x] -> "x", TOP (n) -> LIMIT n, CONVERT(type, x) -> CAST(x AS type),
//   COUNT(..) -> integer, SCOPE_IDENTITY() -> lastval() (so identity keys are serial/identity columns),
//   UNICODE -> ASCII, and a SELECT after INSERT ... VALUES (..) starts a new statement.
//   @p0 parameters are passed typed (nvarchar -> text, int -> integer, datetime -> timestamp...).
//   On connecting it adds to public (once): operators boolean = integer, boolean <> integer (LINQ's
//   "[flag] = 1") and text + text (string concatenation).
// - Result types: int2/int4/int8 -> short/int/long, bool -> bit, numeric -> decimal, float4/8 -> float/double,
//   timestamp -> DateTime, uuid -> Guid, anything else (text, varchar, xml...) -> nvarchar string. Column names come
//   back lower case unless the function/query quotes them (SqlDataReader/DataRow lookups ignore case anyway).
// - PG errors become SqlException (error 50000, class 16; unique violation 2627); the connection stays usable.
// - One thread and one NpgsqlConnection per TDS connection; BeginTransaction/Commit/Rollback map to PG's;
//   MARS sessions share that connection (results are buffered whole). sp_reset_connection rolls back.
// Not supported: TLS (leave Encrypt off), LINQ to SQL's DECLARE/OUTPUT INTO pattern (a DB-generated key that is
//   not an identity), savepoints, sp_prepare/sp_execute, bulk copy, several RPCs in one request, binary, date, time,
//   money and xml parameters or results.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string connectionString = args[1];
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new TdsConnection(client, connectionString).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection: pre-login, login, then requests multiplexed with MARS/SMP.</summary>
sealed class TdsConnection
{
    readonly TcpClient client;
    readonly Stream stream;
    readonly string connectionString;
    int packetSize = 4096;
    readonly PostgresExecutor executor;

    /// <summary>One MARS session of the SMP layer: its sequence numbers and the message it is receiving.</summary>
    sealed class MarsSession
    {
        public ushort Id;
        public uint SentSequenceNumber;
        public uint ReceivedSequenceNumber;
        public MemoryStream PacketBuffer = new();
        public List<byte> MessageBytes = new();
        public int MessageStatus = -1;
    }

    readonly Dictionary<ushort, MarsSession> sessions = new();

    public TdsConnection(TcpClient client, string connectionString)
    {
        this.client = client;
        stream = client.GetStream();
        this.connectionString = connectionString;
        executor = new PostgresExecutor();
    }

    public void Run()
    {
        try
        {
            PreLogin(ReadPlainMessage());
            Login(ReadPlainMessage());
            while (true)
            {
                var header = ReadBytes(16);
                var reader = new TdsReader(header, 1);
                int flags = reader.ReadUInt8();
                ushort sessionId = reader.ReadUInt16();
                int length = reader.ReadInt32();
                uint sequenceNumber = reader.ReadUInt32();
                reader.ReadUInt32();
                var payload = ReadBytes(length - 16);
                if (flags == 0x01)
                {
                    sessions[sessionId] = new MarsSession { Id = sessionId };
                }
                else if (flags == 0x08 && sessions.TryGetValue(sessionId, out var session))
                {
                    session.ReceivedSequenceNumber = sequenceNumber;
                    WriteSmpHeader(session, 0x02, 16);   // ACK: widen the client's window
                    stream.Flush();
                    session.PacketBuffer.Write(payload);
                    while (true)
                    {
                        var buffered = session.PacketBuffer.ToArray();
                        if (buffered.Length < 8)
                        {
                            break;
                        }
                        int packetLength = buffered[2] << 8 | buffered[3];
                        if (buffered.Length < packetLength)
                        {
                            break;
                        }
                        session.PacketBuffer = new MemoryStream();
                        session.PacketBuffer.Write(buffered, packetLength, buffered.Length - packetLength);
                        if (session.MessageStatus < 0)
                        {
                            session.MessageStatus = buffered[1];
                        }
                        session.MessageBytes.AddRange(buffered.AsSpan(8, packetLength - 8).ToArray());
                        if ((buffered[1] & 1) != 0)
                        {
                            var sessionMessage = session.MessageBytes.ToArray();
                            int status = session.MessageStatus;
                            session.MessageBytes.Clear();
                            session.MessageStatus = -1;
                            SendMessage(session, HandleMessage(buffered[0], status, sessionMessage));
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("stand-in connection error: " + exception);
        }
        finally
        {
            executor.Dispose();
            client.Close();
        }
    }

    byte[] HandleMessage(byte messageType, int status, byte[] message)
    {
        var writer = new TdsWriter();
        if ((status & 0x18) != 0)
        {
            if ((status & 0x08) != 0)
            {
                executor.Reset();
            }
            writer.WriteEnvChangeBytes(18, Array.Empty<byte>(), Array.Empty<byte>());
        }
        switch (messageType)
        {
            case 0x03:
                executor.RunRpc(message, writer);
                break;
            case 0x0E:
                executor.RunTransactionManagerRequest(message, writer);
                break;
            case 0x06:
                writer.WriteDone(TdsWriter.TokenDone, TdsWriter.StatusAttention, 0, 0);
                break;
            default:
                executor.RunBatch(message, writer);
                break;
        }
        return writer.ToArray();
    }

    byte[] ReadBytes(int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>Reads a message sent before MARS starts (pre-login, login).</summary>
    byte[] ReadPlainMessage()
    {
        var message = new List<byte>();
        while (true)
        {
            var header = ReadBytes(8);
            message.AddRange(ReadBytes((header[2] << 8 | header[3]) - 8));
            if ((header[1] & 1) != 0)
            {
                return message.ToArray();
            }
        }
    }

    void WriteSmpHeader(MarsSession session, int flags, int length)
    {
        var writer = new TdsWriter();
        writer.WriteUInt8(0x53);
        writer.WriteUInt8(flags);
        writer.WriteUInt16(session.Id);
        writer.WriteInt32(length);
        writer.WriteInt32((int)session.SentSequenceNumber);
        writer.WriteInt32((int)(session.ReceivedSequenceNumber + 64));
        stream.Write(writer.ToArray());
    }

    /// <summary>Sends a tabular-result message in packets (inside SMP DATA frames under MARS).</summary>
    void SendMessage(MarsSession session, byte[] message)
    {
        int maxPayloadLength = packetSize - 8;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int payloadLength = Math.Min(maxPayloadLength, message.Length - offset);
            bool isLast = offset + payloadLength >= message.Length;
            var header = new byte[] { 0x04, (byte)(isLast ? 1 : 0), (byte)((payloadLength + 8) >> 8), (byte)(payloadLength + 8), 0, 0x34, packetId++, 0 };
            if (session != null)
            {
                session.SentSequenceNumber++;
                WriteSmpHeader(session, 0x08, 16 + 8 + payloadLength);
            }
            stream.Write(header);
            stream.Write(message, offset, payloadLength);
            offset += payloadLength;
        } while (offset < message.Length);
        stream.Flush();
    }

    void PreLogin(byte[] message)
    {
        bool marsEnabled = false;
        for (int optionOffset = 0; message[optionOffset] != 0xFF; optionOffset += 5)
        {
            if (message[optionOffset] == 4)
            {
                marsEnabled = message[message[optionOffset + 1] << 8 | message[optionOffset + 2]] == 1;
            }
        }
        // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
        byte[][] optionData = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { (byte)(marsEnabled ? 1 : 0) } };
        var writer = new TdsWriter();
        int dataOffset = optionData.Length * 5 + 1;
        for (int i = 0; i < optionData.Length; i++)
        {
            writer.WriteUInt8(i);
            writer.WriteUInt8(dataOffset >> 8);
            writer.WriteUInt8(dataOffset);
            writer.WriteUInt8(0);
            writer.WriteUInt8(optionData[i].Length);
            dataOffset += optionData[i].Length;
        }
        writer.WriteUInt8(0xFF);
        foreach (var data in optionData)
        {
            writer.WriteBytes(data);
        }
        SendMessage(null, writer.ToArray());
    }

    void Login(byte[] message)
    {
        var reader = new TdsReader(message);
        reader.Position = 8;
        int requestedPacketSize = reader.ReadInt32();
        if (requestedPacketSize >= 512 && requestedPacketSize <= 32767)
        {
            packetSize = requestedPacketSize;
        }
        string ReadLoginString(int offsetPosition)
        {
            reader.Position = offsetPosition;
            int offset = reader.ReadUInt16();
            int length = reader.ReadUInt16();
            return Encoding.Unicode.GetString(message, offset, length * 2);
        }
        string database = ReadLoginString(68);
        executor.Open(connectionString);
        var writer = new TdsWriter();
        writer.WriteEnvChange(1, database, "master");
        writer.WriteEnvChangeBytes(7, TdsWriter.Collation, Array.Empty<byte>());
        writer.WriteEnvChange(2, "us_english", "");
        var loginAck = new TdsWriter();
        loginAck.WriteUInt8(1);
        loginAck.WriteBytes(new byte[] { 0x74, 0, 0, 0x04 });
        loginAck.WriteBVarChar("Microsoft SQL Server");
        loginAck.WriteBytes(new byte[] { 12, 0, 0x07, 0xD0 });
        writer.WriteUInt8(0xAD);
        writer.WriteUInt16((int)loginAck.Output.Length);
        writer.WriteBytes(loginAck.ToArray());
        writer.WriteEnvChange(4, packetSize.ToString(), packetSize.ToString());
        writer.WriteDone(TdsWriter.TokenDone, 0, 0, 0);
        SendMessage(null, writer.ToArray());
    }
}
