using System;
using System.Threading;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Feed-forward peak compressor: gain computer -&gt; threshold detection -&gt; smoothing -&gt; attack/release
/// envelope -&gt; make-up gain. Pure computation, no GDI dependency.
/// The detector follows the larger per-frame channel peak, matching <see cref="LimiterFilter"/>.
/// Each sample is gain-multiplied by a single common value across all channels (NEVER per channel) to preserve
/// the L/R balance — the classic fault of per-channel compressors.
/// <para>
/// Clip-enqueue scope: <c>AttackTimeMs</c>, <c>ReleaseTimeMs</c> and <c>SidechainSourceId</c> are resolved by
/// their owner: the external sidechain is one bus-level object created from <c>SidechainSourceId</c>, and
/// the graph publishes no FilterGraph-wide parameter snapshot. These scalar fields are not tear-proof when set
/// live, so the clip-enqueue contract applies: set them before the segment is enqueued, never mutate a running
/// clip's chain.
/// </para>
/// </summary>
public sealed class CompressorFilter : AudioFilterBase
{
    // Single-consumer by AudioFilterChain contract: cached envelope state and sidechain position are mutated only by the audio thread.
    private float _ratio = 10f;
    private float _thresholdDb = -18f;
    // Attack 6 ms: a long attack lets louder peaks slip through before gain reduction engages; a very short one causes grain.
    private int _attackTimeMs = 6;
    private int _releaseTimeMs = 60;
    private float _outputGainDb;

    private string _sidechainSourceId = "";
    private string _sidechainSourceName = "";
    private AudioSidechainTap? _sidechainTap;
    private volatile bool _sidechainKeyed;

    private float _attackGain;
    private float _releaseGain;
    private float _slope = 0.9f;
    private float _outputGainLinear = 1f;
    private float _thresholdTarget = -18f;
    private ParameterRamp _slopeRamp;
    private ParameterRamp _thresholdRamp;
    private ParameterRamp _outputGainRamp;
    private int _cachedSampleRate;
    private float _envelope;
    private AudioSidechainTap? _readerTap;
    private long _readerPosition = -1;
    private float[] _keyBuffer = new float[4096];

    /// <summary>Gain-computer input: the loudest envelope level of the last block in dB (decays with the release
    /// time constant). Compare it with the threshold to verify the ratio is working.</summary>
    public FilterMeterValue DetectorLevel { get; } = new(-60f);

    /// <summary>Current gain reduction in dB, always &gt;= 0 (0 = not compressing). Audio thread writes, UI reads.</summary>
    public FilterMeterValue GainReduction { get; } = new(0f);

    public override string Kind => "compressor";
    public override string DisplayName => "Compressor";

    /// <summary>Compression ratio > 1; 10:1 compresses aggressively like a limiter.</summary>
    public float Ratio
    {
        get => _ratio;
        set
        {
            if (!SetField(ref _ratio, value)) return;
            // Slope is 1 - 1/ratio, so 10:1 gives 0.9 and 4:1 gives 0.75; ratios below 1 are
            // treated as 1, which gives slope 0 and no compression.
            Volatile.Write(ref _slope, 1f - 1f / Math.Max(1f, value));
        }
    }

    /// <summary>Compression threshold in dB.</summary>
    public float ThresholdDb
    {
        get => _thresholdDb;
        set
        {
            if (!SetField(ref _thresholdDb, value)) return;
            Volatile.Write(ref _thresholdTarget, value);
        }
    }

    /// <summary>Attack time in ms; a faster attack tames transients more but risks grain.</summary>
    public int AttackTimeMs
    {
        get => _attackTimeMs;
        set
        {
            if (!SetField(ref _attackTimeMs, value)) return;
            RecalculateGains();
        }
    }

    /// <summary>Release time in ms; longer release is steadier but may pump.</summary>
    public int ReleaseTimeMs
    {
        get => _releaseTimeMs;
        set
        {
            if (!SetField(ref _releaseTimeMs, value)) return;
            RecalculateGains();
        }
    }

    /// <summary>Output make-up gain (dB), boosting loudness back up after compression. Live-tunable: the audio thread picks the
    /// linear scale up via a volatile field write and ramps towards it.</summary>
    public float OutputGainDb
    {
        get => _outputGainDb;
        set
        {
            if (!SetField(ref _outputGainDb, value)) return;
            Volatile.Write(ref _outputGainLinear, (float)Math.Pow(10.0, value / 20.0));
        }
    }

    /// <summary>
    /// Sidechain key source: another audio clip id; the detector then follows that clip's peak instead of this
    /// filter's own signal (a music clip ducked by spoken word).
    /// Empty string means self-keyed. Binding itself is done via <see cref="BindSidechain"/>.
    /// </summary>
    public string SidechainSourceId
    {
        get => _sidechainSourceId;
        set => SetField(ref _sidechainSourceId, value ?? "");
    }

    /// <summary>
    /// Keyed source's clip name, synced like <see cref="SidechainSourceId"/>; the UI shows this name
    /// when the source clip is unavailable. Empty string means self-keyed.
    /// </summary>
    public string SidechainSourceName
    {
        get => _sidechainSourceName;
        set => SetField(ref _sidechainSourceName, value ?? "");
    }

    /// <summary>True once a sidechain tap is bound to a clip the timeline actually reaches; false means self-keyed
    /// even while <see cref="SidechainSourceId"/> is non-empty.</summary>
    public bool IsSidechainKeyed => _sidechainKeyed;

    /// <summary>
    /// Binds the source clip's tap and whether the timeline reaches that keyed source, called by the graph sync.
    /// Volatile write: the published tap is seen by the audio thread. No-op when both are unchanged.
    /// </summary>
    public void BindSidechain(AudioSidechainTap? tap, bool sourceExists)
    {
        // Rebinding the same tap with the same keyed flag leaves the reader position alone, so the
        // key stream is not re-primed.
        if (ReferenceEquals(Volatile.Read(ref _sidechainTap), tap) && _sidechainKeyed == sourceExists) return;
        Volatile.Write(ref _sidechainTap, tap);
        _sidechainKeyed = sourceExists;
    }

    public override void Process(Span<float> samples, int sampleRate, int channels)
    {
        if (samples.Length == 0 || channels <= 0) return;

        // A change in sample rate invalidates the attack and release coefficients, because they
        // are derived per frame.
        if (sampleRate != Volatile.Read(ref _cachedSampleRate))
        {
            Volatile.Write(ref _cachedSampleRate, sampleRate);
            RecalculateGains();
        }

        var attackGain = Volatile.Read(ref _attackGain);
        var releaseGain = Volatile.Read(ref _releaseGain);
        var rampFrames = ParameterRamp.FramesFor(sampleRate);
        _slopeRamp.Follow(Volatile.Read(ref _slope), rampFrames);
        _thresholdRamp.Follow(Volatile.Read(ref _thresholdTarget), rampFrames);
        _outputGainRamp.Follow(Volatile.Read(ref _outputGainLinear), rampFrames);
        // Per-frame ramp stepping is skipped while every ramp is steady, and the block then uses
        // the constant targets read above.
        var smoothedParameters = !_slopeRamp.IsSteady
            || !_thresholdRamp.IsSteady
            || !_outputGainRamp.IsSteady;
        var slope = _slopeRamp.Target;
        var thresholdDb = _thresholdRamp.Target;
        var outputGain = _outputGainRamp.Target;
        var envelope = _envelope;
        var frameMaximum = 0f;
        var worstReductionDb = 0f;
        var frames = samples.Length / channels;
        var sidechainKeyed = _sidechainKeyed;
        var keyedCount = 0;
        var keyStale = true;
        // Keyed block read: frames past keyedCount release toward silence once the key source has gone stale, and hold the envelope while it is still writing.
        if (sidechainKeyed)
        {
            var tap = Volatile.Read(ref _sidechainTap);
            // A rebound tap carries its own timeline; re-primed from the new source, not inherited.
            if (!ReferenceEquals(tap, _readerTap))
            {
                _readerTap = tap;
                _readerPosition = -1;
            }

            // Without a tap the key stays silent.
            if (tap != null)
            {
                // The key buffer only grows, so after a large block the audio thread does not
                // allocate again for smaller ones.
                if (_keyBuffer.Length < frames) _keyBuffer = new float[frames];
                keyedCount = tap.Read(ref _readerPosition, _keyBuffer.AsSpan(0, frames),
                    out keyStale);
            }
        }

        for (var frame = 0; frame < frames; frame++)
        {
            if (smoothedParameters)
            {
                slope = _slopeRamp.Next();
                thresholdDb = _thresholdRamp.Next();
                outputGain = _outputGainRamp.Next();
            }

            var direct = frame * channels;
            var detector = 0f;
            var useSource = true;

            if (!sidechainKeyed)
            {
                for (var channel = 0; channel < channels; channel++)
                {
                    var sample = samples[direct + channel];
                    if (sample < 0f) sample = -sample;
                    if (sample > detector) detector = sample;
                }
            }
            else
            {
                // Frames the tap did not fill keep detector 0, which releases the envelope toward
                // silence once the key is stale; while the source is still writing, the envelope is
                // held instead.
                if (frame < keyedCount) detector = _keyBuffer[frame];
                else if (!keyStale) useSource = false;
            }

            if (useSource)
            {
                // Rising levels use the attack coefficient and falling levels use the release
                // coefficient; both move the envelope toward the detector by the same one-pole
                // rule.
                if (envelope < detector) envelope = detector + attackGain * (envelope - detector);
                else envelope = detector + releaseGain * (envelope - detector);
            }

            if (envelope > frameMaximum) frameMaximum = envelope;
            // Envelopes at or below 1e-10 map to -200 dB instead of taking the log of zero, which
            // would give negative infinity.
            var levelDb = envelope > 1e-10f ? 20f * MathF.Log10(envelope) : -200f;
            // Gain reduction is slope times the overshoot: with threshold -18 dB, slope 0.9 and a
            // level of -8 dB, overDb = 0.9 * (-10) = -9 dB.
            var overDb = slope * (thresholdDb - levelDb);
            // Levels below the threshold give a positive value; clamping it to 0 keeps the
            // compressor from ever boosting quiet material.
            if (overDb > 0f) overDb = 0f;
            // Reduction is capped at 60 dB, so a very loud key cannot drive the gain towards zero.
            if (overDb < -60f) overDb = -60f;
            var gainLinear = MathF.Pow(10f, overDb / 20f) * outputGain;
            if (-overDb > worstReductionDb) worstReductionDb = -overDb;
            // One gain value is applied to every channel of the frame, which keeps the stereo
            // balance intact.
            for (var channel = 0; channel < channels; channel++)
                samples[direct + channel] *= gainLinear;
        }

        // The envelope carries over between blocks so that attack and release continue smoothly
        // across block boundaries.
        _envelope = envelope;

        var blockSeconds = (float)frames / sampleRate;
        DetectorLevel.Publish(FilterMeterValue.ToDb(frameMaximum), blockSeconds);
        GainReduction.Publish(worstReductionDb, blockSeconds);
    }

    public override void Reset()
    {
        // _envelope is owned by the audio thread; reset only while the clip's writer is quiesced or paused.
        Volatile.Write(ref _envelope, 0f);
        DetectorLevel.Reset();
        GainReduction.Reset();
    }

    private void RecalculateGains()
    {
        // Consistent snapshot of both timing parameters, even if a caller changes them on different UI paths.
        var sampleRate = Volatile.Read(ref _cachedSampleRate);
        // Before the first block there is no cached rate, so the coefficients are computed at
        // 48000 Hz until Process supplies the real one.
        if (sampleRate <= 0) sampleRate = 48000;
        var attackTimeMs = Volatile.Read(ref _attackTimeMs);
        var releaseTimeMs = Volatile.Read(ref _releaseTimeMs);
        // One-pole smoothing coefficients (envelope = target + gain * (envelope - target)):
        // after T = sampleRate * timeMs/1000 frames the envelope decays to e^-1. Per-frame factor g = e^(-1/T).
        // Computed at a consistent sample rate for both attack and release.
        Volatile.Write(ref _attackGain,
            (float)Math.Exp(-1.0 / (sampleRate * (attackTimeMs / 1000.0))));
        // Example: at 48000 Hz with a 60 ms release, T = 2880 frames and g = e^(-1/2880), which is
        // about 0.99965.
        Volatile.Write(ref _releaseGain,
            (float)Math.Exp(-1.0 / (sampleRate * (releaseTimeMs / 1000.0))));
    }
}
