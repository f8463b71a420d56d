namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Constant linear gain in dB. Does not limit/clip — values above 0 dB may clip the mix.
/// Gain changes ramp in over <see cref="ParameterRamp.RampMilliseconds"/>.
/// </summary>
public sealed class GainFilter : AudioFilterBase
{
    private float _gainDb;
    private float _linearGain = 1f;
    private ParameterRamp _gain;

    public override string Kind => "gain";
    public override string DisplayName => "Gain";

    public float GainDb
    {
        get => _gainDb;
        set
        {
            if (!SetField(ref _gainDb, value))
                return;
            // Hot path reads only the linear value — no per-buffer Math.Pow cost.
            Volatile.Write(ref _linearGain, (float)Math.Pow(10.0, value / 20.0));
        }
    }

    public override void Process(Span<float> samples, int sampleRate, int channels)
    {
        if (samples.Length == 0 || channels <= 0)
            return;
        // Each block hands the current target to the ramp; a change starts a 10 ms ramp. At 48 kHz
        // that is 480 frames.
        _gain.Follow(Volatile.Read(ref _linearGain),
            ParameterRamp.FramesFor(sampleRate));
        if (_gain.IsSteady)
        {
            float gain = _gain.Target;
            // Exact unity gain skips the loop, so 0 dB costs nothing.
            if (gain == 1f)
                return;
            for (int i = 0; i < samples.Length; i++)
                samples[i] *= gain;
            return;
        }

        // A ramping gain is applied per frame, so every channel in a frame gets the same gain.
        int frames = samples.Length / channels;
        for (int frame = 0; frame < frames; frame++)
        {
            float gain = _gain.Next();
            int baseIndex = frame * channels;
            for (int channel = 0; channel < channels; channel++)
                samples[baseIndex + channel] *= gain;
        }
    }

    /// <summary>
    /// Gain keeps no signal history to clear.
    /// </summary>
    public override void Reset()
    {
    }
}
