/*
 * A fake device on loopback for remote-client tests. It listens on a port the system picks, runs
 * the server side of TLS with a self-signed certificate, and trades framed messages with the
 * client. The usual order is Start, then CreateClient, then ConnectAsync, which accepts the client
 * and runs the configure exchange. Tests then use SendAsync, ReadAsync and BarrierAsync, and end
 * with Close or DisposeAsync. One 15-second cancellation source, started when the peer is built,
 * bounds every accept, handshake, read and write, so a stuck exchange fails in time instead of
 * hanging the test.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelreLio.Protocol;
using BelreLio.Protocol.Remote;

using Xunit;

namespace CallaVia.Studio.Tests.BelreLioProtocol;

/// <summary>A device on loopback: TLS with a fresh certificate, framed messages both ways.</summary>
internal sealed class LoopbackPeer : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port. Port reads the chosen one back after
    /// Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(15));
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private FrameReader? _reader;

    private LoopbackPeer()
    {
        var (cert, key) = CertificateFactory.CreateSelfSigned("device.local");
        Certificate = Certificates.FromPem(cert, key);
        // The listener starts in the constructor, so a client can connect before AcceptAsync is
        // called.
        _listener.Start();
    }

    public X509Certificate2 Certificate { get; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The SHA-256 hash of the peer's certificate, as a hex string. CreateClient passes it to the
    /// client by default, and a test can pass another value to force a mismatch.
    /// </summary>
    public string Fingerprint => Certificate.GetCertHashString(HashAlgorithmName.SHA256);

    public static LoopbackPeer Start() => new();

    /// <summary>
    /// Each call makes a new self-signed client certificate.
    /// </summary>
    public static X509Certificate2 ClientCertificate()
    {
        var (cert, key) = CertificateFactory.CreateSelfSigned("client.local");
        return Certificates.FromPem(cert, key);
    }

    public RemoteClient CreateClient(RemoteFeature features = RemoteFeature.Default, string? fingerprint = null) =>
        new("127.0.0.1", ClientCertificate(), fingerprint ?? Fingerprint, features, Port);

    public async Task AcceptAsync()
    {
        _tcp = await _listener.AcceptTcpClientAsync(_timeout.Token);
        _ssl = new SslStream(_tcp.GetStream(), false);
        // A client certificate must be sent, but any certificate is accepted.
        await _ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = Certificate,
            ClientCertificateRequired = true,
            RemoteCertificateValidationCallback = (_, _, _, _) => true,
        }, _timeout.Token);
        _reader = new FrameReader(_ssl);
    }

    /// <summary>Accepts the client and runs the configure exchange; returns the client's reply.</summary>
    public async Task<RemoteMessage> ConnectAsync(RemoteClient client, int declaredFeatures)
    {
        // The client's connect is started but not awaited, so the peer can accept it and run the
        // exchange. It is awaited last, after the reply, so any failure in it still reaches the
        // test.
        var connect = client.ConnectAsync(TimeSpan.FromSeconds(10), _timeout.Token);
        await AcceptAsync();
        await SendAsync(new RemoteMessage
        {
            RemoteConfigure = new RemoteConfigure
            {
                Code1 = declaredFeatures,
                DeviceInfo = new RemoteDeviceInfo { Vendor = "Acme", Model = "Box 4", AppVersion = "5.1" },
            },
        });
        var reply = await ReadAsync();
        await connect;
        return reply;
    }

    public Task SendAsync(RemoteMessage message) => SendFrameAsync(Framing.Encode(message));

    public async Task SendFrameAsync(byte[] frame)
    {
        await _ssl!.WriteAsync(frame, _timeout.Token);
        // Flushing pushes the bytes through the SslStream, so the client can read the frame now.
        await _ssl.FlushAsync(_timeout.Token);
    }

    public async Task<RemoteMessage> ReadAsync() => RemoteMessage.Parser.ParseFrom(await ReadFrameAsync());

    public async Task<byte[]> ReadFrameAsync() =>
        await _reader!.ReadAsync(_timeout.Token) ?? throw new EndOfStreamException("The client closed the connection.");

    /// <summary>Pings and waits for the answer, so every message sent before it has been handled.</summary>
    public async Task BarrierAsync(int value = 42)
    {
        await SendAsync(new RemoteMessage { RemotePingRequest = new RemotePingRequest { Val1 = value } });
        var reply = await ReadAsync();
        // The next message read has to be the ping answer with the same value. If the client sends
        // anything else in between, the barrier fails.
        Assert.Equal(value, reply.RemotePingResponse.Val1);
    }

    /// <summary>
    /// Only the TCP connection is disposed, with no TLS shutdown, so the client sees the link drop
    /// abruptly.
    /// </summary>
    public void Close() => _tcp?.Dispose();

    public async ValueTask DisposeAsync()
    {
        // The SslStream is disposed before the TCP client under it, and the listener is stopped
        // last.
        if (_ssl is not null)
            await _ssl.DisposeAsync();
        _tcp?.Dispose();
        _listener.Stop();
        _listener.Dispose();
        _timeout.Dispose();
    }
}
