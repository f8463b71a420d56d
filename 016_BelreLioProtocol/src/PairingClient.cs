using Google.Protobuf;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelreLio.Protocol;

/// <summary>
/// The pairing exchange on <see cref="RemoteClient.PairingPort"/>: TLS with this client's
/// certificate, the device's certificate accepted and remembered. Request, options and
/// configuration make the device show a six hex digit code; <see cref="CompleteAsync"/> proves it
/// back and returns the device certificate's SHA256 hex, which <see cref="RemoteClient"/> pins.
/// </summary>
public sealed class PairingClient : IAsyncDisposable
{
    private const string ServiceName = "atvremote";
    private const int HexadecimalEncoding = 3;
    private const int CodeLength = 6;
    private const int InputRole = 1;

    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly FrameReader _reader;
    private readonly X509Certificate2 _certificate;
    private readonly X509Certificate2 _server;

    private PairingClient(TcpClient tcp, SslStream ssl, X509Certificate2 certificate)
    {
        _tcp = tcp;
        _ssl = ssl;
        _reader = new FrameReader(ssl);
        _certificate = certificate;
        _server = new X509Certificate2(ssl.RemoteCertificate!);
    }

    /// <summary>Connects and runs the exchange up to the point where the device shows its code.</summary>
    /// <exception cref="PairingException">The device answered with a status other than OK.</exception>
    public static async Task<PairingClient> BeginAsync(
        string host,
        X509Certificate2 certificate,
        string clientName,
        int port = RemoteClient.PairingPort,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(certificate);

        // The device's certificate is not known before pairing: any is accepted, and its
        // fingerprint is what pairing returns.
        var (tcp, ssl) = await RemoteClient.OpenTlsAsync(host, port, certificate, (_, peer, _, _) => peer is not null, cancellationToken)
            .ConfigureAwait(false);
        var client = new PairingClient(tcp, ssl, certificate);
        try
        {
            var encoding = PairingMessage.Fields((1, HexadecimalEncoding), (2, CodeLength));
            await client.ExchangeAsync(PairingMessage.Request,
                PairingMessage.Fields((1, ServiceName), (2, clientName)), PairingMessage.RequestAck, cancellationToken).ConfigureAwait(false);
            await client.ExchangeAsync(PairingMessage.Options,
                PairingMessage.Fields((1, encoding), (3, InputRole)), PairingMessage.Options, cancellationToken).ConfigureAwait(false);
            await client.ExchangeAsync(PairingMessage.Configuration,
                PairingMessage.Fields((1, encoding), (2, InputRole)), PairingMessage.ConfigurationAck, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Sends the secret of the code the device shows; returns the device certificate's SHA256 hex.</summary>
    /// <exception cref="PairingException">The code is wrong, or the device refused the secret.</exception>
    public async Task<string> CompleteAsync(string code, CancellationToken cancellationToken = default)
    {
        var digits = code?.Trim() ?? string.Empty;
        if (digits.Length != CodeLength || !digits.All(char.IsAsciiHexDigit))
            throw new PairingException($"The pairing code must be {CodeLength} hexadecimal digits.");

        // The code is the secret's first byte followed by the two bytes the device hashed with
        // both public keys, so a mistyped code is caught here, before anything is sent.
        var bytes = Convert.FromHexString(digits);
        var (clientModulus, clientExponent) = Certificates.GetPublicNumbers(_certificate);
        var (serverModulus, serverExponent) = Certificates.GetPublicNumbers(_server);
        var secret = SHA256.HashData([.. clientModulus, .. clientExponent, .. serverModulus, .. serverExponent, .. bytes.AsSpan(1)]);
        if (secret[0] != bytes[0])
            throw new PairingException("Wrong pairing code.");

        await ExchangeAsync(PairingMessage.Secret, PairingMessage.Fields((1, secret)), PairingMessage.SecretAck, cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToHexString(_server.GetCertHash(HashAlgorithmName.SHA256));
    }

    public async ValueTask DisposeAsync()
    {
        await _ssl.DisposeAsync().ConfigureAwait(false);
        _tcp.Dispose();
        _server.Dispose();
    }

    private async Task ExchangeAsync(int kind, byte[] payload, int expected, CancellationToken cancellationToken)
    {
        await _ssl.WriteAsync(PairingMessage.Frame(PairingMessage.StatusOk, kind, payload), cancellationToken).ConfigureAwait(false);
        await _ssl.FlushAsync(cancellationToken).ConfigureAwait(false);
        var frame = await _reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new PairingException("The device closed the pairing connection.");
        var (status, answer, _) = PairingMessage.ParseOuter(frame);
        if (status != PairingMessage.StatusOk)
            throw new PairingException($"The device refused pairing with status {status}.");
        if (answer != expected)
            throw new PairingException($"The device answered message {answer} where {expected} was expected.");
    }
}

/// <summary>
/// The pairing protocol's messages in their protobuf wire form: the outer message carries the
/// protocol version (field 1), a status (field 2) and one inner message under its own field number.
/// </summary>
internal static class PairingMessage
{
    public const int StatusOk = 200;
    public const int Request = 10, RequestAck = 11, Options = 20, Configuration = 30, ConfigurationAck = 31, Secret = 40, SecretAck = 41;
    private const int ProtocolVersion = 2;

    public static byte[] Frame(int status, int kind, byte[] payload) =>
        Framing.Encode(Fields((1, ProtocolVersion), (2, status), (kind, payload)));

    /// <summary>The status, the field number of the inner message and its bytes.</summary>
    public static (int Status, int Kind, byte[] Payload) ParseOuter(byte[] message)
    {
        int status = 0, kind = 0;
        byte[] payload = [];
        foreach (var (field, value) in Parse(message))
        {
            if (field == 2 && value is int number)
                status = number;
            else if (field >= Request && value is byte[] bytes)
                (kind, payload) = (field, bytes);
        }
        return (status, kind, payload);
    }

    /// <summary>Writes int values as varints, strings and byte arrays (inner messages too) length-delimited.</summary>
    public static byte[] Fields(params (int Field, object Value)[] fields)
    {
        using var buffer = new MemoryStream();
        var output = new CodedOutputStream(buffer, leaveOpen: true);
        foreach (var (field, value) in fields)
        {
            switch (value)
            {
                case int number:
                    output.WriteTag(field, WireFormat.WireType.Varint);
                    output.WriteInt32(number);
                    break;
                case string text:
                    output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                    output.WriteString(text);
                    break;
                case byte[] bytes:
                    output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                    output.WriteBytes(ByteString.CopyFrom(bytes));
                    break;
            }
        }
        output.Flush();
        return buffer.ToArray();
    }

    /// <summary>Varints come back as int, length-delimited fields as byte arrays; others are skipped.</summary>
    public static List<(int Field, object Value)> Parse(byte[] message)
    {
        var input = new CodedInputStream(message);
        var fields = new List<(int Field, object Value)>();
        for (uint tag; (tag = input.ReadTag()) != 0;)
        {
            var field = WireFormat.GetTagFieldNumber(tag);
            switch (WireFormat.GetTagWireType(tag))
            {
                case WireFormat.WireType.Varint:
                    fields.Add((field, (int)input.ReadInt64()));
                    break;
                case WireFormat.WireType.LengthDelimited:
                    fields.Add((field, input.ReadBytes().ToByteArray()));
                    break;
                default:
                    input.SkipLastField();
                    break;
            }
        }
        return fields;
    }
}
