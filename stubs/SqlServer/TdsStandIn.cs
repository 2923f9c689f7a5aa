// Stand-in for Microsoft SQL Server used by tests and manual runs: a TDS 7.4 listener on 127.0.0.1.
// PRELOGIN (with TLS carried in PRELOGIN packets when the client asks for encryption), LOGIN7 with SQL
// logins, then SQL batches and sp_executesql RPCs answered by StatementHandler.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

public sealed class TdsStandIn : IDisposable
{
    private const byte EncryptOff = 0x00, EncryptOn = 0x01, EncryptNotSupported = 0x02, EncryptRequired = 0x03;

    private readonly StandInOptions _options;
    private readonly X509Certificate2? _certificate;
    private readonly StatementHandler _handler;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private int _nextSpid = 51;

    public int Port { get; }

    private TdsStandIn(StandInOptions options)
    {
        _options = options;
        _certificate = options.Certificate ?? (options.CertificatePath is null
            ? null
            : X509CertificateLoader.LoadPkcs12FromFile(options.CertificatePath, options.CertificatePassword));
        _handler = new StatementHandler(options);
        _listener = new TcpListener(IPAddress.Loopback, options.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public static TdsStandIn Start(StandInOptions options)
    {
        var server = new TdsStandIn(options);
        _ = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys) client.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _clients[client] = 0;
            var spid = (ushort)Interlocked.Increment(ref _nextSpid);
            _ = Task.Run(async () =>
            {
                try
                {
                    await ServeAsync(client, spid, _stop.Token);
                }
                catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException
                                               or OperationCanceledException or ObjectDisposedException)
                {
                    // The client went away or the handshake failed; the connection simply ends.
                }
                finally
                {
                    _clients.TryRemove(client, out _);
                    client.Dispose();
                }
            });
        }
    }

    private async Task ServeAsync(TcpClient client, ushort spid, CancellationToken ct)
    {
        var network = client.GetStream();
        var channel = new TdsChannel(network) { Spid = spid };

        var message = await channel.ReadMessageAsync(ct);
        if (message is not { Type: PacketType.PreLogin }) return;
        var clientEncryption = PreLoginEncryption(message.Value.Payload);
        var encryption = _certificate is null || clientEncryption == EncryptNotSupported
            ? EncryptNotSupported
            : clientEncryption is EncryptOn or EncryptRequired ? EncryptOn : EncryptOff;
        await channel.SendAsync(PacketType.Reply, PreLoginReply(encryption), ct);

        if (encryption != EncryptNotSupported)
        {
            // The TLS handshake travels inside PRELOGIN packets; afterwards TLS runs bare on the socket.
            var wrapper = new PreLoginTlsStream(network);
            var tls = new SslStream(wrapper, leaveInnerStreamOpen: true);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                EnabledSslProtocols = SslProtocols.Tls12,
                ClientCertificateRequired = false,
            }, ct);
            wrapper.Wrapping = false;
            channel.Stream = tls;
        }

        message = await channel.ReadMessageAsync(ct);
        if (message is not { Type: PacketType.Login7 }) return;
        // ENCRYPT_OFF on both sides: only LOGIN7 was encrypted, the rest is plain.
        if (encryption == EncryptOff) channel.Stream = network;

        var session = await LoginAsync(channel, Requests.ReadLogin7(message.Value.Payload), ct);
        if (session is null) return;

        while ((message = await channel.ReadMessageAsync(ct)) is { } m)
        {
            switch (m.Type)
            {
                case PacketType.Attention:
                {
                    var ack = new TokenWriter();
                    // The attention is only acknowledged. Every request has already been answered
                    // in full before the next packet is read, so nothing is cancelled, unlike SQL
                    // Server, which stops the running batch.
                    ack.Done(0xFD, 0x0020, 0, 0); // DONE_ATTN
                    await channel.SendAsync(PacketType.Reply, ack.ToArray(), ct);
                    break;
                }
                case PacketType.SqlBatch or PacketType.Rpc:
                {
                    // RESETCONNECTION (0x08) / RESETCONNECTIONSKIPTRAN (0x10) from a pooled connection.
                    if ((m.Status & 0x18) != 0) session.Database = session.LoginDatabase;
                    var rpc = m.Type == PacketType.Rpc;
                    StatementResult result;
                    try
                    {
                        var request = rpc ? Requests.ReadRpc(m.Payload) : Requests.ReadBatch(m.Payload);
                        result = _handler.Execute(request, session);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        result = StatementHandler.Unsupported(ex.Message);
                    }
                    await channel.SendAsync(PacketType.Reply, Reply(result, rpc), ct);
                    break;
                }
                default:
                    return;
            }
        }
    }

    private async Task<Session?> LoginAsync(TdsChannel channel, Login7 login, CancellationToken ct)
    {
        var reply = new TokenWriter();
        var server = _options.MachineName;
        var requested = login.Database.Length == 0 ? "master" : login.Database;
        var database = _handler.FindDatabase(requested);
        var passwordOk = _options.Logins.TryGetValue(login.UserName, out var password) && password == login.Password;

        if (!passwordOk || database is null)
        {
            if (passwordOk)
                reply.Message(new ServerMessage(4060, 11, $"Cannot open database \"{requested}\" requested by the login. The login failed."), server);
            reply.Message(new ServerMessage(18456, 14, $"Login failed for user '{login.UserName}'."), server);
            reply.Done(0xFD, 0x0002, 0, 0); // DONE_ERROR
            await channel.SendAsync(PacketType.Reply, reply.ToArray(), ct);
            return null;
        }

        var packetSize = login.PacketSize is >= 512 and <= 32767 ? login.PacketSize : 4096;
        reply.EnvChange(1, database, "master");
        reply.EnvChangeCollation();
        reply.LoginAck(_options.MajorVersion);
        reply.EnvChange(4, packetSize.ToString(), "4096");
        reply.Done(0xFD, 0, 0, 0);
        await channel.SendAsync(PacketType.Reply, reply.ToArray(), ct);
        channel.PacketSize = packetSize;
        return new Session(database);
    }

    private byte[] Reply(StatementResult result, bool rpc)
    {
        var t = new TokenWriter();
        foreach (var message in result.Messages) t.Message(message, _options.MachineName);
        if (result.Columns is { } columns)
        {
            t.ColMetadata(columns);
            foreach (var row in result.Rows) t.Row(columns, row);
        }
        var status = (ushort)((result.RowCount.HasValue ? 0x10 : 0) | (result.Failed ? 0x02 : 0));
        if (rpc)
        {
            t.Done(0xFF, (ushort)(status | 0x01), result.CurCmd, result.RowCount ?? 0); // DONEINPROC, more follows
            if (!result.Failed) t.ReturnStatus(0);
            t.Done(0xFE, (ushort)(result.Failed ? 0x02 : 0), 0xE0, 0); // DONEPROC
        }
        else
        {
            t.Done(0xFD, status, result.CurCmd, result.RowCount ?? 0);
        }
        return t.ToArray();
    }

    /// <summary>The client's ENCRYPTION option from its PRELOGIN message.</summary>
    private static byte PreLoginEncryption(byte[] p)
    {
        for (var i = 0; i + 4 < p.Length && p[i] != 0xFF; i += 5)
        {
            if (p[i] == 0x01) return (byte)(p[(p[i + 1] << 8) | p[i + 2]] & 0x0F);
        }
        return EncryptOff;
    }

    private byte[] PreLoginReply(byte encryption)
    {
        // Options: VERSION (6 bytes), ENCRYPTION (1), INSTOPT (1), THREADID (0), MARS (1).
        (byte Token, byte[] Data)[] options =
        [
            (0x00, [(byte)_options.MajorVersion, 0, 1000 >> 8, 1000 & 0xFF, 0, 0]),
            (0x01, [encryption]),
            (0x02, [0]),
            (0x03, []),
            (0x04, [0]),
        ];
        var reply = new List<byte>();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            reply.AddRange([token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
            offset += data.Length;
        }
        reply.Add(0xFF);
        foreach (var (_, data) in options) reply.AddRange(data);
        return reply.ToArray();
    }
}
