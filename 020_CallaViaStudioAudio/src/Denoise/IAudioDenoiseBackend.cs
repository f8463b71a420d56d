namespace CallaVia.Studio.Audio.Denoise;

/// <summary>Frame-based noise suppressor: one mono frame of <see cref="FrameSize"/> samples per channel and call.</summary>
public interface IAudioDenoiseBackend : IDisposable
{
    string Name { get; }
    int ModelSampleRate { get; }
    int FrameSize { get; }
    int AlgorithmicLatencyFrames { get; }
    void Configure(int channels);
    void ProcessFrame(Span<float> monoFrame, int channel);
    void Reset();
}

/// <summary>Backend whose state can only be cleared by building it again, not by <see cref="IAudioDenoiseBackend.Reset"/>.</summary>
public interface IColdResetAudioDenoiseBackend : IAudioDenoiseBackend
{
}

/// <summary>Which denoise engine a filter or the live path asks for.</summary>
public enum DenoiseBackendKind
{
    Auto,
    Off,
    /// <summary>Same as <see cref="Off"/>: pass-through.</summary>
    None = Off,
    Rnnoise,
    Maxine,
    MaxineMic,
    MaxineDenoise,
    MaxineDereverb,
    MaxineDenoiseDereverb,
    MaxineQuality,
    MaxineSuperQuality,
}

/// <summary>Frame format every denoise backend is checked against: 48 kHz mono, 10 ms frames.</summary>
public static class NoiseParameters
{
    public const int ModelSampleRate = 48000;
    public const int ModelFrameSize = 480;
}
