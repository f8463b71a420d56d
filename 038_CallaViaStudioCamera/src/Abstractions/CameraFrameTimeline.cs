/*
 * Converts per-frame device timestamps into host QPC ticks, and falls back to arrival time when a
 * sample cannot be mapped. Every observation runs under one lock. A sample is checked against the
 * previous one and against a rate anchor, and a discontinuity starts a new epoch. The
 * source-to-host offset is the smallest arrival-minus-source value seen in one-second windows,
 * combined with the previous window's value while that window is under two seconds old. Hardware
 * samples instead use the midpoint of a QPC bracket.
 */
namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>Maps device timestamps to the host QPC clock with a rolling minimum offset. Failed observations fail closed.</summary>
public sealed class CameraFrameTimeline
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Shared by all instances, so each restart in the process gets its own epoch number.
    /// </summary>
    private static long s_nextEpoch;
    private readonly long _frequency;
    private long _epoch;
    private bool _hasSample;
    private long _lastSource;
    private long _lastArrival;
    /// <summary>
    /// Smallest arrival-minus-source offset in the current window, in QPC ticks; the least-delayed
    /// frame gives the tightest mapping.
    /// </summary>
    private Int128 _minimumOffset;
    private Int128 _previousMinimumOffset;
    private bool _hasPreviousOffset;
    private long _offsetWindowStart;
    private long _previousOffsetWindowStart;
    /// <summary>
    /// Twice the residual from the last passing rate check.
    /// </summary>
    private long _rateUncertaintyNs;
    private bool _rateQualified;
    private long _rateSourceStart;
    private long _rateArrivalStart;

    /// <summary>Creates a new source epoch using the host QPC frequency.</summary>
    public CameraFrameTimeline()
        : this(System.Diagnostics.Stopwatch.Frequency)
    {
    }

    internal static long NanosecondsFrom100Ns(long nativeTimestamp)
    {
        // A value of 5 gives 500 ns; negative input or a result above long.MaxValue returns -1.
        Int128 ns = (Int128)nativeTimestamp * 100;
        return ns >= 0 && ns <= long.MaxValue ? (long)ns : -1;
    }

    internal CameraFrameTimeline(long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        _frequency = frequency;
        Restart();
    }

    /// <summary>Creates a new epoch after a stream or clock discontinuity.</summary>
    public void Restart()
    {
        lock (_gate) RestartUnderLock();
    }

    private void RestartUnderLock()
    {
        // Offset and rate anchors are not cleared here; they are reseeded by the next sample
        // because _hasSample becomes false.
        _epoch = Interlocked.Increment(ref s_nextEpoch);
        _hasSample = false;
        _lastSource = 0;
        _lastArrival = 0;
        _rateQualified = false;
        _hasPreviousOffset = false;
        _rateUncertaintyNs = 0;
    }

    /// <summary>Observes an arrival-ordered source/QPC sample.</summary>
    public CameraFrameTiming ObserveSample(long sourceNs, long arrivalQpc, CameraClockKind kind)
    {
        if (kind is not (CameraClockKind.Monotonic or CameraClockKind.MediaFoundation or CameraClockKind.DeckLinkStream))
            throw new ArgumentOutOfRangeException(nameof(kind));

        lock (_gate)
        {
            if (arrivalQpc <= 0 || sourceNs < 0)
                return CameraFrameTiming.ArrivalOnly(sourceNs, arrivalQpc, _epoch);

            // At 10 MHz, a sourceNs of 1_000_000_000 gives a sourceQpc of 10_000_000.
            Int128 sourceQpc = ((Int128)sourceNs * _frequency) / 1_000_000_000;
            Int128 offset = (Int128)arrivalQpc - sourceQpc;

            if (_hasSample)
            {
                Int128 sourceDelta = (Int128)sourceNs - _lastSource;
                Int128 arrivalDeltaNs = ((Int128)arrivalQpc - _lastArrival) * 1_000_000_000 / _frequency;
                // Restarts if the source clock does not advance, arrival goes backward, or the two
                // clocks' deltas differ by more than one second.
                if (sourceDelta <= 0 || arrivalDeltaNs < 0 || Int128.Abs(sourceDelta - arrivalDeltaNs) > 1_000_000_000)
                    RestartUnderLock();
            }

            // Checked again because the restart above clears _hasSample.
            if (_hasSample)
            {
                Int128 rateDurationNs = ((Int128)arrivalQpc - _rateArrivalStart) * 1_000_000_000 / _frequency;
                if (rateDurationNs >= 1_000_000_000)
                {
                    Int128 residual = Int128.Abs((Int128)sourceNs - _rateSourceStart - rateDurationNs);
                    // The tolerance is 5% of the span, so 1.2 s allows a 60 ms residual; a span
                    // over 2 s without a check restarts instead.
                    if (rateDurationNs > 2_000_000_000 || residual > rateDurationNs / 20)
                    {
                        RestartUnderLock();
                    }
                    else
                    {
                        // The anchor moves forward, so each check measures only the most recent
                        // span of one to two seconds.
                        _rateQualified = true;
                        _rateSourceStart = sourceNs;
                        _rateArrivalStart = arrivalQpc;
                        _rateUncertaintyNs = (long)(residual * 2);
                    }
                }
            }

            if (!_hasSample)
            {
                _rateSourceStart = sourceNs;
                _rateArrivalStart = arrivalQpc;
                _offsetWindowStart = arrivalQpc;
                _minimumOffset = offset;
            }
            else
            {
                Int128 offsetWindowDuration = (Int128)arrivalQpc - _offsetWindowStart;
                // _frequency ticks equal one second, so the window rolls over once a second.
                if (offsetWindowDuration >= _frequency)
                {
                    // The finished window is kept for blending only if it lasted under two
                    // seconds.
                    _hasPreviousOffset = offsetWindowDuration < (Int128)_frequency * 2;
                    _previousMinimumOffset = _minimumOffset;
                    _previousOffsetWindowStart = _offsetWindowStart;
                    _minimumOffset = offset;
                    _offsetWindowStart = arrivalQpc;
                }
                else if (offset < _minimumOffset)
                {
                    _minimumOffset = offset;
                }
            }
            _hasSample = true;
            _lastSource = sourceNs;
            _lastArrival = arrivalQpc;
            // The previous window expires two seconds after its own start.
            if (_hasPreviousOffset && (Int128)arrivalQpc - _previousOffsetWindowStart >= (Int128)_frequency * 2)
                _hasPreviousOffset = false;

            Int128 selectedOffset = _hasPreviousOffset
                ? Int128.Min(_minimumOffset, _previousMinimumOffset)
                : _minimumOffset;
            Int128 hostQpc = sourceQpc + selectedOffset;
            // A mapped time later than the actual arrival is impossible, so it falls back to
            // arrival time.
            if (hostQpc <= 0 || hostQpc > arrivalQpc || hostQpc > long.MaxValue)
                return CameraFrameTiming.ArrivalOnly(sourceNs, arrivalQpc, _epoch);

            // Until the first rate check passes, the host time is the arrival time, with zero
            // uncertainty.
            if (!_rateQualified)
                return new CameraFrameTiming(sourceNs, sourceNs, arrivalQpc, arrivalQpc, 0, kind, CameraTimestampConfidence.ArrivalOnly, _epoch, 0);

            return new CameraFrameTiming(sourceNs, sourceNs, (long)hostQpc, arrivalQpc, 0, kind, CameraTimestampConfidence.RelativeCalibrated, _epoch, _rateUncertaintyNs);
        }
    }

    /// <summary>Observes DeckLink hardware time by midpoint and reports the bracket width.</summary>
    public CameraFrameTiming ObserveHardware(
        long streamNs,
        long hardwareFrameNs,
        long hardwareNowNs,
        long beforeQpc,
        long afterQpc,
        long arrivalQpc)
    {
        lock (_gate)
        {
            if (beforeQpc <= 0 || afterQpc < beforeQpc || arrivalQpc <= 0)
                return CameraFrameTiming.ArrivalOnly(streamNs, arrivalQpc, _epoch);

            Int128 width = (Int128)afterQpc - beforeQpc;
            // Uses the QPC midpoint of the bracket as the host time at which the hardware clock
            // was read.
            Int128 hostNow = (Int128)beforeQpc + width / 2;
            Int128 hostQpc = hostNow + ((Int128)hardwareFrameNs - hardwareNowNs) * _frequency / 1_000_000_000;
            // Half the bracket width in ns; at 10 MHz, a 20-tick bracket gives 1000 ns.
            Int128 uncertaintyNs = width * 1_000_000_000 / _frequency / 2;
            if (hostQpc <= 0 || hostQpc > arrivalQpc + width / 2 || hostQpc > long.MaxValue || uncertaintyNs > long.MaxValue)
                return CameraFrameTiming.ArrivalOnly(streamNs, arrivalQpc, _epoch);
            // Only ordering is checked here; the offset and rate state used by ObserveSample is
            // left as it is.
            if (_hasSample && (streamNs < _lastSource || arrivalQpc < _lastArrival))
                RestartUnderLock();

            _hasSample = true;
            _lastSource = streamNs;
            _lastArrival = arrivalQpc;
            return new CameraFrameTiming(
                streamNs,
                hardwareFrameNs,
                (long)Int128.Min(hostQpc, arrivalQpc),
                arrivalQpc,
                0,
                CameraClockKind.DeckLinkHardware,
                CameraTimestampConfidence.HardwareCorrelated,
                _epoch,
                (long)uncertaintyNs);
        }
    }

    /// <summary>Observes an arrival without a device timestamp. Arrival order is not reordered.</summary>
    public CameraFrameTiming ObserveArrival(long streamNs, long arrivalQpc)
    {
        lock (_gate)
        {
            // The lock gives a consistent read of _epoch while Restart runs on another thread.
            return CameraFrameTiming.ArrivalOnly(streamNs, arrivalQpc, _epoch);
        }
    }
}
