using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Abstraction of video clock sync to playback.
/// </summary>
public interface IVideoClock
{
    /// <summary>
    /// Frames waiting to be shown; decoders read it to hold back decoding.
    /// </summary>
    int FrameCount { get; }
    void AddFrame(DecodedVideoFrame frame);
    event Action<SKBitmap>? OnFrameReady;
}
