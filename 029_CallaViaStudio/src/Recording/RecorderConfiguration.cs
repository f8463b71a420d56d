using Avalonia;

namespace CallaVia.Studio.Recording
{
    /// <summary>
    /// Конфигурация рекордера
    /// </summary>
    public class RecorderConfiguration
    {
        /// <summary>
        /// Целевой визуальный элемент для захвата
        /// </summary>
        public required Visual CaptureTarget { get; init; }

        /// <summary>
        /// Ширина видео
        /// </summary>
        public int Width { get; init; } = 1920;

        /// <summary>
        /// Высота видео
        /// </summary>
        public int Height { get; init; } = 1080;

        /// <summary>
        /// Настройки рекордера
        /// </summary>
        public RecorderSettings Settings { get; init; } = new();

        /// <summary>
        /// Настройки стриминга (RTMP)
        /// </summary>
        public StreamingSettings StreamingSettings { get; init; } = new();
    }
}
