
namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Decides how dubbed audio is fitted to the video timeline.
/// </summary>
public enum DubAudioMode
{
    ReplaceManualLine,
    StretchToCueWindow,
    FitToSceneShot
}

/// <summary>
/// Gains are in decibels, so 0 leaves a track unchanged and -6 roughly halves its amplitude;
/// DurationSeconds defaults to 0.
/// </summary>
public sealed record DubbingMuxRequest(
    string InputVideoPath,
    string DubbingAudioPath,
    string OutputVideoPath,
    DubAudioMode Mode,
    bool ReplaceOriginalAudio,
    double OriginalAudioGainDb,
    double DubbingAudioGainDb,
    bool AddOutputToMedia,
    double DurationSeconds = 0)
{
    /// <summary>
    /// Where the muxed file should be added as a Media item; when set, the backend
    /// passes it straight through to <c>MediaFileInfo</c> instead of the
    /// engine-assets fallback. The recurring pass flow relies on this to land
    /// the muxed clip in <c>.passes/passNN/</c> and sync through the
    /// reference/workspace record. Null means "legacy behavior — produce
    /// <c>{input}.dubbed{ext}</c> next to input".
    /// </summary>
    public MediaFileInfo? MediaInfo { get; init; }
}
