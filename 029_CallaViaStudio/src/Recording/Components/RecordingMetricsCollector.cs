/*
 * Collects recording statistics by wrapping a new adaptive FrameOptimizer for each tracking
 * session. Once a second it raises ProgressUpdated with a snapshot from GetCurrentProgress.
 * StartTracking must be called for frame counts to be recorded. Before it, or after StopTracking,
 * frame registrations are ignored and progress comes back as all zeros.
 */
using Avalonia.Threading;
using System;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    public class RecordingMetricsCollector : IRecordingMetrics, IDisposable
    {
        private FrameOptimizer? _frameOptimizer;
        private DispatcherTimer? _monitorTimer;
        private readonly int _frameRate;
        private readonly int _width;
        private readonly int _height;
        private readonly int _videoBitrate;
        private readonly int _videoQuality;
        private long _totalBytesWritten;

        public event Action<RecordingProgress>? ProgressUpdated;

        public RecordingMetricsCollector(int frameRate, int width, int height, int videoBitrate, int videoQuality)
        {
            _frameRate = frameRate;
            _width = width;
            _height = height;
            _videoBitrate = videoBitrate;
            _videoQuality = videoQuality;
        }

        public void StartTracking()
        {
            _frameOptimizer = new FrameOptimizer(_frameRate, adaptiveFrameRate: true);
            _frameOptimizer.StartTracking();

            _totalBytesWritten = 0;

            // DispatcherTimer ticks through the Avalonia dispatcher, so ProgressUpdated handlers
            // run there.
            _monitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _monitorTimer.Tick += OnMonitorTick;
            _monitorTimer.Start();
        }

        public void StopTracking()
        {
            _monitorTimer?.Stop();
            _monitorTimer = null;

            _frameOptimizer?.StopTracking();
            _frameOptimizer = null;
        }

        public void RegisterProcessedFrame()
        {
            _frameOptimizer?.RegisterProcessedFrame();
        }

        public void RegisterBytesWritten(long bytes)
        {
            _totalBytesWritten += bytes;
        }

        public RecordingProgress GetCurrentProgress()
        {
            if (_frameOptimizer == null)
            {
                return new RecordingProgress
                {
                    Duration = TimeSpan.Zero,
                    TotalFrames = 0,
                    DroppedFrames = 0,
                    FrameRate = 0,
                    Bitrate = 0
                };
            }

            // GetMetrics restarts the optimizer's FPS window once a second has passed, so each
            // call affects the next FrameRate reading. With the one-second timer, each tick
            // reports roughly the frames processed since the previous tick.
            var metrics = _frameOptimizer.GetMetrics();
            // _videoBitrate is always passed as a value, so EstimateBitrate returns it unchanged
            // and its resolution and quality estimate is not reached here.
            var estimatedBitrate = _frameOptimizer.EstimateBitrate(_width, _height, _videoBitrate, _videoQuality);

            return new RecordingProgress
            {
                Duration = metrics.RecordingDuration,
                TotalFrames = metrics.TotalFrames,
                DroppedFrames = (int)metrics.DroppedFrames,
                FrameRate = metrics.CurrentFps,
                Bitrate = estimatedBitrate
            };
        }

        private void OnMonitorTick(object? sender, EventArgs e)
        {
            var progress = GetCurrentProgress();
            ProgressUpdated?.Invoke(progress);
        }

        public void Dispose()
        {
            // Dispose only stops tracking. A second call finds both fields already null and does
            // nothing more.
            this.StopTracking();
        }
    }
}
