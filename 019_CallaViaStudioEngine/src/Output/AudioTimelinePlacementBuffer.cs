/*
 * Queues timestamped audio frames from a provider in a fixed ring and places each frame into
 * fixed-length program windows by its timestamp. A caller reads through ReadSamples and hands the
 * result to AcceptRead. AcceptRead either follows the packets' hardware or frame-count timestamps
 * or, when a read lacks a complete timeline, lays the frames end to end from the window start.
 * EmitWindow then drops late frames and copies the rest into their slots. Timestamps are kept as
 * nanoseconds times the sample rate in Int128, so sub-sample positions stay exact. Sync offset,
 * provider latency and a timing adjustment shift every packet timestamp, and a change to them, a
 * discontinuity or a restart can clear queued frames and the timeline cursor.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

internal sealed class AudioTimelinePlacementBuffer : IDisposable
{
    /// <summary>
    /// Frame counts are scaled by NanosecondsPerSecond, so a frame index times 1e9 and a nanosecond
    /// timestamp times the sample rate share one unit.
    /// </summary>
    private const long NanosecondsPerSecond = 1_000_000_000L;
    /// <summary>
    /// Mask of raw packet flag bits accepted here; any raw bit outside it makes
    /// HasCompleteAuthoritativeTimeline reject the read.
    /// </summary>
    private const uint KnownPacketFlags = 7u;

    /// <summary>
    /// Interleaved ring storage holding _channels floats per slot, with slots indexed like the two
    /// per-slot arrays below.
    /// </summary>
    private readonly float[] _samples;
    /// <summary>
    /// Per slot, the scaled start (nanoseconds times sample rate) of the run the frame was enqueued
    /// with; the frame's own time is this plus its offset times NanosecondsPerSecond.
    /// </summary>
    private readonly Int128[] _packetFirstTimestampsScaled;
    /// <summary>
    /// Per slot, the frame's index within that run, so each frame's exact time is derived without
    /// storing one per frame.
    /// </summary>
    private readonly int[] _packetFrameOffsets;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _capacityFrames;
    private readonly IAudioProviderTimestamped _readProvider;
    private readonly AudioRateMatchedProvider? _ownedRateMatchedProvider;
    private readonly IAudioReadDiscontinuitySource? _readDiscontinuitySource;
    /// <summary>
    /// _headFrame is the oldest slot and _frameCount the occupied count; the tail slot is
    /// (_headFrame + _frameCount) % _capacityFrames.
    /// </summary>
    private int _headFrame;
    private int _frameCount;
    /// <summary>
    /// Generation of the packets now on the timeline; a packet carrying another generation is
    /// treated as a discontinuity.
    /// </summary>
    private long _generation;
    private bool _hasGeneration;
    /// <summary>
    /// Scaled time where the next frame lands if the timeline continues, used to chain packets
    /// without rounding gaps.
    /// </summary>
    private Int128 _nextExpectedTimestampScaled;
    private bool _hasNextExpectedTimestamp;
    /// <summary>
    /// Scaled start of the last accepted packet; within one generation later packets must start
    /// strictly after it.
    /// </summary>
    private Int128 _lastObservedTimestampScaled;
    private bool _hasLastObservedTimestamp;
    private HardwareAudioPacketContinuity _hardwarePacketContinuity;
    private long _syncOffsetNs;
    private bool _hasSyncOffset;
    private long _providerLatencyNs;
    /// <summary>
    /// Cursor of the sequential fallback used for reads that lack a complete authoritative
    /// timeline.
    /// </summary>
    private Int128 _sequentialNextTimestampScaled;
    private bool _hasSequentialTimeline;
    /// <summary>
    /// Shift from packet time to observer time, set on the first read after RestartTiming and
    /// zeroed by any later discontinuity.
    /// </summary>
    private long _timingAdjustNs;
    private bool _timingRestartPending;
    /// <summary>
    /// True when the last accepted packet was hardware timestamped or hardware clocked, the only
    /// case in which a window can be waited on.
    /// </summary>
    private bool _hasWaitableTimeline;
    /// <summary>
    /// Output timestamp at which the current window first looked incomplete; null while no wait is
    /// running.
    /// </summary>
    private long? _incompleteSinceOutputTimestampNs;
    /// <summary>
    /// Latched once a wait exceeds PendingStopWaitNs, so later windows stop waiting until an
    /// authoritative read or a timeline reset clears it.
    /// </summary>
    private bool _incompleteSourceStopped;
    private const long PendingStopWaitNs = 42_666_666L;

    /// <summary>
    /// Validates arguments and sizes the ring from framesPerProgramTick; a null provider or any
    /// non-positive count throws before allocation. Example: with 480 frames per tick, a buffered
    /// provider reporting an available position gets 960 slots and any other provider gets 480.
    /// </summary>
    internal AudioTimelinePlacementBuffer(
        IAudioProviderTimestamped provider,
        int sampleRate,
        int channels,
        int framesPerProgramTick)
    {
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerProgramTick);
        _sampleRate = sampleRate;
        _channels = channels;

        var hasStablePosition = provider is IAudioBufferedProviderTimestamped buffered &&
            buffered.BufferPositionStatus == AudioBufferPositionStatus.Available;
        _capacityFrames = hasStablePosition
            ? checked(framesPerProgramTick * 2)
            : framesPerProgramTick;
        _samples = new float[checked(_capacityFrames * channels)];
        _packetFirstTimestampsScaled = new Int128[_capacityFrames];
        _packetFrameOffsets = new int[_capacityFrames];
        // The rate-matched provider is created and owned only here, so Dispose releases it but
        // never the provider passed in.
        if (provider is IAudioBufferedProviderTimestamped bufferedProvider && hasStablePosition)
        {
            _ownedRateMatchedProvider = new AudioRateMatchedProvider(
                bufferedProvider,
                sampleRate,
                channels,
                framesPerProgramTick);
            _readProvider = _ownedRateMatchedProvider;
        }
        else
        {
            _readProvider = provider;
        }
        // Null when the read provider reports no read discontinuities, which makes
        // TryRecoverFromSourceReadDiscontinuity always return false.
        _readDiscontinuitySource = _readProvider as IAudioReadDiscontinuitySource;
    }

    internal IAudioProviderTimestamped Provider { get; }
    internal AudioPacketTiming? LastDiagnosticPacket { get; private set; }
    internal long? LastDiagnosticPacketObservedAtNs { get; private set; }
    internal AudioBufferPosition LastDiagnosticBufferPosition { get; private set; }
    internal bool DiagnosticIsActive { get; set; }
    internal double? DiagnosticCorrectionPpm { get; private set; }
    internal AudioDiagnosticPlacementMode DiagnosticPlacementMode { get; private set; }

    /// <summary>
    /// Updates the diagnostic properties from one read and the acceptance AcceptRead returned for
    /// it. Placement mode changes only when the read carried samples, and a fallback read clears
    /// the correction value.
    /// </summary>
    internal void ObserveDiagnosticRead(
        AudioReadResult result,
        ReadOnlySpan<AudioPacketTiming> packets,
        AudioTimelinePlacementAcceptance acceptance)
    {
        LastDiagnosticBufferPosition = result.BufferPosition;
        if (result.InterleavedSampleCount > 0)
        {
            DiagnosticPlacementMode = acceptance.SequentialFallbackReads > 0
                ? AudioDiagnosticPlacementMode.SequentialFallback
                : AudioDiagnosticPlacementMode.Authoritative;
            if (DiagnosticPlacementMode == AudioDiagnosticPlacementMode.SequentialFallback)
            {
                DiagnosticCorrectionPpm = null;
            }
        }
        // Reads without packets leave the last packet, its observation time and any correction
        // from an authoritative read unchanged.
        if (result.PacketCount <= 0)
        {
            return;
        }
        LastDiagnosticPacket = packets[result.PacketCount - 1];
        LastDiagnosticPacketObservedAtNs = MonotonicClock.NowNs;
        // A correction is reported only for an authoritative read whose last packet is hardware
        // timestamped with timing available, and only when a rate-matched provider is owned;
        // otherwise it is null.
        DiagnosticCorrectionPpm =
            DiagnosticPlacementMode == AudioDiagnosticPlacementMode.Authoritative &&
            LastDiagnosticPacket.Value.Authority == AudioTimestampAuthority.HardwareTimestamped &&
            LastDiagnosticPacket.Value.Status == AudioTimingStatus.Available
                ? _ownedRateMatchedProvider?.CurrentCorrectionPpm
                : null;
    }
    internal long SeenIteration { get; set; }
    internal long ReadIteration { get; set; }
    /// <summary>
    /// Callers size reads by this; ValidateReadResult throws when a read returns more frames than
    /// are free.
    /// </summary>
    internal int FreeFrameCount => _capacityFrames - _frameCount;
    internal int PendingFrameCount => _frameCount;
    internal bool IsActive => _readProvider.IsActive;

    /// <summary>
    /// Reads go to the owned rate-matched provider when there is one, otherwise straight to
    /// Provider.
    /// </summary>
    internal AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets)
    {
        return _readProvider.ReadSamples(buffer, packets, _sampleRate, _channels);
    }

    internal void NotifyProgramTickWithoutSourceRead() => _ownedRateMatchedProvider?.NotifyProgramTickWithoutSourceRead();

    internal bool HasSyncOffset => _hasSyncOffset;
    internal long SyncOffsetNs => _syncOffsetNs;

    /// <summary>
    /// The first value is only recorded, without clearing queued frames, and repeating the current
    /// value does nothing. Any other value resets the buffer, reports the frames dropped and
    /// returns true.
    /// </summary>
    internal bool SetSyncOffsetNs(long syncOffsetNs, out int discardedFrames)
    {
        if (!_hasSyncOffset)
        {
            _syncOffsetNs = syncOffsetNs;
            _hasSyncOffset = true;
            discardedFrames = 0;
            return false;
        }
        if (_syncOffsetNs == syncOffsetNs)
        {
            discardedFrames = 0;
            return false;
        }

        discardedFrames = Reset();
        _syncOffsetNs = syncOffsetNs;
        return true;
    }

    // Changing the provider latency reseeds the timeline.
    internal long ProviderLatencyNs => _providerLatencyNs;

    /// <summary>
    /// True only when the value differs and a timeline cursor exists; with no cursor, nothing has
    /// been placed against the old latency.
    /// </summary>
    internal bool WouldMoveTimeline(long providerLatencyNs) =>
        _providerLatencyNs != providerLatencyNs && _hasNextExpectedTimestamp;

    /// <summary>
    /// The new latency is stored even when the timeline doesn't move; a negative value throws first
    /// and changes nothing.
    /// </summary>
    internal bool SetProviderLatencyNs(long providerLatencyNs, out int discardedFrames)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(providerLatencyNs);
        var movesTimeline = WouldMoveTimeline(providerLatencyNs);
        _providerLatencyNs = providerLatencyNs;
        discardedFrames = movesTimeline ? Reset() : 0;
        return movesTimeline;
    }

    /// <summary>
    /// Counts how many whole windows the oldest queued frame lies before windowStartNs, rounding
    /// up. Example: 48000 Hz and 480 frames per window give a 10 ms window; a head frame 25 ms
    /// early gives a deficit of 25_000_000 × 48000 = 1.2e12 against a window of 4.8e11, so
    /// ceil(2.5) = 3 ticks.
    /// </summary>
    internal long GetRequiredBufferingTicks(long windowStartNs, int framesPerWindow)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(windowStartNs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerWindow);
        if (_frameCount == 0)
        {
            return 0;
        }

        var headFrameTimestampScaled = _packetFirstTimestampsScaled[_headFrame] +
            checked((Int128)_packetFrameOffsets[_headFrame] * NanosecondsPerSecond);
        var deadlineScaled = checked((Int128)windowStartNs * _sampleRate);
        var deficitScaled = deadlineScaled - headFrameTimestampScaled;
        // A head frame at or after the window start needs no extra buffering.
        if (deficitScaled <= 0)
        {
            return 0;
        }

        var windowScaled = checked((Int128)framesPerWindow * NanosecondsPerSecond);
        // Adding windowScaled - 1 before dividing turns truncation into a ceiling for the positive
        // deficit.
        var ticks = (deficitScaled + windowScaled - 1) / windowScaled;
        if (ticks > long.MaxValue)
        {
            throw new OverflowException("Audio program buffering exceeds the Int64 tick range.");
        }
        return (long)ticks;
    }

    /// <summary>
    /// Reports whether a hardware-derived timeline has not yet reached the end of the window. The
    /// end is windowStartNs × sampleRate plus framesPerWindow × NanosecondsPerSecond in scaled
    /// units; without a waitable timeline and a cursor, the result is false.
    /// </summary>
    internal bool NeedsWindowCompletion(long windowStartNs, int framesPerWindow)
    {
        if (!_hasWaitableTimeline || !_hasNextExpectedTimestamp)
        {
            return false;
        }

        var deadlineScaled = checked((Int128)windowStartNs * _sampleRate +
            (Int128)framesPerWindow * NanosecondsPerSecond);
        return _nextExpectedTimestampScaled < deadlineScaled;
    }

    /// <summary>
    /// Returns true while the caller should hold the window for more source data. The first
    /// incomplete call records outputTimestampNs. Once a later call is PendingStopWaitNs past it,
    /// the stop latch is set, and calls return false until an authoritative read or a timeline
    /// reset clears it.
    /// </summary>
    internal bool WaitForWindowCompletion(
        long windowStartNs,
        int framesPerWindow,
        long outputTimestampNs)
    {
        // A window that needs no completion, or a provider whose continuation is suspended, ends
        // any running wait and clears its start.
        if (!NeedsWindowCompletion(windowStartNs, framesPerWindow) ||
            Provider is IAudioProviderContinuationState { IsContinuationSuspended: true })
        {
            _incompleteSinceOutputTimestampNs = null;
            return false;
        }

        if (_incompleteSourceStopped)
        {
            return false;
        }
        _incompleteSinceOutputTimestampNs ??= outputTimestampNs;
        // The Int128 cast keeps the subtraction from overflowing for extreme timestamps.
        if ((Int128)outputTimestampNs - _incompleteSinceOutputTimestampNs.Value <
            PendingStopWaitNs)
        {
            return true;
        }

        _incompleteSourceStopped = true;

        return false;
    }

    /// <summary>
    /// Drains queued frames into destination in timestamp order. Frames that map before slot 0 are
    /// dropped as late, and the loop stops at the first frame past the window, leaving it and the
    /// frames after it queued. Slots that no frame maps to are not written, so destination keeps
    /// its earlier contents there.
    /// </summary>
    internal AudioTimelinePlacementEmission EmitWindow(Span<float> destination, long windowStartNs)
    {
        // A trailing partial frame in destination is ignored.
        var destinationFrameCount = destination.Length / _channels;
        var framesCopied = 0;
        var framesDiscarded = 0;
        while (_frameCount > 0)
        {
            var packetFirstTimestampScaled = _packetFirstTimestampsScaled[_headFrame];
            var packetFrameOffset = _packetFrameOffsets[_headFrame];
            // Example: at 48000 Hz, a frame stamped 500000 ns after windowStartNs maps to slot
            // 500000 × 48000 / 1e9 = 24.
            var destinationFrame = GetDestinationFrame(
                packetFirstTimestampScaled,
                packetFrameOffset,
                windowStartNs);
            if (destinationFrame < 0)
            {
                PopHead();
                framesDiscarded++;
                continue;
            }
            // Frames are queued in rising timestamp order, so the first frame beyond the window
            // ends the pass.
            if (destinationFrame >= destinationFrameCount)
            {
                break;
            }

            var sourceOffset = checked(_headFrame * _channels);
            var destinationOffset = checked((int)destinationFrame * _channels);
            _samples.AsSpan(sourceOffset, _channels).CopyTo(
                destination.Slice(destinationOffset, _channels));
            framesCopied++;
            PopHead();
        }
        return new AudioTimelinePlacementEmission(framesCopied, framesDiscarded);
    }

    /// <summary>
    /// Validates a read, enqueues its frames and returns discard and discontinuity counts. A read
    /// whose packets fail HasCompleteAuthoritativeTimeline takes the sequential path. Otherwise
    /// each packet is placed at its own timestamp or chained to the previous packet's end. An empty
    /// read returns default and changes nothing.
    /// </summary>
    internal AudioTimelinePlacementAcceptance AcceptRead(
        ReadOnlySpan<float> source,
        ReadOnlySpan<AudioPacketTiming> packets,
        AudioReadResult result,
        long sequentialWindowStartNs)
    {
        ValidateReadResult(source, packets, result);
        if (result.InterleavedSampleCount == 0)
        {
            return default;
        }

        var frameCount = result.InterleavedSampleCount / _channels;
        var validPackets = packets[..result.PacketCount];
        if (!HasCompleteAuthoritativeTimeline(validPackets, frameCount))
        {
            // Fallback reads never allow waiting, and they end any running wait.
            _hasWaitableTimeline = false;
            _incompleteSinceOutputTimestampNs = null;
            var sequentialStartScaled = checked(
                (Int128)ApplySyncOffset(sequentialWindowStartNs) * _sampleRate);
            int resetFrames;
            Int128 startScaled;
            // The sequential cursor is kept only while it has not fallen behind the sync-adjusted
            // window start; a lagging or absent cursor resets the queue and restarts placement at
            // the window start.
            if (_hasSequentialTimeline && _sequentialNextTimestampScaled >= sequentialStartScaled)
            {
                startScaled = _sequentialNextTimestampScaled;
                resetFrames = 0;
            }
            else
            {
                resetFrames = Reset();
                startScaled = sequentialStartScaled;
            }
            _hasSequentialTimeline = true;
            _sequentialNextTimestampScaled = startScaled +
                checked((Int128)frameCount * NanosecondsPerSecond);
            // All frames share one start and use their index as offset, which lays them end to
            // end.
            for (var frame = 0; frame < frameCount; frame++)
            {
                EnqueueFrame(source.Slice(checked(frame * _channels), _channels), startScaled, frame);
            }
            return new AudioTimelinePlacementAcceptance(resetFrames, 1, 0);
        }

        // Dropping the sequential cursor means the next fallback read resets the queue before
        // placing.
        _hasSequentialTimeline = false;
        var framesDiscarded = 0;
        var discontinuities = 0;
        var timingEpochStarted = false;
        // After RestartTiming, the first packet re-anchors packet time to observer time. Example:
        // observer 5_000_000_000 ns, first sample 2_000_000_000 ns and latency 10_000_000 ns give
        // an adjustment of 3_010_000_000 ns, so ApplyTimelineOffset maps that packet to
        // 5_000_000_000 ns plus the sync offset.
        if (_timingRestartPending)
        {
            var firstPacket = validPackets[0];
            _timingAdjustNs = checked(firstPacket.ObserverTimestampNs -
                (firstPacket.FirstSampleTimestampNs!.Value - _providerLatencyNs));
            _timingRestartPending = false;
            timingEpochStarted = true;
        }
        for (var packetIndex = 0; packetIndex < validPackets.Length; packetIndex++)
        {
            var packet = validPackets[packetIndex];
            // && binds tighter than ||, so a generation change counts only once a generation is
            // known, while the Discontinuity flag always counts.
            var discontinuity = _hasGeneration &&
                packet.Generation != _generation ||
                (packet.Flags & AudioPacketFlags.Discontinuity) != 0;
            // A discontinuity drops the observer adjustment unless that adjustment was just set by
            // this read.
            if (discontinuity && !timingEpochStarted)
            {
                _timingAdjustNs = 0;
            }
            // The first packet after a reset adopts its generation, and it adds to the
            // discontinuity count only if it is flagged.
            if (!_hasGeneration)
            {
                _generation = packet.Generation;
                _hasGeneration = true;
                if (discontinuity)
                {
                    discontinuities++;
                }
            }
            else if (discontinuity)
            {
                // On a later discontinuity, queued frames stamped at or after the new packet's
                // start are cut from the tail and the cursor is cleared, so the packet is placed
                // at its own timestamp.
                framesDiscarded += DiscardAtOrAfter(
                    ApplyTimelineOffset(packet.FirstSampleTimestampNs!.Value));
                ResetTimelineState();
                _generation = packet.Generation;
                _hasGeneration = true;
                discontinuities++;
            }

            var packetFirstTimestampNs = ApplyTimelineOffset(packet.FirstSampleTimestampNs!.Value);
            var packetFirstTimestampScaled = checked(
                (Int128)packetFirstTimestampNs * _sampleRate);
            // Continuity state advances for every packet, and its out value decides whether the
            // packet chains to the cursor.
            _hardwarePacketContinuity.TryAdvance(
                packet,
                _sampleRate,
                out var continuesHardwareTimeline);
            // Chaining to _nextExpectedTimestampScaled keeps back-to-back packets gapless even
            // when their stamps round differently; otherwise the packet starts at its own stamp.
            var startScaled = _hasNextExpectedTimestamp &&
                (continuesHardwareTimeline ||
                    ContinuesDerivedFrameTimeline(
                        packet.Authority,
                        packetFirstTimestampNs,
                        _nextExpectedTimestampScaled))
                ? _nextExpectedTimestampScaled
                : packetFirstTimestampScaled;
            for (var frame = 0; frame < packet.FrameCount; frame++)
            {
                var readFrame = checked(packet.FirstFrameOffset + frame);
                EnqueueFrame(
                    source.Slice(checked(readFrame * _channels), _channels),
                    startScaled,
                    frame);
            }
            // Example: 480 frames starting at 1 s at 48000 Hz move the cursor to 48_000e9 + 480e9
            // = 48_480e9 scaled, which is 1_010_000_000 ns.
            _nextExpectedTimestampScaled = startScaled +
                checked((Int128)packet.FrameCount * NanosecondsPerSecond);
            _hasNextExpectedTimestamp = true;
            _lastObservedTimestampScaled = packetFirstTimestampScaled;
            _hasLastObservedTimestamp = true;
            // Set per packet, so the authority of the read's last packet decides whether windows
            // can be waited on.
            _hasWaitableTimeline = packet.Authority is AudioTimestampAuthority.HardwareTimestamped
                or AudioTimestampAuthority.HardwareClocked;
        }
        // Any authoritative read clears the wait start and the stop latch.
        _incompleteSinceOutputTimestampNs = null;
        _incompleteSourceStopped = false;
        return new AudioTimelinePlacementAcceptance(framesDiscarded, 0, discontinuities);
    }

    /// <summary>
    /// Drops all queued frames and returns how many were dropped, clearing the timeline, the
    /// sequential cursor and the diagnostics. Sync offset, provider latency, _timingAdjustNs and a
    /// pending timing restart are kept.
    /// </summary>
    internal int Reset()
    {
        var discardedFrames = _frameCount;
        _headFrame = 0;
        _frameCount = 0;
        ResetTimelineState();
        _hasSequentialTimeline = false;
        LastDiagnosticPacket = null;
        LastDiagnosticPacketObservedAtNs = null;
        LastDiagnosticBufferPosition = default;
        DiagnosticCorrectionPpm = null;
        DiagnosticPlacementMode = AudioDiagnosticPlacementMode.Unavailable;
        return discardedFrames;
    }

    internal int RestartTiming()
    {
        // The pending flag makes the next authoritative read recompute _timingAdjustNs from its
        // first packet.
        var discardedFrames = Reset();
        _timingRestartPending = true;
        return discardedFrames;
    }

    /// <summary>
    /// Returns true with lagNs when the oldest queued frame is stamped before windowStartNs. The
    /// scaled lag divided by the sample rate gives truncated nanoseconds, and a lag beyond
    /// long.MaxValue is clamped rather than thrown.
    /// </summary>
    internal bool IsBehind(long windowStartNs, out long lagNs)
    {
        lagNs = 0;
        if (_frameCount == 0)
        {
            return false;
        }

        var headFrameTimestampScaled = _packetFirstTimestampsScaled[_headFrame] +
            checked((Int128)_packetFrameOffsets[_headFrame] * NanosecondsPerSecond);
        var deadlineScaled = checked((Int128)windowStartNs * _sampleRate);
        var lagScaled = deadlineScaled - headFrameTimestampScaled;
        if (lagScaled <= 0)
        {
            return false;
        }
        var lagNsValue = lagScaled / _sampleRate;
        lagNs = lagNsValue > long.MaxValue ? long.MaxValue : (long)lagNsValue;
        return true;
    }

    /// <summary>
    /// Consumes one pending discontinuity from the read provider and, if there was one, resets the
    /// buffer and reports the frames dropped.
    /// </summary>
    internal bool TryRecoverFromSourceReadDiscontinuity(out int discardedFrames)
    {
        if (_readDiscontinuitySource?.TryConsumeReadDiscontinuity() != true)
        {
            discardedFrames = 0;
            return false;
        }

        discardedFrames = Reset();
        return true;
    }

    public void Dispose()
    {
        // Only the rate-matched provider created in the constructor is disposed; Provider stays
        // with its owner.
        _ownedRateMatchedProvider?.Dispose();
    }

    /// <summary>
    /// Clears the placement cursor, generation, hardware continuity and wait state. Queued frames,
    /// the sequential cursor and _timingAdjustNs are left alone, so callers that also need an empty
    /// queue go through Reset.
    /// </summary>
    private void ResetTimelineState()
    {
        _hasGeneration = false;
        _hasNextExpectedTimestamp = false;
        _hasLastObservedTimestamp = false;
        _hardwarePacketContinuity = default;
        _hasWaitableTimeline = false;
        _incompleteSinceOutputTimestampNs = null;
        _incompleteSourceStopped = false;
    }

    /// <summary>
    /// The checked addition throws on overflow, and a result at or below zero throws
    /// InvalidOperationException, so placed timestamps stay positive.
    /// </summary>
    private long ApplySyncOffset(long timestampNs)
    {
        var adjustedNs = checked(timestampNs + _syncOffsetNs);
        if (adjustedNs <= 0)
        {
            throw new InvalidOperationException(
                $"Audio source sync offset {_syncOffsetNs}ns moved timestamp {timestampNs}ns outside the positive monotonic domain.");
        }

        return adjustedNs;
    }

    /// <summary>
    /// Removes provider latency, adds the observer adjustment and then the sync offset, with each
    /// step checked.
    /// </summary>
    private long ApplyTimelineOffset(long packetTimestampNs) =>
        ApplySyncOffset(checked(packetTimestampNs - _providerLatencyNs + _timingAdjustNs));

    /// <summary>
    /// Scans from the head for the first queued frame stamped at or after firstTimestampNs and
    /// truncates the queue there, returning how many frames were cut. Earlier frames stay, and
    /// nothing is removed when no frame qualifies. Cutting the tail relies on frames being queued
    /// in rising timestamp order.
    /// </summary>
    private int DiscardAtOrAfter(long firstTimestampNs)
    {
        var firstTimestampScaled = checked((Int128)firstTimestampNs * _sampleRate);
        for (var offset = 0; offset < _frameCount; offset++)
        {
            var index = (_headFrame + offset) % _capacityFrames;
            var frameTimestampScaled = _packetFirstTimestampsScaled[index] +
                checked((Int128)_packetFrameOffsets[index] * NanosecondsPerSecond);
            if (frameTimestampScaled >= firstTimestampScaled)
            {
                var discarded = _frameCount - offset;
                _frameCount = offset;
                return discarded;
            }
        }
        return 0;
    }

    /// <summary>
    /// Dry-runs placement on local copies of the timeline fields to decide whether a read can be
    /// placed by its packet timestamps. Packets must tile frames 0 to readFrames with no gap or
    /// overlap. Each must be available, hardware or frame-count derived and stamped, with no
    /// fallback reason and only known flags. Any failure, or an empty packet list, sends AcceptRead
    /// to the sequential path.
    /// </summary>
    private bool HasCompleteAuthoritativeTimeline(
        ReadOnlySpan<AudioPacketTiming> packets,
        int readFrames)
    {
        if (packets.IsEmpty)
        {
            return false;
        }

        var nextOffset = 0;
        var generation = _generation;
        var hasGeneration = _hasGeneration;
        var lastObservedTimestampScaled = _lastObservedTimestampScaled;
        var hasLastObservedTimestamp = _hasLastObservedTimestamp;
        var nextExpectedTimestampScaled = _nextExpectedTimestampScaled;
        var hasNextExpectedTimestamp = _hasNextExpectedTimestamp;
        var hardwareContinuity = _hardwarePacketContinuity;
        for (var index = 0; index < packets.Length; index++)
        {
            var packet = packets[index];
            // Example: with readFrames 960, packets at offsets 0 and 480 holding 480 frames each
            // pass, while a second packet starting at 500 fails the offset check.
            if (packet.FirstFrameOffset != nextOffset ||
                packet.FirstFrameOffset < 0 ||
                packet.FirstFrameOffset > readFrames ||
                packet.FrameCount <= 0 ||
                packet.FrameCount > readFrames - packet.FirstFrameOffset ||
                packet.Status != AudioTimingStatus.Available ||
                packet.Authority is not (AudioTimestampAuthority.HardwareTimestamped or
                    AudioTimestampAuthority.HardwareClocked or
                    AudioTimestampAuthority.DerivedFromFrameCount) ||
                packet.FirstSampleTimestampNs is null ||
                packet.FallbackReason != AudioTimingFallbackReason.None ||
                (packet.RawFlags & ~KnownPacketFlags) != 0 ||
                (packet.Flags & AudioPacketFlags.Unknown) != 0)
            {
                return false;
            }

            var packetFirstTimestampNs = ApplyTimelineOffset(
                packet.FirstSampleTimestampNs.Value);
            var packetFirstTimestampScaled = checked(
                (Int128)packetFirstTimestampNs * _sampleRate);
            // A new generation or a flagged discontinuity restarts the local state as AcceptRead
            // does; within one generation, packet starts must rise strictly.
            if (!hasGeneration ||
                packet.Generation != generation ||
                (packet.Flags & AudioPacketFlags.Discontinuity) != 0)
            {
                generation = packet.Generation;
                hasGeneration = true;
                hasLastObservedTimestamp = false;
                hasNextExpectedTimestamp = false;
                hardwareContinuity = default;
            }
            else if (hasLastObservedTimestamp &&
                packetFirstTimestampScaled <= lastObservedTimestampScaled)
            {
                return false;
            }
            if (!hardwareContinuity.TryAdvance(packet, _sampleRate, out var continuesHardwareTimeline))
            {
                return false;
            }
            var continuesDerivedTimeline = hasNextExpectedTimestamp &&
                (continuesHardwareTimeline ||
                    ContinuesDerivedFrameTimeline(
                        packet.Authority,
                        packetFirstTimestampNs,
                        nextExpectedTimestampScaled));
            // A packet starting before the cursor is accepted only when it chains to it, which
            // rejects overlapping timestamps.
            if (hasNextExpectedTimestamp &&
                packetFirstTimestampScaled < nextExpectedTimestampScaled &&
                !continuesDerivedTimeline)
            {
                return false;
            }

            nextOffset = checked(packet.FirstFrameOffset + packet.FrameCount);
            lastObservedTimestampScaled = packetFirstTimestampScaled;
            hasLastObservedTimestamp = true;
            nextExpectedTimestampScaled = continuesDerivedTimeline
                ? nextExpectedTimestampScaled +
                    checked((Int128)packet.FrameCount * NanosecondsPerSecond)
                : packetFirstTimestampScaled +
                    checked((Int128)packet.FrameCount * NanosecondsPerSecond);
            hasNextExpectedTimestamp = true;
        }
        // Packets must cover the whole read, not just a prefix of it.
        return nextOffset == readFrames;
    }

    /// <summary>
    /// Holds only for hardware-timestamped or hardware-clocked packets whose nanosecond stamp
    /// equals the cursor divided by the sample rate, truncated. Example: a cursor of 48_480e9 at
    /// 48000 Hz is 1_010_000_000 ns, so a packet stamped exactly that chains.
    /// </summary>
    private bool ContinuesDerivedFrameTimeline(
        AudioTimestampAuthority authority,
        long observedTimestampNs,
        Int128 nextExpectedTimestampScaled) =>
        authority is AudioTimestampAuthority.HardwareTimestamped or
            AudioTimestampAuthority.HardwareClocked &&
        observedTimestampNs == nextExpectedTimestampScaled / _sampleRate;

    /// <summary>
    /// Throws InvalidOperationException for a sample count outside the source span or not a
    /// multiple of the channel count, for a packet count outside the packets span, or for more
    /// frames than the ring has free. All checks run before any state changes, so a rejected read
    /// leaves the buffer as it was.
    /// </summary>
    private void ValidateReadResult(
        ReadOnlySpan<float> source,
        ReadOnlySpan<AudioPacketTiming> packets,
        AudioReadResult result)
    {
        if (result.InterleavedSampleCount < 0 ||
            result.InterleavedSampleCount > source.Length ||
            result.InterleavedSampleCount % _channels != 0)
        {
            throw new InvalidOperationException(
                "Timestamped audio provider returned an invalid interleaved sample count.");
        }
        if (result.PacketCount < 0 || result.PacketCount > packets.Length)
        {
            throw new InvalidOperationException(
                "Timestamped audio provider returned an invalid packet descriptor count.");
        }
        if (result.InterleavedSampleCount / _channels > FreeFrameCount)
        {
            throw new InvalidOperationException(
                "Timestamped audio provider exceeded the placement buffer capacity offered by its caller.");
        }
    }

    /// <summary>
    /// Copies one interleaved frame to the tail slot and records its run start and offset; a full
    /// ring throws.
    /// </summary>
    private void EnqueueFrame(
        ReadOnlySpan<float> frame,
        Int128 packetFirstTimestampScaled,
        int packetFrameOffset)
    {
        if (_frameCount == _capacityFrames)
        {
            throw new InvalidOperationException("Audio timeline placement buffer is full.");
        }
        var index = (_headFrame + _frameCount) % _capacityFrames;
        frame.CopyTo(_samples.AsSpan(checked(index * _channels), _channels));
        _packetFirstTimestampsScaled[index] = packetFirstTimestampScaled;
        _packetFrameOffsets[index] = packetFrameOffset;
        _frameCount++;
    }

    /// <summary>
    /// Advances the head with wraparound; callers check _frameCount before popping.
    /// </summary>
    private void PopHead()
    {
        _headFrame++;
        if (_headFrame == _capacityFrames)
        {
            _headFrame = 0;
        }
        _frameCount--;
    }

    /// <summary>
    /// Converts a frame's scaled timestamp into a slot index relative to windowStartNs by dividing
    /// the scaled difference by NanosecondsPerSecond, rounding down.
    /// </summary>
    private Int128 GetDestinationFrame(
        Int128 packetFirstTimestampScaled,
        int packetFrameOffset,
        long windowStartNs)
    {
        return FloorDivide(
            packetFirstTimestampScaled -
                checked((Int128)windowStartNs * _sampleRate) +
                checked((Int128)packetFrameOffset * NanosecondsPerSecond),
            NanosecondsPerSecond);
    }

    /// <summary>
    /// Integer division rounds toward zero, so a negative numerator with a remainder is stepped
    /// down by one. Example: -5 / 3 gives -1 with remainder -2, adjusted to -2; a frame a fraction
    /// of a sample before the window lands at -1 and is discarded instead of taking slot 0.
    /// </summary>
    private static Int128 FloorDivide(Int128 numerator, Int128 positiveDenominator)
    {
        var quotient = numerator / positiveDenominator;
        if (numerator % positiveDenominator < 0)
        {
            quotient--;
        }
        return quotient;
    }
}
