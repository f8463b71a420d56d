/*
 * Receives relay video and audio through native callbacks and can also attach a direct peer
 * transport, whose decoded media lands in a second receiver instance (the sink) that has no native
 * context. Readers go through route publications (_videoRoute, _audioRoute) that name the instance
 * currently owning each stream, so callers keep one object while transport switches happen
 * underneath under _transportGate. Video is double-buffered in unmanaged memory under _videoGate,
 * and a reader's lease keeps that gate held until the matching exit call. Audio is written into a
 * float ring with a parallel queue of packet boundaries that carry discontinuity flags. Media
 * stop, session end or an expiring session deadline route everything back to this instance, drop
 * queued audio and show the stored placeholder frame if one was set.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.WebRtc;

public sealed partial class WebRtcReceiver : IDisposable
{
    /// <summary>
    /// Output format of the audio ring: 48 kHz interleaved stereo; relay audio at any other rate is
    /// rejected, and mono input is duplicated to both channels.
    /// </summary>
    private const int AudioRate = 48_000, AudioChannels = 2;
    /// <summary>
    /// _videoGate guards the buffers, front/back indices and _frameVersion, and is held for the
    /// whole life of a read lease. _transportGate serializes every change of the route publications
    /// and of _publishedTransport.
    /// </summary>
    private readonly object _videoGate = new(), _transportGate = new();
    /// <summary>
    /// Taken around program publishing; Dispose and EndSession enter and leave it empty so that
    /// they wait for any in-flight publish to finish.
    /// </summary>
    private readonly Lock _programPublishGate = new();
    private readonly Lock _audioGate = new();
    private readonly ProgramFramePublisher? _programPublisher;
    /// <summary>
    /// Serializes Connect, ConnectHybridAsync and Dispose against each other.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly Lock _legacyLeaseGate = new();
    /// <summary>
    /// Maps the tokens handed out by the public lease API to the owner instance and that owner's
    /// local token, so a frame leased from the sink can be released through the routing receiver.
    /// </summary>
    private readonly Dictionary<long, RoutedVideoLease> _legacyLeases = [];
    /// <summary>
    /// Two unmanaged BGRA slots indexed 0 and 1; one is front (readable) and the other is back
    /// (next write), swapped on each published frame.
    /// </summary>
    private readonly nint[] _videoBuffers = [nint.Zero, nint.Zero];
    private readonly int[] _videoCapacities = new int[2];
    /// <summary>
    /// Marks a slot as holding a placeholder, which stays readable after media stops or the session
    /// ends, while real media frames do not.
    /// </summary>
    private readonly bool[] _videoPlaceholders = new bool[2];
    private readonly int[] _width = new int[2], _height = new int[2], _stride = new int[2];
    /// <summary>
    /// 48,000 × 2 × 2 = 192,000 floats, which is two seconds of stereo audio.
    /// </summary>
    private readonly float[] _audioRing = new float[AudioRate * AudioChannels * 2];
    /// <summary>
    /// 128 boundary slots; one always stays unused so that equal read and write indices mean empty,
    /// leaving at most 127 queued packets.
    /// </summary>
    private readonly AudioPacketBoundary[] _audioPackets = new AudioPacketBoundary[128];
    private GCHandle _selfHandle;
    private nint _nativeContext;
    /// <summary>
    /// _frontIndex is -1 when no frame is readable.
    /// </summary>
    private int _frontIndex = -1, _backIndex;
    private int _audioWrite, _audioRead, _audioPacketWrite, _audioPacketRead;
    /// <summary>
    /// Set when audio is dropped or the queue is reset; the next published packet consumes it and
    /// is flagged as a discontinuity.
    /// </summary>
    private int _audioLossPending;
    private long _droppedAudioFrames;
    /// <summary>
    /// 0 is live, 1 is disposing, 2 is disposed.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// _activeLeaseToken is the token of the lease currently holding _videoGate; 0 means none.
    /// </summary>
    private long _frameVersion, _leaseToken, _activeLeaseToken;
    private volatile bool _audioActive;
    private int _audioStartedPublished, _audioFormatRejectedPublished;
    private readonly record struct RoutedVideoLease(WebRtcReceiver Owner, long OwnerLeaseToken);
    /// <summary>
    /// VersionOffset is added to the owner's own frame version so the routed version keeps
    /// increasing across owner switches. A fresh instance is created on each publish, and readers
    /// compare identities to detect a switch during a read.
    /// </summary>
    private sealed record VideoRoutePublication(WebRtcReceiver Owner, long VersionOffset);
    private sealed record AudioRoutePublication(WebRtcReceiver Owner);
    /// <summary>
    /// Start and End are ring indices of one packet, with End exclusive and possibly wrapped below
    /// Start.
    /// </summary>
    private readonly record struct AudioPacketBoundary(int Start, int End, bool Discontinuity);
    private WebRtcTransportRoute? _publishedTransport;
    private WebRtcReceiver? _p2pSink;
    private P2pWebRtcReceiver? _p2p;
    private long _legacyLeaseToken;
    /// <summary>
    /// _relayRequested is set once a relay fallback has been requested and is cleared when direct
    /// media recovers or media stops. _acceptLiveKitMedia gates the native video and audio
    /// callbacks.
    /// </summary>
    private int _relayRequested;
    private int _acceptLiveKitMedia;
    private int _mediaStopped;
    private int _sessionEnded;
    private VideoRoutePublication _videoRoute;
    private AudioRoutePublication _audioRoute;
    private byte[]? _placeholderPixels;
    private int _placeholderWidth, _placeholderHeight, _placeholderStride;
    private readonly Lock _sessionDeadlineGate = new();
    private WebRtcSessionDeadline? _sessionDeadline;
    private ITimer? _sessionDeadlineTimer;
    /// <summary>
    /// Every buffer handed to readers is tightly packed 8-bit BGRA in this surface format, because
    /// PublishVideo repacks rows to width × 4 bytes.
    /// </summary>
    internal static VideoSurfaceDescriptor OutputSurfaceDescriptor => VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied;
    public event Action? FrameReady;
    public event Action<WebRtcConnectionState, string>? StateChanged;
    public event Action<WebRtcTransportRoute>? TransportChanged;
    public event Action<string>? DirectTransportDiagnostic;
    public event Action<int, int>? AudioStarted, AudioFormatRejected;

    /// <summary>
    /// Public receivers always try to create the native relay context; only ConnectHybridAsync
    /// builds context-less sinks through the private constructor.
    /// </summary>
    public WebRtcReceiver()
        : this(true, 47_999, null)
    {
    }

    /// <summary>
    /// A receiver without a native context is the direct sink; a missing relay library leaves the
    /// context empty, so placeholders and the direct path still work and Connect reports it.
    /// </summary>
    private unsafe WebRtcReceiver(bool createNativeContext, int programFrameIntervalUs, ProgramFramePublisher? programPublisher)
    {
        _programPublisher = programPublisher;
        _videoRoute = new(this, 0);
        _audioRoute = new(this);
        if (!createNativeContext) return;
        // The handle's pointer is given to the native side as userData so the static callbacks can
        // resolve this instance; Dispose frees it after the native context is destroyed.
        _selfHandle = GCHandle.Alloc(this);
        try
        {
            _nativeContext = NativeMethods.Create(&OnVideo, &OnAudio, &OnState, GCHandle.ToIntPtr(_selfHandle));
        }
        catch (DllNotFoundException exception)
        {
            Trace.TraceWarning("[WebRtcReceiver] Relay library unavailable: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Routed version of the front frame. The loop retries until the route read before and after is
    /// the same publication, so the owner version always pairs with the offset it was composed
    /// with. After session end, only a placeholder frame yields a version; otherwise the result is
    /// 0.
    /// </summary>
    public long FrameVersion
    {
        get
        {
            while (true)
            {
                var publication = Volatile.Read(ref _videoRoute);
                var ownerVersion = Volatile.Read(ref publication.Owner._frameVersion);
                if (IsSessionEnded || publication.Owner.IsSessionEnded)
                {
                    lock (publication.Owner._videoGate)
                    {
                        var front = publication.Owner._frontIndex;
                        if (front < 0 || !publication.Owner._videoPlaceholders[front])
                            return 0;
                        ownerVersion = publication.Owner._frameVersion;
                    }
                }
                if (ReferenceEquals(publication, Volatile.Read(ref _videoRoute)))
                    return ComposeRoutedFrameVersion(publication, ownerVersion);
            }
        }
    }
    /// <summary>
    /// Reads the flag of the current audio route owner, so it reports direct audio while the sink
    /// owns the route.
    /// </summary>
    public bool IsAudioActive => !IsMediaInactive && Volatile.Read(ref _audioRoute).Owner._audioActive;
    private bool IsMediaInactive => IsSessionEnded || Volatile.Read(ref _mediaStopped) != 0;
    /// <summary>
    /// True once EndSession ran or the configured deadline has no time left, even if the deadline
    /// timer has not fired yet.
    /// </summary>
    public bool IsSessionEnded => Volatile.Read(ref _sessionEnded) != 0 ||
                                  Volatile.Read(ref _sessionDeadline)?.Remaining == TimeSpan.Zero;

    public void Connect(Uri url, string token)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // Blocking wait; this call cannot be cancelled, unlike ConnectHybridAsync.
        _lifecycleGate.Wait();
        try { ConnectNative(url, token); }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Checks session end before and after the native connect, so a session that ends while the
    /// connect blocks still throws. A nonzero native result is surfaced in the message.
    /// </summary>
    private void ConnectNative(Uri url, string token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        ThrowIfSessionEnded();
        var result = NativeMethods.Connect(_nativeContext, url.AbsoluteUri, token);
        ThrowIfSessionEnded();
        if (result != 0)
            throw new InvalidOperationException($"LiveKit connection failed ({result}).");
    }

    /// <summary>
    /// Sends one canonical NV12 program frame (stride equals width) back over the relay; false when
    /// the frame is short, the receiver is closing or there is no relay context.
    /// </summary>
    public unsafe bool TryPublishProgramNv12(ReadOnlySpan<byte> nv12, int width, int height, long timestampNs)
    {
        if (width <= 0 || height <= 0) return false;
        var required = checked(width * height * 3 / 2);
        if (nv12.Length < required) return false;
        // Held while publishing so Dispose and EndSession, which pass through this gate, cannot
        // proceed to teardown until the call returns.
        using (_programPublishGate.EnterScope())
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsSessionEnded) return false;
            if (_programPublisher is not null)
                return _programPublisher(nv12[..required], width, height, timestampNs);
            if (_nativeContext == nint.Zero) return false;
            fixed (byte* pixels = nv12)
                return NativeMethods.PublishProgramNv12(_nativeContext, pixels, width, height, width, timestampNs / 1000) == 0;
        }
    }

    /// <summary>
    /// Connects the relay first, then builds a context-less sink plus a direct transport and starts
    /// its signaling. A signaling failure other than caller cancellation is reported as a
    /// diagnostic, and the direct transport is torn down while the relay connection stays up.
    /// Cancellation tears it down and rethrows. A deadline passed here goes through
    /// ConfigureSessionDeadline, which throws if one is already set.
    /// </summary>
    public async Task ConnectHybridAsync(
        Uri liveKitUrl,
        Uri signalUrl,
        string token,
        CancellationToken cancellationToken = default,
        WebRtcSessionDeadline? sessionDeadline = null,
        Func<CancellationToken, Task<string>>? refreshSignalingToken = null)
    {
        if (sessionDeadline is not null)
            ConfigureSessionDeadline(sessionDeadline);
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_p2p is not null || _p2pSink is not null)
                throw new InvalidOperationException("A direct transport is already attached.");
            ConnectNative(liveKitUrl, token);
            // The sink has no native context, so it only holds media pushed into it by the direct
            // transport.
            var sink = new WebRtcReceiver(false, 47_999, null);
            P2pWebRtcReceiver p2p;
            try
            {
                p2p = new P2pWebRtcReceiver(sink);
            }
            catch { sink.Dispose(); throw; }
            // Attached before signaling starts, so events raised during ConnectAsync already reach
            // this receiver.
            AttachDirectTransport(p2p, sink);
            try
            {
                ThrowIfSessionEnded();
                await p2p.ConnectAsync(
                    signalUrl,
                    token,
                    cancellationToken,
                    refreshSignalingToken).ConfigureAwait(false);
                OnP2pDiagnostic("signaling-started");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                await DisposeDirectTransportAsync(p2p, sink).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception)
            {
                OnP2pDiagnostic("signaling-unavailable: " + exception.GetType().Name + ": " +
                                exception.Message);
                await DisposeDirectTransportAsync(p2p, sink).ConfigureAwait(false);
                return;
            }
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Subscribes to the sink and the transport, then publishes them. The sink receives the current
    /// deadline under the deadline gate, so a concurrent RestrictSessionDeadline either sees no
    /// sink or updates the one it finds. Attaching a second transport throws.
    /// </summary>
    internal void AttachDirectTransport(P2pWebRtcReceiver p2p, WebRtcReceiver sink)
    {
        if (_p2p is not null || _p2pSink is not null)
            throw new InvalidOperationException("A direct transport is already attached.");
        sink.FrameReady += OnP2pFrameReady;
        sink.AudioStarted += OnP2pAudioStarted;
        p2p.FirstVideoReady += OnP2pFirstVideoReady;
        p2p.PeerAvailable += OnP2pPeerAvailable;
        p2p.PeerUnavailable += OnP2pPeerUnavailable;
        p2p.MediaStarted += OnP2pMediaStarted;
        p2p.MediaStopped += OnP2pMediaStopped;
        p2p.SessionEnded += EndSession;
        p2p.StateChanged += OnP2pStateChanged;
        p2p.Diagnostic += OnP2pDiagnostic;
        using (_sessionDeadlineGate.EnterScope())
        {
            Volatile.Write(ref sink._sessionDeadline, Volatile.Read(ref _sessionDeadline));
            Volatile.Write(ref _p2pSink, sink);
        }
        Volatile.Write(ref _p2p, p2p);
    }

    /// <summary>
    /// Routes point back to this instance before the sink is disposed, so new reads no longer
    /// resolve to the sink once it starts freeing its buffers. The fields are cleared only if they
    /// still refer to the pair being removed.
    /// </summary>
    private async Task DisposeDirectTransportAsync(P2pWebRtcReceiver p2p, WebRtcReceiver sink)
    {
        await p2p.DisposeAsync().ConfigureAwait(false);
        lock (_transportGate)
        {
            if (ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, sink))
                PublishVideoRouteUnderLock(this);
            if (ReferenceEquals(Volatile.Read(ref _audioRoute).Owner, sink))
                Volatile.Write(ref _audioRoute, new(this));
        }
        sink.Dispose();
        if (ReferenceEquals(_p2p, p2p))
            _p2p = null;
        if (ReferenceEquals(_p2pSink, sink))
            _p2pSink = null;
    }
    /// <summary>
    /// Public lease. On success the caller must pass leaseToken to ExitLatestBgraRead, because the
    /// owner's _videoGate stays held until then and blocks new frames and disposal. Tokens are
    /// never 0, and the pointer is valid only until that exit.
    /// </summary>
    public bool TryEnterLatestBgraRead(out nint data, out int width, out int height, out int stride,
        out long version, out long leaseToken)
    {
        if (!TryEnterLatestBgraReadOwned(
                out data,
                out width,
                out height,
                out stride,
                out version,
                out var ownerLeaseToken,
                out var owner))
        {
            leaseToken = 0;
            return false;
        }

        using (_legacyLeaseGate.EnterScope())
        {
            // NextNonZero skips 0 on wraparound, so 0 can mean "no lease" on failure.
            leaseToken = NextNonZero(ref _legacyLeaseToken);
            _legacyLeases.Add(leaseToken, new RoutedVideoLease(owner!, ownerLeaseToken));
        }

        return true;
    }

    /// <summary>
    /// Enters a lease on the current route owner and keeps it only if the route did not change
    /// meanwhile; otherwise it releases and retries on the new owner. Media is allowed only while
    /// this router's session is live, because the sink's own flags may differ.
    /// </summary>
    internal bool TryEnterLatestBgraReadOwned(out nint data, out int width, out int height, out int stride,
        out long version, out long leaseToken, out WebRtcReceiver? leaseOwner)
    {
        if (Volatile.Read(ref _disposeState) != 0)
        {
            data = nint.Zero;
            width = height = stride = 0;
            version = leaseToken = 0;
            leaseOwner = null;
            return false;
        }

        while (true)
        {
            var publication = Volatile.Read(ref _videoRoute);
            var owner = publication.Owner;
            if (!owner.TryEnterLocalLatestBgraRead(!IsSessionEnded, out data,
                    out width, out height, out stride, out var ownerVersion, out leaseToken))
            {
                version = 0;
                leaseOwner = null;
                return false;
            }

            if (ReferenceEquals(publication, Volatile.Read(ref _videoRoute)))
            {
                version = ComposeRoutedFrameVersion(publication, ownerVersion);
                leaseOwner = owner;
                return true;
            }

            owner.ExitLocalLatestBgraRead(leaseToken);
        }
    }

    /// <summary>
    /// On success, returns with _videoGate still entered and records the token;
    /// ExitLocalLatestBgraRead releases it. Since Monitor is thread-affine, the exit must happen on
    /// the thread that entered. Placeholders stay readable when media is disallowed or the session
    /// has ended.
    /// </summary>
    private bool TryEnterLocalLatestBgraRead(bool allowMedia, out nint data, out int width, out int height,
        out int stride, out long version, out long leaseToken)
    {
        Monitor.Enter(_videoGate);
        if (Volatile.Read(ref _disposeState) != 0 || _frontIndex < 0 ||
            ((!allowMedia || IsSessionEnded) && !_videoPlaceholders[_frontIndex]))
        {
            Monitor.Exit(_videoGate);
            data = nint.Zero;
            width = height = stride = 0;
            version = leaseToken = 0;
            return false;
        }

        var selectedIndex = _frontIndex;
        data = _videoBuffers[selectedIndex];
        width = _width[selectedIndex];
        height = _height[selectedIndex];
        stride = _stride[selectedIndex];
        version = _frameVersion;
        leaseToken = Interlocked.Increment(ref _leaseToken);
        // Skips 0 on wraparound so a real lease never matches the idle value of _activeLeaseToken.
        if (leaseToken == 0)
            leaseToken = Interlocked.Increment(ref _leaseToken);
        _activeLeaseToken = leaseToken;
        return true;
    }

    /// <summary>
    /// Unknown or already-released tokens return without effect, so a double release is harmless.
    /// </summary>
    public void ExitLatestBgraRead(long leaseToken)
    {
        RoutedVideoLease lease;
        using (_legacyLeaseGate.EnterScope())
        {
            if (!_legacyLeases.Remove(leaseToken, out lease)) return;
        }

        lease.Owner.ExitLocalLatestBgraRead(lease.OwnerLeaseToken);
    }

    internal void ExitLocalLatestBgraRead(long leaseToken)
    {
        // A token that is not the active one is ignored, so a stale exit cannot release a lock
        // held by another lease.
        if (_activeLeaseToken != leaseToken) return;
        _activeLeaseToken = 0;
        Monitor.Exit(_videoGate);
    }

    public int ReadAudio(Span<float> destination) => ReadAudio(destination, out _);

    /// <summary>
    /// When audio is routed to another instance, the read is delegated to it. Samples are kept only
    /// if media is still active and the same publication object is still current afterwards;
    /// otherwise the copied samples are zeroed, 0 is returned and a discontinuity is reported. A
    /// republished route therefore also voids an in-flight read.
    /// </summary>
    internal int ReadAudio(Span<float> destination, out bool discontinuity)
    {
        if (IsMediaInactive)
        {
            discontinuity = true;
            return 0;
        }

        var publication = Volatile.Read(ref _audioRoute);
        var owner = publication.Owner;
        if (!ReferenceEquals(owner, this))
        {
            var ownerCount = owner.ReadAudio(destination, out discontinuity);
            if (!IsMediaInactive && ReferenceEquals(publication, Volatile.Read(ref _audioRoute)))
                return ownerCount;

            destination[..ownerCount].Clear();
            discontinuity = true;
            return 0;
        }

        int count;
        using (_audioGate.EnterScope()) { count = ReadLocalAudio(destination, out discontinuity); }
        if (!IsMediaInactive && ReferenceEquals(publication, Volatile.Read(ref _audioRoute)))
            return count;

        destination[..count].Clear();
        discontinuity = true;
        return 0;
    }

    /// <summary>
    /// Single consumer of the ring. It copies packets in order and stops early at a packet flagged
    /// as a discontinuity, so that flag is reported at the start of the next call. A partly read
    /// packet resumes on the next call without repeating its flag.
    /// </summary>
    private int ReadLocalAudio(Span<float> destination, out bool discontinuity)
    {
        if (IsMediaInactive)
        {
            discontinuity = true;
            return 0;
        }

        discontinuity = false;
        var packetRead = Volatile.Read(ref _audioPacketRead);
        var packetWrite = Volatile.Read(ref _audioPacketWrite);
        if (packetRead == packetWrite)
            return 0;

        var read = Volatile.Read(ref _audioRead);
        var packet = _audioPackets[packetRead];
        // The flag applies only when reading starts at the packet's first sample.
        discontinuity = packet.Discontinuity && read == packet.Start;
        var count = 0;
        // Rounds down to whole stereo frames, so a 1025-float destination receives at most 1024
        // samples.
        var limit = destination.Length - destination.Length % AudioChannels;
        while (count < limit)
        {
            // Wrapped packets count to the end of the ring and then from 0. With the ring at
            // 192,000, read 191,000 and End 1,000: available is 2,000, copied as 1,000 from the
            // tail and 1,000 from the head.
            var available = packet.End >= read ? packet.End - read : _audioRing.Length - read + packet.End;
            var chunk = Math.Min(limit - count, available);
            var firstChunk = Math.Min(chunk, _audioRing.Length - read);
            _audioRing.AsSpan(read, firstChunk).CopyTo(destination[count..]);
            if (chunk > firstChunk)
                _audioRing.AsSpan(0, chunk - firstChunk).CopyTo(destination[(count + firstChunk)..]);
            read = (read + chunk) % _audioRing.Length;
            count += chunk;
            // Published after each chunk so the writer's free-space check in TryReserveAudioPacket
            // sees the space at once.
            Volatile.Write(ref _audioRead, read);
            if (read != packet.End)
                break;

            packetRead = (packetRead + 1) % _audioPackets.Length;
            Volatile.Write(ref _audioPacketRead, packetRead);
            packetWrite = Volatile.Read(ref _audioPacketWrite);
            if (packetRead == packetWrite)
                break;
            packet = _audioPackets[packetRead];
            if (packet.Discontinuity)
                break;
        }

        // Rechecked after copying, so audio read across a media stop or session end is discarded
        // rather than returned.
        if (IsMediaInactive)
        {
            destination[..count].Clear();
            discontinuity = true;
            return 0;
        }
        return count;
    }

    public long DroppedAudioFrames => Interlocked.Read(ref _droppedAudioFrames);

    /// <summary>
    /// Validates a BGRA frame of stride × height bytes, keeps a private copy for later
    /// republication by OnP2pMediaStopped, and shows it immediately as a placeholder. Placeholders
    /// bypass the media-inactive check. The frame is forwarded to the sink so the direct route
    /// shows it too.
    /// </summary>
    public unsafe void SetPlaceholderFrame(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (stride < checked(width * 4)) throw new ArgumentOutOfRangeException(nameof(stride));
        var required = checked(stride * height);
        if (bgra.Length < required) throw new ArgumentException("BGRA buffer is shorter than the declared frame.", nameof(bgra));
        var copy = bgra[..required].ToArray();
        lock (_videoGate)
        {
            _placeholderPixels = copy;
            _placeholderWidth = width;
            _placeholderHeight = height;
            _placeholderStride = stride;
        }
        fixed (byte* pixels = &bgra.GetPinnableReference())
            PublishVideo(pixels, width, height, stride, 0, true);
        _p2pSink?.SetPlaceholderFrame(bgra, width, height, stride);
    }

    /// <summary>
    /// State 1 blocks new work while teardown runs: first the deadline timer, then a pass through
    /// the program publish gate, then routes back to this instance, the direct transport, the sink
    /// and the native context. Buffers are freed under _videoGate, which waits for any open lease
    /// to exit. The GCHandle is freed only after the native context is destroyed, so callbacks
    /// cannot resolve a freed handle.
    /// </summary>
    public void Dispose()
    {
        _lifecycleGate.Wait();
        try
        {
            // Only a completed disposal returns early; a Dispose that threw midway leaves state 1,
            // and a later call runs teardown again.
            if (Volatile.Read(ref _disposeState) == 2) return;
            Volatile.Write(ref _disposeState, 1);
            CloseSessionDeadlineTimer();
            P2pWebRtcReceiver? p2p;
            WebRtcReceiver? sink;
            using (_programPublishGate.EnterScope()) { }
            lock (_transportGate)
            {
                if (!ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, this))
                    PublishVideoRouteUnderLock(this);
                Volatile.Write(ref _audioRoute, new(this));
            }
            p2p = _p2p;
            if (p2p is not null)
            {
                p2p.FirstVideoReady -= OnP2pFirstVideoReady;
                p2p.PeerAvailable -= OnP2pPeerAvailable;
                p2p.PeerUnavailable -= OnP2pPeerUnavailable;
                p2p.MediaStarted -= OnP2pMediaStarted;
                p2p.MediaStopped -= OnP2pMediaStopped;
                p2p.SessionEnded -= EndSession;
                p2p.StateChanged -= OnP2pStateChanged;
                p2p.Diagnostic -= OnP2pDiagnostic;
                // Blocks on the asynchronous disposal of the transport while holding the lifecycle
                // gate.
                p2p.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _p2p = null;
            }
            sink = _p2pSink;
            if (sink is not null)
            {
                sink.FrameReady -= OnP2pFrameReady;
                sink.AudioStarted -= OnP2pAudioStarted;
                sink.Dispose();
                _p2pSink = null;
            }

            if (_nativeContext != nint.Zero)
            {
                NativeMethods.Disconnect(_nativeContext);
                NativeMethods.Destroy(_nativeContext);
                _nativeContext = nint.Zero;
            }
            lock (_videoGate)
            {
                for (var i = 0; i < _videoBuffers.Length; i++)
                {
                    if (_videoBuffers[i] != nint.Zero) Marshal.FreeHGlobal(_videoBuffers[i]);
                    _videoBuffers[i] = nint.Zero;
                }
            }
            if (_selfHandle.IsAllocated) _selfHandle.Free();
            Volatile.Write(ref _disposeState, 2);
        }
        finally { _lifecycleGate.Release(); }
    }

    internal unsafe void PublishVideoForTests(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Test hook: publishes a media frame with timestamp 0, subject to the same inactive checks
        // as relay video.
        fixed (byte* pixels = &bgra.GetPinnableReference()) PublishVideo(pixels, width, height, stride, 0);
    }

    internal unsafe void PublishAudioForTests(ReadOnlySpan<short> samples, int sampleRate, int channels,
        int samplesPerChannel)
    {
        fixed (short* pcm = &samples.GetPinnableReference())
            PublishAudio(pcm, sampleRate, channels, samplesPerChannel);
    }

    /// <summary>
    /// Test hook: attaches a sink and moves to it any route that is not currently owned by this
    /// instance.
    /// </summary>
    internal void AttachDirectSinkForTests(WebRtcReceiver sink)
    {
        lock (_transportGate)
        {
            Volatile.Write(ref _p2pSink, sink);
            if (!ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, this))
                PublishVideoRouteUnderLock(sink);
            if (!ReferenceEquals(Volatile.Read(ref _audioRoute).Owner, this))
                Volatile.Write(ref _audioRoute, new(sink));
        }
    }

    internal void PublishDirectVideoForTests() => OnP2pFirstVideoReady();

    internal void PublishDirectFailureForTests() => OnP2pStateChanged(WebRtcConnectionState.Failed, "test");

    internal void PublishDirectRecoveryForTests() => OnP2pFrameReady();

    internal void PublishMediaStoppedForTests() => OnP2pMediaStopped();

    internal void PublishPeerAvailableForTests() => OnP2pPeerAvailable();

    internal void PublishMediaStartedForTests() => OnP2pMediaStarted();

    /// <summary>
    /// Test hook mirroring OnVideo: ignored until LiveKit media is accepted, then it may switch the
    /// route to the relay.
    /// </summary>
    internal void PublishLiveKitVideoForTests(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        if (Volatile.Read(ref _acceptLiveKitMedia) == 0) return;
        PublishVideoForTests(bgra, width, height, stride);
        MarkLiveKitVideoReceived();
    }

    /// <summary>
    /// Publishes an already-decoded BGRA frame as media, not as a placeholder, with timestamp 0.
    /// </summary>
    internal unsafe void PublishDecodedVideo(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        fixed (byte* pixels = &bgra.GetPinnableReference())
            PublishVideo(pixels, width, height, stride, 0);
    }

    /// <summary>
    /// Accepts interleaved stereo floats already at 48 kHz and copies them as one packet. The
    /// second CopyTo writes the wrapped remainder to the ring start and is empty when nothing
    /// wraps. AudioStarted fires on the first packet after construction or after each audio reset.
    /// </summary>
    internal void PublishDecodedAudio(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return;
        if (samples.Length % AudioChannels != 0)
            throw new ArgumentException("Decoded WebRTC audio must contain complete stereo frames.",
                nameof(samples));
        bool firstAudio;
        using (_audioGate.EnterScope())
        {
            if (_disposeState != 0 || IsMediaInactive || !TryReserveAudioPacket(samples.Length)) return;
            var start = _audioWrite;
            var firstCount = Math.Min(samples.Length, _audioRing.Length - start);
            samples[..firstCount].CopyTo(_audioRing.AsSpan(start, firstCount));
            samples[firstCount..].CopyTo(_audioRing);
            PublishAudioPacket(start, samples.Length);
            _audioActive = true;
            firstAudio = Interlocked.Exchange(ref _audioStartedPublished, 1) == 0;
        }
        if (firstAudio && !IsMediaInactive) AudioStarted?.Invoke(AudioRate, AudioChannels);
    }

    /// <summary>
    /// Moves video to the sink when the direct transport reports its first video, then raises
    /// FrameReady, TransportChanged and StateChanged outside the lock. Each event is skipped if a
    /// handler ended the session or stopped media. The call does nothing when direct is already
    /// published and no relay fallback is pending. Audio moves separately, in OnP2pAudioStarted.
    /// </summary>
    private void OnP2pFirstVideoReady()
    {
        bool firstFrame = false;
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsMediaInactive) return;
            var direct = Volatile.Read(ref _p2pSink);
            if (direct is null) return;
            if (_publishedTransport == WebRtcTransportRoute.Direct &&
                ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, direct) &&
                Volatile.Read(ref _relayRequested) == 0)
                return;
            PublishVideoRouteUnderLock(direct);
            _publishedTransport = WebRtcTransportRoute.Direct;
            Volatile.Write(ref _relayRequested, 0);
            firstFrame = true;
        }
        if (!firstFrame) return;
        FrameReady?.Invoke();
        if (IsMediaInactive) return;
        TransportChanged?.Invoke(WebRtcTransportRoute.Direct);
        if (IsMediaInactive) return;
        StateChanged?.Invoke(WebRtcConnectionState.Connected, "direct");
    }

    /// <summary>
    /// Each sink frame lands here. While video is routed to the sink and no relay is requested, it
    /// only forwards FrameReady. While a relay is requested, a direct frame moves video back to the
    /// sink, and audio too if the sink has audio, then confirms direct mode to the transport. If
    /// video is still on this instance and no relay is requested, the frame is not signalled.
    /// </summary>
    private void OnP2pFrameReady()
    {
        bool recovered = false;
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsMediaInactive) return;
            if (ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, this) ||
                Volatile.Read(ref _relayRequested) != 0)
            {
                if (Volatile.Read(ref _relayRequested) == 0)
                    return;
                var direct = Volatile.Read(ref _p2pSink);
                if (direct is null)
                    return;
                PublishVideoRouteUnderLock(direct);
                if (direct.IsAudioActive)
                    Volatile.Write(ref _audioRoute, new(direct));
                _publishedTransport = WebRtcTransportRoute.Direct;
                Volatile.Write(ref _relayRequested, 0);
                recovered = true;
            }
        }
        if (recovered)
        {
            if (IsMediaInactive) return;
            _p2p?.ConfirmDirectActive();
            if (IsMediaInactive) return;
            TransportChanged?.Invoke(WebRtcTransportRoute.Direct);
            if (IsMediaInactive) return;
            StateChanged?.Invoke(WebRtcConnectionState.Connected, "direct-recovered");
        }
        FrameReady?.Invoke();
    }
    /// <summary>
    /// Idempotent through the _sessionEnded exchange, but the timer close and the pass through the
    /// program gate run on every call, so any caller returns only after in-flight publishing has
    /// finished. The first call starts the transport's own termination without awaiting it, stops
    /// media, ends the sink and raises Disconnected. Each step runs even if an earlier one throws,
    /// and the failures are rethrown together.
    /// </summary>
    internal void EndSession()
    {
        if (Volatile.Read(ref _disposeState) != 0) return;
        var firstTermination = Interlocked.Exchange(ref _sessionEnded, 1) == 0;
        CloseSessionDeadlineTimer();
        using (_programPublishGate.EnterScope()) { }
        if (!firstTermination) return;
        var direct = Volatile.Read(ref _p2p);
        if (direct is not null) _ = ObserveDirectSessionEndAsync(direct);
        var terminalExceptions = new List<Exception>();
        try { OnP2pMediaStopped(); }
        catch (Exception exception) { terminalExceptions.Add(exception); }
        try { _p2pSink?.EndSession(); }
        catch (Exception exception) { terminalExceptions.Add(exception); }
        if (Volatile.Read(ref _disposeState) == 0)
        {
            try { StateChanged?.Invoke(WebRtcConnectionState.Disconnected, "session-ended"); }
            catch (Exception exception) { terminalExceptions.Add(exception); }
        }
        if (terminalExceptions.Count > 0)
            throw new AggregateException("WebRTC terminal notifications failed.", terminalExceptions);
    }

    /// <summary>
    /// Snapshots the placeholder under _videoGate, then under _transportGate marks media stopped,
    /// routes everything to this instance, clears the published transport and stops accepting relay
    /// media. Queued audio is then dropped on both instances. The placeholder is shown if one was
    /// set; otherwise the front frame is cleared and the version bumped so FrameVersion changes.
    /// </summary>
    private unsafe void OnP2pMediaStopped()
    {
        byte[]? placeholder;
        int width, height, stride;
        lock (_videoGate)
        {
            placeholder = _placeholderPixels;
            width = _placeholderWidth;
            height = _placeholderHeight;
            stride = _placeholderStride;
        }
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0) return;
            Volatile.Write(ref _mediaStopped, 1);
            PublishVideoRouteUnderLock(this);
            Volatile.Write(ref _audioRoute, new(this));
            _publishedTransport = null;
            Volatile.Write(ref _relayRequested, 0);
            Volatile.Write(ref _acceptLiveKitMedia, 0);
        }
        ResetAudioPublicationState();
        _p2pSink?.ResetAudioPublicationState();
        if (placeholder is not null)
        {
            fixed (byte* pixels = placeholder)
                PublishVideo(pixels, width, height, stride, 0, true);
        }
        else
        {
            lock (_videoGate)
            {
                _frontIndex = -1;
                Interlocked.Increment(ref _frameVersion);
            }
            FrameReady?.Invoke();
        }
        if (Volatile.Read(ref _disposeState) == 0)
            StateChanged?.Invoke(WebRtcConnectionState.Disconnected, "media-stopped");
    }

    /// <summary>
    /// Drops queued audio by moving the read indices up to the write indices, and marks the next
    /// packet as a discontinuity. It also clears the started flag so AudioStarted can fire again.
    /// </summary>
    private void ResetAudioPublicationState()
    {
        using (_audioGate.EnterScope())
        {
            Volatile.Write(ref _audioRead, Volatile.Read(ref _audioWrite));
            Volatile.Write(ref _audioPacketRead, Volatile.Read(ref _audioPacketWrite));
            Interlocked.Exchange(ref _audioLossPending, 1);
            _audioActive = false;
            Volatile.Write(ref _audioStartedPublished, 0);
        }
    }

    /// <summary>
    /// Drops queued audio on both instances. Republishing the audio route with the same owner
    /// creates a new publication object, which makes any ReadAudio in flight discard its samples.
    /// It then asks for a relay fallback through OnP2pStateChanged.
    /// </summary>
    private void OnP2pPeerUnavailable()
    {
        ResetAudioPublicationState();
        _p2pSink?.ResetAudioPublicationState();
        lock (_transportGate)
            Volatile.Write(ref _audioRoute, new(Volatile.Read(ref _audioRoute).Owner));
        if (!IsMediaInactive)
            OnP2pStateChanged(WebRtcConnectionState.Failed, "peer-unavailable");
    }

    /// <summary>
    /// Relay media is accepted only once a peer exists, and not after media stopped or disposal
    /// began.
    /// </summary>
    private void OnP2pPeerAvailable()
    {
        if (!IsMediaInactive && Volatile.Read(ref _disposeState) == 0)
            Volatile.Write(ref _acceptLiveKitMedia, 1);
    }

    /// <summary>
    /// Reopens media after a stop unless the session has ended; relay media is accepted again too.
    /// </summary>
    private void OnP2pMediaStarted()
    {
        lock (_transportGate)
        {
            if (IsSessionEnded || Volatile.Read(ref _disposeState) != 0)
                return;
            Volatile.Write(ref _mediaStopped, 0);
            Volatile.Write(ref _acceptLiveKitMedia, 1);
        }
    }

    /// <summary>
    /// The sink's first audio moves the audio route to the sink, and the event is re-raised with
    /// the sink's format.
    /// </summary>
    private void OnP2pAudioStarted(int sampleRate, int channels)
    {
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsMediaInactive)
                return;
            var direct = Volatile.Read(ref _p2pSink);
            if (direct is null)
                return;
            Volatile.Write(ref _audioRoute, new(direct));
        }
        AudioStarted?.Invoke(sampleRate, channels);
    }
    /// <summary>
    /// Any state other than Connected, while video or audio is routed to the sink, requests a relay
    /// fallback. The exchange on _relayRequested allows only one request until direct recovery or a
    /// media stop clears it. Relay media is accepted from that point.
    /// </summary>
    private void OnP2pStateChanged(WebRtcConnectionState state, string message)
    {
        if (IsMediaInactive) return;
        OnP2pDiagnostic($"peer-state: {state}, detail={message}");
        if (state == WebRtcConnectionState.Connected ||
            (ReferenceEquals(Volatile.Read(ref _videoRoute).Owner, this) &&
             ReferenceEquals(Volatile.Read(ref _audioRoute).Owner, this))) return;
        if (Interlocked.Exchange(ref _relayRequested, 1) != 0) return;
        Volatile.Write(ref _acceptLiveKitMedia, 1);
        OnP2pDiagnostic("livekit-fallback-requested");
        _p2p?.RequestRelay();
    }

    /// <summary>
    /// Calls observers one by one, so an exception from one is traced by type name and the
    /// remaining observers still run.
    /// </summary>
    private void OnP2pDiagnostic(string message)
    {
        var observers = DirectTransportDiagnostic;
        if (observers is null)
            return;
        foreach (Action<string> observer in observers.GetInvocationList())
        {
            try { observer(message); }
            catch (Exception exception)
            {
                Trace.TraceError(
                    "[WebRtcReceiver] Diagnostic observer failed: {0}",
                    exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Native video callback. It rejects null pixels, non-positive sizes and strides shorter than
    /// width × 4, and ignores frames until LiveKit media is accepted.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnVideo(nint userData, byte* bgra, int width, int height, int stride, long timestampUs)
    {
        var receiver = FromUserData(userData);
        if (receiver is null || bgra == null || width <= 0 || height <= 0 || stride < width * 4) return;
        if (Volatile.Read(ref receiver._acceptLiveKitMedia) == 0) return;
        receiver.PublishVideo(bgra, width, height, stride, timestampUs);
        receiver.MarkLiveKitVideoReceived();
    }

    /// <summary>
    /// Native audio callback; invalid buffers or sizes and audio before LiveKit acceptance are
    /// ignored, and the sample rate is checked in PublishAudio.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnAudio(nint userData, short* samples, int sampleRate, int channels, int samplesPerChannel)
    {
        var receiver = FromUserData(userData);
        if (receiver is null || samples == null || sampleRate <= 0 || channels <= 0 || samplesPerChannel <= 0) return;
        if (Volatile.Read(ref receiver._acceptLiveKitMedia) == 0) return;
        receiver.PublishAudio(samples, sampleRate, channels, samplesPerChannel);
        receiver.MarkLiveKitAudioReceived();
    }

    /// <summary>
    /// Maps the native state by sign: negative is Failed, 0 is Disconnected, positive is Connected.
    /// Connected is not forwarded, because MarkLiveKitVideoReceived raises it once relay video
    /// actually arrives.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnState(nint userData, int state, byte* message)
    {
        var receiver = FromUserData(userData);
        if (receiver is null) return;
        // A null message pointer or an undecodable message becomes an empty string.
        var text = message != null ? Marshal.PtrToStringUTF8((nint)message) ?? string.Empty : string.Empty;
        var mapped = state switch
        {
            < 0 => WebRtcConnectionState.Failed,
            0 => WebRtcConnectionState.Disconnected,
            > 0 => WebRtcConnectionState.Connected
        };
        if (mapped != WebRtcConnectionState.Connected)
            receiver.StateChanged?.Invoke(mapped, text);
    }

    internal void MarkLiveKitMediaReceived() => MarkLiveKitVideoReceived();

    /// <summary>
    /// Switches video to the relay on the first relay frame, unless LiveKit is already published or
    /// direct is published with no relay requested. _relayRequested stays set, so a later direct
    /// frame in OnP2pFrameReady can switch back.
    /// </summary>
    private void MarkLiveKitVideoReceived()
    {
        var first = false;
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsMediaInactive)
                return;
            if (_publishedTransport == WebRtcTransportRoute.LiveKit)
                return;
            if (_publishedTransport == WebRtcTransportRoute.Direct &&
                Volatile.Read(ref _relayRequested) == 0)
                return;
            PublishVideoRouteUnderLock(this);
            _publishedTransport = WebRtcTransportRoute.LiveKit;
            first = true;
        }
        if (!first) return;
        if (IsMediaInactive) return;
        TransportChanged?.Invoke(WebRtcTransportRoute.LiveKit);
        if (IsMediaInactive) return;
        StateChanged?.Invoke(WebRtcConnectionState.Connected, "livekit-media");
        FrameReady?.Invoke();
    }

    /// <summary>
    /// Relay audio takes the audio route only after a relay fallback was requested; otherwise
    /// direct audio keeps it.
    /// </summary>
    private void MarkLiveKitAudioReceived()
    {
        if (Volatile.Read(ref _relayRequested) == 0)
            return;
        lock (_transportGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || IsMediaInactive)
                return;
            Volatile.Write(ref _audioRoute, new(this));
        }
    }
    /// <summary>
    /// Zero userData or a handle whose target is not a receiver yields null, and the callbacks then
    /// return early.
    /// </summary>
    private static WebRtcReceiver? FromUserData(nint userData) => userData == nint.Zero
        ? null : GCHandle.FromIntPtr(userData).Target as WebRtcReceiver;

    /// <summary>
    /// Increments atomically and skips 0, so the result is never the "no token" value.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        var result = Interlocked.Increment(ref value);
        if (result == 0) result = Interlocked.Increment(ref value);
        return result;
    }

    /// <summary>
    /// Callers hold _transportGate. The offset makes the new routed version one more than the old
    /// one, skipping 0. Example: the old route has offset 0 and owner version 10, so the routed
    /// version is 10 and the desired one 11; a new owner at version 3 gets offset 8, so 8 + 3 = 11.
    /// The old owner's _videoGate keeps its version from moving during this computation.
    /// </summary>
    private void PublishVideoRouteUnderLock(WebRtcReceiver owner)
    {
        var route = Volatile.Read(ref _videoRoute);
        lock (route.Owner._videoGate)
        {
            var routedVersion = ComposeRoutedFrameVersion(route, Volatile.Read(ref route.Owner._frameVersion));
            var desiredVersion = routedVersion + 1;
            if (desiredVersion == 0) desiredVersion = 1;
            var ownerVersion = Volatile.Read(ref owner._frameVersion);
            Volatile.Write(ref _videoRoute, new(owner, unchecked(desiredVersion - ownerVersion)));
        }
    }

    private static long ComposeRoutedFrameVersion(VideoRoutePublication route, long ownerFrameVersion)
        => unchecked(route.VersionOffset + ownerFrameVersion);

    /// <summary>
    /// Room is the ring size minus queued samples minus 2, keeping at least one stereo frame free
    /// so a full ring never makes write equal read. Example: write 1,000 and read 5,000 give queued
    /// 188,000 and room 3,998, so a 4,000-sample packet is dropped and counted as 2,000 frames. A
    /// drop also marks the next packet as a discontinuity.
    /// </summary>
    private bool TryReserveAudioPacket(int sampleCount)
    {
        var write = _audioWrite;
        var read = Volatile.Read(ref _audioRead);
        var queued = write >= read ? write - read : _audioRing.Length - read + write;
        var requiredContiguous = _audioRing.Length - queued - 2;
        var packetWrite = (_audioPacketWrite + 1) % _audioPackets.Length;
        var hasFreePacket = packetWrite != Volatile.Read(ref _audioPacketRead);
        if (sampleCount <= requiredContiguous && hasFreePacket)
            return true;

        Interlocked.Add(ref _droppedAudioFrames, sampleCount / AudioChannels);
        Interlocked.Exchange(ref _audioLossPending, 1);
        return false;
    }

    private void PublishAudioPacket(int start, int sampleCount)
    {
        // End wraps with the ring length, and End equal to Start never happens because the
        // reservation leaves at least two free samples.
        var end = (start + sampleCount) % _audioRing.Length;
        var discontinuity = Interlocked.Exchange(ref _audioLossPending, 0) != 0;
        // The boundary is stored before the write indices are published, so the reader never sees
        // an index pointing at an unwritten boundary.
        _audioPackets[_audioPacketWrite] = new AudioPacketBoundary(start, end, discontinuity);
        Volatile.Write(ref _audioWrite, end);
        Volatile.Write(ref _audioPacketWrite, (_audioPacketWrite + 1) % _audioPackets.Length);
    }

    /// <summary>
    /// Copies rows into the back slot, repacked to a stride of width × 4, and grows that slot only
    /// when it is too small. It then swaps front and back and bumps _frameVersion. While a lease
    /// holds _videoGate this call blocks, so a leased front buffer is never rewritten. FrameReady
    /// is raised after the lock is released.
    /// </summary>
    private unsafe void PublishVideo(byte* bgra, int width, int height, int stride, long timestampUs,
        bool placeholder = false)
    {
        lock (_videoGate)
        {
            // Placeholders are published even while media is inactive; media frames are not.
            if (_disposeState != 0 || (!placeholder && IsMediaInactive)) return;
            var packed = checked(width * 4 * height);
            var back = _backIndex;
            if (_videoCapacities[back] < packed)
            {
                if (_videoBuffers[back] != nint.Zero) Marshal.FreeHGlobal(_videoBuffers[back]);
                _videoBuffers[back] = Marshal.AllocHGlobal(packed);
                _videoCapacities[back] = packed;
            }

            var dst = (byte*)_videoBuffers[back];
            for (var y = 0; y < height; y++) Buffer.MemoryCopy(bgra + y * stride, dst + y * width * 4, width * 4, width * 4);
            _width[back] = width; _height[back] = height; _stride[back] = width * 4;
            _videoPlaceholders[back] = placeholder;
            _frontIndex = back;
            _backIndex = 1 - back;
            Interlocked.Increment(ref _frameVersion);
        }
        FrameReady?.Invoke();
    }

    private unsafe void PublishAudio(short* samples, int sampleRate, int channels, int samplesPerChannel)
    {
        if (_disposeState != 0 || IsMediaInactive) return;
        // Only the rate is checked; AudioFormatRejected fires once per receiver, because its flag
        // is never reset.
        if (sampleRate != AudioRate)
        {
            if (Interlocked.Exchange(ref _audioFormatRejectedPublished, 1) == 0)
                AudioFormatRejected?.Invoke(sampleRate, channels);
            return;
        }
        if (samples == null || channels < 1 || samplesPerChannel < 1) return;

        bool firstAudio;
        using (_audioGate.EnterScope())
        {
            if (_disposeState != 0 || IsMediaInactive) return;
            var sampleCount = checked(samplesPerChannel * AudioChannels);
            if (!TryReserveAudioPacket(sampleCount)) return;
            var write = _audioWrite;
            for (var i = 0; i < samplesPerChannel; i++)
            {
                // Dividing by 32768 maps 16-bit PCM into [-1, 1): -32768 becomes -1.0 and 32767
                // about 0.99997. Mono is copied to both channels, and channels past the second are
                // skipped.
                var left = samples[i * channels] / 32768f;
                var right = channels > 1 ? samples[i * channels + 1] / 32768f : left;
                _audioRing[write] = left;
                _audioRing[(write + 1) % _audioRing.Length] = right;
                write = (write + 2) % _audioRing.Length;
            }
            // _audioWrite still holds the packet start, because only PublishAudioPacket advances
            // it.
            PublishAudioPacket(_audioWrite, sampleCount);
            _audioActive = true;
            firstAudio = Interlocked.Exchange(ref _audioStartedPublished, 1) == 0;
        }
        if (firstAudio && !IsMediaInactive)
            AudioStarted?.Invoke(sampleRate, AudioChannels);
    }

    /// <summary>
    /// Narrows an existing deadline with RestrictTo or adopts the given one, mirrors the result to
    /// the sink and re-arms the timer, creating it on first use. A deadline already expired ends
    /// the session after the gate is released. A null deadline, disposal or an ended session makes
    /// this a no-op.
    /// </summary>
    public void RestrictSessionDeadline(WebRtcSessionDeadline deadline)
    {
        if (deadline is null) return;
        bool expired;
        using (_sessionDeadlineGate.EnterScope())
        {
            if (Volatile.Read(ref _disposeState) != 0 || Volatile.Read(ref _sessionEnded) != 0)
                return;
            var current = _sessionDeadline;
            if (current is not null) current.RestrictTo(deadline);
            else Volatile.Write(ref _sessionDeadline, deadline);
            var effective = _sessionDeadline!;
            var peer = _p2pSink;
            if (peer is not null) Volatile.Write(ref peer._sessionDeadline, effective);
            var remaining = effective.Remaining;
            expired = remaining == TimeSpan.Zero;
            if (!expired)
            {
                _sessionDeadlineTimer ??= effective.Clock.CreateTimer(
                    static state => ((WebRtcReceiver)state!).OnSessionDeadline(),
                    this,
                    Timeout.InfiniteTimeSpan,
                    Timeout.InfiniteTimeSpan);
                _sessionDeadlineTimer.Change(DeadlineTimerDelay(remaining), Timeout.InfiniteTimeSpan);
            }
        }
        if (expired) EndSession();
    }

    /// <summary>
    /// Sets the deadline exactly once: a second call throws, and a call after session end returns
    /// without effect. The timer starts disarmed and is armed with the clamped delay.
    /// </summary>
    public void ConfigureSessionDeadline(WebRtcSessionDeadline deadline)
    {
        ArgumentNullException.ThrowIfNull(deadline);
        var expired = false;
        using (_sessionDeadlineGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            if (_sessionDeadline is not null)
                throw new InvalidOperationException("A WebRTC session deadline cannot be replaced.");
            if (Volatile.Read(ref _sessionEnded) != 0) return;
            Volatile.Write(ref _sessionDeadline, deadline);
            var peer = _p2pSink;
            if (peer is not null) Volatile.Write(ref peer._sessionDeadline, deadline);
            var remaining = deadline.Remaining;
            expired = remaining == TimeSpan.Zero;
            if (!expired)
            {
                _sessionDeadlineTimer = deadline.Clock.CreateTimer(
                    static state => ((WebRtcReceiver)state!).OnSessionDeadline(),
                    this,
                    Timeout.InfiniteTimeSpan,
                    Timeout.InfiniteTimeSpan);
                _sessionDeadlineTimer.Change(DeadlineTimerDelay(remaining), Timeout.InfiniteTimeSpan);
            }
        }
        if (expired) EndSession();
    }

    /// <summary>
    /// Clamps to between 10,000 ticks (1 ms) and 600,000,000 ticks (60 s). Longer deadlines are
    /// re-armed by OnSessionDeadline: five minutes remaining first fires after 60 s and then
    /// recomputes.
    /// </summary>
    private static TimeSpan DeadlineTimerDelay(TimeSpan remaining)
        => TimeSpan.FromTicks(Math.Clamp(remaining.Ticks, 10_000, 600_000_000));

    /// <summary>
    /// Timer callback. A null timer means the timer was closed, so the call returns. Time still
    /// left re-arms it; otherwise the session ends. Any exception triggers one more EndSession
    /// attempt and is reported by type name to the trace and to diagnostic observers, and errors
    /// from those steps are traced too.
    /// </summary>
    private void OnSessionDeadline()
    {
        try
        {
            using (_sessionDeadlineGate.EnterScope())
            {
                if (_sessionDeadlineTimer is null || Volatile.Read(ref _disposeState) != 0)
                    return;
                var remaining = _sessionDeadline!.Remaining;
                if (remaining > TimeSpan.Zero)
                {
                    _sessionDeadlineTimer.Change(DeadlineTimerDelay(remaining), Timeout.InfiniteTimeSpan);
                    return;
                }
            }
            EndSession();
        }
        catch (Exception exception)
        {
            try { EndSession(); }
            catch (Exception cleanupException)
            {
                Trace.TraceError(
                    "[WebRtcReceiver] Terminal notification failed: {0}",
                    cleanupException.GetType().Name);
            }
            Trace.TraceError("[WebRtcReceiver] Session expiry notification failed: {0}",
                exception.GetType().Name);
            try
            {
                DirectTransportDiagnostic?.Invoke(
                    "session-expiry-notification-failed: " + exception.GetType().Name);
            }
            catch (Exception diagnosticException)
            {
                Trace.TraceError("[WebRtcReceiver] Expiry diagnostic callback failed: {0}",
                    diagnosticException.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Awaited only here; a failure is traced by type name instead of escaping as an unobserved
    /// task exception.
    /// </summary>
    private async Task ObserveDirectSessionEndAsync(P2pWebRtcReceiver direct)
    {
        try { await direct.EndSessionAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            Trace.TraceError("[WebRtcReceiver] Direct session termination failed: {0}",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Detaches the timer under the gate and disposes it outside, so OnSessionDeadline sees null
    /// and returns.
    /// </summary>
    private void CloseSessionDeadlineTimer()
    {
        ITimer? timer;
        using (_sessionDeadlineGate.EnterScope())
        {
            timer = _sessionDeadlineTimer;
            _sessionDeadlineTimer = null;
        }
        timer?.Dispose();
    }

    private void ThrowIfSessionEnded()
    {
        if (IsSessionEnded) throw new InvalidOperationException("WebRTC session has ended.");
    }

    private static partial class NativeMethods
    {
        /// <summary>
        /// Both the relay and program publishing load from this library; a missing library is
        /// caught only around Create in the constructor.
        /// </summary>
        private const string Library = "CallaVia.Studio.WebRtc.Native";

        /// <summary>
        /// Registers the video, audio and state callbacks with the userData pointer that
        /// FromUserData resolves.
        /// </summary>
        [LibraryImport(Library, EntryPoint = "vl_webrtc_create")]
        internal static unsafe partial nint Create(
            delegate* unmanaged[Cdecl]<nint, byte*, int, int, int, long, void> video,
            delegate* unmanaged[Cdecl]<nint, short*, int, int, int, void> audio,
            delegate* unmanaged[Cdecl]<nint, int, byte*, void> state,
            nint userData);

        /// <summary>
        /// Returns 0 on success; ConnectNative throws on any other value.
        /// </summary>
        [LibraryImport(Library, EntryPoint = "vl_webrtc_connect", StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int Connect(nint context, string url, string token);

        /// <summary>
        /// Returns 0 on success, which TryPublishProgramNv12 turns into true.
        /// </summary>
        [LibraryImport(Library, EntryPoint = "vl_webrtc_publish_program_nv12")]
        internal static unsafe partial int PublishProgramNv12(nint context, byte* nv12, int width, int height,
            int stride, long timestampUs);

        [LibraryImport(Library, EntryPoint = "vl_webrtc_disconnect")]
        internal static partial void Disconnect(nint context);

        [LibraryImport(Library, EntryPoint = "vl_webrtc_destroy")]
        internal static partial void Destroy(nint context);
    }

    /// <summary>
    /// When supplied to the private constructor, it replaces native program publishing and receives
    /// the span trimmed to width × height × 3 / 2 bytes.
    /// </summary>
    internal delegate bool ProgramFramePublisher(ReadOnlySpan<byte> pixels, int width, int height, long timestampNs);
}
