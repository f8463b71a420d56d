using System.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Constant-latency true-peak limiter over the measured program signal, so the emitted wire meets
/// the same -1 dBTP bound the meter reports against. Two things keep that bound honest: the gain
/// lands 5 ms ahead of the audio it protects, and the wire is sampled once per phase of the 192 kHz
/// grid rather than once per output sample. Sampling only at the grid points would leave overshoot
/// between them undetected.
/// </summary>
internal sealed class ProgramLimiter
{
    internal const double CeilingDbtp = -1;
    internal const double ReleaseSeconds = 0.06;
    internal const double LatencySeconds = 0.005;

    private const int InterpolatorTaps = 49;

    private const double UnitySnap = 0.00001;

    private readonly int _channels;
    private readonly double _ceiling;
    private readonly TruePeakInterpolator? _interpolator;
    private readonly int _holdFrames;
    private readonly double _releaseCoefficient;

    // The delay line holds the audio back by the latency, so the gain lands ahead of it.
    private readonly float[] _delayLine;

    // Both monotonic arrays are preallocated to the hold length: at most one candidate enters per
    // frame and every candidate leaves within the hold that produced it. A Queue allocating per
    // enqueue would put GC pauses on the mixer thread.
    private readonly long[] _minPositions;
    private readonly double[] _minGains;
    private readonly double[] _box;
    private int _delayIndex;
    private int _minHead;
    private int _minCount;

    // The box sum is kept current incrementally and recomputed from the ring once per hold, so
    // rounding drift in the running sum stays bounded at any hold length.
    private int _boxIndex;
    private double _boxSum;
    private int _boxBelowUnity;
    private int _framesSinceBoxRefresh;
    private double _previousIntervalPeak;
    private long _position;
    private double _released = 1;

    internal ProgramLimiter(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _channels = channels;
        // -1 dBTP is about 0.891 linear full scale.
        _ceiling = Math.Pow(10, CeilingDbtp / 20);
        // Below 96 kHz the interpolator uses 4 phases and below 192 kHz 2, so the wire is checked
        // on the 192 kHz grid; at 192 kHz and above samples are measured directly.
        if (sampleRate < 96000)
        {
            _interpolator = new TruePeakInterpolator(InterpolatorTaps, 4, channels);
        }
        else if (sampleRate < 192000)
        {
            _interpolator = new TruePeakInterpolator(InterpolatorTaps, 2, channels);
        }

        var centerFrames = _interpolator?.CenterFrames ?? 0;
        LatencyFrames = (int)Math.Round(LatencySeconds * sampleRate);
        // The hold spans the lookahead left after the interpolator's group delay; at 48 kHz the
        // latency is 240 frames, so the hold is 241 minus the center frames.
        _holdFrames = LatencyFrames - centerFrames + 1;
        if (_holdFrames < 2)
        {
            // The latency has not cleared the interpolator's group delay.
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate,
                "The latency does not cover the interpolator.");
        }

        LatencyNs = LatencyNsAt(sampleRate);
        // One-pole release: after 0.06 s the remaining reduction has decayed to about 37%.
        _releaseCoefficient = Math.Exp(-1.0 / (sampleRate * ReleaseSeconds));
        _delayLine = new float[LatencyFrames * channels];
        _minPositions = new long[_holdFrames];
        _minGains = new double[_holdFrames];
        _box = new double[_holdFrames];
        ResetState();
    }

    internal int LatencyFrames { get; }
    internal long LatencyNs { get; }

    internal bool Enabled { get; set; } = true;

    internal long OverloadFrames { get; private set; }

    internal long LimitedFrames { get; private set; }

    internal double LastWindowMinimumGain { get; private set; } = 1;

    internal void Process(Span<float> interleaved)
    {
        if (interleaved.Length % _channels != 0)
        {
            throw new ArgumentException("The window must contain whole frames.", nameof(interleaved));
        }

        var frames = interleaved.Length / _channels;
        // Reset before the empty-window return, so an empty window reports unity rather than the
        // previous window's minimum.
        LastWindowMinimumGain = 1;
        if (frames == 0)
        {
            return;
        }

        // An interval's peak bounds every wire sample generated from it, including the
        // reconstructed ones between positions, so any interval below the ceiling needs neither
        // the interpolator nor the per-sample comparisons behind it. The envelope and the ring
        // keep advancing for it, because the next interval is reconstructed from both.
        var interpolate = false;
        if (_interpolator is not null)
        {
            var windowPeak = _interpolator.HistoryPeak();
            foreach (var sample in interleaved)
            {
                windowPeak = Math.Max(windowPeak, Math.Abs(sample));
            }

            // A window whose peak, scaled by the largest reconstruction gain any phase can
            // produce, stays under the ceiling cannot overshoot between samples.
            interpolate = windowPeak * _interpolator.PhaseGainBound > _ceiling;
        }

        var windowMinimum = 1.0;
        for (var frame = 0; frame < frames; frame++)
        {
            var current = interleaved.Slice(frame * _channels, _channels);
            double intervalPeak;
            if (_interpolator is null)
            {
                // Without an interpolator the interval peak is just the frame's largest absolute
                // sample.
                intervalPeak = 0;
                foreach (var sample in current)
                {
                    intervalPeak = Math.Max(intervalPeak, Math.Abs(sample));
                }
            }
            else if (interpolate)
            {
                intervalPeak = _interpolator.ProcessFrame(current);
            }
            else
            {
                _interpolator.SkipFrame(current);
                // A skipped frame still enters the interpolator history, and its peak counts as
                // zero because the window was shown to be under the ceiling.
                intervalPeak = 0;
            }

            var gain = Advance(intervalPeak);
            windowMinimum = Math.Min(windowMinimum, gain);
            // Read the old slot before overwriting it: the frame leaving the delay line is the one
            // this gain was computed for.
            var delaySlot = _delayIndex * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                var incoming = current[channel];
                var delayed = _delayLine[delaySlot + channel];
                _delayLine[delaySlot + channel] = incoming;
                // Unity passes the delayed sample through unchanged, avoiding a double round trip.
                current[channel] = gain == 1 ? delayed : (float)(delayed * gain);
            }

            _delayIndex++;
            if (_delayIndex == LatencyFrames)
            {
                _delayIndex = 0;
            }
        }

        LastWindowMinimumGain = windowMinimum;
    }

    internal void Reset()
    {
        _interpolator?.Reset();
        ResetState();
    }

    internal static double GainToDecibels(double gain)
        => gain >= 1 ? 0 : 20 * Math.Log10(Math.Max(gain, 1e-12));

    internal static long LatencyNsAt(int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Uses the rounded frame count, so the nanosecond latency matches the frames actually
        // delayed, not the raw 5 ms.
        return (long)(Math.Round(LatencySeconds * sampleRate) * 1_000_000_000 / sampleRate);
    }

    private double Advance(double intervalPeak)
    {
        // The interval also bounds the wire between its bracketing positions, so it stays
        // outstanding until the next interval has been measured.
        var widest = Math.Max(_previousIntervalPeak, intervalPeak);
        _previousIntervalPeak = intervalPeak;
        var target = 1.0;
        if (widest > _ceiling)
        {
            // Counted whether or not the limiter is enabled; disabled, the target stays at unity.
            OverloadFrames++;
            if (Enabled)
            {
                target = _ceiling / widest;
            }
        }

        // Drop candidates whose hold has expired, from the front of the monotonic deque.
        while (_minCount > 0 && _minPositions[_minHead] <= _position - _holdFrames)
        {
            _minHead = (_minHead + 1) % _holdFrames;
            _minCount--;
        }

        // Drop back candidates no lower than the new target; they can never again be the minimum,
        // so the deque stays ascending in gain from head to back.
        while (_minCount > 0 && _minGains[BackIndex()] >= target)
        {
            _minCount--;
        }

        var candidateIndex = (_minHead + _minCount) % _holdFrames;
        _minPositions[candidateIndex] = _position;
        _minGains[candidateIndex] = target;
        _minCount++;
        // The head is the lowest target within the hold.
        var hold = _minGains[_minHead];
        _position++;

        // Attack is the deque minimum over the hold; release recovers from the gain the attack
        // left behind and never crosses unity.
        _released = hold < _released ? hold : hold + ((_released - hold) * _releaseCoefficient);
        // Snap to unity once the release gets within 0.00001 with nothing held, so the box filter
        // can go back to returning exactly 1.
        if (hold >= 1 && _released > 0.99999)
        {
            _released = 1;
        }

        // The applied gain is the box-filtered average of the released gain over the hold.
        var evictedGain = _box[_boxIndex];
        // Counts ring entries below unity so the fast unity path can be decided without a sum that
        // might carry rounding.
        if (evictedGain < 1)
        {
            _boxBelowUnity--;
        }

        _box[_boxIndex] = _released;
        if (_released < 1)
        {
            _boxBelowUnity++;
        }

        _boxSum += _released - evictedGain;
        _boxIndex++;
        if (_boxIndex == _holdFrames)
        {
            _boxIndex = 0;
        }

        if (++_framesSinceBoxRefresh == _holdFrames)
        {
            var sum = 0.0;
            foreach (var gain in _box)
            {
                sum += gain;
            }

            _boxSum = sum;
            _framesSinceBoxRefresh = 0;
        }

        if (_boxBelowUnity == 0)
        {
            return 1;
        }

        LimitedFrames++;
        // Clamped because running-sum drift could put the average slightly above unity.
        return Math.Min(_boxSum / _holdFrames, 1);
    }

    private int BackIndex() => (_minHead + _minCount - 1) % _holdFrames;

    private void ResetState()
    {
        Array.Clear(_delayLine);
        _delayIndex = 0;
        _minHead = 0;
        _minCount = 0;
        Array.Fill(_box, 1);
        _boxIndex = 0;
        // The ring holds hold-frames entries of 1, so a matching sum keeps the first average
        // exact.
        _boxSum = _holdFrames;
        _boxBelowUnity = 0;
        _framesSinceBoxRefresh = 0;
        _released = 1;
        _previousIntervalPeak = 0;
        _position = 0;
        LastWindowMinimumGain = 1;
    }
}
