using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Frame optimization class for recording performance
    /// </summary>
    public sealed class FrameOptimizer
    {
        private readonly int _targetFrameRate;
        private readonly bool _adaptiveFrameRate;

        private double _currentInterval;
        private double _targetIntervalMs;

        // Performance tracking
        private long _totalFrames;
        private long _droppedFrames;
        private readonly Stopwatch _fpsStopwatch = new();
        private readonly Stopwatch _recordingStopwatch = new();
        private int _processedFrames;
        private readonly object _statsLock = new();

        public FrameOptimizer(int targetFrameRate = 30, bool adaptiveFrameRate = true)
        {
            // A non-positive rate falls back to 30 fps, which also keeps the division below from
            // dividing by zero.
            _targetFrameRate = targetFrameRate > 0 ? targetFrameRate : 30;
            _adaptiveFrameRate = adaptiveFrameRate;
            // For example, 30 fps gives an interval of about 33.3 ms.
            _targetIntervalMs = 1000.0 / _targetFrameRate;
            _currentInterval = _targetIntervalMs;
        }

        /// <summary>
        /// Start the performance tracking
        /// </summary>
        public void StartTracking()
        {
            lock (_statsLock)
            {
                _totalFrames = 0;
                _droppedFrames = 0;
                _processedFrames = 0;
                _fpsStopwatch.Restart();
                _recordingStopwatch.Restart();
            }
        }

        /// <summary>
        /// Stop the performance tracking
        /// </summary>
        public void StopTracking()
        {
            lock (_statsLock)
            {
                _fpsStopwatch.Stop();
                _recordingStopwatch.Stop();
            }
        }

        /// <summary>
        /// Calculate the delay for the next frame based on performance feedback
        /// </summary>
        /// <param name="lastFrameDuration">Duration of the last frame processing in milliseconds</param>
        /// <returns>Delay in milliseconds before processing the next frame</returns>
        public int CalculateNextFrameDelay(double lastFrameDuration)
        {
            if (!_adaptiveFrameRate)
            {
                // In fixed mode the interval never adapts and no drop is counted.
                return (int)Math.Max(0, _targetIntervalMs - lastFrameDuration);
            }

            lock (_statsLock)
            {
                // If the last frame took too long, adjust the interval
                if (lastFrameDuration > _targetIntervalMs * 1.1)
                {
                    _currentInterval = Math.Min(_currentInterval * 1.05, _targetIntervalMs * 2);
                    _droppedFrames++;
                }
                else if (lastFrameDuration < _targetIntervalMs * 0.8 && _currentInterval > _targetIntervalMs)
                {
                    _currentInterval = Math.Max(_currentInterval * 0.95, _targetIntervalMs);
                }

                // The delay is what remains of the interval after the work already done; for
                // example, a 33.3 ms interval after a 20 ms frame gives 13 ms, truncated to an int
                // and never negative.
                return (int)Math.Max(0, _currentInterval - lastFrameDuration);
            }
        }

        /// <summary>
        /// Register a successfully processed frame
        /// </summary>
        public void RegisterProcessedFrame()
        {
            lock (_statsLock)
            {
                // TotalFrames counts only processed frames, so DropRate is dropped divided by
                // processed frames and can exceed 1.
                _totalFrames++;
                _processedFrames++;
            }
        }

        /// <summary>
        /// Register a dropped frame due to performance constraints
        /// </summary>
        public void RegisterDroppedFrame()
        {
            lock (_statsLock)
            {
                _droppedFrames++;
            }
        }

        /// <summary>
        /// Get current performance metrics
        /// </summary>
        /// <returns>Performance statistics</returns>
        public PerformanceMetrics GetMetrics()
        {
            lock (_statsLock)
            {
                var elapsedSeconds = _fpsStopwatch.Elapsed.TotalSeconds;
                // FPS is measured over the window since the last reset, so its accuracy depends on
                // how often this method is called.
                var currentFps = elapsedSeconds > 0 ? _processedFrames / elapsedSeconds : 0;

                // Reset FPS counter every second
                if (elapsedSeconds >= 1.0)
                {
                    _processedFrames = 0;
                    _fpsStopwatch.Restart();
                }

                return new PerformanceMetrics
                {
                    TotalFrames = _totalFrames,
                    DroppedFrames = _droppedFrames,
                    CurrentFps = currentFps,
                    TargetFps = _targetFrameRate,
                    RecordingDuration = _recordingStopwatch.Elapsed,
                    CurrentInterval = _currentInterval,
                    IsAdaptive = _adaptiveFrameRate
                };
            }
        }

        /// <summary>
        /// Calculate optimal bitrate based on video dimensions and quality settings
        /// </summary>
        /// <param name="width">Video width</param>
        /// <param name="height">Video height</param>
        /// <param name="configuredBitrate">User configured bitrate</param>
        /// <param name="quality">Quality setting</param>
        /// <returns>Estimated bitrate</returns>
        public double EstimateBitrate(int width, int height, int? configuredBitrate, int quality)
        {
            // Any configured value, including zero, is returned unchanged and skips the estimate.
            if (configuredBitrate.HasValue)
            {
                return configuredBitrate.Value;
            }

            // Estimate based on resolution and quality
            const double referencePixels = 1920.0 * 1080.0; // 1080p reference
            // Width times height is computed in int; for example, 1280x720 gives 921,600 pixels,
            // which is 0.444 of 1080p, so the base is about 1,778.
            var videoPixels = width * height;
            var baseBitrate = 4000.0 * (videoPixels / referencePixels); // 4000 for 1080p

            // Adjust for quality (higher quality = higher bitrate)
            var qualityMultiplier = 1.0;
            // Quality from 11 to 19 keeps the multiplier at 1.0; for example, 1080p at quality 20
            // gives 6000 and at quality 10 gives 2000.
            if (quality >= 20)
            {
                qualityMultiplier = 1.5; // High quality
            }
            else if (quality <= 10)
            {
                qualityMultiplier = 0.5; // Low quality
            }

            return baseBitrate * qualityMultiplier;
        }

        /// <summary>
        /// Asynchronously wait for the optimal time to process the next frame
        /// </summary>
        /// <param name="lastFrameDuration">Duration of the last frame processing in milliseconds</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task that completes when it's time to process the next frame</returns>
        public async Task WaitForNextFrameAsync(double lastFrameDuration, CancellationToken cancellationToken)
        {
            var delay = this.CalculateNextFrameDelay(lastFrameDuration);
            if (delay > 0)
            {
                // A cancelled token makes this throw TaskCanceledException rather than return.
                await Task.Delay(delay, cancellationToken);
            }
        }

        /// <summary>
        /// Reset the adaptive interval to the target interval
        /// </summary>
        public void ResetInterval()
        {
            lock (_statsLock)
            {
                _currentInterval = _targetIntervalMs;
            }
        }
    }

    /// <summary>
    /// Performance metrics data structure
    /// </summary>
    public class PerformanceMetrics
    {
        public long TotalFrames { get; init; }
        public long DroppedFrames { get; init; }
        public double CurrentFps { get; init; }
        public double TargetFps { get; init; }
        public TimeSpan RecordingDuration { get; init; }
        public double CurrentInterval { get; init; }
        public bool IsAdaptive { get; init; }

        /// <summary>
        /// Calculate drop rate (dropped vs total frames)
        /// </summary>
        public double DropRate
        {
            get
            {
                // With no processed frames the rate is reported as 0 instead of dividing by zero.
                if (TotalFrames <= 0)
                {
                    return 0;
                }

                return (double)DroppedFrames / TotalFrames;
            }
        }

        /// <summary>
        /// Calculate efficiency rate (actual vs target FPS)
        /// </summary>
        public double EfficiencyRate
        {
            get
            {
                // With no target rate the efficiency is reported as 0 instead of dividing by zero.
                if (TargetFps <= 0)
                {
                    return 0;
                }

                return CurrentFps / TargetFps;
            }
        }
    }
}
