/*
 * Removes noise from audio frame by frame through native effect handles. Configure creates one
 * loaded effect per channel, ProcessFrame runs that channel's effect on one frame in place through
 * a shared output buffer, and Reset and Dispose destroy the handles. The constructor maps the
 * effect to a selector name, checks the runtime and requires that selector's 48 kHz model file.
 * Until Configure runs, every frame passes through unchanged.
 */
using CallaVia.Studio.Audio.Denoise;

namespace CallaVia.Studio.Effects.Maxine.Audio;

/// <summary>
/// NVIDIA Audio Effects noise removal: one loaded mono effect per channel, 48 kHz, 10 ms frames.
/// The SDK has no state reset, so clearing state rebuilds the effects.
/// </summary>
public sealed unsafe class MaxineAudioDenoiseBackend : IColdResetAudioDenoiseBackend
{
    private readonly string _selector;
    private readonly string _modelPath;
    /// <summary>
    /// Shared scratch buffer for every channel, so frames of different channels must not be
    /// processed at the same time.
    /// </summary>
    private readonly float[] _output = new float[NoiseParameters.ModelFrameSize];
    /// <summary>
    /// One handle per channel, indexed by channel. Empty until Configure runs, and again after
    /// Dispose.
    /// </summary>
    private nint[] _effects = [];

    /// <summary>Throws when the runtime or the effect's model is not installed.</summary>
    public MaxineAudioDenoiseBackend(MaxineAudioEffect effect)
    {
        // Denoise and the three Denoiser values all map to denoiser. For example, DenoiserQuality
        // gives the Name maxine-denoiser and the model denoiser_48k.trtpkg.
        _selector = effect switch
        {
            MaxineAudioEffect.Dereverb => "dereverb",
            MaxineAudioEffect.Deafx => "dereverb_denoiser",
            _ => "denoiser",
        };
        var root = MaxineAudioInstaller.CheckInstallation();
        _modelPath = Path.Combine(root, "models", _selector + "_48k.trtpkg");
        if (!File.Exists(_modelPath))
            throw new FileNotFoundException($"NVIDIA Audio Effects model missing: {_modelPath}", _modelPath);
    }

    public string Name => "maxine-" + _selector;
    public int ModelSampleRate => NoiseParameters.ModelSampleRate;
    public int FrameSize => NoiseParameters.ModelFrameSize;
    /// <summary>One 480-sample frame at 48 kHz, as the effect buffers a whole frame.</summary>
    public int AlgorithmicLatencyFrames => NoiseParameters.ModelFrameSize;

    public void Configure(int channels)
    {
        // Zero or negative counts are treated as mono.
        if (channels < 1)
            channels = 1;
        // The old handles go first, so if creation then fails, _effects stays empty and frames
        // pass through.
        DestroyEffects();
        var effects = new nint[channels];
        try
        {
            for (var ch = 0; ch < channels; ch++)
                effects[ch] = CreateLoadedEffect();
        }
        catch
        {
            // Handles created so far are destroyed; unfilled slots are still 0 and are skipped.
            foreach (var created in effects)
            {
                if (created != 0)
                    NvAFXAPI.NvAFX_DestroyEffect(created);
            }
            throw;
        }
        _effects = effects;
    }

    private nint CreateLoadedEffect()
    {
        Check("NvAFX_CreateEffect(" + _selector + ")", NvAFXAPI.NvAFX_CreateEffect(_selector, out var effect));
        try
        {
            Check("Set model_path", NvAFXAPI.NvAFX_SetString(effect, "model_path", _modelPath));
            Check("NvAFX_Load", NvAFXAPI.NvAFX_Load(effect));
            Check("Get num_samples_per_input_frame", NvAFXAPI.NvAFX_GetU32(effect, "num_samples_per_input_frame", out var samples));
            // The loaded model must take exactly FrameSize samples per frame, since ProcessFrame
            // always passes that count.
            if (samples != (uint)FrameSize)
                throw new NotSupportedException($"{Name} frame of {samples} samples; {FrameSize} expected");
            return effect;
        }
        catch
        {
            // Any failure after creation destroys the handle, so a partly set up effect is not
            // left behind.
            NvAFXAPI.NvAFX_DestroyEffect(effect);
            throw;
        }
    }

    public void ProcessFrame(Span<float> monoFrame, int channel)
    {
        // Unknown channels and short frames pass through unchanged.
        if ((uint)channel >= (uint)_effects.Length || monoFrame.Length < FrameSize)
            return;

        NvAFXStatus status;
        fixed (float* input = monoFrame)
        fixed (float* output = _output)
        {
            // The SDK takes arrays of channel buffer pointers, here one pointer each for input and
            // output.
            var inputs = input;
            var outputs = output;
            // Only the first FrameSize samples are processed; a longer frame keeps its tail
            // unchanged.
            status = NvAFXAPI.NvAFX_Run(_effects[channel], &inputs, &outputs, (uint)FrameSize, 1);
        }
        // A failed run leaves the frame as it came in.
        if (status == NvAFXStatus.NVAFX_STATUS_SUCCESS)
            _output.AsSpan().CopyTo(monoFrame);
    }

    public void Reset()
    {
        // Rebuilds the effects with the same channel count; a backend that was never configured
        // stays unconfigured.
        if (_effects.Length > 0)
            Configure(_effects.Length);
    }

    public void Dispose() => DestroyEffects();

    private void DestroyEffects()
    {
        foreach (var effect in _effects)
            NvAFXAPI.NvAFX_DestroyEffect(effect);
        _effects = [];
    }

    private static void Check(string call, NvAFXStatus status)
    {
        if (status != NvAFXStatus.NVAFX_STATUS_SUCCESS)
            throw new InvalidOperationException($"{call} → {status} ({(int)status})");
    }
}
