// Part of the SQL Server stand-in (see TdsServer.cs): writing TDS tokens and reading request values.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStub;

internal sealed class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);
    private readonly MemoryStream stream = new();

    public TokenWriter Byte(byte value) { stream.WriteByte(value); return this; }
    public TokenWriter Bytes(byte[] value) { stream.Write(value); return this; }
    public TokenWriter UShort(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); stream.Write(b); return this; }
    public TokenWriter Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); stream.Write(b); return this; }
    public TokenWriter Long(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); stream.Write(b); return this; }
    public TokenWriter BVarchar(string value) { Byte((byte)value.Length); return Bytes(Encoding.Unicode.GetBytes(value)); }
    public TokenWriter USVarchar(string value) { UShort(value.Length); return Bytes(Encoding.Unicode.GetBytes(value)); }
    public byte[] ToArray() => stream.ToArray();

    public TokenWriter EnvChange(byte type, string newValue, string oldValue)
    {
        return Byte(0xE3).UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2).Byte(type).BVarchar(newValue).BVarchar(oldValue);
    }

    public TokenWriter Done(byte token, int status, int command, long rows)
    {
        return Byte(token).UShort(status).UShort(command).Long(rows);
    }

    public TokenWriter Error(string message, string procedure)
    {
        const string server = "stub";
        Byte(0xAA).UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + procedure.Length * 2 + 4);
        return Int(50000).Byte(1).Byte(16).USVarchar(message).BVarchar(server).BVarchar(procedure).Int(1);
    }

    /// <summary>
    /// The value of an OUTPUT parameter: ordinal and name as the request sent them, status 0x01.
    /// </summary>
    public TokenWriter ReturnValue(int ordinal, string name, SqlType type, object value)
    {
        Byte(0xAC).UShort(ordinal).BVarchar(name).Byte(0x01).Int(0).UShort(0x0001);
        TypeInfo(type);
        Value(type, value);
        return this;
    }

    /// <summary>
    /// Each result set, closed by a DONE-family token of its own (DONE in a batch, DONEINPROC in a procedure).
    /// </summary>
    public void ResultSets(IEnumerable<ResultSet> sets, byte doneToken)
    {
        foreach (var set in sets)
        {
            ResultSet(set);
            Done(doneToken, 0x0011, 0xC1, set.Rows.Count);
        }
    }

    private void ResultSet(ResultSet set)
    {
        Byte(0x81).UShort(set.Columns.Count);
        foreach (var (name, type) in set.Columns)
        {
            Int(0).UShort(0x0001);
            TypeInfo(type);
            BVarchar(name);
        }

        foreach (var row in set.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < row.Length; i++)
            {
                Value(set.Columns[i].Type, row[i]);
            }
        }
    }

    private void TypeInfo(SqlType type)
    {
        switch (type.Name)
        {
            case "bigint": Byte(0x26).Byte(8); break;
            case "int": Byte(0x26).Byte(4); break;
            case "smallint": Byte(0x26).Byte(2); break;
            case "tinyint": Byte(0x26).Byte(1); break;
            case "bit": Byte(0x68).Byte(1); break;
            case "real": Byte(0x6D).Byte(4); break;
            case "float": Byte(0x6D).Byte(8); break;
            // Decimal and numeric always announce the 17-byte maximum here, and Value writes every
            // such value in 17 bytes. SQL Server sizes both by the precision, using 5, 9, 13 or 17
            // bytes.
            case "decimal" or "numeric": Byte(0x6A).Byte(17).Byte(type.Precision).Byte(type.Scale); break;
            case "datetime": Byte(0x6F).Byte(8); break;
            case "varbinary": Byte(0xA5).UShort(0xFFFF); break;
            // Every other type, strings included, is described as nvarchar(max) with the fixed
            // Collation bytes. SQL Server describes each column with its own type, length and
            // collation.
            default: Byte(0xE7).UShort(0xFFFF).Bytes(Collation); break;
        }
    }

    private void Value(SqlType type, object value)
    {
        if (value == null && type.Name is not ("varbinary" or "nvarchar"))
        {
            Byte(0);
            return;
        }

        switch (type.Name)
        {
            case "bigint": Byte(8).Long((long)value); break;
            case "int": Byte(4).Int((int)value); break;
            case "smallint": Byte(2).UShort((short)value); break;
            case "tinyint": Byte(1).Byte((byte)value); break;
            case "bit": Byte(1).Byte((bool)value ? (byte)1 : (byte)0); break;
            case "real": Byte(4).Int(BitConverter.SingleToInt32Bits((float)value)); break;
            case "float": Byte(8).Long(BitConverter.DoubleToInt64Bits((double)value)); break;
            case "decimal" or "numeric":
                var number = (decimal)value;
                var magnitude = decimal.Truncate(Math.Round(Math.Abs(number), type.Scale) * (decimal)Math.Pow(10, type.Scale));
                var bits = decimal.GetBits(magnitude);
                Byte(17).Byte(number < 0 ? (byte)0 : (byte)1).Int(bits[0]).Int(bits[1]).Int(bits[2]).Int(0);
                break;
            case "datetime":
                var date = (DateTime)value;
                Byte(8).Int((date.Date - SqlEpoch).Days).Int((int)Math.Round(date.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                break;
            default:
                if (value == null)
                {
                    Long(-1);
                    break;
                }

                var bytes = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                Long(bytes.Length);
                if (bytes.Length > 0) Int(bytes.Length).Bytes(bytes);
                Int(0);
                break;
        }
    }
}

/// <summary>
/// Reads the parameter values of an RPC request: TYPE_INFO, then the value.
/// </summary>
internal sealed class PayloadReader
{
    private readonly byte[] data;

    public PayloadReader(byte[] data) => this.data = data;

    public int Position { get; private set; }
    public bool End => Position >= data.Length;
    public byte Peek() => data[Position];
    public byte Byte() => data[Position++];
    public void Skip(int count) => Position += count;
    public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public uint UInt32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public ulong UInt64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Take(int count) { var v = data.AsSpan(Position, count).ToArray(); Position += count; return v; }
    public string Unicode(int characters) => Encoding.Unicode.GetString(Take(characters * 2));

    public object Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x1F: return null;
            case 0x30: return (byte)Byte();
            case 0x32: return Byte() != 0;
            case 0x34: return (short)UInt16();
            case 0x38: return (int)UInt32();
            case 0x7F: return (long)UInt64();
            case 0x3B: return BitConverter.Int32BitsToSingle((int)UInt32());
            case 0x3E: return BitConverter.Int64BitsToDouble((long)UInt64());
            case 0x3D: return DateTimeValue(8);
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                Byte();
                var length = Byte();
                return length == 0 ? null : Fixed(type, length);
            case 0x6A: case 0x6C:
                Byte();
                Byte();
                var scale = Byte();
                var size = Byte();
                if (size == 0) return null;
                var negative = Byte() == 0;
                var magnitude = new BigInteger(Take(size - 1), isUnsigned: true);
                var result = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                return negative ? -result : result;
            case 0x28:
                return Byte() == 0 ? null : Date();
            case 0x29: case 0x2A: case 0x2B:
                var timeScale = Byte();
                var valueLength = Byte();
                if (valueLength == 0) return null;
                var timeLength = type == 0x29 ? valueLength : type == 0x2B ? valueLength - 5 : valueLength - 3;
                var timeBytes = new byte[8];
                Take(timeLength).CopyTo(timeBytes, 0);
                var time = TimeSpan.FromTicks((long)(BitConverter.ToUInt64(timeBytes) * Math.Pow(10, 7 - timeScale)));
                if (type == 0x29) return time;
                var dateTime = Date().Add(time);
                // The offset of a datetimeoffset is read and dropped, so the value comes back
                // without it. SQL Server keeps the offset with the value.
                if (type == 0x2B) UInt16();
                return dateTime;
            case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                var maxLength = UInt16();
                // The collation sent with a char or varchar parameter is skipped, and its bytes
                // are read as Latin-1. SQL Server decodes them by that collation's code page.
                if (type is 0xA7 or 0xAF or 0xE7 or 0xEF) Skip(5);
                var bytes = maxLength == 0xFFFF ? Plp() : VarBytes();
                if (bytes == null) return null;
                return type switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(bytes),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(bytes),
                    _ => bytes
                };
            case 0xF1:
                if (Byte() != 0) { Skip(Byte() * 2); Skip(Byte() * 2); Skip(UInt16() * 2); }
                var xml = Plp();
                return xml == null ? null : Encoding.Unicode.GetString(xml);
            default:
                // Types not listed above, such as sql_variant or table-valued parameters, fail in
                // this stub, whereas SQL Server accepts them.
                throw new StubSqlException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
        }
    }

    private object Fixed(byte type, byte length)
    {
        switch (type)
        {
            case 0x26: return length switch { 1 => (object)Byte(), 2 => (short)UInt16(), 4 => (int)UInt32(), _ => (long)UInt64() };
            case 0x68: return Byte() != 0;
            case 0x6D: return length == 4 ? BitConverter.Int32BitsToSingle((int)UInt32()) : BitConverter.Int64BitsToDouble((long)UInt64());
            case 0x6E: return length == 4 ? (int)UInt32() / 10000m : (((long)(int)UInt32() << 32) | UInt32()) / 10000m;
            case 0x24: return new Guid(Take(16));
            default: return DateTimeValue(length);
        }
    }

    private DateTime DateTimeValue(int length)
    {
        if (length == 4)
        {
            var days = UInt16();
            return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(UInt16());
        }

        var day = (int)UInt32();
        return new DateTime(1900, 1, 1).AddDays(day).AddTicks((long)(UInt32() * (TimeSpan.TicksPerSecond / 300.0)));
    }

    private DateTime Date()
    {
        var bytes = Take(3);
        return DateTime.MinValue.AddDays(bytes[0] | bytes[1] << 8 | bytes[2] << 16);
    }

    private byte[] VarBytes()
    {
        var length = UInt16();
        return length == 0xFFFF ? null : Take(length);
    }

    private byte[] Plp()
    {
        if (UInt64() == ulong.MaxValue) return null;
        var result = new MemoryStream();
        for (var chunk = UInt32(); chunk != 0; chunk = UInt32())
        {
            result.Write(Take((int)chunk));
        }

        return result.ToArray();
    }
}
