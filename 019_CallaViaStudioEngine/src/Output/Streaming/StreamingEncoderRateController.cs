/*
 * Tracks one native bitrate change at a time for an encoder session. TryApply checks a request
 * against the session epoch, the maximum and the current state, calls the native access (a
 * keyframe request first on QSV, then the bitrate), and records the request as pending.
 * ObservePacket turns the pending request into the applied bitrate on the next keyframe of the
 * same epoch. ObserveSubmittedFrame counts frames and drops the request once a frame limit is
 * reached. BeginEncoderEpoch moves to a strictly later epoch and clears all state, so calls
 * carrying any other epoch get StaleEpoch. GetCapability decides in advance which encoder setups
 * may build a controller.
 */
using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// Immutable observation of runtime bitrate state for a specific capability and epoch.
/// </summary>
/// <param name="Backend">The native rate backend selected before the encoder session began.</param>
/// <param name="EncoderEpoch">The encoder session epoch represented by this observation.</param>
/// <param name="AppliedBitrateKbps">The bitrate already applied to native packets. This remains unchanged while a
/// request is pending.</param>
/// <param name="PendingBitrateKbps">The uniquely pending request, or null when no request is pending.</param>
/// <param name="Disposed">Whether the controller has been disposed.</param>
internal readonly record struct StreamingEncoderRateSnapshot(
    StreamingEncoderRateBackend Backend,
    long EncoderEpoch,
    int AppliedBitrateKbps,
    int? PendingBitrateKbps,
    bool Disposed);

/// <summary>
/// Reports that a runtime bitrate operation did not complete.
/// </summary>
internal sealed class StreamingEncoderRateChangeException : Exception
{
    /// <summary>
    /// Carries the status, backend, epoch and target next to the message, so a handler can report
    /// which request did not complete without parsing text.
    /// </summary>
    internal StreamingEncoderRateChangeException(
        StreamingEncoderRateApplyStatus status,
        StreamingEncoderRateBackend backend,
        long encoderEpoch,
        int targetBitrateKbps,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Status = status;
        Backend = backend;
        EncoderEpoch = encoderEpoch;
        TargetBitrateKbps = targetBitrateKbps;
    }

    internal StreamingEncoderRateApplyStatus Status { get; }

    internal StreamingEncoderRateBackend Backend { get; }

    internal long EncoderEpoch { get; }

    internal int TargetBitrateKbps { get; }
}

/// <summary>
/// Owns at most one native bitrate request for a specific encoder session.
/// </summary>
internal sealed class StreamingEncoderRateController : IDisposable
{
    /// <summary>
    /// Guards every mutable field below except _disposeState. That flag is written with Interlocked
    /// and read with Volatile, so Dispose's first check and Snapshot's flag read do not depend on
    /// it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly IStreamingEncoderRateNativeAccess _native;
    private readonly StreamingEncoderRateCapability _capability;
    private readonly int _maximumBitrateKbps;
    private readonly int _maximumPendingFrames;
    /// <summary>
    /// Only ever increases, because BeginEncoderEpoch rejects values that are not greater. Every
    /// operation that takes an epoch compares it for equality with this field.
    /// </summary>
    private long _encoderEpoch;
    /// <summary>
    /// Changes only at construction, when a keyframe is observed in ObservePacket, or when a new
    /// epoch begins. A timed-out request leaves it untouched.
    /// </summary>
    private int _appliedBitrateKbps;
    /// <summary>
    /// Null means no request is in flight. The Busy check in TryApply keeps this to at most one
    /// request.
    /// </summary>
    private int? _pendingBitrateKbps;
    /// <summary>
    /// Counts frames submitted since the current request was published. It is reset to zero
    /// whenever the pending request is set or cleared.
    /// </summary>
    private int _pendingSubmittedFrames;
    /// <summary>
    /// 0 while live and 1 once disposed. It never returns to 0.
    /// </summary>
    private int _disposeState;

    private StreamingEncoderRateController(
        StreamingEncoderRateCapability capability,
        IStreamingEncoderRateNativeAccess native,
        int initialBitrateKbps,
        int maximumBitrateKbps,
        long encoderEpoch,
        int maximumPendingFrames)
    {
        ArgumentNullException.ThrowIfNull(native);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialBitrateKbps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBitrateKbps);
        // The initial rate may equal the maximum. For example, with a maximum of 6000, an initial
        // 6000 is accepted and 6001 throws.
        if (initialBitrateKbps > maximumBitrateKbps)
        {
            throw new ArgumentOutOfRangeException(
                nameof(initialBitrateKbps),
                initialBitrateKbps,
                "Initial streaming bitrate cannot exceed the configured maximum.");
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(encoderEpoch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumPendingFrames);
        if (!capability.Available)
        {
            throw new ArgumentException(
                capability.Diagnostic ?? "Streaming encoder rate capability is unavailable.",
                nameof(capability));
        }
        // The backend must be Nvenc or Qsv, and RequiresExplicitKeyframe must be true exactly when
        // it is Qsv, which matches what GetCapability returns. For example, Nvenc with true, or
        // Qsv with false, is rejected.
        if (capability.Backend is not
                (StreamingEncoderRateBackend.Nvenc or StreamingEncoderRateBackend.Qsv)
            || capability.RequiresExplicitKeyframe
                != (capability.Backend == StreamingEncoderRateBackend.Qsv))
        {
            throw new ArgumentException(
                "Streaming encoder rate capability has an unsupported backend or inconsistent keyframe mechanism.",
                nameof(capability));
        }

        _capability = capability;
        _native = native;
        _maximumBitrateKbps = maximumBitrateKbps;
        _maximumPendingFrames = maximumPendingFrames;
        _appliedBitrateKbps = initialBitrateKbps;
        _encoderEpoch = encoderEpoch;
    }

    /// <summary>
    /// Observes the applied bitrate and uniquely pending request under the controller lock.
    /// </summary>
    internal StreamingEncoderRateSnapshot Snapshot
    {
        get
        {
            // All five values are read under one lock acquisition, so they describe a single
            // consistent moment. A disposed controller is reported through the flag rather than by
            // throwing.
            using (_lock.EnterScope())
            {
                return new StreamingEncoderRateSnapshot(
                    _capability.Backend,
                    _encoderEpoch,
                    _appliedBitrateKbps,
                    _pendingBitrateKbps,
                    Volatile.Read(ref _disposeState) != 0);
            }
        }
    }

    /// <summary>
    /// Resolves the runtime bitrate capability for an encoder. CQP and unverified names are unsupported, and a
    /// stream delay cannot be combined with dynamic bitrate.
    /// </summary>
    internal static StreamingEncoderRateCapability GetCapability(
        string encoderName,
        StreamingRateControl rateControl,
        int streamDelaySeconds)
    {
        // A negative delay throws before any name check. The name substitution only affects
        // diagnostic text.
        ArgumentOutOfRangeException.ThrowIfNegative(streamDelaySeconds);
        string name = string.IsNullOrWhiteSpace(encoderName) ? "unknown" : encoderName;
        // CQP is checked first, so h264_nvenc or h264_qsv under CQP still reports the Unsupported
        // backend.
        if (rateControl == StreamingRateControl.CQP)
        {
            return new StreamingEncoderRateCapability(
                false,
                StreamingEncoderRateBackend.Unsupported,
                false,
                $"Encoder '{name}' uses CQP, which has no runtime bitrate contract.");
        }
        // The match is exact apart from case. Any other name, such as an HEVC variant, falls
        // through to the unsupported result at the end.
        if (string.Equals(encoderName, "h264_nvenc", StringComparison.OrdinalIgnoreCase))
        {
            // With any delay above zero, the backend is still named but Available is false, so
            // passing this capability to Create throws.
            return streamDelaySeconds > 0
                ? new StreamingEncoderRateCapability(
                    false,
                    StreamingEncoderRateBackend.Nvenc,
                    false,
                    "Dynamic bitrate and stream delay cannot be enabled together.")
                : new StreamingEncoderRateCapability(
                    true,
                    StreamingEncoderRateBackend.Nvenc,
                    false,
                    null);
        }
        if (string.Equals(encoderName, "h264_qsv", StringComparison.OrdinalIgnoreCase))
        {
            return streamDelaySeconds > 0
                ? new StreamingEncoderRateCapability(
                    false,
                    StreamingEncoderRateBackend.Qsv,
                    false,
                    "Dynamic bitrate and stream delay cannot be enabled together.")
                : new StreamingEncoderRateCapability(
                    true,
                    StreamingEncoderRateBackend.Qsv,
                    true,
                    null);
        }
        return new StreamingEncoderRateCapability(
            false,
            StreamingEncoderRateBackend.Unsupported,
            false,
            $"Encoder '{name}' has no verified runtime bitrate controller.");
    }

    /// <summary>
    /// Creates a controller for the epoch of an already initialized supported encoder.
    /// </summary>
    internal static StreamingEncoderRateController Create(
        StreamingEncoderRateCapability capability,
        IStreamingEncoderRateNativeAccess native,
        int initialBitrateKbps,
        int maximumBitrateKbps,
        long encoderEpoch,
        int maximumPendingFrames = 300)
    {
        return new StreamingEncoderRateController(
            capability,
            native,
            initialBitrateKbps,
            maximumBitrateKbps,
            encoderEpoch,
            maximumPendingFrames);
    }

    /// <summary>
    /// Validates and publishes a positive request. Native access is invoked only after state validation. A native
    /// fault leaves no pending request.
    /// </summary>
    internal StreamingEncoderRateApplyResult TryApply(int bitrateKbps, long encoderEpoch)
    {
        // A non-positive bitrate throws before the lock is taken. Every other invalid condition is
        // returned as a status instead.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateKbps);
        using Lock.Scope scope = _lock.EnterScope();
        ThrowIfDisposed();
        // The checks run in a fixed order: stale epoch, over the maximum, no change, busy. Only
        // then is native code called, so a rejected request never reaches the encoder.
        if (encoderEpoch != _encoderEpoch)
        {
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.StaleEpoch,
                bitrateKbps,
                _pendingBitrateKbps,
                null);
        }
        // For example, with a maximum of 6000, a request for 8000 returns Failed with the
        // exception, and any pending request stays as it was.
        if (bitrateKbps > _maximumBitrateKbps)
        {
            // An out-of-range command is an invalid command, not an unpredictable native failure.
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.Failed,
                bitrateKbps,
                _pendingBitrateKbps,
                new ArgumentOutOfRangeException(
                    nameof(bitrateKbps),
                    bitrateKbps,
                    $"Runtime bitrate cannot exceed the configured " +
                    $"maximum of {_maximumBitrateKbps}kbps."));
        }
        // With applied 4000 and nothing pending, a request for 4000 returns NoChange. With 3000
        // pending, 3000 returns NoChange, but 4000 returns Busy even though it equals the applied
        // rate.
        if (_pendingBitrateKbps == bitrateKbps ||
            (_pendingBitrateKbps is null && _appliedBitrateKbps == bitrateKbps))
        {
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.NoChange,
                bitrateKbps,
                _pendingBitrateKbps,
                null);
        }
        if (_pendingBitrateKbps is not null)
        {
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.Busy,
                bitrateKbps,
                _pendingBitrateKbps,
                null);
        }

        try
        {
            // Only the QSV capability asks for a keyframe. On NVENC the request stays pending
            // until a keyframe arrives by itself or the frame limit is reached.
            if (_capability.RequiresExplicitKeyframe)
            {
                _native.RequestExplicitKeyframe();
            }
            // Target and maximum are set to the same value.
            _native.SetTargetAndMaximumBitrate(bitrateKbps, bitrateKbps);
            // The request is recorded only after both native calls return, so an exception from
            // either one skips this line.
            _pendingBitrateKbps = bitrateKbps;
            _pendingSubmittedFrames = 0;
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.Pending,
                bitrateKbps,
                bitrateKbps,
                null);
        }
        catch (Exception exception)
        {
            // A native exception is returned inside the result rather than rethrown. The applied
            // bitrate stays unchanged, and the result reports no pending request.
            _pendingBitrateKbps = null;
            _pendingSubmittedFrames = 0;
            return new StreamingEncoderRateApplyResult(
                StreamingEncoderRateApplyStatus.Failed,
                bitrateKbps,
                null,
                exception);
        }
    }

    /// <summary>
    /// Observes a packet of the given epoch. Non-keyframes keep the request pending; a keyframe applies it.
    /// </summary>
    internal StreamingEncoderRatePacketResult ObservePacket(long encoderEpoch, bool isKeyframe)
    {
        using Lock.Scope scope = _lock.EnterScope();
        ThrowIfDisposed();
        // Packets from another session are ignored, so a late packet from an old encoder cannot
        // apply a request made for the current one.
        if (encoderEpoch != _encoderEpoch)
        {
            return new StreamingEncoderRatePacketResult(
                StreamingEncoderRatePacketStatus.StaleEpoch,
                null);
        }
        if (_pendingBitrateKbps is null)
        {
            return new StreamingEncoderRatePacketResult(
                StreamingEncoderRatePacketStatus.NoPendingRequest,
                null);
        }
        // Non-keyframe packets change nothing. In particular, they do not advance the frame
        // counter, which only ObserveSubmittedFrame does.
        if (!isKeyframe)
        {
            return new StreamingEncoderRatePacketResult(
                StreamingEncoderRatePacketStatus.Pending,
                null);
        }

        // The first keyframe of the current epoch makes the pending rate the applied rate and
        // frees the controller for the next TryApply.
        int targetBitrateKbps = _pendingBitrateKbps.Value;
        _pendingBitrateKbps = null;
        _pendingSubmittedFrames = 0;
        _appliedBitrateKbps = targetBitrateKbps;
        return new StreamingEncoderRatePacketResult(
            StreamingEncoderRatePacketStatus.Applied,
            targetBitrateKbps);
    }

    /// <summary>
    /// Counts one submitted frame while a request is pending and drops the request once the configured number of
    /// frames has been reached.
    /// </summary>
    internal StreamingEncoderRateFrameResult ObserveSubmittedFrame(long encoderEpoch)
    {
        using Lock.Scope scope = _lock.EnterScope();
        ThrowIfDisposed();
        if (encoderEpoch != _encoderEpoch)
        {
            return new StreamingEncoderRateFrameResult(
                StreamingEncoderRateFrameStatus.StaleEpoch,
                null);
        }
        if (_pendingBitrateKbps is null)
        {
            return new StreamingEncoderRateFrameResult(
                StreamingEncoderRateFrameStatus.NoPendingRequest,
                null);
        }

        // The checked arithmetic would throw on overflow. Because the counter resets at the limit,
        // it cannot exceed _maximumPendingFrames in practice.
        _pendingSubmittedFrames = checked(_pendingSubmittedFrames + 1);
        // With the default limit of 300, submitted frames 1 through 299 return Pending, and frame
        // 300 returns TimedOut.
        if (_pendingSubmittedFrames < _maximumPendingFrames)
        {
            return new StreamingEncoderRateFrameResult(
                StreamingEncoderRateFrameStatus.Pending,
                _pendingBitrateKbps);
        }

        // A timeout drops the request without touching the applied rate. The abandoned target is
        // returned so the caller knows which request was lost.
        int targetBitrateKbps = _pendingBitrateKbps.Value;
        _pendingBitrateKbps = null;
        _pendingSubmittedFrames = 0;
        return new StreamingEncoderRateFrameResult(
            StreamingEncoderRateFrameStatus.TimedOut,
            targetBitrateKbps);
    }

    /// <summary>
    /// Advances only to a later epoch and resets all application/request state.
    /// </summary>
    internal void BeginEncoderEpoch(long encoderEpoch, int initialBitrateKbps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(encoderEpoch);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialBitrateKbps);
        using Lock.Scope scope = _lock.EnterScope();
        ThrowIfDisposed();
        // The epoch must be strictly greater, but gaps are allowed. For example, from epoch 3,
        // passing 3 throws while passing 5 is accepted.
        if (encoderEpoch <= _encoderEpoch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(encoderEpoch),
                encoderEpoch,
                "Encoder epoch must increase monotonically.");
        }
        _encoderEpoch = encoderEpoch;
        // The new session starts from the given rate, and any request from the old session is
        // discarded rather than carried over.
        _appliedBitrateKbps = initialBitrateKbps;
        _pendingBitrateKbps = null;
        _pendingSubmittedFrames = 0;
    }

    /// <summary>
    /// Idempotently invalidates this controller and clears any pending request.
    /// </summary>
    public void Dispose()
    {
        // Exchange lets only the first caller continue, so repeated or concurrent Dispose calls
        // return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }
        using Lock.Scope scope = _lock.EnterScope();
        _pendingBitrateKbps = null;
        _pendingSubmittedFrames = 0;
    }

    private void ThrowIfDisposed()
    {
        // TryApply, ObservePacket, ObserveSubmittedFrame and BeginEncoderEpoch call this after
        // entering the lock, so no state changes after disposal.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
    }
}
