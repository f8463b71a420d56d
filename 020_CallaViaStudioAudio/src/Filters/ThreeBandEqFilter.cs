/*
 * Splits each interleaved channel into three bands using two four-stage low-pass cascades, scales
 * each band by a gain that ramps toward its decibel setting, and sums the bands. The gain setters
 * publish linear values with volatile writes, and Process reads them once per buffer. Coefficients
 * are recomputed only when the sample rate changes. At unity gains the sum reduces exactly to the
 * input delayed by three samples, because low + mid + high equals the third delay slot.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// A three-band EQ: two four-stage low-pass branches at 800 Hz and 5 kHz split each channel
/// into low, mid and high bands, which are scaled by their own gains and summed.
/// </summary>
public sealed class ThreeBandEqFilter : AudioFilterBase
{
    private const float LowFreq = 800.0f;
    private const float HighFreq = 5000.0f;
    private const int MaxChannels = 8;
    /// <summary>
    /// A tiny constant added to the first stage of each cascade on every sample.
    /// </summary>
    private const float EqEpsilon = 2.3283064E-10f;

    private float _lowGainDb;
    private float _midGainDb;
    private float _highGainDb;
    private float _lowGainLinear = 1;
    private float _midGainLinear = 1;
    private float _highGainLinear = 1;
    private ParameterRamp _lowGain;
    private ParameterRamp _midGain;
    private ParameterRamp _highGain;

    private float _lf;
    private float _hf;
    private int _cachedSampleRate;
    private readonly ChannelState[] _channels = new ChannelState[MaxChannels];

    public override string Kind => "basic_eq";

    public override string DisplayName => "3-Band EQ";

    /// <summary>Low band gain in decibels.</summary>
    public float LowGainDb
    {
        get => _lowGainDb;
        set
        {
            if (!SetField(ref _lowGainDb, value))
                return;
            // SetField returning false means the value didn't change, so the linear gain isn't
            // rewritten; for example, 6 dB stores about 1.995.
            Volatile.Write(ref _lowGainLinear, DbToLinear(value));
        }
    }

    /// <summary>Mid band gain in decibels.</summary>
    public float MidGainDb
    {
        get => _midGainDb;
        set
        {
            if (!SetField(ref _midGainDb, value))
                return;
            Volatile.Write(ref _midGainLinear, DbToLinear(value));
        }
    }

    /// <summary>High band gain in decibels.</summary>
    public float HighGainDb
    {
        get => _highGainDb;
        set
        {
            if (!SetField(ref _highGainDb, value))
                return;
            Volatile.Write(ref _highGainLinear, DbToLinear(value));
        }
    }

    public override void Process(Span<float> samples, int sampleRate, int channels)
    {
        if (samples.Length == 0 || channels <= 0)
            return;

        // with more than eight channels the extra ones play back unfiltered
        var activeChannels = channels > MaxChannels ? MaxChannels : channels;

        // A rate that differs from the cached one, such as the first nonzero rate, recomputes both
        // coefficients before the buffer is filtered.
        if (sampleRate != Volatile.Read(ref _cachedSampleRate))
        {
            Volatile.Write(ref _cachedSampleRate, sampleRate);
            RecalculateCoefficients();
        }

        var lf = Volatile.Read(ref _lf);
        var hf = Volatile.Read(ref _hf);
        var frames = ParameterRamp.FramesFor(sampleRate);
        _lowGain.Follow(Volatile.Read(ref _lowGainLinear), frames);
        _midGain.Follow(Volatile.Read(ref _midGainLinear), frames);
        _highGain.Follow(Volatile.Read(ref _highGainLinear), frames);
        // When all three ramps are steady, their targets are used for the whole buffer; otherwise
        // each ramp advances once per frame, so every channel in a frame shares the same gains.
        var rampSteady = _lowGain.IsSteady && _midGain.IsSteady && _highGain.IsSteady;
        float lowGainNow = _lowGain.Target, midGainNow = _midGain.Target, highGainNow = _highGain.Target;
        // Integer division drops a trailing partial frame, and those samples are left unfiltered.
        var frameCount = samples.Length / channels;
        for (var f = 0; f < frameCount; f++)
        {
            if (!rampSteady)
            {
                lowGainNow = _lowGain.Next();
                midGainNow = _midGain.Next();
                highGainNow = _highGain.Next();
            }
            var frame = f * channels;
            for (var ch = 0; ch < activeChannels; ch++)
            {
                ref var ctx = ref _channels[ch];
                var i = frame + ch;
                var sample = samples[i];

                // low branch: four cascaded stages at 800 Hz
                ctx.LfDelay0 += lf * (sample - ctx.LfDelay0) + EqEpsilon;
                ctx.LfDelay1 += lf * (ctx.LfDelay0 - ctx.LfDelay1);
                ctx.LfDelay2 += lf * (ctx.LfDelay1 - ctx.LfDelay2);
                ctx.LfDelay3 += lf * (ctx.LfDelay2 - ctx.LfDelay3);
                var low = ctx.LfDelay3;

                // high branch: four cascaded stages at 5 kHz
                ctx.HfDelay0 += hf * (sample - ctx.HfDelay0) + EqEpsilon;
                ctx.HfDelay1 += hf * (ctx.HfDelay0 - ctx.HfDelay1);
                ctx.HfDelay2 += hf * (ctx.HfDelay1 - ctx.HfDelay2);
                ctx.HfDelay3 += hf * (ctx.HfDelay2 - ctx.HfDelay3);

                // Subtracting the 5 kHz low-pass output from the input three samples back leaves
                // the content above that cutoff.
                var high = ctx.SampleDelay3 - ctx.HfDelay3;

                // mid band: what remains of the delayed sample after the low and high bands
                var mid = ctx.SampleDelay3 - (high + low);

                low *= lowGainNow;
                mid *= midGainNow;
                high *= highGainNow;

                // sample delay line
                ctx.SampleDelay3 = ctx.SampleDelay2;
                // The shift happens after the bands are computed, so during that computation
                // SampleDelay3 holds the input from three frames earlier.
                ctx.SampleDelay2 = ctx.SampleDelay1;
                ctx.SampleDelay1 = sample;

                samples[i] = low + mid + high;
            }
        }
    }

    public override void Reset()
    {
        // Clears the filter history for all eight channel slots; the gains and their ramps are
        // unchanged.
        for (var i = 0; i < MaxChannels; i++)
            _channels[i] = default;
    }

    private void RecalculateCoefficients()
    {
        // A cached rate of zero or less falls back to 48 kHz.
        var sr = _cachedSampleRate > 0 ? _cachedSampleRate : 48000;
        // 2 x sin(π x frequency / sampleRate)
        Volatile.Write(ref _lf, 2f * MathF.Sin(LowFreq * MathF.PI / sr));
        // At 48 kHz this gives about 0.1047 for 800 Hz and 0.6428 for 5 kHz; each stage moves that
        // fraction of the way toward its input on every sample.
        Volatile.Write(ref _hf, 2f * MathF.Sin(HighFreq * MathF.PI / sr));
    }

    /// <summary>
    /// Standard amplitude conversion: 0 dB gives 1, and -6 dB gives about 0.501.
    /// </summary>
    private static float DbToLinear(float db) => (float)Math.Pow(10.0, db / 20.0);

    /// <summary>Per-channel state: eight stage delays and three sample-delay slots.</summary>
    private struct ChannelState
    {
        public float LfDelay0, LfDelay1, LfDelay2, LfDelay3;
        public float HfDelay0, HfDelay1, HfDelay2, HfDelay3;
        public float SampleDelay1, SampleDelay2, SampleDelay3;
    }
}
