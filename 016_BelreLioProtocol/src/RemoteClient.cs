using Google.Protobuf;
using BelreLio.Protocol.Remote;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelreLio.Protocol;

/// <summary>
/// Maintains a paired device's long-lived command session: application-level TLS with
/// peer-fingerprint pinning plus the remote-control state machine — feature
/// negotiation, the IME text session, volume, and keep-alive answering.
/// </summary>
/// <remarks>
/// Absence of a later state push while connected means "unchanged relative to what
/// was last received", never "the device has no such state": a device announces
/// volume and power at session start and again only when they change, so the state
/// fields of a <see cref="Snapshot"/> are nullable to mean "not yet learned".
/// </remarks>
public sealed class RemoteClient : IAsyncDisposable
{
    /// <summary>The post-pairing command connection, per the protocol.</summary>
    public const int CommandPort = 6466;

    /// <summary>The pairing connection's port.</summary>
    public const int PairingPort = 6467;

    private const string ClientPackageName = "atvremote";
    private const string ClientAppVersion = "1.0.0";

    private readonly string _host;
    private readonly int _port;
    private readonly X509Certificate2 _certificate;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Lock _stateLock = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private TcpClient? _tcp;
    private SslStream? _ssl;
    private Task? _pump;
    private volatile Exception? _fault;
    private int _disposed;
    private volatile bool _activated;
    private long _lastStateTicks;

    // IME session: the device assigns a counter; edits must carry back the
    // latest pair.
    private int _imeCounter;
    private int _imeFieldCounter;

    // Stable snapshot fields under _stateLock.
    private bool? _isOn;
    private string? _currentApp;
    private VolumeState? _volume;
    private DeviceDetails? _device;

    /// <param name="host">Device hostname or address on the command port.</param>
    /// <param name="certificate">This client's persisted identity certificate.</param>
    /// <param name="serverFingerprint">
    /// The device certificate's SHA256 as hex, pinned ahead of time.
    /// </param>
    public RemoteClient(
        string host,
        X509Certificate2 certificate,
        string serverFingerprint,
        RemoteFeature features = RemoteFeature.Default,
        int port = CommandPort)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(certificate);

        // A hex string that is not 64 characters, i.e. not 32 bytes, is rejected. Malformed hex
        // throws a FormatException from FromHexString.
        _serverFingerprint = Convert.FromHexString(serverFingerprint);
        if (_serverFingerprint.Length != 32)
            throw new ArgumentException("A SHA256 peer fingerprint is required.", nameof(serverFingerprint));

        _host = host;
        _port = port;
        _certificate = certificate;
        Features = features;
    }

    // Pinned peer certificate fingerprint.
    private readonly byte[] _serverFingerprint;

    /// <summary>Raised when the session ends; carries the fault, if any.</summary>
    public event Action<Exception?>? Disconnected;

    public RemoteFeature Features { get; private set; }

    /// <summary>
    /// This reads false after any fault, even when the stream is still writable.
    /// </summary>
    public bool IsConnected => _ssl is { CanWrite: true } && _fault is null;

    public async Task ConnectAsync(
        TimeSpan? handshakeTimeout = null,
        CancellationToken cancellationToken = default)
    {
        if (_ssl is not null)
            throw new InvalidOperationException("This client is already connected.");

        var (tcp, ssl) = await OpenTlsAsync(_host, _port, _certificate,
            (_, peer, _, _) => peer is not null
                && CryptographicOperations.FixedTimeEquals(
                    _serverFingerprint, peer.GetCertHash(HashAlgorithmName.SHA256)),
            cancellationToken).ConfigureAwait(false);

        _tcp = tcp;
        _ssl = ssl;
        // The pump gets the stream it was started with and the lifetime token, not the caller's
        // token. Cancelling the connect call therefore doesn't tear down an established session.
        _pump = Task.Run(() => PumpAsync(ssl, _lifetime.Token), CancellationToken.None);
        // The TLS session is already stored when this wait runs, so a timeout here leaves the
        // client holding a connection. A second ConnectAsync then throws instead of reconnecting.
        await _ready.Task.WaitAsync(handshakeTimeout ?? TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Opens TCP and TLS with the client certificate; <paramref name="validate"/> judges the device's.</summary>
    internal static async Task<(TcpClient Tcp, SslStream Ssl)> OpenTlsAsync(string host, int port,
        X509Certificate2 certificate, RemoteCertificateValidationCallback validate, CancellationToken cancellationToken)
    {
        var tcp = new TcpClient();
        SslStream ssl;
        try
        {
            await tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, validate);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }

        try
        {
            await ssl.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions
                {
                    // Fingerprint pinning does not match host names; the
                    // literal host is only the TLS SNI value.
                    TargetHost = host,
                    ClientCertificates = new X509CertificateCollection { certificate },
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,

                    // Trust rests on validate — for the command session the fingerprint pin,
                    // which rejects any certificate other than the paired device's — not on CRL reachability.
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            tcp.Dispose();
            throw;
        }

        return (tcp, ssl);
    }

    /// <summary>
    /// Sends a key by name (case-insensitive) or code; see
    /// <see cref="KeyCodes.KnownKeys"/>.
    /// </summary>
    /// <exception cref="ArgumentException">The name matches no generated key.</exception>
    public Task SendKeyAsync(
        string key,
        KeyDirection direction = KeyDirection.Short,
        CancellationToken cancellationToken = default) =>
        SendKeyAsync(KeyCodes.Resolve(key), direction, cancellationToken);

    public Task SendKeyAsync(
        RemoteKeyCode keyCode,
        KeyDirection direction = KeyDirection.Short,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            new RemoteMessage
            {
                RemoteKeyInject = new RemoteKeyInject
                {
                    KeyCode = keyCode,
                    Direction = direction switch
                    {
                        KeyDirection.StartLong => RemoteDirection.StartLong,
                        KeyDirection.EndLong => RemoteDirection.EndLong,
                        _ => RemoteDirection.Short,
                    },
                },
            },
            cancellationToken);

    /// <summary>
    /// Inserts text into the focused editable field at its end.
    /// </summary>
    /// <remarks>A terminating Enter press is a separate
    /// <see cref="SendKeyAsync(RemoteKeyCode, KeyDirection, CancellationToken)">key event</see>.</remarks>
    public Task SendTextAsync(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        // The device-assigned counters are copied under the lock so that both values come from the
        // same batch edit. They stay 0 until the device has sent a RemoteImeBatchEdit.
        int counter, fieldCounter;
        using (_stateLock.EnterScope())
        {
            counter = _imeCounter;
            fieldCounter = _imeFieldCounter;
        }

        // With an empty selection at index Length - 1, the cursor sits at the text's last
        // character, e.g. Start = End = 4 for "hello".
        var end = text.Length - 1;
        return SendAsync(new RemoteMessage
        {
            RemoteImeBatchEdit = new RemoteImeBatchEdit
            {
                ImeCounter = counter,
                FieldCounter = fieldCounter,
                EditInfo =
                {
                    new RemoteEditInfo
                    {
                        Insert = 1,
                        TextFieldStatus = new RemoteImeObject
                        {
                            Start = end,
                            End = end,
                            Value = text,
                        },
                    },
                },
            },
        });
    }

    /// <summary>Launches a device app by its deep-link URI.</summary>
    public Task LaunchAppAsync(string appLink)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appLink);
        return SendAsync(new RemoteMessage
        {
            RemoteAppLinkLaunchRequest = new RemoteAppLinkLaunchRequest { AppLink = appLink },
        });
    }

    /// <summary>The last state received from the device.</summary>
    public RemoteSnapshot Snapshot()
    {
        using (_stateLock.EnterScope())
        {
            return new RemoteSnapshot(IsConnected, _isOn, _currentApp, _volume, _device, Features);
        }
    }

    /// <summary>
    /// Waits until the opening burst of state pushes has settled: at least one
    /// <c>RemoteStart</c> seen and no state message for a short quiet window.
    /// </summary>
    public async Task<bool> WaitForInitialStateAsync(
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The deadline uses monotonic ticks, so clock changes can't stretch or cut the wait. The
        // result is false if the device stays chatty or never sends RemoteStart.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var last = Interlocked.Read(ref _lastStateTicks);
            // A quiet 150 ms counts as settled only after a RemoteStart has been seen. Without
            // that check, a burst that hasn't begun would look settled.
            if (_activated && Environment.TickCount64 - last >= 150)
                return true;
            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes. Later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first makes the pump treat the coming stream errors as shutdown. After that,
        // closing the socket unblocks any pending read.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        _tcp?.Dispose();
        if (_ssl is not null)
            await _ssl.DisposeAsync().ConfigureAwait(false);
        _tcp?.Dispose();
        if (_pump is not null)
        {
            try { await _pump.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _writeLock.Dispose();
        _lifetime.Dispose();
    }

    private async Task SendAsync(RemoteMessage message, CancellationToken cancellationToken = default)
    {
        var ssl = _ssl ?? throw new InvalidOperationException("Not connected to the device.");
        var frame = Framing.Encode(message);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        // All writers, pump replies and caller commands alike, are serialised here so that frames
        // never interleave on the TLS stream.
        await _writeLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // The ten-second limit covers only the write and flush. Waiting for the write lock is
            // bounded by the caller's token and the lifetime token alone.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await ssl.WriteAsync(frame, timeout.Token).ConfigureAwait(false);
            await ssl.FlushAsync(timeout.Token).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    private async Task PumpAsync(SslStream ssl, CancellationToken cancellationToken)
    {
        var reader = new FrameReader(ssl);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var payload = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                if (payload is null)
                    break;
                // Messages are handled one at a time, in arrival order, on the pump task. A reply
                // such as a ping response or a configure answer blocks further reads until its
                // write finishes or times out after ten seconds.
                await HandleAsync(payload).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _fault = ex;
            _ready.TrySetException(ex);
        }
        finally
        {
            // A clean end of stream that this client didn't request still counts as a fault.
            // Disconnected therefore passes null only after DisposeAsync has cancelled the
            // lifetime token.
            if (!cancellationToken.IsCancellationRequested && _fault is null)
                _fault = new EndOfStreamException("Remote connection closed.");
            // The pump's faults are published through TrySetException above. When the stream
            // simply ends before configure, this cancels the waiter in ConnectAsync so it doesn't
            // hang. TrySet* has no effect once the handshake has completed.
            _ready.TrySetCanceled(cancellationToken);
            Disconnected?.Invoke(_fault);
        }
    }

    private async Task HandleAsync(byte[] frame)
    {
        var message = RemoteMessage.Parser.ParseFrom(frame);

        // Each state-carrying message counts toward the initial-state quiet window.
        if (message.RemoteConfigure is not null || message.RemoteSetActive is not null
                || message.RemoteImeKeyInject is not null || message.RemoteImeBatchEdit is not null
                || message.RemoteSetVolumeLevel is not null || message.RemoteStart is not null)
        {
            if (message.RemoteStart is not null)
                _activated = true;
            // Stamped before the message is applied. WaitForInitialStateAsync measures its quiet
            // window from the most recent of these stamps.
            Interlocked.Exchange(ref _lastStateTicks, Environment.TickCount64);
        }

        switch (message)
        {
            case { RemoteConfigure: { } configure }:
                await HandleConfigureAsync(configure).ConfigureAwait(false);
                return;
            case { RemoteSetActive: not null }:
                await SendAsync(new RemoteMessage
                {
                    RemoteSetActive = new RemoteSetActive { Active = (int)Features },
                }).ConfigureAwait(false);
                // Echoes back the negotiated feature mask. Nothing in the shown code sends
                // SetActive unprompted, so each device request is answered once and in turn.
                return;
            case { RemoteImeKeyInject: { } ime }:
                // Current foreground app.
                using (_stateLock.EnterScope()) { _currentApp = ime.AppInfo.AppPackage; }
                return;
            case { RemoteImeBatchEdit: { } edit }:
                using (_stateLock.EnterScope())
                {
                    _imeCounter = edit.ImeCounter;
                    _imeFieldCounter = edit.FieldCounter;
                }
                return;
            case { RemoteSetVolumeLevel: { } volume }:
                using (_stateLock.EnterScope())
                    _volume = new VolumeState((int)volume.VolumeLevel,
                        (int)volume.VolumeMax, volume.VolumeMuted);
                return;
            case { RemoteStart: { } start }:
                using (_stateLock.EnterScope()) { _isOn = start.Started; }
                return;
            case { RemotePingRequest: { } ping }:
                await SendAsync(new RemoteMessage
                {
                    RemotePingResponse = new RemotePingResponse { Val1 = ping.Val1 },
                }).ConfigureAwait(false);
                return;
            case { RemoteError: { } error }:
                // This throw ends the pump. The catch in PumpAsync records it as the session fault
                // and reports it through Disconnected.
                throw new InvalidOperationException($"Device reported a protocol error: {error}");
            default:
                return;
        }
    }

    private async Task HandleConfigureAsync(RemoteConfigure configure)
    {
        // Keep only the features the device also declares.
        var declared = (RemoteFeature)configure.Code1;
        // Intersects rather than replaces: a feature survives only if this client asked for it at
        // construction and the device also declares it. For example, a requested 0b1011 and a
        // declared 0b0110 leave 0b0010, and that value goes back in the reply below.
        Features &= declared;

        using (_stateLock.EnterScope())
        {
            _device = new DeviceDetails(
                configure.DeviceInfo.Vendor,
                configure.DeviceInfo.Model,
                configure.DeviceInfo.AppVersion);
        }

        await SendAsync(new RemoteMessage
        {
            RemoteConfigure = new RemoteConfigure
            {
                Code1 = (int)Features,
                DeviceInfo = new RemoteDeviceInfo
                {
                    Unknown1 = 1,
                    Unknown2 = "1",
                    PackageName = ClientPackageName,
                    AppVersion = ClientAppVersion,
                },
            },
        }).ConfigureAwait(false);

        // Only the configure exchange completes the handshake that ConnectAsync waits on. It is
        // set after the reply is written, so a failed send leaves the wait to the timeout or to
        // the pump's fault.
        _ready.TrySetResult();
    }
}
