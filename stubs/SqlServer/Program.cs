// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// It listens for TDS 7.4 on 127.0.0.1 and hands every request to PostgreSQL 15 through Npgsql.
//   dotnet SqlServerStandIn.dll [port=1433] ["npgsql connection string"]   (STANDIN_LOG=1: print requests to stderr)
// Clients: Mono 6.8's System.Data.SqlClient and System.Data.Linq (LINQ to SQL, SqlProvider Sql2008 mode). Connection string:
//   Data Source=127.0.0.1,1433;Initial Catalog=VellevanX;User ID=sa;Password=standin;MultipleActiveResultSets=True
// Conventions for db/*.sql:
// - Names fold to lower case. T-SQL [Name] and "Name" become "name"; create tables/columns unquoted.
//   Schema VellevanX -> vellevanx; unqualified names and dbo.* live in public.
// - Stored procedure RPC Schema.Proc(@a, @b) runs  SELECT * FROM schema.proc(a => $1, b => $2)
//   (one PG function per name; arguments untyped so PG fits them to the declared types; parameters
//   the caller leaves out take the function's DEFAULTs). Booleans arrive as '1'/'0'.
//   - RETURNS TABLE(...)/SETOF ...        -> a result set
//   - RETURNS scalar (e.g. text)          -> a one-row one-column result set (ExecuteScalar)
//   - RETURNS void                        -> nothing (ExecuteNonQuery gives -1)
//   - OUT rowsaffected int (its only OUT) -> no result set; the value is the "rows affected" count
//     (compute it with GET DIAGNOSTICS rowsaffected = ROW_COUNT;)
//   - output parameters (@x Direction=Output/InputOutput) are filled from the function's OUT column
//     of the same name (x); an Output parameter sent as NULL is not passed in. Return status is 0.
//     If every result column is such an OUT column (or rowsaffected), no result set is sent.
// - Text (batches, sp_executesql) runs on PG statement by statement after rewrites: [x] -> "x", N'..' -> '..',
//   statements split where T-SQL needs no ';', statements starting with SET dropped,
//   TOP n / TOP (n) -> LIMIT n, CONVERT(type, x)/CAST(x AS type) with T-SQL types, COUNT(..) -> integer,
//   SCOPE_IDENTITY()/@@IDENTITY -> lastval() (so identity keys are serial/identity columns),
//   @@ROWCOUNT -> the previous statement's count, GETDATE() -> LOCALTIMESTAMP, GETUTCDATE(), ISNULL -> COALESCE,
//   LEN -> LENGTH, UNICODE -> ASCII, NCHAR(n) -> CHR, NEWID() -> gen_random_uuid(), dbo. -> public.
//   @p0 parameters are passed typed (nvarchar -> text, int -> integer, xml -> xml, datetime -> timestamp...);
//   "col = @p" with a datetime @p (1/300 s) after WHERE compares within 1/300 s (LINQ to SQL update checks).
//   On connecting it adds to public (once): operators boolean = integer, boolean <> integer (LINQ's
//   "[flag] = 1") and text + text (string concatenation).
// - Result types: int2/int4/int8 -> short/int/long, bool -> bit, numeric -> decimal, float4/8 -> float/double,
//   timestamp/timestamptz(local time)/date -> DateTime, time -> TimeSpan, uuid -> Guid, bytea -> byte[],
//   anything else (text, varchar, char, xml, json...) -> nvarchar string. Column names come back lower case
//   unless the function/query quotes them (SqlDataReader/DataRow lookups ignore case anyway).
// - PG errors become SqlException (error 50000, class 16; unique violation 2627); the connection stays usable.
// - One thread and one NpgsqlConnection per TDS connection; BeginTransaction/Commit/Rollback map to PG's;
//   MARS sessions share that connection (results are buffered whole). sp_reset_connection rolls back.
// Not supported: TLS (leave Encrypt off), LINQ to SQL's DECLARE/OUTPUT INTO pattern (a DB-generated key that is
//   not an identity), sp_prepare/sp_execute, bulk copy, several RPCs in one request.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    public static bool Log = Environment.GetEnvironmentVariable("STANDIN_LOG") == "1";

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string cs = args.Length > 1 ? args[1] : "Host=127.0.0.1;Port=5433;Username=postgres;Database=vellevanx";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Conn(client, cs).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection: pre-login, login, then requests (optionally multiplexed with MARS/SMP).</summary>
sealed class Conn
{
    readonly TcpClient client; readonly Stream s; readonly string cs;
    int packetSize = 4096;
    readonly Exec exec;
    sealed class Smp { public ushort Id; public uint SeqOut, SeqIn; public MemoryStream Buf = new(); public List<byte> Msg = new(); public int Status = -1; }
    readonly Dictionary<ushort, Smp> sessions = new();

    public Conn(TcpClient c, string cs) { client = c; s = c.GetStream(); this.cs = cs; exec = new Exec(); }

    public void Run()
    {
        try
        {
            var (type, _, msg) = ReadPlain();
            if (type != 0x12) return;
            bool mars = PreLogin(msg);
            (type, _, msg) = ReadPlain();
            if (type != 0x10) return;
            Login(msg);
            List<byte> plainMsg = new(); int plainStatus = -1;
            while (true)
            {
                int first = s.ReadByte();
                if (first < 0) return;
                if (first == 0x53 && mars)
                {
                    var h = Read(15);
                    var r = new Rd(h);
                    int flags = r.U8(); ushort sid = r.U16(); int len = r.I32(); uint seq = r.U32(); r.U32();
                    var payload = Read(len - 16);
                    if (flags == 0x01) sessions[sid] = new Smp { Id = sid };
                    else if (flags == 0x04) { sessions.Remove(sid); }
                    else if (flags == 0x08 && sessions.TryGetValue(sid, out var ss))
                    {
                        ss.SeqIn = seq;
                        SmpHeader(ss, 0x02, 16);   // ACK: widen the client's window
                        s.Flush();
                        ss.Buf.Write(payload);
                        while (true)
                        {
                            var all = ss.Buf.ToArray();
                            if (all.Length < 8) break;
                            int plen = all[2] << 8 | all[3];
                            if (all.Length < plen) break;
                            ss.Buf = new MemoryStream(); ss.Buf.Write(all, plen, all.Length - plen);
                            if (ss.Status < 0) ss.Status = all[1];
                            ss.Msg.AddRange(all.AsSpan(8, plen - 8).ToArray());
                            if ((all[1] & 1) != 0)
                            {
                                var m = ss.Msg.ToArray(); int st = ss.Status; ss.Msg.Clear(); ss.Status = -1;
                                Send(ss, Handle(all[0], st, m));
                            }
                        }
                    }
                }
                else
                {
                    var h = Read(7);
                    int plen = h[1] << 8 | h[2];
                    if (plainStatus < 0) plainStatus = h[0];
                    plainMsg.AddRange(Read(plen - 8));
                    if ((h[0] & 1) != 0)
                    {
                        var m = plainMsg.ToArray(); int st = plainStatus; plainMsg.Clear(); plainStatus = -1;
                        Send(null, Handle((byte)first, st, m));
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("stand-in connection error: " + e); }
        finally { exec.Dispose(); client.Close(); }
    }

    byte[] Handle(byte type, int status, byte[] msg)
    {
        var w = new Wr();
        if ((status & 0x18) != 0) { if ((status & 0x08) != 0) exec.Reset(); w.EnvChangeBytes(18, Array.Empty<byte>(), Array.Empty<byte>()); }
        try
        {
            switch (type)
            {
                case 0x01: exec.Batch(msg, w); break;
                case 0x03: exec.Rpc(msg, w); break;
                case 0x0E: exec.Tm(msg, w); break;
                case 0x06: w.Done(Wr.DONE, Wr.ATTN, 0, 0); break;
                default: throw new NotSupportedException($"TDS message type {type}");
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            w = new Wr();
            w.Message(true, 50000, 16, "stand-in: " + e.Message);
            w.Done(Wr.DONE, Wr.ERROR, 0, 0);
        }
        return w.ToArray();
    }

    byte[] Read(int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    (byte type, int status, byte[] msg) ReadPlain()
    {
        var all = new List<byte>(); byte type; int status = -1;
        while (true)
        {
            var h = Read(8);
            type = h[0]; if (status < 0) status = h[1];
            all.AddRange(Read((h[2] << 8 | h[3]) - 8));
            if ((h[1] & 1) != 0) return (type, status, all.ToArray());
        }
    }

    void SmpHeader(Smp ss, int flags, int len)
    {
        var w = new Wr();
        w.U8(0x53); w.U8(flags); w.U16(ss.Id); w.I32(len); w.I32((int)ss.SeqOut); w.I32((int)(ss.SeqIn + 64));
        s.Write(w.ToArray());
    }

    /// <summary>Sends a tabular-result message in packets (inside SMP DATA frames under MARS).</summary>
    void Send(Smp ss, byte[] msg, byte type = 0x04)
    {
        int max = packetSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, msg.Length - off);
            bool last = off + n >= msg.Length;
            var h = new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x34, id++, 0 };
            if (ss != null) { ss.SeqOut++; SmpHeader(ss, 0x08, 16 + 8 + n); }
            s.Write(h); s.Write(msg, off, n);
            off += n;
        } while (off < msg.Length);
        s.Flush();
    }

    bool PreLogin(byte[] msg)
    {
        bool mars = false;
        for (int p = 0; msg[p] != 0xFF; p += 5)
            if (msg[p] == 4) mars = msg[msg[p + 1] << 8 | msg[p + 2]] == 1;
        // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
        byte[][] data = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { (byte)(mars ? 1 : 0) } };
        var w = new Wr(); int off = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++) { w.U8(i); w.U8(off >> 8); w.U8(off); w.U8(0); w.U8(data[i].Length); off += data[i].Length; }
        w.U8(0xFF);
        foreach (var d in data) w.Raw(d);
        Send(null, w.ToArray());
        return mars;
    }

    void Login(byte[] msg)
    {
        var r = new Rd(msg);
        r.P = 8; int requested = r.I32();
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        string Field(int at) { r.P = at; int o = r.U16(), l = r.U16(); return Encoding.Unicode.GetString(msg, o, l * 2); }
        string db = Field(68); if (db == "") db = "master";
        var w = new Wr();
        try { exec.Open(cs); }
        catch (Exception e)
        {
            w.Message(true, 18456, 14, "Login failed: stand-in could not reach PostgreSQL: " + e.Message);
            w.Done(Wr.DONE, Wr.ERROR, 0, 0);
            Send(null, w.ToArray());
            throw new IOException("login failed");
        }
        w.EnvChange(1, db, "master");
        w.EnvChangeBytes(7, Wr.Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        var ack = new Wr();
        ack.U8(1); ack.Raw(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarchar("Microsoft SQL Server"); ack.Raw(new byte[] { 12, 0, 0x07, 0xD0 });
        w.U8(0xAD); w.U16((int)ack.S.Length); w.Raw(ack.ToArray());
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        w.Done(Wr.DONE, 0, 0, 0);
        Send(null, w.ToArray());
    }
}
