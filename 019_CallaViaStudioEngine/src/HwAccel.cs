using System.ComponentModel;

namespace CallaVia.Studio.Engine;

public enum VideoCodec
{
    H264,
    Hevc,
    Av1
}

/// <summary>
/// Auto leaves the choice of encoder to the caller; Software is the fallback with no hardware.
/// </summary>
public enum HardwareEncoderChoice
{
    Auto,
    Nvenc,
    Qsv,
    Amf,
    Software,
    Vaapi
}

/// <summary>
/// Output downscale interpolation mode.
/// </summary>
public enum OutputScaleFilter
{
    /// <summary>
    /// Descriptions are the user-facing labels; the numeric values are explicit so stored settings
    /// keep their meaning.
    /// </summary>
    [Description("Bilinear (быстрый)")]
    Bilinear = 0,

    [Description("Bicubic (баланс)")]
    Bicubic = 1,

    [Description("Lanczos (чёткий)")]
    Lanczos = 2,

    [Description("Area (точный downscale)")]
    Area = 3
}

public enum RecordingStatus
{
    Idle,
    Initializing,
    Recording,
    Paused,
    Stopping,
    Processing,
    Remuxing,
    Completed,
    Error,
    /// <summary>Names the app's views use for the same states.</summary>
    Preparing = Initializing,
    Starting = Initializing,
    Finalizing = Processing,
    WaitingForRemux = Remuxing
}

public enum RecordingRateControl
{
    /// <summary>Constant bitrate.</summary>
    CBR,

    /// <summary>Constant quality.</summary>
    CQP,

    // The names the Mini capacity policy uses: a bounded (constant) bitrate, a constant-rate factor.
    Bounded = CBR,
    Crf = CQP
}

public enum RecordingQualityPreset
{
    Custom,
    Maximum,
    HighQuality,
    Balanced,
    Compact
}

public enum RecordingAudioCodec
{
    Aac,
    Opus,
    Flac,
    Alac,
    Pcm16,
    Pcm24,
    PcmFloat32,
    Mp3,

    // Sample-format names for the same PCM codecs.
    PcmS16le = Pcm16,
    PcmS24le = Pcm24,
    PcmF32le = PcmFloat32
}

public enum RecordingContainerFormat
{
    Mp4,
    Mkv,
    Mov,
    Ts
}

/// <summary>
/// None means no recording source is selected.
/// </summary>
public enum RecordingSource
{
    None,
    CallaVia
}

public enum StreamingStatus
{
    /// <summary>
    /// Descriptions are the user-facing labels shown for each state.
    /// </summary>
    [Description("Остановлена")] Stopped,
    [Description("Подключение...")] Connecting,
    [Description("В эфире")] Streaming,
    [Description("Ошибка")] Error,
    [Description("Переподключение...")] Reconnecting
}

public enum StreamingPlatform
{
    [Description("Пользовательская")] Custom,
    [Description("YouTube Live")] YouTube,
    [Description("Twitch")] Twitch,
    [Description("ВК Видео")] VKVideo,
    [Description("Рутуб")] Rutube,
    [Description("МТС Линк")] MtsLink
}

public enum StreamingRateControl
{
    [Description("CBR (постоянный битрейт)")] CBR,
    [Description("VBR (переменный битрейт)")] VBR,
    [Description("CQP (постоянное качество)")] CQP
}

public enum StreamingProtocol
{
    Auto,
    Rtmp,
    Srt,
    Rist,
    Hls,
}

internal enum StreamingTransportKind : byte
{
    Unspecified = 0,
    Rtmp,
    Rtmps,
    Srt,
    Rist,
    Hls,
    HlsTls
}

public enum OutputSessionKind
{
    Recording,
    Streaming,
    VirtualCamera,
    Ndi,
}
