// Stand-in for Microsoft SQL Server for this project's tests/runs (not a real SQL Server).
// TDS 7.4 encoding helpers (MS-TDS): reading request values, writing tokens and column values.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Little-endian reader over one TDS message.</summary>
sealed class TdsReader
{
    public readonly byte[] Buffer;
    public int Position;

    public TdsReader(byte[] buffer, int position = 0)
    {
        Buffer = buffer;
        Position = position;
    }

    public bool End => Position >= Buffer.Length;

    public byte ReadUInt8() => Buffer[Position++];

    public ushort ReadUInt16()
    {
        var value = BitConverter.ToUInt16(Buffer, Position);
        Position += 2;
        return value;
    }

    public int ReadInt32()
    {
        var value = BitConverter.ToInt32(Buffer, Position);
        Position += 4;
        return value;
    }

    public uint ReadUInt32()
    {
        var value = BitConverter.ToUInt32(Buffer, Position);
        Position += 4;
        return value;
    }

    public long ReadInt64()
    {
        var value = BitConverter.ToInt64(Buffer, Position);
        Position += 8;
        return value;
    }

    public byte[] ReadBytes(int count)
    {
        var bytes = Buffer.AsSpan(Position, count).ToArray();
        Position += count;
        return bytes;
    }

    public string ReadUcs2(int charCount)
    {
        var text = Encoding.Unicode.GetString(Buffer, Position, charCount * 2);
        Position += charCount * 2;
        return text;
    }

    public string ReadBVarChar() => ReadUcs2(ReadUInt8());

    /// <summary>ALL_HEADERS: skipped (the transaction descriptor is implied: one PG connection per TDS connection).</summary>
    public void SkipAllHeaders()
    {
        int length = BitConverter.ToInt32(Buffer, Position);
        Position += length;
    }

    byte[] ReadPartiallyLengthPrefixed()
    {
        ulong totalLength = (ulong)ReadInt64();
        if (totalLength == ulong.MaxValue)
        {
            return null;
        }
        var chunks = new MemoryStream();
        for (uint chunkLength; (chunkLength = ReadUInt32()) != 0;)
        {
            chunks.Write(ReadBytes((int)chunkLength));
        }
        return chunks.ToArray();
    }

    /// <summary>
    /// Reads TYPE_INFO then the value of one RPC parameter. Returns the CLR value (null = NULL) and the type code.
    /// The types SqlClient sends for the program's values: uniqueidentifier, intN, bitN, floatN, datetimeN, decimal/numeric,
    /// nvarchar (PLP when MAX).
    /// </summary>
    public object ReadTypeAndValue(out byte type)
    {
        type = ReadUInt8();
        int maxLength = 0;
        int scale = 0;
        switch (type)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:
                maxLength = ReadUInt8();
                break;
            case 0x6A: case 0x6C:
                maxLength = ReadUInt8();
                ReadUInt8();
                scale = ReadUInt8();
                break;
            case 0xE7:
                maxLength = ReadUInt16();
                Position += 5;
                break;
            default:
                // Only the parameter types listed above can be read here, and any other type
                // throws. SQL Server accepts every TDS parameter type.
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
        if (type == 0xE7)
        {
            if (maxLength == 0xFFFF)     // PLP (MAX) value
            {
                var chunks = ReadPartiallyLengthPrefixed();
                return chunks == null ? null : Encoding.Unicode.GetString(chunks).TrimStart('\uFEFF');
            }
            int length = ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(ReadBytes(length));
        }
        int valueLength = ReadUInt8();           // BYTELEN types
        if (valueLength == 0)
        {
            return null;
        }
        switch (type)
        {
            case 0x24: return new Guid(ReadBytes(16));
            case 0x26: return valueLength switch { 1 => (short)ReadUInt8(), 2 => (short)ReadUInt16(), 4 => ReadInt32(), _ => (object)ReadInt64() };
            case 0x68: return ReadUInt8() != 0;
            case 0x6D: return valueLength == 4 ? (object)BitConverter.Int32BitsToSingle(ReadInt32()) : BitConverter.Int64BitsToDouble(ReadInt64());
            case 0x6F: return new DateTime(1900, 1, 1).AddDays(ReadInt32()).AddTicks((long)Math.Round(ReadUInt32() * 10_000_000.0 / 300));
        }
        bool positive = ReadUInt8() == 1;        // decimal/numeric
        var magnitude = new BigInteger(ReadBytes(valueLength - 1), isUnsigned: true);
        var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
        return positive ? value : -value;
    }
}

/// <summary>Builds a TDS message (token stream).</summary>
sealed class TdsWriter
{
    public readonly MemoryStream Output = new();
    /// <summary>
    /// Every text column gets this one collation. SQL Server sends the collation of each column.
    /// </summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General (LCID 1033), CI_AS

    public void WriteUInt8(int value) => Output.WriteByte((byte)value);

    public void WriteUInt16(int value)
    {
        WriteUInt8(value);
        WriteUInt8(value >> 8);
    }

    public void WriteInt32(int value) => Output.Write(BitConverter.GetBytes(value));

    public void WriteInt64(long value) => Output.Write(BitConverter.GetBytes(value));

    public void WriteBytes(byte[] bytes) => Output.Write(bytes);

    public void WriteUnsigned(ulong value, int byteCount)
    {
        for (int i = 0; i < byteCount; i++)
        {
            WriteUInt8((int)(value >> (8 * i)));
        }
    }

    public void WriteBVarChar(string text)
    {
        WriteUInt8(text.Length);
        WriteBytes(Encoding.Unicode.GetBytes(text));
    }

    public void WriteUsVarChar(string text)
    {
        WriteUInt16(text.Length);
        WriteBytes(Encoding.Unicode.GetBytes(text));
    }

    public byte[] ToArray() => Output.ToArray();

    public void WriteDone(int token, int status, int currentCommand, long rowCount)
    {
        WriteUInt8(token);
        WriteUInt16(status);
        WriteUInt16(currentCommand);
        WriteInt64(rowCount);
    }

    public const int TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
    public const int StatusMore = 0x01, StatusError = 0x02, StatusCount = 0x10, StatusAttention = 0x20;
    public const int CommandSelect = 0xC1, CommandInsert = 0xC3, CommandDelete = 0xC4, CommandUpdate = 0xC5;

    public void WriteEnvChange(int type, string newValue, string oldValue)
    {
        WriteUInt8(0xE3);
        WriteUInt16(3 + 2 * (newValue.Length + oldValue.Length));
        WriteUInt8(type);
        WriteBVarChar(newValue);
        WriteBVarChar(oldValue);
    }

    public void WriteEnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
    {
        WriteUInt8(0xE3);
        WriteUInt16(3 + newValue.Length + oldValue.Length);
        WriteUInt8(type);
        WriteUInt8(newValue.Length);
        WriteBytes(newValue);
        WriteUInt8(oldValue.Length);
        WriteBytes(oldValue);
    }

    /// <summary>An ERROR token.</summary>
    public void WriteMessage(int number, int severityClass, string text, string procedureName = "")
    {
        var body = new TdsWriter();
        body.WriteInt32(number);
        body.WriteUInt8(1);
        body.WriteUInt8(severityClass);
        body.WriteUsVarChar(text);
        // The server name here is always STANDIN and the line number written below is always 1.
        // SQL Server sends its own name and the line that raised the error.
        body.WriteBVarChar("STANDIN");
        body.WriteBVarChar(procedureName);
        body.WriteInt32(1);
        WriteUInt8(0xAA);
        WriteUInt16((int)body.Output.Length);
        WriteBytes(body.ToArray());
    }
}

/// <summary>One result column: the TDS type chosen from the PostgreSQL column and its buffered values.</summary>
sealed class ResultColumn
{
    public string Name;
    public byte TdsType;
    public int Length;
    public byte Scale;
    public bool IsMax;

    /// <summary>Chooses a TDS type for a column of .NET type clrType (as Npgsql gives it).</summary>
    public static ResultColumn For(string name, Type clrType, IEnumerable<object> values)
    {
        var column = new ResultColumn { Name = name };
        if (clrType == typeof(short))
        {
            column.TdsType = 0x26;
            column.Length = 2;
        }
        else if (clrType == typeof(int))
        {
            column.TdsType = 0x26;
            column.Length = 4;
        }
        else if (clrType == typeof(long))
        {
            column.TdsType = 0x26;
            column.Length = 8;
        }
        else if (clrType == typeof(bool))
        {
            column.TdsType = 0x68;
            column.Length = 1;
        }
        else if (clrType == typeof(float))
        {
            column.TdsType = 0x6D;
            column.Length = 4;
        }
        else if (clrType == typeof(double))
        {
            column.TdsType = 0x6D;
            column.Length = 8;
        }
        else if (clrType == typeof(Guid))
        {
            column.TdsType = 0x24;
            column.Length = 16;
        }
        else if (clrType == typeof(decimal))
        {
            column.TdsType = 0x6A;
            column.Length = 17;
            // The scale is the largest scale among the buffered values, capped at 28, which is
            // decimal's limit. The precision written later is always 38. SQL Server reports the
            // precision and scale declared for the column.
            column.Scale = (byte)Math.Min(28, values.OfType<decimal>().Select(value => (int)value.Scale).DefaultIfEmpty(0).Max());
        }
        else if (clrType == typeof(DateTime))
        {
            column.TdsType = 0x2A;
            column.Scale = 7;
        }
        else
        {
            column.TdsType = 0xE7;
            // A text column is marked MAX only when some buffered value is longer than 4000
            // characters. SQL Server reports the declared length of the column, whatever the data
            // is.
            column.IsMax = values.Any(value => value != null && ToText(value).Length > 4000);
            column.Length = column.IsMax ? 0xFFFF : 8000;
        }
        return column;
    }

    static string ToText(object value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>TYPE_INFO (after UserType and Flags).</summary>
    public void WriteTypeInfo(TdsWriter writer)
    {
        writer.WriteUInt8(TdsType);
        switch (TdsType)
        {
            case 0x26: case 0x68: case 0x6D: case 0x24:
                writer.WriteUInt8(Length);
                break;
            case 0x6A:
                writer.WriteUInt8(17);
                writer.WriteUInt8(38);
                writer.WriteUInt8(Scale);
                break;
            case 0x2A:
                writer.WriteUInt8(Scale);
                break;
            case 0xE7:
                writer.WriteUInt16(Length);
                writer.WriteBytes(TdsWriter.Collation);
                break;
        }
    }

    public void WriteMetadata(TdsWriter writer)
    {
        writer.WriteInt32(0);
        // Every column is flagged nullable here. SQL Server sets this flag from the column's
        // definition.
        writer.WriteUInt16(0x0001 /* nullable */);
        WriteTypeInfo(writer);
        writer.WriteBVarChar(Name);
    }

    public void WriteValue(TdsWriter writer, object value)
    {
        if (value == null)
        {
            if (IsMax)
            {
                writer.WriteInt64(-1);
            }
            else if (TdsType == 0xE7)
            {
                writer.WriteUInt16(0xFFFF);
            }
            else
            {
                writer.WriteUInt8(0);
            }
            return;
        }
        switch (TdsType)
        {
            case 0x26:
                writer.WriteUInt8(Length);
                writer.WriteUnsigned((ulong)Convert.ToInt64(value), Length);
                break;
            case 0x68:
                writer.WriteUInt8(1);
                writer.WriteUInt8((bool)value ? 1 : 0);
                break;
            case 0x6D:
                writer.WriteUInt8(Length);
                if (Length == 4)
                {
                    writer.WriteInt32(BitConverter.SingleToInt32Bits((float)value));
                }
                else
                {
                    writer.WriteInt64(BitConverter.DoubleToInt64Bits((double)value));
                }
                break;
            case 0x24:
                writer.WriteUInt8(16);
                writer.WriteBytes(((Guid)value).ToByteArray());
                break;
            case 0x6A:
                {
                    var number = (decimal)value;
                    var bits = decimal.GetBits(number);
                    var mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mantissa *= BigInteger.Pow(10, Scale - number.Scale);
                    var mantissaBytes = mantissa.ToByteArray(isUnsigned: true);
                    writer.WriteUInt8(17);
                    writer.WriteUInt8(number < 0 ? 0 : 1);
                    writer.WriteBytes(mantissaBytes);
                    writer.WriteBytes(new byte[16 - mantissaBytes.Length]);
                    break;
                }
            case 0x2A:
                {
                    var dateTime = (DateTime)value;
                    writer.WriteUInt8(8);
                    writer.WriteUnsigned((ulong)dateTime.TimeOfDay.Ticks, 5);
                    writer.WriteUnsigned((ulong)(dateTime.Date - DateTime.MinValue).Days, 3);
                    break;
                }
            default:
                {
                    var bytes = Encoding.Unicode.GetBytes(ToText(value));
                    if (!IsMax)
                    {
                        writer.WriteUInt16(bytes.Length);
                        writer.WriteBytes(bytes);
                        break;
                    }
                    writer.WriteInt64(bytes.Length);
                    if (bytes.Length > 0)
                    {
                        writer.WriteInt32(bytes.Length);
                        writer.WriteBytes(bytes);
                    }
                    writer.WriteInt32(0);
                    break;
                }
        }
    }
}
