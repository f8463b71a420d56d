/*
 * Snapshot of recording statistics with derived read-only views. FrameCount and CurrentFps mirror
 * other properties, and FileSize converts kilobytes to bytes.
 */
using System;

namespace CallaVia.Studio.Recording
{
    /// <summary>
    /// Прогресс записи
    /// </summary>
    public class RecordingProgress
    {
        public TimeSpan Duration { get; set; }
        public double FrameRate { get; set; }

        public long TotalFrames { get; set; }
        public long FrameCount => TotalFrames;

        public int DroppedFrames { get; set; }
        public int FileSizeKB { get; set; }
        public long FileSize => FileSizeKB * 1024L;

        public double CurrentFps => FrameRate;

        public double Bitrate { get; set; }

        /// <summary>
        /// Percentage of dropped frames, or 0 when no frames were counted. Example: 3 dropped of
        /// 600 gives 0.5.
        /// </summary>
        public double DropRate => TotalFrames != 0
            ? (DroppedFrames / (double)TotalFrames) * 100
            : 0;
    }
}
