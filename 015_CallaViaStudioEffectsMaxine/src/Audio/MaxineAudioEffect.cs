namespace CallaVia.Studio.Effects.Maxine.Audio;

/// <summary>Audio Effects SDK effect a <see cref="MaxineAudioDenoiseBackend"/> runs.</summary>
public enum MaxineAudioEffect
{
    Denoise,
    Dereverb,
    /// <summary>Dereverb and denoise in one effect.</summary>
    Deafx,
    /// <summary>Names the app's denoise-quality settings use; the redistributable holds one 48 kHz denoiser model for them.</summary>
    DenoiserSpeech,
    DenoiserQuality,
    DenoiserSuperQuality,
}
