/*
 * Runs the receive path for one media generation: producers hand RTP packets to TryWriteVideo and
 * TryWriteAudio, which queue them under an admission lock, and two background loops drain the
 * queues. Video passes through the depacketizer into the H.264 decoder, audio through payload
 * extraction into the Opus decoder, and decoded output reaches the shared receiver only while the
 * generation is open and the session has not ended. Closing, a worker failure or DisposeAsync sets
 * the closed flag and cancels the linked lifetime. DisposeAsync then waits for both loops and any
 * admitted signal sends before disposing the decoders, queues and token source.
 */
namespace CallaVia.Studio.WebRtc;

/// <summary>
/// Owns only the WebRTC work admitted to one media generation. A decoded
/// frame is made visible before this type reports the video publication.
/// </summary>
internal sealed class P2pMediaGeneration : IAsyncDisposable
{
    private readonly WebRtcReceiver _sink;
    private readonly Action<P2pMediaGeneration> _videoPublished;
    private readonly Action<P2pMediaGeneration, Exception> _failed;
    private readonly Action<string> _diagnostic;
    /// <summary>
    /// Checked on every admission and publication together with _closed.
    /// </summary>
    private readonly Func<bool> _sessionEnded;
    private readonly CancellationTokenSource _lifetime;
    private readonly Lock _admission = new();
    private readonly H264RtpDepacketizer _depacketizer = new();
    /// <summary>
    /// Preallocates 128 slots of 64 KiB for video and 256 slots of 4 KiB for audio; the decode
    /// loops read into buffers of the same sizes, so a queued packet always fits the destination.
    /// </summary>
    private readonly BoundedRtpPacketQueue _videoPackets = new(128, 64 * 1024);
    private readonly BoundedRtpPacketQueue _audioPackets = new(256, 4 * 1024);
    private readonly WebRtcH264Decoder _videoDecoder;
    private readonly WebRtcOpusDecoder _audioDecoder;
    private readonly Task _videoLoop;
    private readonly Task _audioLoop;
    private readonly Task _completion;
    /// <summary>
    /// Holds the single CancelAsync task, so every closing path cancels once and retirement can
    /// await it.
    /// </summary>
    private Task? _cancellation;
    private Exception? _workerFailure;
    /// <summary>
    /// Number of admitted signal sends still running; _signalSendsDrained completes when it returns
    /// to zero.
    /// </summary>
    private int _activeSignalSends;
    private TaskCompletionSource? _signalSendsDrained;
    private Task? _retirement;
    private int _closed;
    /// <summary>
    /// Used only to limit the access-unit diagnostic to the first eight.
    /// </summary>
    private int _accessUnits;

    internal P2pMediaGeneration(
        WebRtcReceiver sink,
        CancellationToken lifetime,
        Func<bool> sessionEnded,
        Action<P2pMediaGeneration> videoPublished,
        Action<P2pMediaGeneration, Exception> failed,
        Action<string> diagnostic)
    {
        _sink = sink;
        _sessionEnded = sessionEnded;
        _videoPublished = videoPublished;
        _failed = failed;
        _diagnostic = diagnostic;
        // Linked so the generation stops when the outer lifetime is cancelled, yet can also be
        // cancelled alone.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        WebRtcH264Decoder? videoDecoder = null;
        try
        {
            videoDecoder = new WebRtcH264Decoder(PublishVideo);
            _audioDecoder = new WebRtcOpusDecoder(PublishAudio);
            _videoDecoder = videoDecoder;
        }
        catch
        {
            // If either decoder constructor throws, everything already created is disposed before
            // rethrowing, because no caller receives an instance to dispose.
            videoDecoder?.Dispose();
            _videoPackets.Dispose();
            _audioPackets.Dispose();
            _lifetime.Dispose();
            throw;
        }
        _videoDecoder.Diagnostic += diagnostic;
        _depacketizer.AccessUnitReady += DecodeAccessUnit;
        // The loops start last, after the decoders and handlers are wired, so they never run
        // against a partly built generation.
        _videoLoop = DecodeVideoAsync(_lifetime.Token);
        _audioLoop = DecodeAudioAsync(_lifetime.Token);
        // Watches both loops so that a worker failure is reported once both have stopped.
        _completion = ObserveWorkersAsync();
    }

    /// <summary>
    /// Admits one RTP packet atomically with respect to a concurrent close
    /// and receiver teardown. The producer never calls the non-reentrant
    /// depacketizer directly.
    /// </summary>
    internal bool TryWriteVideo(ReadOnlySpan<byte> packet)
    {
        using var _ = _admission.EnterScope();
        // Checking and writing inside the lock means a concurrent close either comes first and
        // rejects the packet, or finds it already queued. False covers a closed generation, an
        // ended session, a full queue and an empty or oversized packet.
        return _closed == 0 && !_sessionEnded() && _videoPackets.TryWrite(packet);
    }

    internal bool TryWriteAudio(ReadOnlySpan<byte> packet)
    {
        using var _ = _admission.EnterScope();
        return _closed == 0 && !_sessionEnded() && _audioPackets.TryWrite(packet);
    }

    internal void CloseAdmission()
    {
        using (_admission.EnterScope())
        {
            Volatile.Write(ref _closed, 1);
            // The ??= keeps one cancellation task, however many of CloseAdmission, FailWorkers and
            // retirement run.
            _cancellation ??= _lifetime.CancelAsync();
        }
    }

    /// <summary>Admits one signal send for this generation unless it is
    /// closed or the session has ended.</summary>
    internal bool TryBeginSignalSend(out CancellationToken admissionCancellation)
    {
        using var _ = _admission.EnterScope();
        admissionCancellation = default;
        if (_closed != 0 || _sessionEnded())
        {
            return false;
        }
        // The sender observes this token, which is cancelled on close; each true result must be
        // paired with exactly one EndSignalSend.
        admissionCancellation = _lifetime.Token;
        // The first of a run of overlapping sends creates a fresh completion source: two begins
        // raise the count to 2, and only the second EndSignalSend completes it.
        if (_activeSignalSends++ == 0)
        {
            _signalSendsDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return true;
    }

    internal void EndSignalSend()
    {
        TaskCompletionSource? drained = null;
        using (_admission.EnterScope())
        {
            if (--_activeSignalSends == 0)
            {
                drained = _signalSendsDrained;
            }
        }
        // Completed outside the lock; asynchronous continuations keep retirement from running
        // inline on the sender's thread.
        drained?.TrySetResult();
    }

    /// <summary>
    /// Read without the lock because it is checked per packet and per frame; _closed only ever
    /// changes from 0 to 1.
    /// </summary>
    private bool CanPublish => Volatile.Read(ref _closed) == 0 && !_sessionEnded();
    internal bool IsClosed => Volatile.Read(ref _closed) != 0;

    private async Task DecodeVideoAsync(CancellationToken token)
    {
        var packet = new byte[64 * 1024];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int length = await _videoPackets.ReadAsync(packet, token).ConfigureAwait(false);
                // Packets read while closed but before cancellation reaches the loop are drained
                // and dropped.
                if (length > 0 && CanPublish)
                {
                    _depacketizer.Push(packet.AsSpan(0, length));
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Any exception other than this generation's own cancellation is recorded and stops
            // both loops.
            FailWorkers(failure);
        }
    }

    private async Task DecodeAudioAsync(CancellationToken token)
    {
        var packet = new byte[4 * 1024];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int length = await _audioPackets.ReadAsync(packet, token).ConfigureAwait(false);
                if (length > 0 && CanPublish)
                {
                    DecodeAudioPacket(packet.AsSpan(0, length));
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            FailWorkers(failure);
        }
    }

    private void DecodeAudioPacket(ReadOnlySpan<byte> packet)
    {
        // Only packets that RtpPayloadReader.TryRead accepts as payload type 111 reach the Opus
        // decoder.
        if (RtpPayloadReader.TryRead(packet, 111, out ReadOnlySpan<byte> payload))
        {
            _audioDecoder.Decode(payload);
        }
    }

    private void FailWorkers(Exception failure)
    {
        using (_admission.EnterScope())
        {
            // Only the first failure is kept; closing and cancelling here also stops the other
            // loop.
            _workerFailure ??= failure;
            Volatile.Write(ref _closed, 1);
            _cancellation ??= _lifetime.CancelAsync();
        }
    }

    private async Task ObserveWorkersAsync()
    {
        await Task.WhenAll(_videoLoop, _audioLoop).ConfigureAwait(false);
        if (_workerFailure is { } failure)
        {
            // _failed runs only for a worker failure, and only after both loops have ended.
            _failed(this, failure);
        }
    }

    /// <summary>
    /// Native RTP depacketization and decoding have no per-access-unit
    /// thread hop. This generation check prevents work that is
    /// queued before cancellation from publishing into a replacement feed.
    /// </summary>
    private void DecodeAccessUnit(ReadOnlySpan<byte> accessUnit, uint timestamp)
    {
        // Access units can still be completed after close, so the check is repeated at this stage.
        if (!CanPublish)
        {
            return;
        }
        // The counter keeps rising, but only the first eight access units are logged.
        if (++_accessUnits is <= 8)
        {
            _diagnostic($"h264-access-unit: bytes={accessUnit.Length}, rtp-timestamp={timestamp}");
        }
        _videoDecoder.Decode(accessUnit, timestamp);
    }

    private void PublishVideo(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        if (!CanPublish)
        {
            return;
        }
        _sink.PublishDecodedVideo(pixels, width, height, stride);
        // The second check reports the publication only if the generation is still open after the
        // frame reached the sink.
        if (CanPublish)
        {
            _videoPublished(this);
        }
    }

    private void PublishAudio(ReadOnlySpan<float> samples)
    {
        if (CanPublish)
        {
            _sink.PublishDecodedAudio(samples);
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource receipt;
        using (_admission.EnterScope())
        {
            // A repeated call returns the same retirement task.
            if (_retirement != null)
            {
                return new ValueTask(_retirement);
            }
            // Close admission before disposing the native H.264 and Opus
            // decoders. This generation, not the session, owns those decoders.
            Volatile.Write(ref _closed, 1);
            receipt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _retirement = receipt.Task;
        }
        // Cleanup runs in the background; callers await the receipt, which ends faulted if cleanup
        // throws.
        _ = CompleteRetirementAsync(receipt);
        return new ValueTask(receipt.Task);
    }

    private async Task CompleteRetirementAsync(TaskCompletionSource receipt)
    {
        try
        {
            Task cancellation;
            using (_admission.EnterScope())
            {
                // Reuses the task from an earlier close, or cancels now if nothing has yet.
                cancellation = _cancellation ??= _lifetime.CancelAsync();
            }

            try
            {
                // Faults from cancellation callbacks and from the failure report are swallowed so
                // teardown still reaches disposal.
                await cancellation.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            try
            {
                await _completion.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            Task sendsDrained;
            using (_admission.EnterScope())
            {
                // Null when no send was ever admitted, so nothing is awaited; with _closed already
                // set, no new send can be admitted after this read.
                sendsDrained = _signalSendsDrained?.Task ?? Task.CompletedTask;
            }
            await sendsDrained.ConfigureAwait(false);
            // Once signal sends have drained, unregister the decoder
            // publication and destroy the native decoders once.
            _depacketizer.AccessUnitReady -= DecodeAccessUnit;
            _videoDecoder.Diagnostic -= _diagnostic;
            // The decoders are disposed only after both decode loops have finished and admitted
            // sends have drained.
            _videoDecoder.Dispose();
            _audioDecoder.Dispose();
            _videoPackets.Dispose();
            _audioPackets.Dispose();
            _lifetime.Dispose();
            receipt.TrySetResult();
        }
        catch (Exception cleanupFault)
        {
            receipt.TrySetException(cleanupFault);
        }
    }
}
