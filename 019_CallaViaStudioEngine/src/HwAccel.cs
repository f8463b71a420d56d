using System.ComponentModel;

namespace CallaVia.Studio.Engine;

public enum VideoCodec
{
    H264,
    Hevc,
    Av1,
    H264Nvenc,
    HevcNvenc,
    H265 = Hevc,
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
    Vaapi,
    CudaNvenc,
    Apple,
    Nvidia = Nvenc,
    QuickSync = Qsv,
    Intel = Qsv,
    Amd = Amf,
    CpuSoftware = Software,
    /// <summary>The output graph's hardware preferences.</summary>
    ForceNvenc = Nvenc,
    ForceAmf = Amf,
    ForceViperIntel = Qsv,
    ForceVaapiIntel = Vaapi,
    ForceSoftware = Software,
    VaApi = Vaapi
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
    Area = 3,

    [Description("Point (ближайший пиксель)")]
    Point = 4,

    /// <summary>Names the app's recording settings use: the engine's default and its fast filter.</summary>
    Default = Bicubic,
    FastBilinear = Bilinear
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

    ConstantBitrate = CBR,
    ConstantQuality = CQP,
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
    Compact,
    Fast,
    Best,
    UltraFast,
    Quality,
    Speed,
    High = HighQuality,
    Normal = Balanced,
    /// <summary>The output graph's quality levels.</summary>
    Low = Compact,
    Medium = Balanced,
    Lossless = Maximum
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
    PcmS16 = Pcm16,
    PcmS24 = Pcm24,
    PcmF32 = PcmFloat32,
    Mp3,
    DobbyE,
    Ac3,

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
    Ts,
    WebM,
    MpegTs = Ts
}

/// <summary>
/// None means no recording source is selected.
/// </summary>
public enum RecordingSource
{
    None,
    CallaVia,
    // The primary full-screen recording and a Mini take, as the recording status shows them.
    FullScreen,
    Mini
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
    [Description("МТС Линк")] MtsLink,
    [Description("Facebook Live")] Facebook,
    [Description("Kick")] Kick,
    [Description("TikTok Live")] TikTok,
    VkVideo = VKVideo,
    CustomRtMp = Custom
}

public enum StreamingRateControl
{
    [Description("CBR (постоянный битрейт)")] CBR,
    [Description("VBR (переменный битрейт)")] VBR,
    [Description("CQP (постоянное качество)")] CQP,
    [Description("CBR (постоянный битрейт)")] Cbr = CBR,
    [Description("VBR (переменный битрейт)")] Vbr = VBR,
    [Description("VBR (переменный битрейт)")] VbrAtStartup = VBR,
    [Description("CQP (постоянное качество)")] Cqp = CQP
}

public enum StreamingProtocol
{
    Auto,
    Rtmp,
    Srt,
    Rist,
    Hls,
    WebRtcLocal,
    WebRtcWhip,
    Rtmps,
    Whip = WebRtcWhip,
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
    // Names the program uses for the same kinds.
    MainRecording = Recording,
    Stream = Streaming,
    NetworkStream = Streaming,
    VCam = VirtualCamera,
}
