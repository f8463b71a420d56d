namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Media engine abstraction for playback pipelines.
/// </summary>
public interface IMediaEngine
{
    /// <summary>
    /// Starts playback from the current source.
    /// </summary>
    void Play();
    void Pause();
    void Stop();
}
