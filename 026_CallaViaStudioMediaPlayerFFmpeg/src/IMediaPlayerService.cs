using CallaVia.Studio.MediaPlayer.FFmpeg;

namespace CallaVia.Studio.MediaPlayer;

/// <summary>
/// The app's media playback service: whether the decoding libraries are usable, and frame-exact
/// readers for take previews.
/// </summary>
public interface IMediaPlayerService
{
    bool IsAvailable { get; }

    /// <summary>Why playback is unavailable, or null while it is available.</summary>
    string? UnavailableReason { get; }

    FrameAccurateVideoReader OpenFrameReader(string path, CancellationToken cancellationToken = default);
}
