// Part of the SQL Server stand-in (see Program.cs): TDS tokens written to the client, and the typed
// values read from RPC parameters and bulk-load rows.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public static class Values
{
    public static decimal ToDecimal(object value) => value switch
    {
        decimal d => d,
        string s => decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        double f => (decimal)f,
        _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
    };

    public static DateTime ToDateTime(object value) => value switch
    {
        DateTime d => d,
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture)
    };

    public static bool ToBoolean(object value) => value switch
    {
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0
    };
}

/// <summary>Builds the body of a tabular-result message, little-endian as TDS wants.</summary>
public sealed class TokenWriter
{
    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _writer;

    public TokenWriter() => _writer = new BinaryWriter(_buffer, Encoding.Unicode);

    public byte[] ToArray() => _buffer.ToArray();
    public void Byte(byte value) => _writer.Write(value);
    public void Bytes(byte[] value) => _writer.Write(value);
    public void UInt16(ushort value) => _writer.Write(value);
    public void Int32(int value) => _writer.Write(value);
    public void UInt16BigEndian(ushort value) { _writer.Write((byte)(value >> 8)); _writer.Write((byte)value); }

    public void BVarChar(string value)
    {
        _writer.Write((byte)value.Length);
        _writer.Write(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _writer.Write((byte)0xE3);
        _writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        _writer.Write(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChangeBytes(byte type, byte[] newValue)
    {
        _writer.Write((byte)0xE3);
        _writer.Write((ushort)(3 + newValue.Length));
        _writer.Write(type);
        _writer.Write((byte)newValue.Length);
        _writer.Write(newValue);
        _writer.Write((byte)0);
    }

    public void Done(byte token, ushort status, ushort command, long rowCount)
    {
        _writer.Write(token);
        _writer.Write(status);
        _writer.Write(command);
        _writer.Write(rowCount);
    }

    public void Error(int number, string message)
    {
        var body = new TokenWriter();
        body.Int32(number);
        body.Byte(1);  // state
        body.Byte(16); // class: an error the caller gets as SqlException
        body.UInt16((ushort)message.Length);
        body.Bytes(Encoding.Unicode.GetBytes(message));
        // The server name in each error is fixed, where SQL Server sends its own instance name.
        body.BVarChar("sqlserver-stand-in");
        body.BVarChar("");
        body.Int32(1);
        var bytes = body.ToArray();
        _writer.Write((byte)0xAA);
        _writer.Write((ushort)bytes.Length);
        _writer.Write(bytes);
    }

    public void ColumnMetadata(List<Column> columns)
    {
        _writer.Write((byte)0x81);
        _writer.Write((ushort)columns.Count);
        foreach (var column in columns)
        {
            _writer.Write(0u);              // user type
            // Every column is marked nullable and updatable whatever it declares, where SQL Server
            // reports each column's own nullability.
            _writer.Write((ushort)0x0009);  // nullable, updatable
            switch (column.Type)
            {
                case SqlType.Int: _writer.Write((byte)0x26); _writer.Write((byte)4); break;
                case SqlType.BigInt: _writer.Write((byte)0x26); _writer.Write((byte)8); break;
                case SqlType.Bit: _writer.Write((byte)0x68); _writer.Write((byte)1); break;
                case SqlType.Float: _writer.Write((byte)0x6D); _writer.Write((byte)8); break;
                // Precision is always 38 and the value always 17 bytes. A client therefore sees
                // precision 38 even for a column declared with less, unlike SQL Server.
                case SqlType.Decimal: _writer.Write((byte)0x6A); _writer.Write((byte)17); _writer.Write((byte)38); _writer.Write(column.Scale); break;
                // Every column that ColumnFor maps to DateTime2 goes out as datetime2 with scale
                // 7. Even a column declared DATE comes back as a full DateTime rather than as SQL
                // Server's date type.
                case SqlType.DateTime2: _writer.Write((byte)0x2A); _writer.Write((byte)7); break;
                // Text columns always report 8000 bytes and the Latin1_General_CI_AS collation,
                // instead of the declared length and the column's own collation that SQL Server
                // sends.
                case SqlType.NVarChar: _writer.Write((byte)0xE7); _writer.Write((ushort)8000); _writer.Write(TdsSession.Collation); break;
                case SqlType.NVarCharMax: _writer.Write((byte)0xE7); _writer.Write((ushort)0xFFFF); _writer.Write(TdsSession.Collation); break;
                case SqlType.VarBinary: _writer.Write((byte)0xA5); _writer.Write((ushort)8000); break;
                case SqlType.VarBinaryMax: _writer.Write((byte)0xA5); _writer.Write((ushort)0xFFFF); break;
            }
            BVarChar(column.Name);
        }
    }

    public void Row(List<Column> columns, object?[] row)
    {
        _writer.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++)
            Value(columns[i], row[i]);
    }

    private void Value(Column column, object? value)
    {
        bool isNull = value == null;
        switch (column.Type)
        {
            case SqlType.Int:
                if (isNull) { _writer.Write((byte)0); break; }
                _writer.Write((byte)4); _writer.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
            case SqlType.BigInt:
                if (isNull) { _writer.Write((byte)0); break; }
                _writer.Write((byte)8); _writer.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            case SqlType.Bit:
                if (isNull) { _writer.Write((byte)0); break; }
                _writer.Write((byte)1); _writer.Write((byte)(Values.ToBoolean(value!) ? 1 : 0)); break;
            case SqlType.Float:
                if (isNull) { _writer.Write((byte)0); break; }
                _writer.Write((byte)8); _writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
            case SqlType.Decimal:
                if (isNull) { _writer.Write((byte)0); break; }
                var sqlDecimal = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Values.ToDecimal(value!)), 38, column.Scale);
                _writer.Write((byte)17);
                _writer.Write((byte)(sqlDecimal.IsPositive ? 1 : 0));
                foreach (var part in sqlDecimal.Data) _writer.Write(part);
                break;
            case SqlType.DateTime2:
                if (isNull) { _writer.Write((byte)0); break; }
                var date = Values.ToDateTime(value!);
                var time = date.TimeOfDay.Ticks;
                var days = (int)(date.Date.Ticks / TimeSpan.TicksPerDay);
                _writer.Write((byte)8);
                for (int b = 0; b < 5; b++) _writer.Write((byte)(time >> (8 * b)));
                for (int b = 0; b < 3; b++) _writer.Write((byte)(days >> (8 * b)));
                break;
            case SqlType.NVarChar:
            case SqlType.VarBinary:
                if (isNull) { _writer.Write((ushort)0xFFFF); break; }
                var data = Data(value!);
                _writer.Write((ushort)data.Length); _writer.Write(data); break;
            case SqlType.NVarCharMax:
            case SqlType.VarBinaryMax:
                if (isNull) { _writer.Write(ulong.MaxValue); break; }
                var plp = Data(value!);
                _writer.Write((ulong)plp.Length);
                if (plp.Length > 0) { _writer.Write(plp.Length); _writer.Write(plp); }
                _writer.Write(0);
                break;
        }
    }

    private static byte[] Data(object value) =>
        value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
}

/// <summary>A TYPE_INFO read from the client, and the reading of one value of that type.</summary>
public sealed record TypeInfo(byte Type, int Length, byte Scale, bool Plp)
{
    public static TypeInfo Read(BinaryReader reader, bool inMetadata)
    {
        byte type = reader.ReadByte();
        switch (type)
        {
            case 0x1F: return new(type, 0, 0, false);                                   // NULL
            case 0x30: case 0x32: return new(type, 1, 0, false);                        // TINYINT, BIT
            case 0x34: return new(type, 2, 0, false);                                   // SMALLINT
            case 0x38: case 0x3B: case 0x3A: case 0x7A: return new(type, 4, 0, false);  // INT, REAL, SMALLDATETIME, SMALLMONEY
            case 0x7F: case 0x3E: case 0x3D: case 0x3C: return new(type, 8, 0, false);  // BIGINT, FLOAT, DATETIME, MONEY
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:           // INTN, BITN, FLTN, DATETIMEN, MONEYN, GUID
                return new(type, reader.ReadByte(), 0, false);
            case 0x6A: case 0x6C:                                                       // DECIMALN, NUMERICN
                var length = reader.ReadByte();
                reader.ReadByte(); // precision
                return new(type, length, reader.ReadByte(), false);
            case 0x28: return new(type, 3, 0, false);                                   // DATE
            case 0x29: case 0x2A: case 0x2B: return new(type, 0, reader.ReadByte(), false); // TIME, DATETIME2, DATETIMEOFFSET
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:                                 // NVARCHAR, NCHAR, VARCHAR, CHAR
                var maxLength = reader.ReadUInt16();
                reader.ReadBytes(5); // collation
                return new(type, maxLength, 0, maxLength == 0xFFFF);
            case 0xA5: case 0xAD:                                                       // VARBINARY, BINARY
                var binaryLength = reader.ReadUInt16();
                return new(type, binaryLength, 0, binaryLength == 0xFFFF);
            case 0x63: case 0x23: case 0x22:                                            // NTEXT, TEXT, IMAGE
                reader.ReadInt32();
                if (type != 0x22) reader.ReadBytes(5);
                if (inMetadata)
                    for (int parts = reader.ReadByte(); parts > 0; parts--) reader.ReadChars(reader.ReadUInt16());
                return new(type, -1, 0, false);
            // Types not listed here, such as xml, sql_variant, user-defined types and table-valued
            // parameters, throw, and Run then closes the connection; SQL Server accepts them.
            default: throw new InvalidDataException($"Unsupported TDS type 0x{type:X2}");
        }
    }

    public object? ReadValue(BinaryReader reader)
    {
        byte[]? data;
        if (Plp)
        {
            var total = reader.ReadUInt64();
            if (total == ulong.MaxValue) return null;
            var buffer = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32())
                buffer.Write(reader.ReadBytes((int)chunk));
            data = buffer.ToArray();
        }
        else if (Length == -1)
        {
            var pointer = reader.ReadByte();
            if (pointer == 0) return null;
            reader.ReadBytes(pointer + 8);
            data = reader.ReadBytes(reader.ReadInt32());
        }
        else if (Type is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD)
        {
            var length = reader.ReadUInt16();
            if (length == 0xFFFF) return null;
            data = reader.ReadBytes(length);
        }
        else if (Type is 0x30 or 0x32 or 0x34 or 0x38 or 0x3B or 0x3A or 0x7A or 0x7F or 0x3E or 0x3D or 0x3C or 0x1F)
        {
            data = reader.ReadBytes(Length);
        }
        else
        {
            var length = reader.ReadByte();
            if (length == 0) return null;
            data = reader.ReadBytes(length);
        }
        return Decode(data);
    }

    private object? Decode(byte[] data)
    {
        switch (Type)
        {
            case 0x1F: return null;
            case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(data);
            case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(data);
            case 0xA5: case 0xAD: case 0x22: return data;
            case 0x32: case 0x68: return data[0] != 0;
            case 0x24: return new Guid(data).ToString();
            case 0x3B: return (double)BitConverter.ToSingle(data);
            case 0x3E: return BitConverter.ToDouble(data);
            case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
            case 0x3D: case 0x3A: case 0x6F:
                if (data.Length == 4)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
            case 0x3C: case 0x7A: case 0x6E:
                long money = data.Length == 4 ? BitConverter.ToInt32(data) : ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4);
                return money / 10000m;
            case 0x6A: case 0x6C:
                var magnitude = new int[4];
                for (int i = 0; i < (data.Length - 1) / 4; i++) magnitude[i] = BitConverter.ToInt32(data, 1 + 4 * i);
                return new SqlDecimal(38, Scale, data[0] == 1, magnitude).Value;
            case 0x28: return DateFrom(data, 0);
            case 0x29: return new DateTime(TimeFrom(data, data.Length)).TimeOfDay.ToString();
            case 0x2A: return DateFrom(data, data.Length - 3).AddTicks(TimeFrom(data, data.Length - 3));
            case 0x2B: return DateFrom(data, data.Length - 5).AddTicks(TimeFrom(data, data.Length - 5));
            default:
                long integer = 0;
                for (int i = data.Length - 1; i >= 0; i--) integer = (integer << 8) | data[i];
                if (data.Length is 2 or 4 && (data[^1] & 0x80) != 0) integer -= 1L << (8 * data.Length);
                return integer;
        }
    }

    private static DateTime DateFrom(byte[] data, int offset) =>
        new DateTime(0001, 1, 1).AddDays(data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16));

    private long TimeFrom(byte[] data, int length)
    {
        long units = 0;
        for (int i = length - 1; i >= 0; i--) units = (units << 8) | data[i];
        for (int i = Scale; i < 7; i++) units *= 10;
        return units;
    }
}
