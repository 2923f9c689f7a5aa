// Stand-in for Microsoft SQL Server used by tests and manual runs: TDS packet framing, the stream that
// carries the TLS handshake inside PRELOGIN packets, and the token writer for responses.
using System.Text;

namespace SqlServerStandIn;

internal static class PacketType
{
    public const byte SqlBatch = 0x01;
    public const byte Rpc = 0x03;
    public const byte Reply = 0x04;
    public const byte Attention = 0x06;
    public const byte Login7 = 0x10;
    public const byte PreLogin = 0x12;
}

/// <summary>Reads whole TDS messages (packets up to EOM) and writes replies split to the packet size.</summary>
internal sealed class TdsChannel(Stream stream)
{
    public Stream Stream { get; set; } = stream;
    public int PacketSize { get; set; } = 4096;
    public ushort Spid { get; init; }
    private byte _packetId;

    /// <summary>Null at end of stream.</summary>
    public async Task<(byte Type, byte Status, byte[] Payload)?> ReadMessageAsync(CancellationToken ct)
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            if (!await ReadExactAsync(Stream, header, ct)) return null;
            if (first) { type = header[0]; status = header[1]; }
            var part = new byte[((header[2] << 8) | header[3]) - 8];
            if (!await ReadExactAsync(Stream, part, ct)) return null;
            body.Write(part);
            if ((header[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    public async Task SendAsync(byte type, byte[] data, CancellationToken ct)
    {
        var room = PacketSize - 8;
        var offset = 0;
        do
        {
            var n = Math.Min(room, data.Length - offset);
            var last = offset + n == data.Length;
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[4] = (byte)(Spid >> 8);
            packet[5] = (byte)Spid;
            packet[6] = ++_packetId;
            Buffer.BlockCopy(data, offset, packet, 8, n);
            await Stream.WriteAsync(packet, ct);
            offset += n;
        } while (offset < data.Length);
        await Stream.FlushAsync(ct);
    }

    public static async Task<bool> ReadExactAsync(Stream s, byte[] buffer, CancellationToken ct)
    {
        var got = 0;
        while (got < buffer.Length)
        {
            var n = await s.ReadAsync(buffer.AsMemory(got), ct);
            if (n == 0)
            {
                if (got == 0) return false;
                throw new EndOfStreamException("Connection closed inside a TDS packet.");
            }
            got += n;
        }
        return true;
    }
}

/// <summary>
/// Under the server's SslStream: while <see cref="Wrapping"/> is set, TLS records travel inside TDS
/// PRELOGIN packets (type 0x12), as during the TDS 7.x handshake; afterwards bytes pass through.
/// </summary>
internal sealed class PreLoginTlsStream(Stream inner) : Stream
{
    public bool Wrapping { get; set; } = true;
    private int _remaining;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Wrapping) return await inner.ReadAsync(buffer, ct);
        if (_remaining == 0)
        {
            var header = new byte[8];
            if (!await TdsChannel.ReadExactAsync(inner, header, ct)) return 0;
            _remaining = ((header[2] << 8) | header[3]) - 8;
            if (_remaining == 0) return 0;
        }
        var n = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _remaining)], ct);
        _remaining -= n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (!Wrapping)
        {
            await inner.WriteAsync(buffer, ct);
            return;
        }
        for (var offset = 0; offset < buffer.Length;)
        {
            var n = Math.Min(4096 - 8, buffer.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = PacketType.PreLogin;
            packet[1] = 0x01;
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            buffer.Slice(offset, n).CopyTo(packet.AsMemory(8));
            await inner.WriteAsync(packet, ct);
            offset += n;
        }
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

internal enum ColumnType { Int, SmallInt, BigInt, NVarChar, DateTime }

internal sealed record Column(string Name, ColumnType Type, int MaxChars = 128)
{
    /// <summary>nvarchar(max): values go out as PLP chunks.</summary>
    public bool IsMax => Type == ColumnType.NVarChar && MaxChars > 4000;
}

/// <summary>A server message: class 0 is an INFO token, class 11 and up an ERROR token.</summary>
internal sealed record ServerMessage(int Number, byte Class, string Text, byte State = 1);

/// <summary>Builds a TDS token stream (little-endian) for one reply message.</summary>
internal sealed class TokenWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _w;

    public TokenWriter() => _w = new BinaryWriter(_buffer, Encoding.Unicode);

    public byte[] ToArray() => _buffer.ToArray();

    public void Message(ServerMessage m, string serverName)
    {
        _w.Write(m.Class >= 11 ? (byte)0xAA : (byte)0xAB);
        _w.Write((ushort)(4 + 1 + 1 + 2 + m.Text.Length * 2 + 1 + serverName.Length * 2 + 1 + 4));
        _w.Write(m.Number);
        _w.Write(m.State);
        _w.Write(m.Class);
        UsVarChar(m.Text);
        BVarChar(serverName);
        // The procedure name is always sent empty and the line number always 1, whereas SQL Server
        // fills in the procedure that raised the message and the line it came from.
        BVarChar("");
        _w.Write(1); // line number
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        _w.Write(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChangeCollation()
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(1 + 1 + Collation.Length + 1));
        _w.Write((byte)7);
        _w.Write((byte)Collation.Length);
        _w.Write(Collation);
        _w.Write((byte)0);
    }

    public void LoginAck(int majorVersion)
    {
        const string progName = "Microsoft SQL Server";
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + progName.Length * 2 + 4));
        _w.Write((byte)1); // SQL_TSQL
        // This version goes out whatever TDS version the client's LOGIN7 asked for, while SQL
        // Server answers with the version it agreed to for that connection.
        _w.Write([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
        BVarChar(progName);
        // Only the major version comes from the caller: minor 0 and build 1000 are fixed here,
        // where SQL Server reports its own minor version and build.
        _w.Write([(byte)majorVersion, (byte)0, (byte)(1000 >> 8), (byte)(1000 & 0xFF)]);
    }

    public void ColMetadata(IReadOnlyList<Column> columns)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        foreach (var c in columns)
        {
            // Every column goes out with user type 0 and the nullable flag set, whatever its
            // values, where SQL Server reports each column's real nullability and flags.
            _w.Write(0u); // user type
            _w.Write((ushort)0x0001); // nullable
            switch (c.Type)
            {
                case ColumnType.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
                case ColumnType.SmallInt: _w.Write((byte)0x26); _w.Write((byte)2); break;
                case ColumnType.BigInt: _w.Write((byte)0x26); _w.Write((byte)8); break;
                case ColumnType.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
                case ColumnType.NVarChar:
                    _w.Write((byte)0xE7);
                    _w.Write(c.IsMax ? (ushort)0xFFFF : (ushort)(c.MaxChars * 2));
                    // All nvarchar columns carry this one fixed collation, where SQL Server sends
                    // the collation of each column.
                    _w.Write(Collation);
                    break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        _w.Write((byte)0xD1);
        for (var i = 0; i < columns.Count; i++)
        {
            var v = values[i];
            switch (columns[i].Type)
            {
                case ColumnType.Int:
                    if (v is null) _w.Write((byte)0); else { _w.Write((byte)4); _w.Write(Convert.ToInt32(v)); }
                    break;
                case ColumnType.SmallInt:
                    if (v is null) _w.Write((byte)0); else { _w.Write((byte)2); _w.Write(Convert.ToInt16(v)); }
                    break;
                case ColumnType.BigInt:
                    if (v is null) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write(Convert.ToInt64(v)); }
                    break;
                case ColumnType.DateTime:
                    if (v is null) _w.Write((byte)0); else { _w.Write((byte)8); DateTimeValue((DateTime)v); }
                    break;
                case ColumnType.NVarChar when columns[i].IsMax:
                    if (v is null) { _w.Write(ulong.MaxValue); break; }
                    var plp = Encoding.Unicode.GetBytes((string)v);
                    _w.Write((ulong)plp.Length);
                    if (plp.Length > 0) { _w.Write((uint)plp.Length); _w.Write(plp); }
                    _w.Write(0u);
                    break;
                case ColumnType.NVarChar:
                    if (v is null) { _w.Write((ushort)0xFFFF); break; }
                    var bytes = Encoding.Unicode.GetBytes((string)v);
                    _w.Write((ushort)bytes.Length);
                    _w.Write(bytes);
                    break;
            }
        }
    }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, ushort status, ushort curCmd, long rowCount)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(curCmd);
        _w.Write(rowCount);
    }

    public void ReturnStatus(int value)
    {
        _w.Write((byte)0x79);
        _w.Write(value);
    }

    private void DateTimeValue(DateTime value)
    {
        var since = value - new DateTime(1900, 1, 1);
        var days = (int)Math.Floor(since.TotalDays);
        var ticks = (long)Math.Round((since - TimeSpan.FromDays(days)).TotalMilliseconds * 0.3);
        if (ticks >= 300L * 86400) { days++; ticks = 0; }
        _w.Write(days);
        _w.Write((uint)ticks);
    }

    private void BVarChar(string s)
    {
        _w.Write((byte)s.Length);
        _w.Write(Encoding.Unicode.GetBytes(s));
    }

    private void UsVarChar(string s)
    {
        _w.Write((ushort)s.Length);
        _w.Write(Encoding.Unicode.GetBytes(s));
    }
}
