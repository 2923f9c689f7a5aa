// Stand-in for Microsoft SQL Server used by tests and manual runs: decoding of LOGIN7, SQL batch and
// RPC (sp_executesql) request messages.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

internal sealed record Login7(string UserName, string Password, string Database, int PacketSize);

/// <summary>One statement to run: its text and the named parameter values (RPC only).</summary>
internal sealed record SqlRequest(string Text, IReadOnlyDictionary<string, object?> Parameters);

internal static class Requests
{
    public static Login7 ReadLogin7(byte[] p)
    {
        int U16(int at) => p[at] | (p[at + 1] << 8);
        string Text(int at) => Encoding.Unicode.GetString(p, U16(at), U16(at + 2) * 2);

        // The password is scrambled: each byte had its nibbles swapped and was XORed with 0xA5.
        var password = new byte[U16(46) * 2];
        for (var i = 0; i < password.Length; i++)
        {
            var b = p[U16(44) + i] ^ 0xA5;
            password[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
        }
        return new Login7(Text(40), Encoding.Unicode.GetString(password), Text(68),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8)));
    }

    public static SqlRequest ReadBatch(byte[] p)
    {
        var start = (int)BinaryPrimitives.ReadUInt32LittleEndian(p); // ALL_HEADERS total length
        return new SqlRequest(Encoding.Unicode.GetString(p, start, p.Length - start), new Dictionary<string, object?>());
    }

    /// <summary>Reads an sp_executesql call; other procedures are refused.</summary>
    public static SqlRequest ReadRpc(byte[] p)
    {
        var r = new Reader(p) { Pos = (int)BinaryPrimitives.ReadUInt32LittleEndian(p) };
        var nameLength = r.U16();
        var proc = nameLength == 0xFFFF
            ? (r.U16() == 10 ? "sp_executesql" : "procedure id")
            : Encoding.Unicode.GetString(r.Bytes(nameLength * 2));
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) &&
            !proc.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"The SQL Server stand-in does not support the RPC call '{proc}'.");
        }
        r.U16(); // option flags

        var positional = new List<object?>();
        var named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // 0xFF/0xFE/0x80 would start a second RPC in the same message; only one call is sent here.
        while (r.Pos < p.Length && p[r.Pos] is not (0xFF or 0xFE or 0x80))
        {
            var name = Encoding.Unicode.GetString(r.Bytes(r.U8() * 2));
            r.U8(); // status flags
            var value = r.TypedValue();
            if (name.Length == 0) positional.Add(value);
            else named[name.StartsWith('@') ? name : "@" + name] = value;
        }
        // sp_executesql: @stmt, @params, then the declared parameters (named, or in declaration order).
        if (positional.Count == 0 || positional[0] is not string stmt)
        {
            throw new NotSupportedException("sp_executesql without a statement.");
        }
        return new SqlRequest(stmt, named);
    }

    private sealed class Reader(byte[] p)
    {
        public int Pos;

        public byte U8() => p[Pos++];
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(Pos)); Pos += 2; return v; }
        public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(Pos)); Pos += 4; return v; }
        public byte[] Bytes(int n) { var b = p.AsSpan(Pos, n).ToArray(); Pos += n; return b; }

        /// <summary>TYPE_INFO then the value. Strings and integers are decoded; other types stay raw bytes.</summary>
        public object? TypedValue()
        {
            var type = U8();
            switch (type)
            {
                case 0x1F: return null; // NULLTYPE
                case 0x30: return (int)U8(); // INT1
                case 0x32: return U8() != 0; // BIT
                case 0x34: return (int)(short)U16(); // INT2
                case 0x38: return (int)U32(); // INT4
                case 0x7F: { var v = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(Pos)); Pos += 8; return v; }
                case 0x3A or 0x3B or 0x7A: return Bytes(4); // DATETIM4, FLT4, MONEY4
                case 0x3D or 0x3E or 0x3C: return Bytes(8); // DATETIME, FLT8, MONEY
                case 0x26: // INTN
                {
                    U8();
                    return U8() switch
                    {
                        0 => null,
                        1 => (int)U8(),
                        2 => (int)(short)U16(),
                        4 => (int)U32(),
                        _ => BitConverter.ToInt64(Bytes(8)),
                    };
                }
                case 0x68 or 0x6D or 0x6E or 0x6F or 0x24: // BITN, FLTN, MONEYN, DATETIMN, GUID
                    U8();
                    return ByteLenValue();
                case 0x28: return ByteLenValue(); // DATE
                case 0x29 or 0x2A or 0x2B: // TIME, DATETIME2, DATETIMEOFFSET: scale
                    U8();
                    return ByteLenValue();
                case 0x6A or 0x6C: // DECIMALN, NUMERICN: length, precision, scale
                    Pos += 3;
                    return ByteLenValue();
                case 0xE7 or 0xEF or 0xA7 or 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
                {
                    var maxLength = U16();
                    Pos += 5; // collation
                    var bytes = maxLength == 0xFFFF ? Plp() : UShortLenValue();
                    return bytes is null ? null : Decode(type, bytes);
                }
                case 0xA5 or 0xAD: // VARBINARY, BINARY
                    return U16() == 0xFFFF ? Plp() : UShortLenValue();
                case 0x63 or 0x23: // NTEXT, TEXT
                {
                    U32();
                    Pos += 5;
                    var length = U32();
                    return length == 0xFFFFFFFF ? null : Decode(type, Bytes((int)length));
                }
                case 0x22: // IMAGE
                {
                    U32();
                    var length = U32();
                    return length == 0xFFFFFFFF ? null : Bytes((int)length);
                }
                default:
                    throw new NotSupportedException($"The SQL Server stand-in does not decode parameter type 0x{type:X2}.");
            }
        }

        private static string Decode(byte type, byte[] bytes) =>
            type is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);

        private byte[]? ByteLenValue()
        {
            var n = U8();
            return n == 0 ? null : Bytes(n);
        }

        private byte[]? UShortLenValue()
        {
            var n = U16();
            return n == 0xFFFF ? null : Bytes(n);
        }

        private byte[]? Plp()
        {
            var total = BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(Pos));
            Pos += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (var chunk = U32(); chunk != 0; chunk = U32()) data.Write(Bytes((int)chunk));
            return data.ToArray();
        }
    }
}
