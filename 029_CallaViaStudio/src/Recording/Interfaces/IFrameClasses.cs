using System;

namespace CallaVia.Studio.Recording.Interfaces
{
    /// <summary>
    /// 🔥 PURE IMMUTABLE DATA: Захваченный кадр с метаданными
    /// </summary>
    public class CapturedFrame
    {
        /// <summary>
        /// Данные кадра (RGBA)
        /// </summary>
        public byte[] Data { get; init; } = Array.Empty<byte>();
        
        /// <summary>
        /// Временная метка захвата
        /// </summary>
        public DateTime Timestamp { get; init; }
        
        /// <summary>
        /// Номер кадра
        /// </summary>
        public long FrameNumber { get; init; }
        
        /// <summary>
        /// Время захвата в мс
        /// </summary>
        public double CaptureTimeMs { get; init; }
    }
    
    /// <summary>
    /// Статистика захвата
    /// </summary>
    public class CaptureStatistics
    {
        /// <summary>
        /// Количество захваченных кадров
        /// </summary>
        public long CapturedFrames { get; set; }
        
        /// <summary>
        /// Количество пропущенных кадров
        /// </summary>
        public long DroppedFrames { get; set; }
        
        /// <summary>
        /// Текущий FPS
        /// </summary>
        public double CurrentFps { get; set; }
        
        /// <summary>
        /// Целевой FPS
        /// </summary>
        public double TargetFps { get; set; }
        
        /// <summary>
        /// Среднее время захвата в мс
        /// </summary>
        public double AverageCaptureTimeMs { get; set; }
        
        /// <summary>
        /// Время работы
        /// </summary>
        public TimeSpan Uptime { get; set; }
    }
}
