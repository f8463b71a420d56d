/*
 * Implements the denoiser contract with no-op members, reporting the model rate, the model frame
 * size and zero latency. Selection returns it for Off, and the registry falls back to it.
 */
namespace CallaVia.Studio.Audio.Denoise;

/// <summary>Denoiser that leaves audio untouched; used when denoising is disabled.</summary>
public sealed class PassThroughDenoiseBackend : IAudioDenoiseBackend
{
    public string Name => "passthrough";
    public int ModelSampleRate => NoiseParameters.ModelSampleRate;
    public int FrameSize => NoiseParameters.ModelFrameSize;
    public int AlgorithmicLatencyFrames => 0;

    public void Configure(int channels)
    {
    }

    public void ProcessFrame(Span<float> monoFrame, int channel)
    {
    }

    public void Reset()
    {
    }

    public void Dispose()
    {
    }
}
