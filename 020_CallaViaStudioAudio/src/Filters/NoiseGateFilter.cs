namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Noise gate with independent open and close thresholds (hysteresis), linear attack and
/// release ramps, and a hold delay before the release starts once the gate closes.
/// Gain-only: audio passes or is attenuated in place — no internal buffer, no added latency.
/// The level detector follows the frame peak and falls linearly, covering the gap from the
/// open to the close threshold in 1/75 s.
/// </summary>
public sealed class NoiseGateFilter : AudioFilterBase
{
    private const int DetectorSampleRate = 48000;

    private int _cachedSampleRate;
    private float _openThresholdDb = -26f;
    private float _closeThresholdDb = -32f;
    private int _attackTimeMs = 25;
    private int _holdTimeMs = 200;
    private int _releaseTimeMs = 150;
    private float _openThresholdLinear = DbToLinear(-26f);
    private float _closeThresholdLinear = DbToLinear(-32f);
    private float _holdTimeSeconds = 0.2f;
    private float _attackRate = 1f;
    private float _releaseRate = 1;
    private float _decayRate = 0.0001f;

    private bool _isOpen;
    private float _attenuation;
    private float _level;
    private float _heldTime;

    public override string Kind => "noise_gate";
    public override string DisplayName => "Noise Gate";

    /// <summary>
    /// Pre-gate level meter in dBFS, floored at <see cref="FilterMeterValue.FloorDb"/>,
    /// held above it and falling at <see cref="FilterMeterValue.FallDbPerSecond"/> — the
    /// stage's meter surface, read by the UI thread.
    /// </summary>
    public FilterMeterValue InputLevel { get; } = new(FilterMeterValue.FloorDb);

    public float OpenThresholdDb
    {
        get => _openThresholdDb;
        set
        {
            if (!SetField(ref _openThresholdDb, value))
                return;
            // Hot path reads only the linear value — no per-buffer Math.Pow cost.
            Volatile.Write(ref _openThresholdLinear, DbToLinear(value));
            // The detector's fall rate depends on the open/close gap.
            RecalculateRates();
        }
    }

    public float CloseThresholdDb
    {
        get => _closeThresholdDb;
        set
        {
            if (!SetField(ref _closeThresholdDb, value))
                return;
            Volatile.Write(ref _closeThresholdLinear, DbToLinear(value));
            RecalculateRates();
        }
    }

    public int AttackTimeMs
    {
        get => _attackTimeMs;
        set
        {
            if (!SetField(ref _attackTimeMs, value))
                return;
            RecalculateRates();
        }
    }

    /// <summary>
    /// Time the gate waits after closing before the release ramp starts.
    /// </summary>
    public int HoldTimeMs
    {
        get => _holdTimeMs;
        set
        {
            if (!SetField(ref _holdTimeMs, value))
                return;
            Volatile.Write(ref _holdTimeSeconds, value / 1000f);
        }
    }

    public int ReleaseTimeMs
    {
        get => _releaseTimeMs;
        set
        {
            if (!SetField(ref _releaseTimeMs, value))
                return;
            RecalculateRates();
        }
    }

    public override void Process(Span<float> samples, int sampleRate, int channels)
    {
        if (samples.Length == 0 || channels <= 0)
            return;

        // A new sample rate rescales the attack, release and decay rates, which are counted in
        // frames.
        if (sampleRate != Volatile.Read(ref _cachedSampleRate))
        {
            Volatile.Write(ref _cachedSampleRate, sampleRate);
            RecalculateRates();
        }

        float openThreshold = Volatile.Read(ref _openThresholdLinear);
        float closeThreshold = Volatile.Read(ref _closeThresholdLinear);
        float attackRate = Volatile.Read(ref _attackRate);
        float releaseRate = Volatile.Read(ref _releaseRate);
        float decayRate = Volatile.Read(ref _decayRate);
        float holdTime = Volatile.Read(ref _holdTimeSeconds);
        float hz = 1f / sampleRate;

        int frames = samples.Length / channels;
        // Despite the name, peakDb holds the block's linear peak; it is turned into dB only when
        // published.
        float peakDb = 0f;
        for (int frame = 0; frame < frames; frame++)
        {
            int baseIndex = frame * channels;
            float framePeak = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float sample = samples[baseIndex + ch];
                if (sample < 0f) sample = -sample;
                if (sample > framePeak) framePeak = sample;
            }

            if (framePeak > peakDb)
                peakDb = framePeak;

            // The gate opens as soon as a frame peak passes the open threshold, but closes only
            // once the decaying detector level falls below the close threshold. The gap between
            // the two is the hysteresis.
            if (framePeak > openThreshold && !_isOpen)
                _isOpen = true;

            // The close check uses the level from before this frame is added, so a transient opens
            // the gate at once while closing lags by one frame.
            if (_level < closeThreshold && _isOpen)
            {
                _heldTime = 0f;
                _isOpen = false;
            }

            // The detector jumps to the frame peak and then falls by a fixed amount each frame, so
            // it can go below zero in silence.
            _level = MathF.Max(_level, framePeak) - decayRate;

            if (_isOpen)
            {
                _attenuation = MathF.Min(1f, _attenuation + attackRate);
            }
            else
            {
                // The hold timer only runs while the gate is closed, in seconds per frame; the
                // release ramp starts once it passes the hold time.
                _heldTime += hz;
                if (_heldTime > holdTime)
                {
                    _attenuation = MathF.Max(0f, _attenuation - releaseRate);
                }
            }

            // Attenuation runs from 0 (muted) to 1 (pass), and a reset gate starts muted, ramping
            // up over the attack time.
            float gain = _attenuation;
            for (int ch = 0; ch < channels; ch++)
            {
                samples[baseIndex + ch] *= gain;
            }
        }

        // The published block duration is frames / sampleRate. Example: 480 frames at 48 kHz is
        // 0.01 s of fall.
        InputLevel.Publish(FilterMeterValue.ToDb(peakDb), (float)frames / sampleRate);
    }

    public override void Reset()
    {
        Volatile.Write(ref _isOpen, false);
        Volatile.Write(ref _attenuation, 0f);
        Volatile.Write(ref _level, 0f);
        Volatile.Write(ref _heldTime, 0f);
        InputLevel.Reset();
    }

    private void RecalculateRates()
    {
        int sr = Volatile.Read(ref _cachedSampleRate);
        // Before the first block the rate is unknown, so 48 kHz is assumed until Process supplies
        // the real one.
        if (sr <= 0)
            sr = DetectorSampleRate;

        int attack = Volatile.Read(ref _attackTimeMs);
        int release = Volatile.Read(ref _releaseTimeMs);
        float openThreshold = Volatile.Read(ref _openThresholdLinear);
        float closeThreshold = Volatile.Read(ref _closeThresholdLinear);

        // Attack and release sweep the gain across full scale in their set times.
        Volatile.Write(ref _attackRate, 1f / (attack / 1000f * sr));
        // A zero attack or release time makes the rate infinite, which makes the change instant in
        // one frame.
        Volatile.Write(ref _releaseRate, 1f / (release / 1000f * sr));

        // The detector falls from the open to the close level in 1/75 s.
        float spanLinear = openThreshold - closeThreshold;
        // Thresholds that meet or cross would give a zero or negative fall, so a tiny positive
        // span is used instead.
        if (spanLinear <= 0f)
            spanLinear = 1e-06f;
        // Example: at 48 kHz the fall takes 640 frames; the default gap of about 0.0501 - 0.0251 =
        // 0.025 gives about 3.9e-5 per frame.
        float decayFrames = sr / 75f;
        Volatile.Write(ref _decayRate, spanLinear / decayFrames);
    }

    private static float DbToLinear(float db)
    {
        return (float)Math.Pow(10.0, db / 20.0);
    }

}
