/*
 * Mutable set of capture, audio, video encoding and output options passed to the recording engine.
 * Four static presets each return a fresh instance. Several read-only members (Crf, VideoBitRate,
 * Preset) mirror other properties, so the underlying property is the only way to change them.
 * Values are stored as given: none of the ranges in the comments are checked here.
 */
using System.Threading;
using CallaVia.Studio.Camera;

namespace CallaVia.Studio.Recording
{
    public class RecorderSettings
    {
        public int FrameRate { get; set; } = 30;
        public string? AudioDevice { get; set; }
        public string? DesktopAudioDevice { get; set; }
        
        public double MicrophoneVolume { get; set; } = 1.0; // Громкость микрофона (0.0 - 1.0)
        public double DesktopAudioVolume { get; set; } = 1.0; // Громкость системного аудио (0.0 - 1.0)
        public bool EnableDesktopAudio { get; set; } = false; // Записывать аудио рабочего стола
        public bool EnableSecondMicrophone { get; set; } = false; // Второй микрофон
        public string? SecondMicrophoneDevice { get; set; } // Устройство второго микрофона
        public double SecondMicrophoneVolume { get; set; } = 1.0; // Громкость второго микрофона
        public int AudioBitrate { get; set; } = 128; // Битрейт аудио в kbps (64, 96, 128, 192, 256)

        // Видео настройки (FFmpeg)
        public int VideoQuality { get; set; } = 23; // CRF (0-51, меньше = лучше)
        /// <summary>
        /// Always equals VideoQuality and has no setter, so CRF is changed through VideoQuality.
        /// </summary>
        public int Crf => VideoQuality; // Alias для совместимости
        public int? VideoBitrate { get; set; } // Явный video bitrate (kbps)
        /// <summary>
        /// Returns 2500 when VideoBitrate is unset. For example, VideoBitrate = 4000 gives 4000,
        /// and null gives 2500.
        /// </summary>
        public int VideoBitRate => VideoBitrate ?? 2500; // Alias с дефолтом для совместимости

        public string EncodingPreset { get; set; } = "ultrafast"; // Preset кодирования (ultrafast - минимальная задержка)

        /// <summary>
        /// Each preset getter builds a new object on every access, so changing a returned instance
        /// never affects the next one. Properties a preset does not name keep their declared
        /// defaults, e.g. PreferExternalFFmpeg stays true and HardwareEncoder stays null.
        /// </summary>
        public static RecorderSettings HighQuality => new()
        {
            FrameRate = 60,
            AudioBitrate = 192,
            VideoQuality = 18,
            EncodingPreset = "fast"
        };

        public static RecorderSettings Balanced => new()
        {
            FrameRate = 30,
            AudioBitrate = 128,
            VideoQuality = 23,
            EncodingPreset = "medium"
        };

        public static RecorderSettings Compact => new()
        {
            FrameRate = 30,
            AudioBitrate = 96,
            VideoQuality = 28,
            EncodingPreset = "veryfast"
        };

        /// <summary>
        /// AdaptiveFrameRate is already true by default, so naming it here makes this preset match
        /// the default rather than change it.
        /// </summary>
        public static RecorderSettings Streaming => new()
        {
            FrameRate = 30,
            AudioBitrate = 128,
            VideoQuality = 23,
            EncodingPreset = "ultrafast", // минимальная задержка для стриминга
            AdaptiveFrameRate = true // включить адаптивный FPS для стриминга
        };

        // Адаптивная частота кадров
        public bool AdaptiveFrameRate { get; set; } = true; // адаптировать FPS под нагрузку

        // Предпочитать внешний процесс FFmpeg
        public bool PreferExternalFFmpeg { get; set; } = true;

        // Настройки производительности
        public int MaxVideoBufferSize { get; set; } = 120;
        /// <summary>
        /// This is System.Threading.ThreadPriority, which is why that namespace is imported.
        /// </summary>
        public ThreadPriority CaptureThreadPriority { get; set; } = ThreadPriority.AboveNormal;

        // Ускорение записи
        public bool UseFastStart { get; set; } = true; // faststart -movflags +faststart для быстрого старта файла
        /// <summary>
        /// Declared as a public field rather than a property, so code that enumerates only
        /// properties through reflection does not see it.
        /// </summary>
        public bool AutoHardwareAcceleration = true; // автоматически выбирать аппаратный энкодер

        /// <summary>
        /// Записывать ли видео в файл.
        /// </summary>
        public bool EnableRecording { get; set; } = true;

        /// <summary>
        /// Сохранять аудио в отдельный файл (для STT)
        /// </summary>
        public bool SaveSeparateAudioTrack { get; set; } = true;

        /// <summary>
        /// Формат отдельного аудио файла (для STT)
        /// </summary>
        public string SeparateAudioFormat { get; set; } = "wav"; // wav, m4a, flac

        /// <summary>
        /// Битрейт отдельного аудио файла (для STT) в kbps
        /// </summary>
        public int SeparateAudioBitrate { get; set; } = 192;

        /// <summary>
        /// Сдвиг синхронизации аудио/видео в секундах.
        /// </summary>
        public double AudioSyncOffset { get; set; } = -0.1;

        /// <summary>
        /// Always returns EncodingPreset and has no setter.
        /// </summary>
        public string? Preset { get => EncodingPreset; }

        /// <summary>
        /// Включить автосинхронизацию аудио/видео.
        /// </summary>
        public bool EnableAVSync { get; set; } = false;

        /// <summary>
        /// FFmpeg аппаратный энкодер.
        /// "auto" (или null) - выбрать автоматически
        /// "nvenc", "qsv", "amf", "videotoolbox" - конкретный GPU энкодер
        /// </summary>
        public string? HardwareEncoder { get; set; }

        /// <summary>
        /// Настройки виртуальной камеры
        /// </summary>
        public VirtualCamera.VirtualCameraSettings VirtualCamera { get; set; }
    }
}
