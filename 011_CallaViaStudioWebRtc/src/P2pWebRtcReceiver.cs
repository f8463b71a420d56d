/*
 * Receives a direct WebRTC stream. ConnectAsync opens a signal socket and a background loop reads
 * JSON envelopes from it: each offer becomes a fresh peer connection with its own media
 * generation, and each candidate goes to the current peer. Local descriptions and candidates go
 * back over the current attempt, one send at a time. _attempt, _peer, _generation and
 * _announcedGeneration are swapped under _gate, and callbacks compare their generation with the
 * current one so stale ones are ignored. EndSessionAsync closes the socket, cancels _lifetime,
 * retires the generation and waits for the loop; DisposeAsync runs that once and then frees the
 * attempt still recorded.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using DataChannelDotnet.Data;
using DataChannelDotnet.Impl;

namespace CallaVia.Studio.WebRtc;

/// <summary>
/// Direct path: a signal WebSocket carries the sender's offers and candidates; each offer starts a
/// peer connection and a media generation that decodes into the sink.
/// </summary>
internal sealed class P2pWebRtcReceiver : IAsyncDisposable
{
    /// <summary>
    /// Counts attempts in a row that closed before becoming stable; a stable attempt resets the
    /// count. For example, three unstable closes in a row give 1, 2, 3, and the third ends
    /// reconnection with signaling-lost.
    /// </summary>
    private const int MaximumUnstableReconnects = 3;
    private readonly WebRtcReceiver _sink;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Cancelled by EndCoreAsync. It bounds every attempt, token refresh and control send, and lets
    /// the loops tell shutdown from a real drop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Only one WebSocket send runs at a time, because control calls and peer callbacks can send on
    /// the same socket at once.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Held only for reads and assignments of the shared fields, never across an await.
    /// </summary>
    private readonly Lock _gate = new();
    private P2pSignalAttempt? _attempt;
    private RtcPeerConnection? _peer;
    private P2pMediaGeneration? _generation;
    /// <summary>
    /// The generation FirstVideoReady was already raised for, so each generation raises it at most
    /// once.
    /// </summary>
    private P2pMediaGeneration? _announcedGeneration;
    private Task? _signaling;
    private Task? _ending;
    private Uri? _signalUrl;
    private string? _token;
    private Func<CancellationToken, Task<string>>? _refreshToken;
    /// <summary>
    /// Set to 1 by Interlocked in DisposeAsync, so disposal runs once.
    /// </summary>
    private int _disposed;

    internal P2pWebRtcReceiver(WebRtcReceiver sink, TimeProvider? clock = null)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _clock = clock ?? TimeProvider.System;
    }

    public event Action? FirstVideoReady, PeerAvailable, PeerUnavailable, MediaStarted, MediaStopped, SessionEnded;
    public event Action<WebRtcConnectionState, string>? StateChanged;
    public event Action<string>? Diagnostic;

    /// <summary>
    /// Returns once the signal socket is open; signaling then runs in the background and, with a
    /// token refresher, reconnects after a drop.
    /// </summary>
    public async Task ConnectAsync(Uri signalUrl, string token, CancellationToken cancellationToken,
        Func<CancellationToken, Task<string>>? refreshSignalingToken)
    {
        ArgumentNullException.ThrowIfNull(signalUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // A stored URL or a running loop means this instance has already connected; each instance
        // connects only once.
        if (_signaling is not null || _signalUrl is not null)
            throw new InvalidOperationException("Direct signaling is already connected.");
        _signalUrl = signalUrl;
        _token = token;
        _refreshToken = refreshSignalingToken;
        // Open failures, including the ready timeout, reach the caller, and the loop starts only
        // after the socket is open.
        var attempt = await OpenAttemptAsync(cancellationToken).ConfigureAwait(false);
        _signaling = RunSignalingAsync(attempt);
    }

    /// <summary>
    /// Control messages carry no generation, so they are sent on the session lifetime and are
    /// dropped with a diagnostic when no open attempt exists.
    /// </summary>
    public void RequestRelay() => _ = SendAsync(null, Control("relay"));

    public void ConfirmDirectActive() => _ = SendAsync(null, Control("direct"));

    public Task EndSessionAsync()
    {
        // The first call starts EndCoreAsync and later callers get the same task, so teardown runs
        // once.
        using (_gate.EnterScope())
            return _ending ??= EndCoreAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await EndSessionAsync().ConfigureAwait(false);
        P2pSignalAttempt? attempt;
        // The attempt is detached under _gate before it is disposed, so senders cannot pick it up
        // afterwards.
        using (_gate.EnterScope())
        {
            attempt = _attempt;
            _attempt = null;
        }
        attempt?.Dispose();
        // Disposed only after EndCoreAsync has cancelled it and awaited the signaling loop.
        _lifetime.Dispose();
    }

    private async Task<P2pSignalAttempt> OpenAttemptAsync(CancellationToken cancellationToken)
    {
        var attempt = new P2pSignalAttempt(_lifetime.Token, _clock);
        try
        {
            attempt.Socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            // Either the caller's token or the attempt's own token can abort the connect.
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, attempt.Token);
            await attempt.Socket.ConnectAsync(_signalUrl!, connect.Token).ConfigureAwait(false);
            attempt.MarkReady();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            attempt.Dispose();
            throw new TimeoutException("Direct signaling did not open within its ready timeout.");
        }
        catch
        {
            attempt.Dispose();
            throw;
        }
        // Stored only after a successful open, so SendAsync never sees a socket that is still
        // connecting.
        using (_gate.EnterScope())
            _attempt = attempt;
        return attempt;
    }

    /// <summary>
    /// A normal close from the server ends the session; other drops reconnect while attempts stay
    /// stable, and the peer connection keeps its media meanwhile.
    /// </summary>
    private async Task RunSignalingAsync(P2pSignalAttempt attempt)
    {
        try
        {
            var unstableCloses = 0;
            while (true)
            {
                var closeStatus = await ReceiveAsync(attempt).ConfigureAwait(false);
                // Stability is read before the attempt's admission closes and the attempt is
                // disposed.
                var stable = attempt.WasStable;
                await attempt.CloseAdmission().ConfigureAwait(false);
                using (_gate.EnterScope())
                {
                    // Cleared only if no newer attempt has replaced it.
                    if (ReferenceEquals(_attempt, attempt)) _attempt = null;
                }
                attempt.Dispose();
                // Shutdown ends the loop quietly, with no events raised.
                if (_lifetime.IsCancellationRequested) return;
                if (closeStatus == WebSocketCloseStatus.NormalClosure)
                {
                    Diagnostic?.Invoke("signaling-session-ended");
                    SessionEnded?.Invoke();
                    return;
                }
                unstableCloses = stable ? 0 : unstableCloses + 1;
                // Without a refresher no reconnect is tried, so any drop other than a normal close
                // reports Failed.
                if (_refreshToken is null || unstableCloses >= MaximumUnstableReconnects)
                {
                    StateChanged?.Invoke(WebRtcConnectionState.Failed, "signaling-lost");
                    return;
                }
                try
                {
                    // The token is refreshed before reopening so that the new attempt's header
                    // uses it; the peer and generation keep running.
                    _token = await _refreshToken(_lifetime.Token).ConfigureAwait(false);
                    attempt = await OpenAttemptAsync(_lifetime.Token).ConfigureAwait(false);
                    Diagnostic?.Invoke("signaling-reconnected");
                }
                catch (Exception) when (_lifetime.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    StateChanged?.Invoke(WebRtcConnectionState.Failed, "signaling-reconnect-failed: " + exception.Message);
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            // The loop is started without being awaited, so unexpected errors are only traced, by
            // type name.
            Trace.TraceError("[P2pWebRtcReceiver] Signaling loop failed: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the close status on a Close frame, and null when the socket faults or its token is
    /// cancelled.
    /// </summary>
    private async Task<WebSocketCloseStatus?> ReceiveAsync(P2pSignalAttempt attempt)
    {
        var buffer = new byte[16 * 1024];
        var message = new ArrayBufferWriter<byte>();
        try
        {
            while (true)
            {
                var result = await attempt.Socket.ReceiveAsync(buffer, attempt.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return result.CloseStatus;
                message.Write(buffer.AsSpan(0, result.Count));
                // Fragments accumulate until EndOfMessage. Only complete text messages are parsed,
                // binary ones are discarded, and the buffer is then reused.
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    HandleMessage(message.WrittenSpan);
                message.ResetWrittenCount();
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            // Cancellations during shutdown stay silent.
            if (!_lifetime.IsCancellationRequested)
                Diagnostic?.Invoke("signaling-closed: " + exception.Message);
            return null;
        }
    }

    private void HandleMessage(ReadOnlySpan<byte> json)
    {
        SignalEnvelope? envelope;
        try { envelope = JsonSerializer.Deserialize(json, SignalJsonContext.Default.SignalEnvelope); }
        catch (JsonException exception)
        {
            // Malformed JSON is reported and skipped, and the loop keeps reading.
            Diagnostic?.Invoke("signal-malformed: " + exception.Message);
            return;
        }
        // Envelopes without a payload, unknown types, and offers or candidates missing their field
        // are all ignored.
        if (envelope?.Payload is not { } payload) return;
        switch (envelope.Type)
        {
            case "offer" when payload.Sdp is { } sdp:
                StartGeneration(sdp);
                break;
            case "candidate" when payload.Candidate is { } candidate:
                RtcPeerConnection? peer;
                // A candidate that arrives before any offer, or after retirement, finds peer null
                // and is dropped.
                using (_gate.EnterScope()) peer = _peer;
                try { peer?.AddRemoteCandidate(new RtcCandidate(candidate, payload.SdpMid)); }
                catch (Exception exception) { Diagnostic?.Invoke("remote-candidate-rejected: " + exception.Message); }
                break;
        }
    }

    /// <summary>
    /// The previous generation retires first; the peer is announced before the peer connection is
    /// built, so relay media from it is accepted even when the direct path cannot start.
    /// </summary>
    private void StartGeneration(string sdp)
    {
        // The old pair is retired without awaiting. It is detached from the fields at once, so the
        // new peer can be stored.
        _ = RetireGenerationAsync();
        PeerAvailable?.Invoke();
        RtcPeerConnection peer;
        try
        {
            peer = new RtcPeerConnection(new RtcPeerConfiguration { IceServers = [], ForceMediaTransport = true });
        }
        catch (Exception exception)
        {
            ReportFailure("peer-connection-unavailable", exception);
            return;
        }
        P2pMediaGeneration generation;
        try
        {
            generation = new P2pMediaGeneration(_sink, _lifetime.Token, () => _sink.IsSessionEnded,
                OnVideoPublished, OnGenerationFailed, message => Diagnostic?.Invoke(message));
        }
        catch (Exception exception)
        {
            // The peer just built is not stored yet, so it is retired here directly.
            _ = RetireAsync(peer, null);
            ReportFailure("direct-decoder-unavailable", exception);
            return;
        }
        // Both are published together, so candidate handling and callbacks see a matching pair.
        using (_gate.EnterScope())
        {
            _peer = peer;
            _generation = generation;
        }
        // Each handler captures its generation, so sends from a retired generation are refused.
        // _token is read when the handler runs, so a refreshed token is used.
        peer.OnLocalDescription += (connection, description) => _ = SendAsync(generation,
            new SignalEnvelope(description.Type, new SignalPayload(description.Type, description.Sdp, null, null, null), _token));
        peer.OnLocalCandidate += (connection, candidate) => _ = SendAsync(generation,
            new SignalEnvelope("candidate", new SignalPayload(null, null, candidate.Candidate, candidate.Mid, null), _token));
        peer.OnTrack += (_, track) => AttachTrack(generation, track);
        peer.OnStateChange += (_, state) => OnPeerState(generation, state);
        // Handlers are attached first, so events raised while applying the offer reach them.
        try { peer.SetRemoteDescription(new RtcDescription(sdp, "offer")); }
        catch (Exception exception)
        {
            ReportFailure("remote-description-rejected", exception);
            // When the offer is rejected, the whole pair just stored is retired.
            _ = RetireGenerationAsync();
        }
    }

    /// <summary>
    /// Packets are routed by RTP payload type (96 video, 111 audio); the first admitted video packet
    /// asks the sender for a key frame.
    /// </summary>
    private void AttachTrack(P2pMediaGeneration generation, RtcTrack track)
    {
        var keyFrameRequested = 0;
        // Set once per track, so MediaStopped is raised at most once per track.
        var stopped = 0;
        track.OnOpen += opened =>
        {
            var result = RtcTrackKeyFrameRequester.ConfigureReceivingSession(opened);
            // A negative result is only reported; the track still opens.
            if (result < 0) Diagnostic?.Invoke($"rtcp-receiving-session-failed: {result}");
            if (!generation.IsClosed) MediaStarted?.Invoke();
        };
        track.OnMessage += (source, packet) =>
        {
            if (RtpPayloadReader.HasPayloadType(packet, 96))
            {
                // The packet must be admitted first, so packets refused by a closed generation do
                // not use up the one key-frame request.
                if (generation.TryWriteVideo(packet) && Interlocked.Exchange(ref keyFrameRequested, 1) == 0)
                {
                    var result = RtcTrackKeyFrameRequester.Request(source);
                    if (result < 0) Diagnostic?.Invoke($"key-frame-request-failed: {result}");
                }
            }
            else if (RtpPayloadReader.HasPayloadType(packet, 111))
            {
                // Packets with any other payload type are dropped.
                generation.TryWriteAudio(packet);
            }
        };
        track.OnClose += _ =>
        {
            if (!generation.IsClosed && Interlocked.Exchange(ref stopped, 1) == 0) MediaStopped?.Invoke();
        };
    }

    private void OnPeerState(P2pMediaGeneration generation, RtcPeerConnectionState state)
    {
        // State changes from a peer whose generation is no longer current are ignored.
        if (!ReferenceEquals(Volatile.Read(ref _generation), generation)) return;
        switch (state)
        {
            case RtcPeerConnectionState.Connected:
                StateChanged?.Invoke(WebRtcConnectionState.Connected, "peer-connected");
                break;
            case RtcPeerConnectionState.Disconnected:
                StateChanged?.Invoke(WebRtcConnectionState.Disconnected, "peer-disconnected");
                break;
            // Failed and Closed raise PeerUnavailable instead of a state change; other states are
            // not forwarded.
            case RtcPeerConnectionState.Failed or RtcPeerConnectionState.Closed:
                PeerUnavailable?.Invoke();
                break;
        }
    }

    private void OnVideoPublished(P2pMediaGeneration generation)
    {
        using (_gate.EnterScope())
        {
            // Checked and set under one lock, so concurrent publishes raise FirstVideoReady once
            // and a retired generation never raises it.
            if (!ReferenceEquals(_generation, generation) || ReferenceEquals(_announcedGeneration, generation)) return;
            _announcedGeneration = generation;
        }
        FirstVideoReady?.Invoke();
    }

    private void OnGenerationFailed(P2pMediaGeneration generation, Exception failure)
    {
        // Failures of a stale generation are ignored; the current one is reported and then
        // retired.
        if (!ReferenceEquals(Volatile.Read(ref _generation), generation)) return;
        ReportFailure("direct-media-failed", failure);
        _ = RetireGenerationAsync();
    }

    private void ReportFailure(string stage, Exception exception)
    {
        Diagnostic?.Invoke($"{stage}: {exception.GetType().Name}: {exception.Message}");
        StateChanged?.Invoke(WebRtcConnectionState.Failed, $"{stage}: {exception.Message}");
    }

    /// <summary>
    /// Control envelopes have an empty payload and carry the current token.
    /// </summary>
    private SignalEnvelope Control(string type) => new(type, new SignalPayload(null, null, null, null, null), _token);

    /// <summary>
    /// Generation sends are admitted by their generation, so none starts after it retires; control
    /// sends run on the session lifetime.
    /// </summary>
    private async Task SendAsync(P2pMediaGeneration? generation, SignalEnvelope envelope)
    {
        CancellationToken admission = default;
        // A generation that refuses admission skips the send without a diagnostic. Once a send is
        // admitted, EndSignalSend in the finally block balances it on every path.
        if (generation is not null && !generation.TryBeginSignalSend(out admission)) return;
        try
        {
            if (generation is null) admission = _lifetime.Token;
            P2pSignalAttempt? attempt;
            using (_gate.EnterScope()) attempt = _attempt;
            // The envelope goes over whichever attempt is current when it is sent; during a
            // reconnect gap it is dropped.
            if (attempt is null || attempt.IsClosed)
            {
                Diagnostic?.Invoke("signal-dropped: " + envelope.Type);
                return;
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, SignalJsonContext.Default.SignalEnvelope);
            // Retirement of the generation, shutdown or the end of the attempt each cancel both
            // the wait and the send.
            using var send = CancellationTokenSource.CreateLinkedTokenSource(admission, attempt.Token);
            await _sendGate.WaitAsync(send.Token).ConfigureAwait(false);
            try { await attempt.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, send.Token).ConfigureAwait(false); }
            finally { _sendGate.Release(); }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            Diagnostic?.Invoke($"signal-send-failed: {envelope.Type}: {exception.GetType().Name}");
        }
        finally
        {
            generation?.EndSignalSend();
        }
    }

    private async Task EndCoreAsync()
    {
        P2pSignalAttempt? attempt;
        using (_gate.EnterScope()) attempt = _attempt;
        // A normal close is sent first so the server sees the session end. It is capped at two
        // seconds and its errors are ignored.
        if (attempt is not null && !attempt.IsClosed)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await attempt.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session-ended", timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
        // After this cancel, the loop sees shutdown and returns without raising SessionEnded or
        // reconnecting.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await RetireGenerationAsync().ConfigureAwait(false);
        // Awaited last; the loop has its own catch-all, so this does not throw.
        if (_signaling is { } signaling) await signaling.ConfigureAwait(false);
    }

    private Task RetireGenerationAsync()
    {
        RtcPeerConnection? peer;
        P2pMediaGeneration? generation;
        using (_gate.EnterScope())
        {
            // Nulling both fields under the gate hands the pair to a single retirer, so concurrent
            // calls never retire the same pair twice.
            peer = _peer;
            generation = _generation;
            _peer = null;
            _generation = null;
        }
        return RetireAsync(peer, generation);
    }

    /// <summary>
    /// Admission closes before the peer connection is torn down, and the decoders go only after
    /// the native callbacks have stopped.
    /// </summary>
    private static async Task RetireAsync(RtcPeerConnection? peer, P2pMediaGeneration? generation)
    {
        generation?.CloseAdmission();
        try
        {
            if (peer is not null) await WebRtcNativeRetirement.DisposeAsync(peer).ConfigureAwait(false);
            if (generation is not null) await generation.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace.TraceError("[P2pWebRtcReceiver] Direct generation retirement failed: {0}", exception.GetType().Name);
        }
    }
}
