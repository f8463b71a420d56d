namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Sizes of the Whisper models.
/// </summary>
public enum SubtitleModelType
{
    // ggml-*.bin filenames: Whisper uses short aliases.
    Tiny,
    Base,
    Small,
    Medium,
    Large,
    LargeV2,
    LargeV3,
    LargeV3Turbo
}
