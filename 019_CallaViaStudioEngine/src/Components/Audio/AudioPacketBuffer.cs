/*
 * Buffers interleaved float audio for one reader in two rings: one holds the samples, and the
 * other holds packet entries that record where each packet starts in the sample ring and its
 * timing. The producer feeds fragments through TryWrite, which copies them straight into free ring
 * space as a pending packet. A packet becomes visible only when its last fragment arrives and
 * CommitPendingPacket advances the write cursors. Readers drain packets through Read or TryRead
 * under a consumer lock and may split a packet across calls. Flush and overflow recovery share a
 * publication gate with commits, plus a flush epoch that refuses packets begun before a discard
 * and marks the next packet as a discontinuity.
 */
namespace CallaVia.Studio.Engine.Components.Audio;

using CallaVia.Studio.Audio;

internal sealed class AudioPacketBuffer
{
    /// <summary>
    /// Values of _publicationGate: Idle when free, Producer while TryWrite commits a packet,
    /// Control while Flush or TryConsumeOverflow discards packets.
    /// </summary>
    private const int Idle = 0;
    private const int Producer = 1;
    private const int Control = 2;

    /// <summary>
    /// Serialises ReadCore, Flush and TryConsumeOverflow, which all move the read cursors and
    /// _readPacketFrameOffset.
    /// </summary>
    private readonly Lock _consumerLock = new();
    private readonly float[] _samples;
    /// <summary>
    /// One slot per frame of capacity. Each live packet keeps at least one unread frame in a sample
    /// ring that holds at most capacityFrames frames, so live packets never outnumber the slots.
    /// </summary>
    private readonly PacketEntry[] _packets;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _sampleCapacity;
    private readonly int _packetCapacity;
    private readonly AudioPacketBufferTestHooks? _testHooks;

    /// <summary>
    /// Cursors are absolute counts that never decrease, and ring slots are the count modulo the
    /// capacity. Float cursors count interleaved samples; packet cursors count committed packets.
    /// </summary>
    private long _writeFloatIndex;
    private long _readFloatIndex;
    private long _writePacketIndex;
    private long _readPacketIndex;
    /// <summary>
    /// long.MinValue means nothing has been committed yet, so the first commit adopts the source
    /// generation as it is.
    /// </summary>
    private long _sourceGeneration = long.MinValue;
    /// <summary>
    /// Generation stamped on committed packets. It moves up by one when the source generation
    /// changes and again when a discontinuity is inserted.
    /// </summary>
    private long _publishedGeneration;
    /// <summary>
    /// Frames of the oldest committed packet already handed out; it is non-zero only while a packet
    /// is split across reads.
    /// </summary>
    private int _readPacketFrameOffset;
    private long _droppedPacketCount;
    /// <summary>
    /// Both flags are set together when a packet is dropped. _overflowPending asks the reader side
    /// to discard, and _overflowDiscontinuityPending asks the next commit to carry a
    /// CaptureOverflow discontinuity.
    /// </summary>
    private int _overflowPending;
    private int _overflowDiscontinuityPending;
    private int _publicationGate;

    /// <summary>
    /// State of the packet being assembled from fragments. These fields are read and written
    /// without synchronisation, so TryWrite calls must not overlap.
    /// </summary>
    private bool _hasPendingPacket;
    private bool _dropPendingPacket;
    private long _pendingPacketSequence;
    private long _pendingFirstFloatIndex;
    private int _pendingTotalFrames;
    private int _pendingWrittenFrames;
    /// <summary>
    /// Flush epoch read when the pending packet began. A commit is refused if Flush or overflow
    /// recovery has bumped _flushEpoch since then.
    /// </summary>
    private long _pendingFlushEpoch;
    private AudioPacketTiming _pendingTiming;
    private long _flushEpoch;
    private long _publishedFlushEpoch;

    internal AudioPacketBuffer(
        int sampleRate,
        int channels,
        int capacityFrames,
        AudioPacketBufferTestHooks? testHooks = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityFrames);
        _sampleRate = sampleRate;
        _channels = channels;
        // The sample ring holds capacityFrames frames of all channels; the checked multiplication
        // throws rather than wrapping.
        _sampleCapacity = checked(capacityFrames * channels);
        _packetCapacity = capacityFrames;
        _testHooks = testHooks;
        _samples = new float[_sampleCapacity];
        _packets = new PacketEntry[_packetCapacity];
    }

    internal bool HasData => Volatile.Read(ref _writePacketIndex) != Volatile.Read(ref _readPacketIndex);
    internal long DroppedPacketCount => Interlocked.Read(ref _droppedPacketCount);
    internal bool HasPendingOverflow => Volatile.Read(ref _overflowPending) != 0;

    /// <summary>
    /// Appends one fragment of an output packet. It returns true while a kept packet is still
    /// incomplete or when the final fragment commits it. It returns false when the packet was
    /// dropped for lack of space, lost to a control operation holding the gate, or begun before a
    /// flush.
    /// </summary>
    internal bool TryWrite(
        ReadOnlySpan<float> samples,
        AudioPacketTiming timing)
    {
        if (samples.IsEmpty)
        {
            return true;
        }
        if (samples.Length % _channels != 0)
        {
            throw new ArgumentException(
                "Interleaved sample count must be aligned to the configured channel count.",
                nameof(samples));
        }
        int fragmentFrameCount = samples.Length / _channels;
        // An OutputPacketFrameCount of zero or less means this fragment is the whole packet.
        int outputPacketFrameCount = timing.OutputPacketFrameCount > 0
            ? timing.OutputPacketFrameCount
            : timing.FrameCount;
        // FirstFrameOffset must be zero because the span holds only this fragment. For example, a
        // 960-frame packet sent as two 480-frame fragments uses PacketFrameOffset 0 and then 480.
        if (timing.FrameCount != fragmentFrameCount ||
            timing.FirstFrameOffset != 0 ||
            timing.PacketFrameOffset < 0 ||
            outputPacketFrameCount <= 0 ||
            timing.PacketFrameOffset + fragmentFrameCount > outputPacketFrameCount)
        {
            throw new ArgumentException(
                "A producer fragment must have aligned samples and a valid output-packet frame range.",
                nameof(timing));
        }
        // A fragment without a pending packet opens one. Otherwise it must continue the pending
        // packet exactly: same sequence, same total, and an offset equal to the frames already
        // written.
        if (!_hasPendingPacket)
        {
            if (timing.PacketFrameOffset != 0)
            {
                throw new ArgumentException(
                    "The first producer fragment must start at output-packet frame zero.",
                    nameof(timing));
            }
            BeginPacket(timing, outputPacketFrameCount);
        }
        else if (
            timing.PacketSequence != _pendingPacketSequence ||
            outputPacketFrameCount != _pendingTotalFrames ||
            timing.PacketFrameOffset != _pendingWrittenFrames)
        {
            throw new InvalidOperationException(
                "Producer packet fragments are not contiguous or changed packet identity.");
        }
        // A dropped packet still counts its fragments so the contiguity checks keep working, but
        // nothing is copied.
        if (!_dropPendingPacket)
        {
            // Each fragment lands right after the previous one in the ring and stays invisible to
            // readers until the packet is committed.
            long firstFragmentFloatIndex = checked(
                _pendingFirstFloatIndex +
                (long)timing.PacketFrameOffset * _channels);
            CopyIntoSampleRing(samples, firstFragmentFloatIndex);
        }
        _pendingWrittenFrames = checked(_pendingWrittenFrames + fragmentFrameCount);
        if (_pendingWrittenFrames != _pendingTotalFrames)
        {
            return !_dropPendingPacket;
        }
        bool accepted = false;
        // The producer never waits for the gate. If a control operation holds it, the completed
        // packet is discarded and false is returned.
        if (Interlocked.CompareExchange(ref _publicationGate, Producer, Idle) == Idle)
        {
            try
            {
                // A packet begun under an older flush epoch predates a discard, so it is refused
                // rather than published after it.
                accepted = !_dropPendingPacket &&
                    _pendingFlushEpoch == Volatile.Read(ref _flushEpoch);
                if (accepted)
                {
                    _testHooks?.BeforePacketPublication?.Invoke();
                    CommitPendingPacket(_pendingFlushEpoch);
                }
            }
            finally
            {
                Volatile.Write(ref _publicationGate, Idle);
            }
        }
        // Pending state is cleared whether or not the packet was published, so the next fragment
        // must start a new packet at offset zero.
        ResetPendingPacket();
        return accepted;
    }

    internal AudioReadResult Read(
        Span<float> destination,
        Span<AudioPacketTiming> packetDestination)
    {
        using Lock.Scope scope = _consumerLock.EnterScope();
        return ReadCore(destination, packetDestination);
    }

    /// <summary>
    /// Reads unless an overflow is pending. If one is pending, it is consumed, which discards all
    /// committed audio, and false is returned with an empty result.
    /// </summary>
    internal bool TryRead(
        Span<float> destination,
        Span<AudioPacketTiming> packetDestination,
        out AudioReadResult result)
    {
        while (true)
        {
            // TryConsumeOverflow takes the gate and then the consumer lock, so it runs here
            // without the lock held. If another thread already consumed the overflow, the code
            // falls through to a normal read.
            if (Volatile.Read(ref _overflowPending) != 0 && TryConsumeOverflow())
            {
                result = default;
                return false;
            }

            using Lock.Scope scope = _consumerLock.EnterScope();
            // An overflow raised after the first check is caught under the lock. continue leaves
            // the using block, which releases the lock before the next iteration consumes the
            // overflow.
            if (Volatile.Read(ref _overflowPending) != 0)
            {
                continue;
            }

            result = ReadCore(destination, packetDestination);
            return true;
        }
    }

    private AudioReadResult ReadCore(
        Span<float> destination,
        Span<AudioPacketTiming> packetDestination)
    {
        // Samples that do not fill a whole frame at the end of destination are left unused.
        int frameCapacity = destination.Length / _channels;
        if (frameCapacity == 0 || packetDestination.IsEmpty)
        {
            return default;
        }
        int writtenFrames = 0;
        int writtenPackets = 0;
        long readPacketIndex = Volatile.Read(ref _readPacketIndex);
        long writePacketIndex = Volatile.Read(ref _writePacketIndex);
        long readFloatIndex = Volatile.Read(ref _readFloatIndex);
        // Holds a float index despite its name. With nothing committed it equals the read index,
        // so the reported backlog is zero.
        long producedFrames = readFloatIndex;
        if (readPacketIndex < writePacketIndex)
        {
            PacketEntry newest = _packets[(writePacketIndex - 1) % _packetCapacity];
            long newestFirstFloat = newest.FirstFloatIndex;
            AudioPacketTiming newestTiming = newest.Timing;
            // The end of the newest committed packet, in floats, is everything produced so far.
            producedFrames = checked(
                newestFirstFloat + (long)newestTiming.FrameCount * _channels);
        }

        // One descriptor is written per packet piece. The loop stops when packets, destination
        // frames or descriptor slots run out.
        while (readPacketIndex < writePacketIndex &&
            writtenFrames < frameCapacity &&
            writtenPackets < packetDestination.Length)
        {
            PacketEntry entry = _packets[readPacketIndex % _packetCapacity];
            AudioPacketTiming timing = entry.Timing;
            // Committed packets always have at least one frame, so a non-positive remainder means
            // the ring state is broken.
            int remainingFrames = timing.FrameCount - _readPacketFrameOffset;
            if (remainingFrames <= 0)
            {
                throw new InvalidOperationException("Packet ring contains an invalid frame range.");
            }
            int count = Math.Min(remainingFrames, frameCapacity - writtenFrames);
            int sampleCount = checked(count * _channels);
            long packetFirstFloat = checked(
                entry.FirstFloatIndex +
                (long)_readPacketFrameOffset * _channels);
            CopyFromSampleRing(
                packetFirstFloat,
                destination.Slice(
                    checked(writtenFrames * _channels),
                    sampleCount));

            // A piece that starts inside a packet has its timestamp moved forward by the frames
            // already read. At 48000 Hz, an offset of 480 frames adds 10,000,000 ns.
            long? firstSampleTimestampNs = timing.FirstSampleTimestampNs;
            if (firstSampleTimestampNs.HasValue && _readPacketFrameOffset != 0)
            {
                long offsetNs = checked(
                    firstSampleTimestampNs.Value +
                    ((long)_readPacketFrameOffset * 1_000_000_000 / _sampleRate));
                firstSampleTimestampNs = offsetNs;
            }
            // Committed timings have PacketFrameOffset zero, so this is the piece's offset within
            // its packet. Only the piece at offset zero keeps Discontinuity, so a split packet
            // reports it once.
            int fragmentPacketFrameOffset = checked(
                timing.PacketFrameOffset + _readPacketFrameOffset);
            packetDestination[writtenPackets] = timing with
            {
                FirstFrameOffset = writtenFrames,
                FrameCount = count,
                PacketFrameOffset = fragmentPacketFrameOffset,
                FirstSampleTimestampNs = firstSampleTimestampNs,
                Flags = fragmentPacketFrameOffset == 0
                    ? timing.Flags
                    : timing.Flags & ~AudioPacketFlags.Discontinuity
            };
            writtenFrames += count;
            writtenPackets++;
            readFloatIndex = checked(readFloatIndex + sampleCount);
            _readPacketFrameOffset += count;
            _testHooks?.BeforeReadCursorPublication?.Invoke();
            // When a packet is fully read, the float cursor is published before the packet cursor.
            // BeginPacket sizes free space from the float cursors, and HasData compares the packet
            // cursors.
            if (_readPacketFrameOffset == timing.FrameCount)
            {
                _readPacketFrameOffset = 0;
                readPacketIndex++;
                Volatile.Write(ref _readFloatIndex, readFloatIndex);
                _testHooks?.BetweenReadCursorPublications?.Invoke();
                Volatile.Write(ref _readPacketIndex, readPacketIndex);
            }
        }
        // Also publishes progress within a partly read packet, so BeginPacket counts that space as
        // free before the packet is finished.
        Volatile.Write(ref _readFloatIndex, readFloatIndex);

        return new AudioReadResult(
            checked(writtenFrames * _channels),
            writtenPackets,
            CreateBufferPosition(producedFrames, readFloatIndex));
    }

    /// <summary>
    /// Takes the gate before the consumer lock, the same order as TryConsumeOverflow. It then
    /// discards all committed audio and bumps the epoch, so an in-progress packet is refused and
    /// the next commit carries a Flush discontinuity.
    /// </summary>
    internal void Flush()
    {
        EnterControlPublication();
        try
        {
            Interlocked.Increment(ref _flushEpoch);
            using Lock.Scope scope = _consumerLock.EnterScope();
            DiscardCommittedPackets();
        }
        finally
        {
            Volatile.Write(ref _publicationGate, Idle);
        }
    }

    /// <summary>
    /// Moves the read cursors to the end of the newest committed packet, dropping everything
    /// unread. Callers hold the consumer lock because this resets _readPacketFrameOffset. Samples
    /// of an uncommitted packet are untouched.
    /// </summary>
    private void DiscardCommittedPackets()
    {
        long readPacketIndex = Volatile.Read(ref _readPacketIndex);
        long writePacketIndex = Volatile.Read(ref _writePacketIndex);
        if (readPacketIndex < writePacketIndex)
        {
            PacketEntry newest = _packets[(writePacketIndex - 1) % _packetCapacity];
            long discardedFloats = checked(
                newest.FirstFloatIndex +
                (long)newest.Timing.FrameCount * _channels);
            Volatile.Write(ref _readFloatIndex, discardedFloats);
            Volatile.Write(ref _readPacketIndex, writePacketIndex);
        }
        _readPacketFrameOffset = 0;
    }

    /// <summary>
    /// Reserves ring space for the whole output packet at the write cursor, or marks it dropped.
    /// Example: a 4800-frame stereo ring holds 9600 floats. With 9000 floats unread, a 480-frame
    /// packet needs 960 floats and is dropped.
    /// </summary>
    private void BeginPacket(
        AudioPacketTiming timing,
        int outputPacketFrameCount)
    {
        long writeFloatIndex = Volatile.Read(ref _writeFloatIndex);
        long readFloatIndex = Volatile.Read(ref _readFloatIndex);
        long packetSampleCount = checked(outputPacketFrameCount * _channels);
        long activeSampleCount = writeFloatIndex - readFloatIndex;
        bool packetFitsCapacity = packetSampleCount <=
            _sampleCapacity - checked((int)activeSampleCount);
        _hasPendingPacket = true;
        _dropPendingPacket = !packetFitsCapacity;
        _pendingPacketSequence = timing.PacketSequence;
        _pendingFirstFloatIndex = writeFloatIndex;
        _pendingTotalFrames = outputPacketFrameCount;
        _pendingWrittenFrames = 0;
        _pendingFlushEpoch = Volatile.Read(ref _flushEpoch);
        // The stored timing describes the whole packet, not just its first fragment.
        _pendingTiming = timing with
        {
            FirstFrameOffset = 0,
            FrameCount = outputPacketFrameCount,
            PacketFrameOffset = 0,
            OutputPacketFrameCount = outputPacketFrameCount
        };

        // A drop is flagged at once, so the reader side discards the backlog and a later commit
        // marks the gap.
        if (_dropPendingPacket)
        {
            Interlocked.Increment(ref _droppedPacketCount);
            Volatile.Write(ref _overflowPending, 1);
            Volatile.Write(ref _overflowDiscontinuityPending, 1);
        }
    }

    /// <summary>
    /// Publishes the pending packet with the buffer's own generation. Example: source generation 5
    /// publishes as 5, and a later switch to source 9 publishes as 6. A later overflow or flush
    /// then publishes as 7, flagged Discontinuity with Estimated status and a reason; an overflow
    /// takes precedence over a flush.
    /// </summary>
    private void CommitPendingPacket(long flushEpoch)
    {
        AudioPacketTiming authoritativeTiming = _pendingTiming;
        if (_sourceGeneration == long.MinValue)
        {
            _sourceGeneration = authoritativeTiming.Generation;
            _publishedGeneration = authoritativeTiming.Generation;
        }
        else if (authoritativeTiming.Generation != _sourceGeneration)
        {
            _sourceGeneration = authoritativeTiming.Generation;
            _publishedGeneration = checked(_publishedGeneration + 1);
        }
        // The exchange clears the overflow request, so only one commit carries it.
        bool requiresDiscontinuity =
            Interlocked.Exchange(ref _overflowDiscontinuityPending, 0) != 0;
        bool requiresFlushBoundary = flushEpoch != _publishedFlushEpoch;
        if (requiresDiscontinuity || requiresFlushBoundary)
        {
            _publishedGeneration = checked(_publishedGeneration + 1);
            _publishedFlushEpoch = flushEpoch;
            authoritativeTiming = authoritativeTiming with
            {
                Generation = _publishedGeneration,
                Status = AudioTimingStatus.Estimated,
                Flags = authoritativeTiming.Flags |
                    AudioPacketFlags.Discontinuity,
                FallbackReason = requiresDiscontinuity
                    ? AudioTimingFallbackReason.CaptureOverflow
                    : AudioTimingFallbackReason.Flush
            };
        }
        else if (authoritativeTiming.Generation != _publishedGeneration)
        {
            authoritativeTiming = authoritativeTiming with
            {
                Generation = _publishedGeneration
            };
        }

        // Despite its name, this local is the packet write index. The entry is stored before the
        // volatile writes, so a reader that sees the new _writePacketIndex also sees the entry.
        long firstFloatIndex = _writePacketIndex;
        _packets[firstFloatIndex % _packetCapacity] = new PacketEntry(
            _pendingFirstFloatIndex,
            authoritativeTiming);
        Volatile.Write(
            ref _writeFloatIndex,
            checked(_pendingFirstFloatIndex + (long)_pendingTotalFrames * _channels));
        Volatile.Write(ref _writePacketIndex, checked(firstFloatIndex + 1));
    }

    /// <summary>
    /// Converts float positions to frames after checking alignment and order. Example: in stereo,
    /// 9600 produced and 4800 consumed floats give 4800 produced, 2400 consumed and 2400 buffered
    /// frames.
    /// </summary>
    private AudioBufferPosition CreateBufferPosition(
        long producedFloats,
        long consumedFloats)
    {
        if (producedFloats % _channels != 0 ||
            consumedFloats % _channels != 0 ||
            consumedFloats > producedFloats)
        {
            throw new InvalidOperationException(
                "Audio packet ring contains an invalid producer/consumer frame position.");
        }
        long producedFrames = producedFloats / _channels;
        long consumedFrames = consumedFloats / _channels;
        return new AudioBufferPosition(
            AudioBufferPositionStatus.Available,
            producedFrames,
            consumedFrames,
            checked(producedFrames - consumedFrames));
    }

    /// <summary>
    /// The atomic exchange under the gate and the lock lets only one caller act on each flagged
    /// overflow. The epoch bump refuses packets begun before the discard.
    /// </summary>
    internal bool TryConsumeOverflow()
    {
        EnterControlPublication();
        try
        {
            using Lock.Scope scope = _consumerLock.EnterScope();
            bool found = Interlocked.Exchange(ref _overflowPending, 0) != 0;
            if (found)
            {
                Interlocked.Increment(ref _flushEpoch);
                DiscardCommittedPackets();
            }
            return found;
        }
        finally
        {
            Volatile.Write(ref _publicationGate, Idle);
        }
    }

    /// <summary>
    /// Control callers spin until the gate is free; the producer holds it for at most one commit.
    /// </summary>
    private void EnterControlPublication()
    {
        SpinWait wait = default;
        while (Interlocked.CompareExchange(
            ref _publicationGate,
            Control,
            Idle) != Idle)
        {
            wait.SpinOnce();
        }
    }

    private void ResetPendingPacket()
    {
        _hasPendingPacket = false;
        _dropPendingPacket = false;
        _pendingPacketSequence = 0;
        _pendingFirstFloatIndex = 0;
        _pendingTotalFrames = 0;
        _pendingWrittenFrames = 0;
        _pendingFlushEpoch = 0;
        _pendingTiming = default;
    }

    /// <summary>
    /// Writes from the absolute float index and wraps to the ring start. Example: in a 9600-float
    /// ring, starting at 9000, 960 floats go 600 at the end and 360 at the front. The fit check in
    /// BeginPacket keeps the length within capacity.
    /// </summary>
    private void CopyIntoSampleRing(ReadOnlySpan<float> source, long firstFloatIndex)
    {
        int start = checked((int)(firstFloatIndex % _sampleCapacity));
        int firstCount = Math.Min(source.Length, _sampleCapacity - start);
        source[..firstCount].CopyTo(_samples.AsSpan(start, firstCount));
        source[firstCount..].CopyTo(_samples);
    }

    private void CopyFromSampleRing(long firstFloatIndex, Span<float> destination)
    {
        int start = checked((int)(firstFloatIndex % _sampleCapacity));
        int firstCount = Math.Min(destination.Length, _sampleCapacity - start);
        _samples.AsSpan(start, firstCount).CopyTo(destination[..firstCount]);
        _samples.AsSpan(0, destination.Length - firstCount)
            .CopyTo(destination[firstCount..]);
    }

    private readonly struct PacketEntry
    {
        internal PacketEntry(long firstFloatIndex, AudioPacketTiming timing)
        {
            FirstFloatIndex = firstFloatIndex;
            Timing = timing;
        }

        internal long FirstFloatIndex { get; }
        internal AudioPacketTiming Timing { get; }
    }
}
