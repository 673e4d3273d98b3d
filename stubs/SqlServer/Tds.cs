// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// TDS 7.4 encoding helpers (MS-TDS): reading request values, writing tokens and column values.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Little-endian reader over one TDS message.</summary>
sealed class Rd
{
    public readonly byte[] B; public int P;
    public Rd(byte[] b, int p = 0) { B = b; P = p; }
    public bool End => P >= B.Length;
    public byte U8() => B[P++];
    public ushort U16() { var v = BitConverter.ToUInt16(B, P); P += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(B, P); P += 4; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(B, P); P += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(B, P); P += 8; return v; }
    public byte[] Bytes(int n) { var r = B.AsSpan(P, n).ToArray(); P += n; return r; }
    public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(B, P, chars * 2); P += chars * 2; return s; }
    public string BVarchar() => Ucs2(U8());
    public string UsVarchar() => Ucs2(U16());
    public ulong UInt(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)B[P + i] << (8 * i); P += n; return v; }

    /// <summary>ALL_HEADERS: skipped (the transaction descriptor is implied: one PG connection per TDS connection).</summary>
    public void SkipAllHeaders() { int len = BitConverter.ToInt32(B, P); P += len; }

    byte[] Plp()
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Bytes((int)n));
        return ms.ToArray();
    }

    /// <summary>Reads TYPE_INFO then the value of one RPC parameter. Returns the CLR value (null = NULL) and the type code.</summary>
    public object TypeAndValue(out byte type)
    {
        type = U8();
        int len = 0, scale = 0;
        switch (type)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: len = U8(); break;
            case 0x6A: case 0x6C: len = U8(); U8(); scale = U8(); break;
            case 0x29: case 0x2A: case 0x2B: scale = U8(); break;
            case 0xA5: case 0xAD: len = U16(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: len = U16(); P += 5; break;
            case 0x22: I32(); break;
            case 0x23: case 0x63: I32(); P += 5; break;
            case 0xF1: if (U8() == 1) { BVarchar(); BVarchar(); UsVarchar(); } break;
        }
        switch (type)
        {
            case 0x1F: return null;
            case 0x30: return (short)U8();
            case 0x32: return U8() != 0;
            case 0x34: return (short)U16();
            case 0x38: return I32();
            case 0x7F: return I64();
            case 0x3B: return BitConverter.Int32BitsToSingle(I32());
            case 0x3E: return BitConverter.Int64BitsToDouble(I64());
            case 0x3D: return DateTimeValue(8);
            case 0x3A: return DateTimeValue(4);
            case 0x3C: return MoneyValue(8);
            case 0x7A: return MoneyValue(4);
            case 0x28: case 0x29: case 0x2A: case 0x2B:
                {
                    int n = U8(); if (n == 0) return null;
                    if (type == 0x28) return new DateTime(1, 1, 1).AddDays(UInt(3));
                    int tl = type == 0x29 ? n : n - 3 - (type == 0x2B ? 2 : 0);
                    var time = TimeSpan.FromTicks((long)UInt(tl) * (long)Math.Pow(10, 7 - scale));
                    if (type == 0x29) return time;
                    var dt = new DateTime(1, 1, 1).AddDays(UInt(3)) + time;
                    if (type == 0x2A) return dt;
                    short off = (short)U16();
                    return new DateTimeOffset(dt.AddMinutes(off), TimeSpan.FromMinutes(off));
                }
        }
        if (len == 0xFFFF || type == 0xF1)     // PLP (MAX) value
        {
            var b = Plp();
            return b == null ? null : type is 0xA5 or 0xAD ? b : type is 0xA7 or 0xAF ? Encoding.Latin1.GetString(b) : Encoding.Unicode.GetString(b).TrimStart('\uFEFF');
        }
        switch (type)
        {
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int n = U16(); if (n == 0xFFFF) return null;
                    var b = Bytes(n);
                    return type is 0xA5 or 0xAD ? b : type is 0xA7 or 0xAF ? Encoding.Latin1.GetString(b) : Encoding.Unicode.GetString(b);
                }
            case 0x22: case 0x23: case 0x63:
                {
                    int n = I32(); if (n == -1) return null;
                    var b = Bytes(n);
                    return type == 0x22 ? b : type == 0x23 ? Encoding.Latin1.GetString(b) : Encoding.Unicode.GetString(b);
                }
        }
        int vl = U8();                           // BYTELEN types
        if (vl == 0) return null;
        switch (type)
        {
            case 0x24: return new Guid(Bytes(16));
            case 0x26: return vl switch { 1 => (short)U8(), 2 => (short)U16(), 4 => I32(), _ => (object)I64() };
            case 0x68: return U8() != 0;
            case 0x6D: return vl == 4 ? (object)BitConverter.Int32BitsToSingle(I32()) : BitConverter.Int64BitsToDouble(I64());
            case 0x6E: return MoneyValue(vl);
            case 0x6F: return DateTimeValue(vl);
            case 0x6A: case 0x6C:
                {
                    bool pos = U8() == 1;
                    var mag = new BigInteger(Bytes(vl - 1), isUnsigned: true);
                    var d = (decimal)mag / (decimal)BigInteger.Pow(10, scale);
                    return pos ? d : -d;
                }
        }
        throw new NotSupportedException($"parameter type 0x{type:X2}");
    }

    DateTime DateTimeValue(int n) => n == 4
        ? new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16())
        : new DateTime(1900, 1, 1).AddDays(I32()).AddTicks((long)Math.Round(U32() * 10_000_000.0 / 300));

    decimal MoneyValue(int n) => n == 4 ? I32() / 10000m : ((long)I32() << 32 | U32()) / 10000m;
}

/// <summary>Builds a TDS message (token stream).</summary>
sealed class Wr
{
    public readonly MemoryStream S = new();
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General (LCID 1033), CI_AS
    public void U8(int v) => S.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void I32(int v) => S.Write(BitConverter.GetBytes(v));
    public void I64(long v) => S.Write(BitConverter.GetBytes(v));
    public void Raw(byte[] b) => S.Write(b);
    public void UInt(ulong v, int n) { for (int i = 0; i < n; i++) U8((int)(v >> (8 * i))); }
    public void BVarchar(string s) { U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => S.ToArray();

    public void Done(int token, int status, int curCmd, long rows) { U8(token); U16(status); U16(curCmd); I64(rows); }
    public const int DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const int MORE = 0x01, ERROR = 0x02, COUNT = 0x10, ATTN = 0x20;
    public const int SELECT = 0xC1, INSERT = 0xC3, DELETE = 0xC4, UPDATE = 0xC5;

    public void EnvChange(int type, string nv, string ov)
    {
        U8(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); U8(type); BVarchar(nv); BVarchar(ov);
    }
    public void EnvChangeBytes(int type, byte[] nv, byte[] ov)
    {
        U8(0xE3); U16(3 + nv.Length + ov.Length); U8(type); U8(nv.Length); Raw(nv); U8(ov.Length); Raw(ov);
    }
    public void Message(bool error, int number, int cls, string text, string proc = "")
    {
        var body = new Wr();
        body.I32(number); body.U8(1); body.U8(cls); body.UsVarchar(text); body.BVarchar("STANDIN"); body.BVarchar(proc); body.I32(1);
        U8(error ? 0xAA : 0xAB); U16((int)body.S.Length); Raw(body.ToArray());
    }
}

/// <summary>One result column: the TDS type chosen from the PostgreSQL column and its buffered values.</summary>
sealed class Col
{
    public string Name; public byte Type; public int Len; public byte Scale; public bool Max; public bool Local;

    /// <summary>Chooses a TDS type for a column of .NET type t (as Npgsql gives it) and PostgreSQL type pgType.</summary>
    public static Col For(string name, Type t, string pgType, IEnumerable<object> values)
    {
        var c = new Col { Name = name };
        if (t == typeof(short)) { c.Type = 0x26; c.Len = 2; }
        else if (t == typeof(int)) { c.Type = 0x26; c.Len = 4; }
        else if (t == typeof(long)) { c.Type = 0x26; c.Len = 8; }
        else if (t == typeof(byte)) { c.Type = 0x26; c.Len = 1; }
        else if (t == typeof(bool)) { c.Type = 0x68; c.Len = 1; }
        else if (t == typeof(float)) { c.Type = 0x6D; c.Len = 4; }
        else if (t == typeof(double)) { c.Type = 0x6D; c.Len = 8; }
        else if (t == typeof(Guid)) { c.Type = 0x24; c.Len = 16; }
        else if (t == typeof(decimal))
        {
            c.Type = 0x6A; c.Len = 17;
            c.Scale = (byte)Math.Min(28, values.OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max());
        }
        else if (t == typeof(DateTime) && pgType == "date") c.Type = 0x28;
        else if (t == typeof(DateTime)) { c.Type = 0x2A; c.Scale = 7; c.Local = pgType.Contains("with time zone"); }
        else if (t == typeof(TimeSpan) && pgType.StartsWith("time")) { c.Type = 0x29; c.Scale = 7; }
        else if (t == typeof(byte[])) { c.Type = 0xA5; c.Max = values.OfType<byte[]>().Any(b => b.Length > 8000); c.Len = c.Max ? 0xFFFF : 8000; }
        else { c.Type = 0xE7; c.Max = values.Any(v => v != null && Str(v).Length > 4000); c.Len = c.Max ? 0xFFFF : 8000; }
        return c;
    }

    static string Str(object v) => v switch
    {
        string s => s,
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        System.Collections.IEnumerable e => "{" + string.Join(",", e.Cast<object>().Select(Str)) + "}",
        _ => v.ToString()
    };

    /// <summary>TYPE_INFO (after UserType and Flags).</summary>
    public void WriteTypeInfo(Wr w)
    {
        w.U8(Type);
        switch (Type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x24: w.U8(Len); break;
            case 0x6A: w.U8(17); w.U8(38); w.U8(Scale); break;
            case 0x29: case 0x2A: w.U8(Scale); break;
            case 0xA5: w.U16(Len); break;
            case 0xE7: w.U16(Len); w.Raw(Wr.Collation); break;
        }
    }

    public void WriteMeta(Wr w) { w.I32(0); w.U16(0x0001 /* nullable */); WriteTypeInfo(w); w.BVarchar(Name); }

    public void WriteValue(Wr w, object v)
    {
        if (v == null)
        {
            if (Max) w.I64(-1); else if (Type == 0xE7 || Type == 0xA5) w.U16(0xFFFF); else w.U8(0);
            return;
        }
        switch (Type)
        {
            case 0x26: w.U8(Len); w.UInt((ulong)Convert.ToInt64(v), Len); break;
            case 0x68: w.U8(1); w.U8((bool)v ? 1 : 0); break;
            case 0x6D: w.U8(Len); if (Len == 4) w.I32(BitConverter.SingleToInt32Bits((float)v)); else w.I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case 0x24: w.U8(16); w.Raw(((Guid)v).ToByteArray()); break;
            case 0x6A:
                {
                    var d = (decimal)v;
                    var bits = decimal.GetBits(d);
                    var mant = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mant *= BigInteger.Pow(10, Scale - d.Scale);
                    var mb = mant.ToByteArray(isUnsigned: true);
                    w.U8(17); w.U8(d < 0 ? 0 : 1); w.Raw(mb); w.Raw(new byte[16 - mb.Length]);
                    break;
                }
            case 0x28: w.U8(3); w.UInt((ulong)((DateTime)v).Date.Subtract(DateTime.MinValue).Days, 3); break;
            case 0x2A:
                {
                    var dt = (DateTime)v; if (Local) dt = dt.ToLocalTime();
                    w.U8(8); w.UInt((ulong)dt.TimeOfDay.Ticks, 5); w.UInt((ulong)(dt.Date - DateTime.MinValue).Days, 3);
                    break;
                }
            case 0x29: w.U8(5); w.UInt((ulong)((TimeSpan)v).Ticks, 5); break;
            default:
                {
                    var b = Type == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(Str(v));
                    if (!Max) { w.U16(b.Length); w.Raw(b); break; }
                    w.I64(b.Length);
                    if (b.Length > 0) { w.I32(b.Length); w.Raw(b); }
                    w.I32(0);
                    break;
                }
        }
    }
}
