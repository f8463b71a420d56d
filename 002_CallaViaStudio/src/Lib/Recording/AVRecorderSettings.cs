using FFmpeg.AutoGen;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Настройки для записи видео и аудио
/// </summary>
public class AVRecorderSettings
{
    /// <summary>
    /// Путь для выходного файла
    /// </summary>
    public string OutputPath { get; set; } = "output.mp4";

    /// <summary>
    /// Формат выходного файла
    /// </summary>
    public string OutputFormat { get; set; }

    /// <summary>
    /// Использовать аппаратное ускорение (если доступно)
    /// </summary>
    public bool UseHardwareAcceleration { get; set; } = true;

    /// <summary>
    /// Ширина выходного видео в пикселях
    /// </summary>
    public int Width { get; set; } = 1920;

    /// <summary>
    /// Высота выходного видео в пикселях
    /// </summary>
    public int Height { get; set; } = 1080;

    /// <summary>
    /// Частота кадров в секунду
    /// </summary>
    public int FPS { get; set; } = 60;

    /// <summary>
    /// Битрейт видео в бит/с
    /// </summary>
    public int VideoBitRate { get; set; } = 16000000;

    /// <summary>
    /// Кодек для видео (например, "libx264", "h264_nvenc")
    /// </summary>
    public string VideoCodecName { get; set; } = "libx264";

    /// <summary>
    /// Пресет кодирования (например, "ultrafast", "medium", "slow")
    /// </summary>
    public string EncodingPreset { get; set; } = "veryfast";

    /// <summary>
    /// Параметр CRF для контроля качества (меньше = лучше)
    /// </summary>
    public int? CRFValue { get; set; } = 23;

    /// <summary>
    /// Профиль кодирования (например, "baseline", "main", "high")
    /// </summary>
    public string VideoProfile { get; set; } = "main";

    /// <summary>
    /// Использовать запись аудио вместе с видео
    /// </summary>
    public bool EnableAudio { get; set; } = true;

    /// <summary>
    /// Устройство захвата звука (микрофон)
    /// </summary>
    public AudioDevice AudioDevice { get; set; }

    /// <summary>
    /// Формат аудио
    /// </summary>
    public AudioFormat AudioFormat { get; set; }

    /// <summary>
    /// Битрейт аудио в бит/с
    /// </summary>
    public int AudioBitRate { get; set; } = 128000;

    /// <summary>
    /// Кодек для аудио
    /// </summary>
    public AVCodecID AudioCodecID { get; set; } = AVCodecID.AV_CODEC_ID_AAC;

    /// <summary>
    /// Задержка аудио относительно видео в миллисекундах
    /// Положительное значение - аудио идет позже видео
    /// </summary>
    public int AudioDelay { get; set; }

    /// <summary>
    /// Использовать точную синхронизацию временных меток аудио и видео
    /// </summary>
    public bool UsePreciseSync { get; set; } = true;

    /// <summary>
    /// Корректировать временные метки, чтобы компенсировать
    /// расхождения между AudioRendererSDL и FFmpeg
    /// </summary>
    public bool ApplyPlaybackSpeedCorrection { get; set; } = true;

    /// <summary>
    /// Отношение между скоростью воспроизведения аудио и версией FFmpeg
    /// Значение больше 1.0 замедляет аудио, меньше 1.0 ускоряет
    /// </summary>
    public float PlaybackSpeedFactor { get; set; } = 1.0f;

    /// <summary>
    /// Формат пикселей для видео в FFmpeg
    /// </summary>
    public AVPixelFormat PixelFormat { get; set; }
}
