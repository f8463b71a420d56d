/*
 * Accumulates saturating diagnostic counters and min/average/max ranges that describe how WASAPI
 * capture reads are split into packet timing descriptors and how their timestamps and clocks
 * behave. Observe checks that each read's descriptors tile its frames, then passes each descriptor
 * to ObserveDescriptor, which either continues the open packet as a fragment or starts a new one
 * through BeginPacket. BeginPacket closes the previous packet, checks sequence and generation
 * order, and runs the status, flag, packet QPC and audio clock observers once per packet. Packet,
 * anchor and clock-segment state persists across calls, so a packet split over two reads is
 * stitched together, and a generation change drops all anchors. Snapshot copies the counters
 * without changing state and folds in the still-open packet and clock segment.
 */
using AudioTimingFlags = CallaVia.Studio.Audio.AudioPacketFlags;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Fail-closed synchronization diagnostics for WASAPI packet timing descriptors. Counting only:
/// no lock, queue edge, COM state, retained pointer, or native interface is introduced.
/// </summary>
internal sealed class WasapiProductionClockLedger
{
    /// <summary>
    /// Scales seconds to nanoseconds in frame durations and in the clock rate math, where it also
    /// serves as the milli-ppm scale of one part in 10^9.
    /// </summary>
    private const long NanosecondsPerSecond = 1_000_000_000L;
    /// <summary>
    /// A QPC position counted in 100 ns units becomes nanoseconds when multiplied by this, so
    /// 10_000_000 units are 1_000_000_000 ns.
    /// </summary>
    private const long NanosecondsPerQpc100Ns = 100L;
    // Structural AudioTimingFlags mask: DataDiscontinuity, Silent, TimestampError.
    private const uint KnownPacketFlags = 1u | 2u | 4u;
    /// <summary>
    /// The defined members of each enum are cached once. HasValidTypedTimingContract looks values
    /// up here, so an enum holding an undefined integer fails the contract.
    /// </summary>
    private static readonly AudioTimingStatus[] ValidTimingStatuses = Enum.GetValues<AudioTimingStatus>();
    private static readonly AudioTimestampAuthority[] ValidTimestampAuthorities = Enum.GetValues<AudioTimestampAuthority>();
    private static readonly AudioTimingFallbackReason[] ValidFallbackReasons = Enum.GetValues<AudioTimingFallbackReason>();
    /// <summary>
    /// Both are set once by the constructor and used as divisors: channels turn interleaved samples
    /// into frames, and the sample rate turns frames into durations.
    /// </summary>
    private readonly int _outputSampleRate;
    private readonly int _channels;
    /// <summary>
    /// The diagnostic counters below only grow, through the saturating helpers, so they stop at
    /// long.MaxValue instead of wrapping. Snapshot copies them as they stand.
    /// </summary>
    private long _readCount;
    private long _descriptorCount;
    private long _interleavedSampleCount;
    private long _nativePacketCount;
    private long _nativeFrameCount;
    private long _authoritativePacketCount;
    private long _degradedPacketCount;
    private long _unavailablePacketCount;
    private long _descriptorCoverageFailureCount;
    private long _fragmentIntegrityFailureCount;
    private long _packetContractFailureCount;
    private long _leadingPartialPacketCount;
    private long _completedIncompletePacketCount;
    private long _generationTransitionCount;
    private long _generationRegressionCount;
    private long _packetSequenceGapCount;
    private long _packetSequenceRegressionCount;
    private long _dataDiscontinuityPacketCount;
    private long _silentPacketCount;
    private long _timestampErrorPacketCount;
    private long _rawDataDiscontinuityPacketCount;
    private long _rawSilentPacketCount;
    private long _rawTimestampErrorPacketCount;
    private long _unknownFlagsPacketCount;
    private long _futurePacketQpcCount;
    private long _hardwareTimestampInFutureFallbackCount;
    private long _packetQpcRegressionCount;
    private long _devicePositionRegressionCount;
    private long _firstSampleTimestampRegressionCount;
    private long _audioClockFrequencyChangeCount;
    private long _audioClockPositionRegressionCount;
    private long _audioClockQpcRegressionCount;
    private long _audioClockQpcRepeatCount;
    private long _audioClockPositionRepeatCount;
    private long _invalidClockRateObservationCount;
    private long _accurateAudioClockSampleCount;
    private long _completedProgressingAudioClockSegmentCount;
    private long _completedNonProgressingAudioClockSegmentCount;

    /// <summary>
    /// State of the packet being assembled from fragments. It persists across Observe calls, so a
    /// packet split between two reads is checked as one packet.
    /// </summary>
    private bool _hasPacket;
    private AudioPacketTiming _currentPacket;
    /// <summary>
    /// The output frame offset at which the next fragment of the current packet must start. It
    /// equals OutputPacketFrameCount once the packet is complete.
    /// </summary>
    private int _currentPacketNextOutputFrame;
    /// <summary>
    /// The current packet's first-sample timestamp, normalized back to packet frame 0, or null when
    /// the descriptor carries none.
    /// </summary>
    private long? _currentPacketFirstSampleTimestampNs;
    /// <summary>
    /// The first values are captured only for the very first packet. The last values track the most
    /// recent packet start and drive the gap and regression checks.
    /// </summary>
    private long _firstPacketSequence;
    private long _lastPacketSequence;
    private long _firstGeneration;
    private long _lastGeneration;
    /// <summary>
    /// The previous packet's normalized timestamp, used by the first-sample regression check and
    /// cleared by ResetClockSegments.
    /// </summary>
    private long? _lastPacketFirstSampleTimestampNs;

    /// <summary>
    /// Observer timestamps from the first and the most recent packet starts. Snapshot reports them
    /// only once a packet has been seen.
    /// </summary>
    private bool _hasObserverEvidence;
    private long _firstObserverTimestampNs;
    private long _lastObservedPacketTimestampNs;

    /// <summary>
    /// Anchor for packet QPC cadence and device clock rate. Only authoritative hardware-QPC packets
    /// within one generation and at one native sample rate extend it.
    /// </summary>
    private bool _hasPacketQpcAnchor;
    private ulong _packetQpcAnchorPosition100Ns;
    private ulong _deviceClockAnchorPositionFrames;
    private ulong _lastPacketQpcPosition100Ns;
    private ulong _lastDevicePositionFrames;
    private long _packetQpcGeneration;
    private int _packetQpcNativeSampleRate;

    /// <summary>
    /// The previous packet start's observer timestamp and generation, used for observer cadence
    /// within a generation.
    /// </summary>
    private bool _hasObserverAnchor;
    private long _lastObserverTimestampNs;
    private long _observerGeneration;

    /// <summary>
    /// The current audio clock segment: its anchor sample, the previous sample, its sample count,
    /// and whether any sample moved past the anchor in both position and QPC.
    /// </summary>
    private bool _hasAudioClockAnchor;
    private AudioClockTimingObservation _audioClockAnchor;
    private AudioClockTimingObservation _lastAudioClock;
    private long _audioClockGeneration;
    private long _currentAudioClockSegmentSampleCount;
    private bool _currentAudioClockSegmentHasPositiveProgress;

    /// <summary>
    /// Each accumulator is a mutable struct kept in a non-readonly field, so Observe mutates it in
    /// place. A readonly field would make every call work on a defensive copy.
    /// </summary>
    private LongRangeAccumulator _packetQpcCadenceNs;
    private LongRangeAccumulator _observerCadenceNs;
    private LongRangeAccumulator _packetQpcMinusObserverNs;
    private LongRangeAccumulator _nativePacketFrames;
    private LongRangeAccumulator _deviceClockRateMilliPpm;
    private LongRangeAccumulator _audioClockRateMilliPpm;
    private FallbackCountAccumulator _fallbackCounts;

    /// <summary>
    /// Rejecting zero and negative values here keeps the later divisions by channel count and
    /// sample rate defined.
    /// </summary>
    internal WasapiProductionClockLedger(int outputSampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputSampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _outputSampleRate = outputSampleRate;
        _channels = channels;
    }

    /// <summary>
    /// Checks the coverage of one read and feeds each descriptor into packet tracking. Coverage
    /// holds when the descriptors, in order, tile frames 0 through InterleavedSampleCount/channels
    /// with no gaps or overlaps. For example, 960 samples on 2 channels give 480 frames, and
    /// descriptors at offsets 0 and 240 with 240 frames each are valid. Any number of violations
    /// within one read adds a single coverage failure.
    /// </summary>
    internal void Observe(AudioReadResult result, ReadOnlySpan<AudioPacketTiming> packets)
    {
        // Every call is counted, including empty or malformed reads.
        _readCount = SaturatingIncrement(_readCount);

        // Empty reads are valid only when they also carry no descriptors or interleaved samples.
        var coverageIsValid = true;
        // Negative counts, more descriptors claimed than supplied, or a sample count that is not a
        // whole number of frames all fail coverage. Processing still continues with clamped
        // values.
        if (result.InterleavedSampleCount < 0 ||
            result.PacketCount < 0 ||
            result.PacketCount > packets.Length ||
            result.InterleavedSampleCount % _channels != 0)
        {
            coverageIsValid = false;
        }

        // Clamping keeps the loop inside the span even when PacketCount is out of range. A
        // negative sample count becomes zero frames.
        var packetCount = Math.Clamp(result.PacketCount, 0, packets.Length);
        var frameCount = result.InterleavedSampleCount >= 0 ? result.InterleavedSampleCount / _channels : 0;
        var nextFrame = 0;
        // Negative sample counts add nothing to the running total.
        _interleavedSampleCount = SaturatingAdd(_interleavedSampleCount, Math.Max(0, result.InterleavedSampleCount));
        _descriptorCount = SaturatingAdd(_descriptorCount, packetCount);

        for (var index = 0; index < packetCount; index++)
        {
            var descriptor = packets[index];
            // Each descriptor must start exactly where the previous one ended, have a positive
            // length, and end within the read's frames. The last test subtracts rather than adds
            // to avoid int overflow. For example, with 480 frames, offset 400 and 100 frames fails
            // because 100 > 80.
            if (descriptor.FirstFrameOffset != nextFrame ||
                descriptor.FrameCount <= 0 ||
                descriptor.FirstFrameOffset < 0 ||
                descriptor.FrameCount > frameCount - Math.Max(0, descriptor.FirstFrameOffset))
            {
                coverageIsValid = false;
            }
            // A descriptor with a non-positive length or a negative offset leaves the expected
            // start unchanged. Otherwise the expected start follows this descriptor even if it
            // failed the check, so one misplaced descriptor does not make every later one fail.
            if (descriptor.FrameCount > 0 && descriptor.FirstFrameOffset >= 0)
            {
                nextFrame = SaturatingAddInt32(descriptor.FirstFrameOffset, descriptor.FrameCount);
            }
            // Descriptors are tracked even when coverage fails, so the packet counters still
            // reflect everything received.
            ObserveDescriptor(descriptor);
        }

        // The descriptors must end exactly at the read's last frame, and a read has descriptors if
        // and only if it has frames. Zero frames with one descriptor fails, and so do 480 frames
        // with none.
        if (nextFrame != frameCount || (frameCount == 0) != (packetCount == 0))
        {
            coverageIsValid = false;
        }
        if (!coverageIsValid)
        {
            _descriptorCoverageFailureCount = SaturatingIncrement(_descriptorCoverageFailureCount);
        }
    }

    /// <summary>
    /// Builds an immutable report from the current state without modifying it, so it can be called
    /// at any time and repeatedly.
    /// </summary>
    internal WasapiProductionClockLedgerSnapshot Snapshot()
    {
        // An open packet that has not received all its output frames counts as incomplete in the
        // report, but only in this local copy. BeginPacket records it for real when the next
        // packet starts.
        var incompletePacketCount = _completedIncompletePacketCount;
        if (_hasPacket && _currentPacketNextOutputFrame != _currentPacket.OutputPacketFrameCount)
        {
            incompletePacketCount = SaturatingIncrement(incompletePacketCount);
        }

        // The open audio clock segment is classified into local copies in the same way, which
        // leaves the segment open for more samples.
        var progressingSegmentCount = _completedProgressingAudioClockSegmentCount;
        var nonProgressingSegmentCount = _completedNonProgressingAudioClockSegmentCount;
        ClassifyCurrentAudioClockSegment(ref progressingSegmentCount, ref nonProgressingSegmentCount);

        // The sequence and generation bounds and the observer timestamps report 0 until a packet
        // has been observed, and empty ranges report zeros, so a 0 here does not by itself mean a
        // real value of 0.
        return new WasapiProductionClockLedgerSnapshot(
            ReadCount: _readCount,
            DescriptorCount: _descriptorCount,
            InterleavedSampleCount: _interleavedSampleCount,
            NativePacketCount: _nativePacketCount,
            NativeFrameCount: _nativeFrameCount,
            NativePacketFrames: _nativePacketFrames.Snapshot(),
            AuthoritativePacketCount: _authoritativePacketCount,
            DegradedPacketCount: _degradedPacketCount,
            UnavailablePacketCount: _unavailablePacketCount,
            FirstPacketSequence: _hasPacket || _nativePacketCount != 0L ? _firstPacketSequence : 0L,
            LastPacketSequence: _hasPacket || _nativePacketCount != 0L ? _lastPacketSequence : 0L,
            FirstGeneration: _hasPacket || _nativePacketCount != 0L ? _firstGeneration : 0L,
            LastGeneration: _hasPacket || _nativePacketCount != 0L ? _lastGeneration : 0L,
            DescriptorCoverageFailureCount: _descriptorCoverageFailureCount,
            FragmentIntegrityFailureCount: _fragmentIntegrityFailureCount,
            PacketContractFailureCount: _packetContractFailureCount,
            LeadingPartialPacketCount: _leadingPartialPacketCount,
            IncompleteTrailingPacketCount: incompletePacketCount,
            GenerationTransitionCount: _generationTransitionCount,
            GenerationRegressionCount: _generationRegressionCount,
            PacketSequenceGapCount: _packetSequenceGapCount,
            PacketSequenceRegressionCount: _packetSequenceRegressionCount,
            DataDiscontinuityPacketCount: _dataDiscontinuityPacketCount,
            SilentPacketCount: _silentPacketCount,
            TimestampErrorPacketCount: _timestampErrorPacketCount,
            RawDataDiscontinuityPacketCount: _rawDataDiscontinuityPacketCount,
            RawSilentPacketCount: _rawSilentPacketCount,
            RawTimestampErrorPacketCount: _rawTimestampErrorPacketCount,
            UnknownFlagsPacketCount: _unknownFlagsPacketCount,
            FuturePacketQpcCount: _futurePacketQpcCount,
            HardwareTimestampInFutureFallbackCount: _hardwareTimestampInFutureFallbackCount,
            FallbackCounts: _fallbackCounts.Snapshot(),
            PacketQpcRegressionCount: _packetQpcRegressionCount,
            DevicePositionRegressionCount: _devicePositionRegressionCount,
            FirstSampleTimestampRegressionCount: _firstSampleTimestampRegressionCount,
            AudioClockFrequencyChangeCount: _audioClockFrequencyChangeCount,
            AudioClockPositionRegressionCount: _audioClockPositionRegressionCount,
            AudioClockQpcRegressionCount: _audioClockQpcRegressionCount,
            AudioClockQpcRepeatCount: _audioClockQpcRepeatCount,
            AudioClockPositionRepeatCount: _audioClockPositionRepeatCount,
            InvalidClockRateObservationCount: _invalidClockRateObservationCount,
            AccurateAudioClockSampleCount: _accurateAudioClockSampleCount,
            ProgressingAudioClockSegmentCount: progressingSegmentCount,
            NonProgressingAudioClockSegmentCount: nonProgressingSegmentCount,
            FirstObserverTimestampNs: _hasObserverEvidence ? _firstObserverTimestampNs : 0L,
            LastObserverTimestampNs: _hasObserverEvidence ? _lastObservedPacketTimestampNs : 0L,
            PacketQpcCadenceNs: _packetQpcCadenceNs.Snapshot(),
            ObserverCadenceNs: _observerCadenceNs.Snapshot(),
            PacketQpcMinusObserverNs: _packetQpcMinusObserverNs.Snapshot(),
            DeviceClockRateMilliPpm: _deviceClockRateMilliPpm.Snapshot(),
            AudioClockRateMilliPpm: _audioClockRateMilliPpm.Snapshot());
    }

    /// <summary>
    /// Routes one descriptor. If no packet is open, or the sequence or generation differs from the
    /// open packet, the descriptor starts a new packet; otherwise it is a continuation fragment.
    /// The packet-level observers run only from BeginPacket, so per-packet counts are not
    /// multiplied by the number of fragments.
    /// </summary>
    private void ObserveDescriptor(AudioPacketTiming descriptor)
    {
        if (!_hasPacket ||
            descriptor.PacketSequence != _currentPacket.PacketSequence ||
            descriptor.Generation != _currentPacket.Generation)
        {
            BeginPacket(descriptor);
            return;
        }

        // Every per-packet field must be identical across fragments. First-sample timestamps are
        // compared after each is normalized to packet frame 0.
        var packetMetadataMatches = HasMatchingPacketMetadata(
            _currentPacket,
            _currentPacketFirstSampleTimestampNs,
            descriptor);
        // A fragment that skips, repeats or overlaps frames, or disagrees on metadata, counts as
        // one fragment integrity failure.
        if (descriptor.PacketFrameOffset != _currentPacketNextOutputFrame || !packetMetadataMatches)
        {
            _fragmentIntegrityFailureCount = SaturatingIncrement(_fragmentIntegrityFailureCount);
        }
        // The expected next offset follows this fragment even when it fails, so a single bad
        // fragment is not reported again for each later one. For example, fragments at 0 (240
        // frames) and then at 240 (240 frames) leave the expected offset at 480.
        _currentPacketNextOutputFrame = SaturatingAddInt32(
            descriptor.PacketFrameOffset,
            Math.Max(0, descriptor.FrameCount));
    }

    /// <summary>
    /// Closes the open packet and then records the new one. The order matters: the completion check
    /// and the sequence and generation comparisons read the old values before they are overwritten.
    /// </summary>
    private void BeginPacket(AudioPacketTiming descriptor)
    {
        if (_hasPacket)
        {
            // The closing packet received a different number of frames than its declared output
            // frame count. This counts both as an incomplete packet and as a fragment failure.
            if (_currentPacketNextOutputFrame != _currentPacket.OutputPacketFrameCount)
            {
                _completedIncompletePacketCount = SaturatingIncrement(_completedIncompletePacketCount);
                _fragmentIntegrityFailureCount = SaturatingIncrement(_fragmentIntegrityFailureCount);
            }
            // A sequence equal to or below the last one, including a repeat, is a regression. Any
            // forward jump other than exactly +1 is a gap. For example, after 7, a next sequence
            // of 9 is a gap and a next sequence of 7 is a regression.
            if (descriptor.PacketSequence <= _lastPacketSequence)
            {
                _packetSequenceRegressionCount = SaturatingIncrement(_packetSequenceRegressionCount);
            }
            else if (descriptor.PacketSequence != SaturatingIncrement(_lastPacketSequence))
            {
                _packetSequenceGapCount = SaturatingIncrement(_packetSequenceGapCount);
            }

            // A generation change in either direction closes the audio clock segment and drops
            // every timing anchor, so no cadence or rate is measured across generations.
            if (descriptor.Generation != _lastGeneration)
            {
                if (descriptor.Generation < _lastGeneration)
                {
                    _generationRegressionCount = SaturatingIncrement(_generationRegressionCount);
                }
                else
                {
                    _generationTransitionCount = SaturatingIncrement(_generationTransitionCount);
                }
                ResetClockSegments();
            }
        }

        _hasPacket = true;
        _currentPacket = descriptor;
        // The offset plus the length saturates instead of overflowing, so extreme descriptor
        // values cannot wrap the expected offset negative.
        _currentPacketNextOutputFrame = SaturatingAddInt32(
            descriptor.PacketFrameOffset,
            Math.Max(0, descriptor.FrameCount));
        _currentPacketFirstSampleTimestampNs = NormalizePacketFirstSampleTimestamp(descriptor);
        _lastGeneration = descriptor.Generation;
        _lastPacketSequence = descriptor.PacketSequence;
        // _nativePacketCount is incremented only after this point and saturates, so this branch
        // runs only for the first packet ever observed.
        if (_nativePacketCount == 0L)
        {
            _firstPacketSequence = descriptor.PacketSequence;
            _firstGeneration = descriptor.Generation;
        }
        var packetFirstSampleTimestampNs = _currentPacketFirstSampleTimestampNs;
        // A generation change clears _lastPacketFirstSampleTimestampNs in ResetClockSegments, so
        // this comparison spans consecutive packets of one generation. An equal timestamp also
        // counts as a regression.
        if (_lastPacketFirstSampleTimestampNs.HasValue &&
            packetFirstSampleTimestampNs.HasValue &&
            descriptor.Generation == _lastGeneration &&
            packetFirstSampleTimestampNs.Value <= _lastPacketFirstSampleTimestampNs.Value)
        {
            _firstSampleTimestampRegressionCount = SaturatingIncrement(_firstSampleTimestampRegressionCount);
        }
        _lastPacketFirstSampleTimestampNs = packetFirstSampleTimestampNs;

        // The first fragment seen for this packet begins past frame 0, so the packet's earlier
        // frames were never observed.
        if (descriptor.PacketFrameOffset != 0)
        {
            _leadingPartialPacketCount = SaturatingIncrement(_leadingPartialPacketCount);
        }
        // Bounds for the packet's opening fragment: all sizes and the sample rate must be
        // positive, and the offset plus the length must fit within OutputPacketFrameCount. The fit
        // is checked by subtraction to avoid overflow, so 400 + 100 into 480 fails.
        if (descriptor.PacketFrameOffset < 0 ||
            descriptor.FrameCount <= 0 ||
            descriptor.OutputPacketFrameCount <= 0 ||
            descriptor.NativePacketFrameCount <= 0 ||
            descriptor.NativeSampleRate <= 0 ||
            descriptor.PacketFrameOffset > descriptor.OutputPacketFrameCount - Math.Max(0, descriptor.FrameCount))
        {
            _fragmentIntegrityFailureCount = SaturatingIncrement(_fragmentIntegrityFailureCount);
        }
        // The status, authority, fallback and flag fields must form a combination that
        // HasValidTypedTimingContract accepts. A failure is counted, but observation continues.
        if (!HasValidTypedTimingContract(descriptor))
        {
            _packetContractFailureCount = SaturatingIncrement(_packetContractFailureCount);
        }

        // The native totals count each packet once, however many fragments carry it. A
        // non-positive native frame count adds nothing to the total but is still recorded in the
        // range.
        _nativePacketCount = SaturatingIncrement(_nativePacketCount);
        _nativeFrameCount = SaturatingAdd(_nativeFrameCount, Math.Max(0, descriptor.NativePacketFrameCount));
        _nativePacketFrames.Observe(descriptor.NativePacketFrameCount);

        // Each observer sees a packet once, at its start. Continuation fragments are only checked
        // for agreement with that start.
        ObservePacketStatus(descriptor);
        ObservePacketFlags(descriptor);
        ObservePacketQpc(descriptor);
        ObserveAudioClock(descriptor);
    }

    /// <summary>
    /// Any status other than Authoritative or Degraded, including an undefined value, counts as
    /// unavailable. HardwareTimestampInFuture is counted both in its own counter and in the
    /// per-reason breakdown.
    /// </summary>
    private void ObservePacketStatus(AudioPacketTiming descriptor)
    {
        switch (descriptor.Status)
        {
            case AudioTimingStatus.Authoritative:
                _authoritativePacketCount = SaturatingIncrement(_authoritativePacketCount);
                break;
            case AudioTimingStatus.Degraded:
                _degradedPacketCount = SaturatingIncrement(_degradedPacketCount);
                break;
            default:
                _unavailablePacketCount = SaturatingIncrement(_unavailablePacketCount);
                break;
        }
        if (descriptor.FallbackReason == AudioTimingFallbackReason.HardwareTimestampInFuture)
        {
            _hardwareTimestampInFutureFallbackCount =
                SaturatingIncrement(_hardwareTimestampInFutureFallbackCount);
        }
        _fallbackCounts.Observe(descriptor.FallbackReason);
    }

    /// <summary>
    /// Typed Flags and RawFlags are counted separately, so the two can be compared where they
    /// disagree. Only RawFlags is tested for bits outside the known mask.
    /// </summary>
    private void ObservePacketFlags(AudioPacketTiming descriptor)
    {
        if ((descriptor.Flags & AudioTimingFlags.DataDiscontinuity) != 0)
        {
            _dataDiscontinuityPacketCount = SaturatingIncrement(_dataDiscontinuityPacketCount);
        }
        if ((descriptor.Flags & AudioTimingFlags.Silent) != 0)
        {
            _silentPacketCount = SaturatingIncrement(_silentPacketCount);
        }
        if ((descriptor.Flags & AudioTimingFlags.TimestampError) != 0)
        {
            _timestampErrorPacketCount = SaturatingIncrement(_timestampErrorPacketCount);
        }
        if ((descriptor.RawFlags & (uint)AudioTimingFlags.DataDiscontinuity) != 0)
        {
            _rawDataDiscontinuityPacketCount = SaturatingIncrement(_rawDataDiscontinuityPacketCount);
        }
        if ((descriptor.RawFlags & (uint)AudioTimingFlags.Silent) != 0)
        {
            _rawSilentPacketCount = SaturatingIncrement(_rawSilentPacketCount);
        }
        if ((descriptor.RawFlags & (uint)AudioTimingFlags.TimestampError) != 0)
        {
            _rawTimestampErrorPacketCount = SaturatingIncrement(_rawTimestampErrorPacketCount);
        }
        if ((descriptor.RawFlags & ~KnownPacketFlags) != 0)
        {
            _unknownFlagsPacketCount = SaturatingIncrement(_unknownFlagsPacketCount);
        }
    }

    /// <summary>
    /// Returns false for any undefined enum value or for a typed flag outside the mask, then
    /// applies per-status rules. Authoritative needs a timestamp, some authority and no fallback
    /// reason. Hardware-QPC authority further needs a nonzero QPC that is not after the observer
    /// time, no raw timestamp error, and no unknown raw bits. Degraded needs only a fallback
    /// reason. Unavailable needs no authority, no timestamp, and a fallback reason.
    /// </summary>
    private static bool HasValidTypedTimingContract(AudioPacketTiming descriptor)
    {
        if (Array.IndexOf(ValidTimingStatuses, descriptor.Status) < 0 ||
            Array.IndexOf(ValidTimestampAuthorities, descriptor.Authority) < 0 ||
            Array.IndexOf(ValidFallbackReasons, descriptor.FallbackReason) < 0 ||
            ((uint)descriptor.Flags & ~KnownPacketFlags) != 0)
        {
            return false;
        }
        // A QPC position of zero is treated as absent and is never judged to be in the future.
        var qpcIsFuture = descriptor.PacketQpcPosition100Ns != 0UL &&
            Qpc100NsIsAfterObserver(descriptor.PacketQpcPosition100Ns, descriptor.ObserverTimestampNs);
        var timestampError = (descriptor.RawFlags & (uint)AudioTimingFlags.TimestampError) != 0;
        var prohibitedFlags = (descriptor.RawFlags & ~KnownPacketFlags) != 0;

        return descriptor.Status switch
        {
            AudioTimingStatus.Authoritative =>
                descriptor.FirstSampleTimestampNs is not null &&
                descriptor.Authority != AudioTimestampAuthority.None &&
                descriptor.FallbackReason == AudioTimingFallbackReason.None &&
                (descriptor.Authority != AudioTimestampAuthority.HardwareQpc ||
                    (descriptor.PacketQpcPosition100Ns != 0UL &&
                     !qpcIsFuture &&
                     !timestampError &&
                     !prohibitedFlags)),
            AudioTimingStatus.Degraded =>
                descriptor.FallbackReason != AudioTimingFallbackReason.None,
            AudioTimingStatus.Unavailable =>
                descriptor.Authority == AudioTimestampAuthority.None &&
                descriptor.FirstSampleTimestampNs is null &&
                descriptor.FallbackReason != AudioTimingFallbackReason.None,
            _ => false
        };
    }

    /// <summary>
    /// Records observer timestamps and, for qualifying packets, packet QPC cadence and device clock
    /// rate. Observer cadence uses every packet start, while QPC cadence and rate use only
    /// authoritative hardware-QPC packets with a nonzero QPC.
    /// </summary>
    private void ObservePacketQpc(AudioPacketTiming descriptor)
    {
        if (!_hasObserverEvidence)
        {
            _hasObserverEvidence = true;
            _firstObserverTimestampNs = descriptor.ObserverTimestampNs;
        }
        // Tracks the observer time of the most recent packet start, even when it moves backward.
        _lastObservedPacketTimestampNs = descriptor.ObserverTimestampNs;

        // Counts packets whose QPC, converted to nanoseconds, is later than the observer
        // timestamp. For example, QPC 10_000_000 against an observer time of 999_999_999 ns is 1
        // ns in the future.
        if (descriptor.PacketQpcPosition100Ns != 0UL &&
            Qpc100NsIsAfterObserver(descriptor.PacketQpcPosition100Ns, descriptor.ObserverTimestampNs))
        {
            _futurePacketQpcCount = SaturatingIncrement(_futurePacketQpcCount);
        }
        // Positive values mean the packet QPC lies after the observer time. Absent (zero) QPC
        // positions are excluded so they do not skew the range.
        if (descriptor.PacketQpcPosition100Ns != 0UL)
        {
            _packetQpcMinusObserverNs.Observe(Qpc100NsMinusObserverNanoseconds(
                descriptor.PacketQpcPosition100Ns,
                descriptor.ObserverTimestampNs));
        }
        // Cadence is measured only between consecutive packet starts in the same generation. The
        // first packet after startup or after a generation change only sets the anchor.
        if (_hasObserverAnchor && _observerGeneration == descriptor.Generation)
        {
            _observerCadenceNs.Observe(SaturatingSubtract(descriptor.ObserverTimestampNs, _lastObserverTimestampNs));
        }
        _hasObserverAnchor = true;
        _lastObserverTimestampNs = descriptor.ObserverTimestampNs;
        _observerGeneration = descriptor.Generation;

        // Packets that are not authoritative hardware-QPC still update the observer state above
        // but leave the QPC anchor untouched. The next qualifying packet therefore measures from
        // the last qualifying one.
        if (descriptor.Status != AudioTimingStatus.Authoritative ||
            descriptor.Authority != AudioTimestampAuthority.HardwareQpc ||
            descriptor.PacketQpcPosition100Ns == 0UL)
        {
            return;
        }

        // The anchor carries over only within one generation and one native sample rate. Otherwise
        // the else branch re-anchors at this packet.
        if (_hasPacketQpcAnchor &&
            _packetQpcGeneration == descriptor.Generation &&
            _packetQpcNativeSampleRate == descriptor.NativeSampleRate)
        {
            // Cadence since the previous qualifying packet. For example, 100 ns positions that
            // differ by 100_000 give 10_000_000 ns.
            var deltaNs = QpcDifferenceToNanoseconds(
                descriptor.PacketQpcPosition100Ns,
                _lastPacketQpcPosition100Ns);
            _packetQpcCadenceNs.Observe(deltaNs);
            // A zero or negative step counts as a regression, so a repeated QPC is counted here
            // too.
            if (deltaNs <= 0)
            {
                _packetQpcRegressionCount = SaturatingIncrement(_packetQpcRegressionCount);
            }

            if (descriptor.DevicePositionFrames < _lastDevicePositionFrames)
            {
                _devicePositionRegressionCount = SaturatingIncrement(_devicePositionRegressionCount);
            }
            // The rate is measured from the anchor rather than from the previous packet, so each
            // estimate spans the whole run. It needs forward movement in both position and QPC.
            // For example, at 48000 Hz, a QPC 1 s past the anchor and a position 48001 frames past
            // it give 20833 milli-ppm.
            if (descriptor.DevicePositionFrames > _deviceClockAnchorPositionFrames &&
                descriptor.PacketQpcPosition100Ns > _packetQpcAnchorPosition100Ns &&
                descriptor.NativeSampleRate > 0)
            {
                var anchorDeltaNs = QpcDifferenceToNanoseconds(
                    descriptor.PacketQpcPosition100Ns,
                    _packetQpcAnchorPosition100Ns);
                // A calculation that overflows or has no positive span is counted as an invalid
                // rate observation instead of being recorded.
                if (TryCalculateClockRateMilliPpm(
                        descriptor.DevicePositionFrames - _deviceClockAnchorPositionFrames,
                        anchorDeltaNs,
                        (ulong)descriptor.NativeSampleRate,
                        out var deviceRateMilliPpm))
                {
                    _deviceClockRateMilliPpm.Observe(deviceRateMilliPpm);
                }
                else
                {
                    _invalidClockRateObservationCount =
                        SaturatingIncrement(_invalidClockRateObservationCount);
                }
            }
        }
        else
        {
            // Starts a new run: the position and QPC here become the base for later rate
            // estimates.
            _packetQpcAnchorPosition100Ns = descriptor.PacketQpcPosition100Ns;
            _deviceClockAnchorPositionFrames = descriptor.DevicePositionFrames;
        }

        // The last values update after every qualifying packet, including the one that set the
        // anchor.
        _hasPacketQpcAnchor = true;
        _lastPacketQpcPosition100Ns = descriptor.PacketQpcPosition100Ns;
        _lastDevicePositionFrames = descriptor.DevicePositionFrames;
        _packetQpcGeneration = descriptor.Generation;
        _packetQpcNativeSampleRate = descriptor.NativeSampleRate;
    }

    /// <summary>
    /// Tracks the audio clock within segments of constant frequency inside one generation. Samples
    /// that are not Accurate, or that have a zero frequency or a zero QPC, are skipped entirely and
    /// neither extend nor break a segment.
    /// </summary>
    private void ObserveAudioClock(AudioPacketTiming descriptor)
    {
        var clock = descriptor.Clock;
        if (clock.Status != AudioClockTimingStatus.Accurate ||
            clock.FrequencyUnitsPerSecond == 0UL ||
            clock.QpcPosition100Ns == 0UL)
        {
            return;
        }

        // A missing anchor (at startup or after a reset) or a different generation starts a fresh
        // segment with this sample as its anchor.
        if (!_hasAudioClockAnchor || _audioClockGeneration != descriptor.Generation)
        {
            BeginAudioClockSegment(clock);
        }
        else if (clock.FrequencyUnitsPerSecond != _lastAudioClock.FrequencyUnitsPerSecond)
        {
            // A frequency change closes the current segment and starts a new one anchored here,
            // because the rate math divides by a single frequency for the whole span.
            _audioClockFrequencyChangeCount = SaturatingIncrement(_audioClockFrequencyChangeCount);
            CompleteAudioClockSegment();
            BeginAudioClockSegment(clock);
        }
        else
        {
            // Within a segment, each sample is compared with the previous one for regressions and
            // repeats of position and of QPC, which are counted independently.
            _accurateAudioClockSampleCount = SaturatingIncrement(_accurateAudioClockSampleCount);
            _currentAudioClockSegmentSampleCount = SaturatingIncrement(_currentAudioClockSegmentSampleCount);
            if (clock.PositionUnits < _lastAudioClock.PositionUnits)
            {
                _audioClockPositionRegressionCount = SaturatingIncrement(_audioClockPositionRegressionCount);
            }
            else if (clock.PositionUnits == _lastAudioClock.PositionUnits)
            {
                _audioClockPositionRepeatCount = SaturatingIncrement(_audioClockPositionRepeatCount);
            }
            if (clock.QpcPosition100Ns < _lastAudioClock.QpcPosition100Ns)
            {
                _audioClockQpcRegressionCount = SaturatingIncrement(_audioClockQpcRegressionCount);
            }
            else if (clock.QpcPosition100Ns == _lastAudioClock.QpcPosition100Ns)
            {
                _audioClockQpcRepeatCount = SaturatingIncrement(_audioClockQpcRepeatCount);
            }
            // The rate uses the segment anchor, so it averages over the whole segment, and
            // reaching this point marks the segment as progressing. For example, with a frequency
            // of 1_000_000, a 1 s QPC span, and a position that advanced 999_999 units, the rate
            // is -1000 milli-ppm.
            if (clock.PositionUnits > _audioClockAnchor.PositionUnits &&
                clock.QpcPosition100Ns > _audioClockAnchor.QpcPosition100Ns)
            {
                _currentAudioClockSegmentHasPositiveProgress = true;
                var deltaNs = QpcDifferenceToNanoseconds(
                    clock.QpcPosition100Ns,
                    _audioClockAnchor.QpcPosition100Ns);
                if (TryCalculateClockRateMilliPpm(
                        clock.PositionUnits - _audioClockAnchor.PositionUnits,
                        deltaNs,
                        clock.FrequencyUnitsPerSecond,
                        out var rateMilliPpm))
                {
                    _audioClockRateMilliPpm.Observe(rateMilliPpm);
                }
                else
                {
                    _invalidClockRateObservationCount =
                        SaturatingIncrement(_invalidClockRateObservationCount);
                }
            }
        }

        // The last-sample state updates for every accepted sample, whether it began a segment or
        // extended one.
        _hasAudioClockAnchor = true;
        _lastAudioClock = clock;
        _audioClockGeneration = descriptor.Generation;
    }

    /// <summary>
    /// Called on every generation change. It closes the audio clock segment into the completed
    /// totals and drops all anchors and the last first-sample timestamp, so the next packet starts
    /// fresh measurements.
    /// </summary>
    private void ResetClockSegments()
    {
        CompleteAudioClockSegment();
        _hasPacketQpcAnchor = false;
        _hasObserverAnchor = false;
        _hasAudioClockAnchor = false;
        _lastPacketFirstSampleTimestampNs = null;
    }

    /// <summary>
    /// Makes this sample both the segment anchor and the segment's first sample. It also counts
    /// toward the total of accurate samples.
    /// </summary>
    private void BeginAudioClockSegment(in AudioClockTimingObservation clock)
    {
        _audioClockAnchor = clock;
        _accurateAudioClockSampleCount = SaturatingIncrement(_accurateAudioClockSampleCount);
        _currentAudioClockSegmentSampleCount = 1L;
        // A two-sample positive span is the minimum useful rate.
        _currentAudioClockSegmentHasPositiveProgress = false;
    }

    /// <summary>
    /// Adds the open segment to the completed totals and empties it. An already empty segment adds
    /// nothing, so a second call in a row changes no counts.
    /// </summary>
    private void CompleteAudioClockSegment()
    {
        ClassifyCurrentAudioClockSegment(
            ref _completedProgressingAudioClockSegmentCount,
            ref _completedNonProgressingAudioClockSegmentCount);
        _currentAudioClockSegmentSampleCount = 0L;
        _currentAudioClockSegmentHasPositiveProgress = false;
    }

    /// <summary>
    /// A segment with at least two samples and forward movement past its anchor in both position
    /// and QPC is progressing. Any other non-empty segment, such as a lone sample or one stuck at
    /// the anchor, is non-progressing. The results are written through the refs, so Snapshot can
    /// classify into locals and CompleteAudioClockSegment into the fields.
    /// </summary>
    private void ClassifyCurrentAudioClockSegment(
        ref long progressingSegmentCount,
        ref long nonProgressingSegmentCount)
    {
        if (_currentAudioClockSegmentSampleCount == 0L)
        {
            return;
        }
        if (_currentAudioClockSegmentSampleCount >= 2L && _currentAudioClockSegmentHasPositiveProgress)
        {
            progressingSegmentCount = SaturatingIncrement(progressingSegmentCount);
        }
        else
        {
            nonProgressingSegmentCount = SaturatingIncrement(nonProgressingSegmentCount);
        }
    }

    /// <summary>
    /// Rewinds a fragment's first-sample timestamp to packet frame 0 by subtracting the duration of
    /// PacketFrameOffset at the output sample rate. All fragments of one packet whose timestamps
    /// advance with their offset therefore give one value. For example, at 48000 Hz, offset 480
    /// with timestamp 1_010_000_000 ns gives 1_000_000_000 ns.
    /// </summary>
    private long? NormalizePacketFirstSampleTimestamp(AudioPacketTiming descriptor)
    {
        var firstSampleTimestampNs = descriptor.FirstSampleTimestampNs;
        return firstSampleTimestampNs is null
            ? null
            : SaturatingSubtract(
                firstSampleTimestampNs.Value,
                FramesToNanoseconds(descriptor.PacketFrameOffset));
    }

    /// <summary>
    /// PacketSequence is omitted because the caller has already matched it, and FrameCount and
    /// PacketFrameOffset are omitted because they differ per fragment.
    /// </summary>
    private bool HasMatchingPacketMetadata(
        AudioPacketTiming expected,
        long? expectedFirstSampleTimestampNs,
        AudioPacketTiming actual)
    {
        return expected.Generation == actual.Generation &&
            expected.NativePacketFrameCount == actual.NativePacketFrameCount &&
            expected.NativeSampleRate == actual.NativeSampleRate &&
            expected.Status == actual.Status &&
            expected.Authority == actual.Authority &&
            expected.ObserverTimestampNs == actual.ObserverTimestampNs &&
            expected.DevicePositionFrames == actual.DevicePositionFrames &&
            expected.PacketQpcPosition100Ns == actual.PacketQpcPosition100Ns &&
            expected.Flags == actual.Flags &&
            expected.RawFlags == actual.RawFlags &&
            expected.HResult == actual.HResult &&
            expected.FallbackReason == actual.FallbackReason &&
            expected.UncertaintyNs == actual.UncertaintyNs &&
            expected.Clock == actual.Clock &&
            expected.OutputPacketFrameCount == actual.OutputPacketFrameCount &&
            expectedFirstSampleTimestampNs == NormalizePacketFirstSampleTimestamp(actual);
    }

    /// <summary>
    /// Int128 keeps frames × 10^9 from overflowing before the division, which truncates toward
    /// zero. For example, 480 frames at 48000 Hz give 10_000_000 ns, and negative frames give a
    /// negative duration.
    /// </summary>
    private long FramesToNanoseconds(int frames)
    {
        return SaturateToInt64(((Int128)frames * NanosecondsPerSecond) / _outputSampleRate);
    }

    /// <summary>
    /// A negative observer timestamp makes any QPC count as later. Otherwise the QPC is widened to
    /// UInt128 before scaling, so the comparison cannot overflow.
    /// </summary>
    private static bool Qpc100NsIsAfterObserver(ulong packetQpcPosition100Ns, long observerTimestampNs)
    {
        if (observerTimestampNs < 0)
        {
            return true;
        }
        return (UInt128)packetQpcPosition100Ns * (ulong)NanosecondsPerQpc100Ns > (ulong)observerTimestampNs;
    }

    /// <summary>
    /// The signed difference in nanoseconds, computed in Int128 and clamped to the long range.
    /// </summary>
    private static long Qpc100NsMinusObserverNanoseconds(ulong packetQpcPosition100Ns, long observerTimestampNs)
    {
        return SaturateToInt64(
            (Int128)packetQpcPosition100Ns * NanosecondsPerQpc100Ns -
            observerTimestampNs);
    }

    /// <summary>
    /// The difference is taken in Int128, so an earlier current position yields a negative result
    /// instead of wrapping as unsigned subtraction would.
    /// </summary>
    private static long QpcDifferenceToNanoseconds(ulong currentQpcPosition100Ns, ulong previousQpcPosition100Ns)
    {
        return SaturateToInt64(
            ((Int128)currentQpcPosition100Ns - previousQpcPosition100Ns) * NanosecondsPerQpc100Ns);
    }

    /// <summary>
    /// Computes (measured units / expected units − 1) × 10^9, where the expected units are
    /// qpcDeltaNs × frequency / 10^9; the result is the drift in milli-ppm. Returns false for a
    /// non-positive span, a zero frequency, or any intermediate value or result that would
    /// overflow. Division truncates toward zero.
    /// </summary>
    private static bool TryCalculateClockRateMilliPpm(
        ulong positionDelta,
        long qpcDeltaNs,
        ulong frequencyUnitsPerSecond,
        out long milliPpm)
    {
        milliPpm = 0;
        if (qpcDeltaNs <= 0 || frequencyUnitsPerSecond == 0UL)
        {
            return false;
        }
        Int128 numerator = (Int128)positionDelta * NanosecondsPerSecond;
        // Guards the product qpcDeltaNs × frequency before the denominator is formed.
        if ((UInt128)qpcDeltaNs > (UInt128)Int128.MaxValue / frequencyUnitsPerSecond)
        {
            return false;
        }
        Int128 denominator = (Int128)qpcDeltaNs * frequencyUnitsPerSecond;
        Int128 signedRateNumerator = numerator - denominator;
        // Guards the multiplication by 10^9 in the next step.
        if (signedRateNumerator > Int128.MaxValue / NanosecondsPerSecond ||
            signedRateNumerator < Int128.MinValue / NanosecondsPerSecond)
        {
            return false;
        }
        Int128 rateMilliPpm = signedRateNumerator * NanosecondsPerSecond / denominator;
        // Rates too large for a long, such as a huge position jump over a tiny span, are rejected.
        if (rateMilliPpm > long.MaxValue || rateMilliPpm < long.MinValue)
        {
            return false;
        }
        milliPpm = (long)rateMilliPpm;
        return true;
    }

    /// <summary>
    /// Holds the count, minimum, maximum and Int128 total of the observed values. The total is
    /// added with checked arithmetic, so an Int128 overflow throws instead of wrapping.
    /// </summary>
    private struct LongRangeAccumulator
    {
        private Int128 _total;
        private long _count;
        private long _minimum;
        private long _maximum;

        internal void Observe(long value)
        {
            // The first value seeds both bounds, because the zero defaults would otherwise distort
            // them.
            if (_count == 0)
            {
                _minimum = value;
                _maximum = value;
            }
            else
            {
                _minimum = Math.Min(_minimum, value);
                _maximum = Math.Max(_maximum, value);
            }
            _total = checked(_total + value);
            _count = SaturatingIncrement(_count);
        }

        /// <summary>
        /// An empty accumulator reports zeros. The average is the total divided by the count, as a
        /// double.
        /// </summary>
        internal WasapiProductionLongRangeSnapshot Snapshot()
        {
            return new WasapiProductionLongRangeSnapshot(
                Count: _count,
                Minimum: _count == 0 ? 0L : _minimum,
                Average: _count == 0 ? 0d : (double)_total / _count,
                Maximum: _count == 0 ? 0L : _maximum);
        }
    }

    /// <summary>
    /// One counter per fallback reason. Values outside the listed cases, including undefined ones,
    /// go to _unknownReason.
    /// </summary>
    private struct FallbackCountAccumulator
    {
        private long _none;
        private long _providerDoesNotExposePacketTiming;
        private long _mediaTimestampUnavailable;
        private long _hardwareTimestampFlaggedInvalid;
        private long _hardwareTimestampInFuture;
        private long _hardwareTimestampRegressed;
        private long _devicePositionDiscontinuity;
        private long _unknownPacketFlags;
        private long _unexpectedSuccessStatus;
        private long _captureUnavailable;
        private long _ringOverflow;
        private long _consumerFlush;
        private long _rateMatchAuthorityChanged;
        private long _unknownReason;

        internal void Observe(AudioTimingFallbackReason reason)
        {
            switch (reason)
            {
                case AudioTimingFallbackReason.None:
                    _none = SaturatingIncrement(_none);
                    break;
                case AudioTimingFallbackReason.ProviderDoesNotExposePacketTiming:
                    _providerDoesNotExposePacketTiming = SaturatingIncrement(_providerDoesNotExposePacketTiming);
                    break;
                case AudioTimingFallbackReason.MediaTimestampUnavailable:
                    _mediaTimestampUnavailable = SaturatingIncrement(_mediaTimestampUnavailable);
                    break;
                case AudioTimingFallbackReason.HardwareTimestampFlaggedInvalid:
                    _hardwareTimestampFlaggedInvalid = SaturatingIncrement(_hardwareTimestampFlaggedInvalid);
                    break;
                case AudioTimingFallbackReason.HardwareTimestampInFuture:
                    _hardwareTimestampInFuture = SaturatingIncrement(_hardwareTimestampInFuture);
                    break;
                case AudioTimingFallbackReason.HardwareTimestampRegressed:
                    _hardwareTimestampRegressed = SaturatingIncrement(_hardwareTimestampRegressed);
                    break;
                case AudioTimingFallbackReason.DevicePositionDiscontinuity:
                    _devicePositionDiscontinuity = SaturatingIncrement(_devicePositionDiscontinuity);
                    break;
                case AudioTimingFallbackReason.UnknownPacketFlags:
                    _unknownPacketFlags = SaturatingIncrement(_unknownPacketFlags);
                    break;
                case AudioTimingFallbackReason.UnexpectedSuccessStatus:
                    _unexpectedSuccessStatus = SaturatingIncrement(_unexpectedSuccessStatus);
                    break;
                case AudioTimingFallbackReason.CaptureUnavailable:
                    _captureUnavailable = SaturatingIncrement(_captureUnavailable);
                    break;
                case AudioTimingFallbackReason.RingOverflow:
                    _ringOverflow = SaturatingIncrement(_ringOverflow);
                    break;
                case AudioTimingFallbackReason.ConsumerFlush:
                    _consumerFlush = SaturatingIncrement(_consumerFlush);
                    break;
                case AudioTimingFallbackReason.RateMatchAuthorityChanged:
                    _rateMatchAuthorityChanged = SaturatingIncrement(_rateMatchAuthorityChanged);
                    break;
                default:
                    _unknownReason = SaturatingIncrement(_unknownReason);
                    break;
            }
        }

        internal WasapiProductionFallbackCounts Snapshot()
        {
            return new WasapiProductionFallbackCounts(
                None: _none,
                ProviderDoesNotExposePacketTiming: _providerDoesNotExposePacketTiming,
                MediaTimestampUnavailable: _mediaTimestampUnavailable,
                HardwareTimestampFlaggedInvalid: _hardwareTimestampFlaggedInvalid,
                HardwareTimestampInFuture: _hardwareTimestampInFuture,
                HardwareTimestampRegressed: _hardwareTimestampRegressed,
                DevicePositionDiscontinuity: _devicePositionDiscontinuity,
                UnknownPacketFlags: _unknownPacketFlags,
                UnexpectedSuccessStatus: _unexpectedSuccessStatus,
                CaptureUnavailable: _captureUnavailable,
                RingOverflow: _ringOverflow,
                ConsumerFlush: _consumerFlush,
                RateMatchAuthorityChanged: _rateMatchAuthorityChanged,
                UnknownReason: _unknownReason);
        }
    }

    /// <summary>
    /// Stops at long.MaxValue, so counters never wrap negative.
    /// </summary>
    private static long SaturatingIncrement(long value) => value == long.MaxValue ? value : value + 1L;

    /// <summary>
    /// Adds in Int128 and then clamps the sum to the long range.
    /// </summary>
    private static long SaturatingAdd(long left, long right) =>
        SaturateToInt64((Int128)left + right);

    /// <summary>
    /// Widening to long avoids overflow, and results outside the int range are clamped; for
    /// example, int.MaxValue + 1 stays int.MaxValue.
    /// </summary>
    private static int SaturatingAddInt32(int left, int right)
    {
        var value = (long)left + right;
        return value > int.MaxValue
            ? int.MaxValue
            : value < int.MinValue
                ? int.MinValue
                : (int)value;
    }

    private static long SaturatingSubtract(long left, long right) =>
        SaturateToInt64((Int128)left - right);

    /// <summary>
    /// Clamps an Int128 to the long range. The saturating add and subtract and the nanosecond
    /// conversions all rely on this.
    /// </summary>
    private static long SaturateToInt64(Int128 value)
    {
        if (value > long.MaxValue)
        {
            return long.MaxValue;
        }
        return value < long.MinValue ? long.MinValue : (long)value;
    }
}
