using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// True-peak estimation with libebur128-style numerics: a Hann-windowed
/// sinc interpolator oversamples each channel by 2 or 4, and the peak is the
/// largest absolute interpolated value over all phases. A mirrored
/// per-channel ring as long as the filter's delay line feeds the taps
/// without wrap-around checks.
/// </summary>
internal sealed class TruePeakInterpolator
{
    private const double AlmostZero = 1.0e-06;

    private readonly int _channels;
    private readonly int _delay;
    private readonly int _vectorsPerTap;
    private readonly Vector128<double>[] _coefficients;
    private readonly float[] _history;
    private int _historyIndex;

    /// <summary>
    /// Builds the interpolator from an odd-length prototype of
    /// <paramref name="taps"/> taps whose centre falls on an input sample,
    /// oversampling by <paramref name="factor"/> (2 or 4) over
    /// <paramref name="channels"/> interleaved channels.
    /// </summary>
    internal TruePeakInterpolator(int taps, int factor, int channels)
    {
        // Only factors 2 and 4 are accepted because each phase pair fills one Vector128 of
        // doubles.
        if (factor is not (2 or 4))
            throw new ArgumentOutOfRangeException(nameof(factor), factor,
                "libebur128 oversamples by 2 or 4.");
        // Requires odd taps with the half-length a multiple of factor; for example taps 49, factor
        // 4 gives half-length 24, centre 6 frames, delay 13.
        if (taps < 1 || taps % 2 == 0 || ((taps - 1) / 2) % factor != 0)
            throw new ArgumentOutOfRangeException(nameof(taps), taps,
                "The sinc centre must fall on an input sample.");
        _channels = channels;
        Factor = factor;
        CenterFrames = ((taps - 1) / 2) / factor; // the sinc centre, in input frames
        _delay = (taps + factor - 1) / factor;    // input frames spanned by the prototype

        _vectorsPerTap = factor / 2;

        // Tap (n, ph) is stored at n*factor + ph, so the phase stride is the factor.
        var table = new double[_delay * factor];
        for (var tap = 0; tap < taps; tap++)
        {
            var i = tap - (taps - 1) / 2.0;
            var sinc = 1.0;
            if (Math.Abs(i) > AlmostZero)
                sinc = Math.Sin(i * Math.PI / factor) / (i * Math.PI / factor);
            // Hann window over the whole prototype.
            sinc *= 0.5 * (1.0 - Math.Cos((2 * Math.PI * tap) / (taps - 1)));
            // Near-zero coefficients stay zero in the table rather than holding tiny values.
            if (Math.Abs(sinc) > AlmostZero)
                table[((tap / factor) * factor) + (tap % factor)] = sinc;
        }

        _coefficients = new Vector128<double>[_delay * _vectorsPerTap];
        for (var n = 0; n < _delay; n++)
        {
            for (var vector = 0; vector < _vectorsPerTap; vector++)
            {
                _coefficients[(n * _vectorsPerTap) + vector] = Vector128.Create(
                    table[(n * factor) + (2 * vector)],
                    table[(n * factor) + (2 * vector) + 1]);
            }
        }

        // Largest interpolation gain of one phase is the l1 norm of its
        // coefficients over the _delay taps, maximised over phases.
        var phaseGainBound = 0.0;
        for (var ph = 0; ph < factor; ph++)
        {
            var gainL1 = 0.0;
            for (var n = 0; n < _delay; n++) gainL1 += Math.Abs(table[(n * factor) + ph]);
            phaseGainBound = Math.Max(phaseGainBound, gainL1);
        }
        PhaseGainBound = phaseGainBound;
        // Each channel holds two copies of its delay line, so any window of _delay samples is
        // contiguous.
        _history = new float[(channels * 2) * _delay];
    }

    internal int Factor { get; }

    internal int CenterFrames { get; }

    /// <summary>
    /// The largest l1 norm of one phase's coefficients, which bounds the
    /// interpolation gain.
    /// </summary>
    internal double PhaseGainBound { get; }

    internal void Reset()
    {
        Array.Clear(_history);
        _historyIndex = 0;
    }

    /// <summary>
    /// Feeds interleaved frames and raises each channel's running true
    /// peak in <paramref name="peaks"/>.
    /// </summary>
    internal void Process(ReadOnlySpan<float> interleaved, double[] peaks)
    {
        var frames = interleaved.Length / _channels;
        for (var frame = 0; frame < frames; frame++)
        {
            Push(interleaved.Slice(frame * _channels, _channels));
            for (var channel = 0; channel < _channels; channel++)
                peaks[channel] = Math.Max(peaks[channel], ChannelPeak(channel));
            Advance();
        }
    }

    /// <summary>
    /// Feeds one frame and returns its true peak over all channels.
    /// </summary>
    internal double ProcessFrame(ReadOnlySpan<float> frame)
    {
        Push(frame);
        var peak = 0.0;
        for (var channel = 0; channel < _channels; channel++)
            peak = Math.Max(peak, ChannelPeak(channel));
        Advance();
        return peak;
    }

    /// <summary>
    /// Feeds one frame into the ring without evaluating the interpolator,
    /// so later frames still see it in their delay line.
    /// </summary>
    internal void SkipFrame(ReadOnlySpan<float> frame)
    {
        Push(frame);
        Advance();
    }

    /// <summary>
    /// The largest absolute raw sample currently held in the ring, over all
    /// channels.
    /// </summary>
    internal float HistoryPeak()
    {
        var peak = 0.0f;
        var stride = 2 * _delay;
        for (var channel = 0; channel < _channels; channel++)
        {
            var channelOffset = (channel * stride) + _historyIndex;
            // Reads one copy of the mirrored ring starting at the current index, covering each
            // held sample once.
            foreach (var sample in _history.AsSpan(channelOffset, _delay))
                peak = MathF.Max(peak, MathF.Abs(sample));
        }
        return peak;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Push(ReadOnlySpan<float> frame)
    {
        var stride = 2 * _delay;
        for (var channel = 0; channel < _channels; channel++)
        {
            var sample = frame[channel];
            var offset = channel * stride;
            _history[offset + _historyIndex] = sample;
            // Writing both halves keeps the mirror intact, letting ChannelPeak read backwards from
            // end without wrapping.
            _history[offset + _historyIndex + _delay] = sample;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Advance()
    {
        if (++_historyIndex == _delay) _historyIndex = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private double ChannelPeak(int channel)
    {
        var stride = 2 * _delay;
        // end indexes the newest sample in the second copy; end - n walks back through the last
        // _delay frames.
        var end = _historyIndex + _delay;
        var coefficients = _coefficients.AsSpan();
        var region = _history.AsSpan(channel * stride, stride);
        var peak = 0.0;
        // Factor 4 needs two vectors of phases per tap; factor 2 fits in one.
        if (_vectorsPerTap == 2)
        {
            var sumA = Vector128<double>.Zero;
            var sumB = Vector128<double>.Zero;
            for (var n = 0; n < _delay; n++)
            {
                var sample = Vector128.Create((double)region[end - n]);
                sumA += sample * coefficients[(2 * n) + 0];
                sumB += sample * coefficients[(2 * n) + 1];
            }
            peak = MaxPeak(peak, sumA);
            peak = MaxPeak(peak, sumB);
        }
        else
        {
            var sum = Vector128<double>.Zero;
            for (var n = 0; n < _delay; n++)
                sum += Vector128.Create((double)region[end - n]) * coefficients[n];
            peak = MaxPeak(peak, sum);
        }
        return peak;
    }

    private static double MaxPeak(double peak, Vector128<double> phases)
    {
        // Phase sums are rounded to float before the absolute value, matching single-precision
        // peak numerics.
        var a = Math.Abs((float)phases.GetElement(0));
        var b = Math.Abs((float)phases.GetElement(1));
        return Math.Max(peak, Math.Max(a, b));
    }
}
