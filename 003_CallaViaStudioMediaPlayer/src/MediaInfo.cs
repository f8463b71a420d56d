/*
 * Two init-only data holders. MediaInfo carries duration, video size and frame rate, audio format,
 * codec names, bit rate, subtitle track count, stream presence and hardware decoding details.
 * SubtitleText pairs a subtitle string with its start and end times. String properties default to
 * empty rather than null.
 */
namespace CallaVia.Studio.MediaPlayer;

public sealed class MediaInfo
{
    public TimeSpan Duration { get; init; }
    public int VideoWidth { get; init; }
    public int VideoHeight { get; init; }
    public double VideoFps { get; init; }
    public int AudioSampleRate { get; init; }
    public int AudioChannels { get; init; }
    public string VideoCodec { get; init; } = "";
    public string AudioCodec { get; init; } = "";
    public long BitRate { get; init; }
    public int SubtitleTrackCount { get; init; }
    public bool HasVideo { get; init; }
    public bool HasAudio { get; init; }
    public bool IsHardwareAccelerated { get; init; }
    public string HardwareDecoderName { get; init; } = "";
}

public sealed class SubtitleText
{
    public TimeSpan StartTime { get; init; }
    public TimeSpan EndTime { get; init; }
    public string Text { get; init; } = "";
}
