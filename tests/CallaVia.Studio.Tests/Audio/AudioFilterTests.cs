/*
 * Sends synthetic signals through each audio filter and checks the level that comes out. It covers
 * gain, the noise gate, the compressor and the three-band EQ. It also checks the crossfade that
 * FilterChainAudioProvider applies when a filter is turned off. Signals are one second long at 48
 * kHz, and levels are read with Peak, usually over the second half only, so attack and settling
 * time are left out of the check.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Filters;
using Xunit;

namespace CallaVia.Studio.Tests.Audio;

public sealed class AudioFilterTests
{
    private const int Rate = 48000;

    [Fact]
    public void Gain_ScalesBySetDecibels()
    {
        var samples = Constant(0.5f, 960);
        // -6.0206 dB is a factor of 0.5, because 20·log10(0.5) ≈ -6.0206, so 0.5 becomes 0.25. The
        // 960 values are 480 stereo frames.
        new GainFilter { GainDb = -6.0206f }.Process(samples, Rate, 2);
        Assert.All(samples, s => Assert.Equal(0.25f, s, 3));
    }

    [Fact]
    public void NoiseGate_ClosesOnQuietSignal_AndPassesLoudOne()
    {
        var gate = new NoiseGateFilter();
        var quiet = Sine(0.005f, 1000, Rate);   // about -46 dBFS, under the -32 dB close threshold
        gate.Process(quiet, Rate, 1);
        // Checking from sample 24000 onward gives the gate half a second to close before the level
        // is measured.
        Assert.True(Peak(quiet.AsSpan(Rate / 2)) < 0.0005f);

        var gateForLoud = new NoiseGateFilter();
        var loud = Sine(0.5f, 1000, Rate);
        gateForLoud.Process(loud, Rate, 1);
        Assert.True(Peak(loud.AsSpan(Rate / 2)) > 0.45f);
    }

    [Fact]
    public void Compressor_ReducesSignalAboveThreshold()
    {
        var compressor = new CompressorFilter { ThresholdDb = -20f, Ratio = 10f, OutputGainDb = 0f };
        var loud = Sine(0.9f, 1000, Rate);
        compressor.Process(loud, Rate, 1);
        // At a peak of 0.9 (about -0.9 dBFS), a -20 dB threshold with a 10:1 ratio leaves roughly
        // -18 dBFS, about 0.12. The 0.3 bound allows for the detector's timing.
        Assert.True(Peak(loud.AsSpan(Rate / 2)) < 0.3f);
        Assert.True(compressor.GainReduction.HeldDb > 6f);
    }

    [Fact]
    public void ThreeBandEq_CutsOnlyTheLowBand()
    {
        var low = Sine(0.5f, 60, Rate);
        var high = Sine(0.5f, 8000, Rate);
        var eqLow = new ThreeBandEqFilter { LowGainDb = -24f };
        var eqHigh = new ThreeBandEqFilter { LowGainDb = -24f };
        eqLow.Process(low, Rate, 1);
        eqHigh.Process(high, Rate, 1);
        // More than 10 dB down: the mid band keeps the low-pass branch's phase residue.
        Assert.True(Peak(low.AsSpan(Rate / 2)) < 0.15f);
        // The 8 kHz tone has to keep more than 0.4 of its 0.5 amplitude, so the low-band cut
        // barely touches it.
        Assert.True(Peak(high.AsSpan(Rate / 2)) > 0.4f);
    }

    [Fact]
    public void Chain_FadesAFilterOutWhenItIsDisabled()
    {
        // At -120 dB the gain is 10⁻⁶, so the wet output of a constant 1 rounds to 0 at four
        // decimals.
        var gain = new GainFilter { GainDb = -120f };
        var filters = new System.Collections.ObjectModel.ObservableCollection<IAudioFilter> { gain };
        using var chain = new FilterChainAudioProvider(new ConstantProvider(), filters);
        var block = new float[480];
        chain.ReadSamples(block, Rate, 1);
        Assert.All(block, s => Assert.Equal(0f, s, 4));

        gain.Enabled = false;
        chain.ReadSamples(block, Rate, 1);
        Assert.True(block[0] < 0.01f);                  // starts where the wet signal was
        // The fade from wet to dry has to finish within this one 480-sample block, 10 ms at 48 kHz
        // mono.
        Assert.Equal(1f, block[^1], 4);                 // ends dry
        chain.ReadSamples(block, Rate, 1);
        // The next block is fully dry, so once the fade is over, the disabled filter adds nothing.
        Assert.All(block, s => Assert.Equal(1f, s, 4));
    }

    /// <summary>
    /// ConstantProvider fills every sample with 1.0 and reports the whole buffer as read, so the
    /// dry signal is exactly 1.
    /// </summary>
    private sealed class ConstantProvider : IAudioProvider
    {
        public bool IsActive => true;
        public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
        {
            buffer.Fill(1f);
            return buffer.Length;
        }
    }

    private static float[] Constant(float value, int length) => Enumerable.Repeat(value, length).ToArray();

    /// <summary>
    /// The phase uses Rate, so the third argument is the sample count. Sine(a, hz, Rate) gives one
    /// second.
    /// </summary>
    private static float[] Sine(float amplitude, double hz, int length) =>
        Enumerable.Range(0, length).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();

    /// <summary>
    /// Peak is the largest absolute sample value, so negative half-cycles count as well.
    /// </summary>
    private static float Peak(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
        return peak;
    }
}
