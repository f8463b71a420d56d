using CallaVia.Studio.Shared;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// FFmpeg-backed media service. The libraries are bound on first use; when they are missing or
/// incompatible the service reports it and refuses to open media instead of failing in native code.
/// </summary>
public sealed class FFmpegMediaPlayerService : IMediaPlayerService
{
    private Func<object?>? _audioMixer;

    public bool IsAvailable
    {
        get
        {
            FFmpegInit.Initialise();
            return FFmpegInit.IsAvailable;
        }
    }

    public string? UnavailableReason => IsAvailable
        ? null
        : "FFmpeg 7 libraries are not available; media playback and previews are disabled.";

    /// <summary>The mixer that media audio joins, resolved lazily because it is created later.</summary>
    public void ConfigureAudioMixer<TMixer>(Func<TMixer?> audioMixer) where TMixer : class =>
        _audioMixer = audioMixer;

    public FrameAccurateVideoReader OpenFrameReader(string path, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable) throw new NotSupportedException(UnavailableReason);
        return new FrameAccurateVideoReader(path, cancellationToken);
    }
}
