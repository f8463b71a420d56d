/*
 * Wraps a MediaCaptureEngine built by FFmpegRecorderFactory for a given visual. It exposes the
 * engine's capture, recording, streaming, virtual camera and output calls unchanged. Every method
 * forwards directly to the engine, so ordering rules, errors and return values are the engine's
 * own. Engine events are re-raised through private handlers as this class's own events, so
 * subscribers attach to the service rather than the engine. DisposeAsync detaches the handlers and
 * then disposes the engine, so calls made after that reach a disposed engine.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia;
using CallaVia.Studio.Recording.Base;
using CallaVia.Studio.Recording.Platform;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording
{
    public class MediaCaptureService : IAsyncDisposable
    {
        /// <summary>
        /// This class owns the engine alone. It is created in the constructor and disposed only in
        /// DisposeAsync.
        /// </summary>
        private readonly MediaCaptureEngine _impl;

        /// <summary>
        /// The fixed 1920×1080 size and the two null arguments go to the factory as written. The
        /// width, height and frame rate given to StartCaptureAsync are passed separately.
        /// </summary>
        public MediaCaptureService(Visual target)
        {
            // Используем FFmpeg движок
            _impl = FFmpegRecorderFactory.Create(target, 1920, 1080, null, null);
            
            // Подписываемся на события - пробрасываем наружу
            _impl.StatusChanged += HandleStatusChanged;
            // The handlers are named private methods rather than lambdas, so the same delegates
            // can be removed again in DisposeAsync.
            _impl.ProgressUpdated += HandleProgressUpdated;
            _impl.RecordingCompleted += HandleRecordingCompleted;
            _impl.RecordingError += HandleRecordingError;
            _impl.StreamingStatusChanged += HandleStreamingStatusChanged;
            _impl.VirtualCameraFpsUpdated += HandleVirtualCameraFpsUpdated;
            _impl.AudioLevelUpdated += HandleAudioLevelUpdated;

        }

        /// <summary>
        /// adaptiveFps defaults to true. The cancellation token is passed through untouched, so
        /// cancellation is handled by the engine.
        /// </summary>
        public Task StartCaptureAsync(int width, int height, int frameRate, bool adaptiveFps = true, System.Threading.CancellationToken ct = default)
            => _impl.StartCaptureAsync(width, height, frameRate, adaptiveFps, ct);

        public Task StopCaptureAsync() => _impl.StopCaptureAsync();
        public Task EnableRecordingAsync(string outputPath, RecorderSettings settings) => _impl.EnableRecordingAsync(outputPath, settings);
        public Task DisableRecordingAsync() => _impl.DisableRecordingAsync();
        public Task EnableStreamingAsync(StreamingSettings settings) => _impl.EnableStreamingAsync(settings);
        public Task DisableStreamingAsync() => _impl.DisableStreamingAsync();
        public Task EnableVirtualCameraAsync(Recording.VirtualCamera.VirtualCameraSettings settings) => _impl.EnableVirtualCameraAsync(settings);
        public Task DisableVirtualCameraAsync() => _impl.DisableVirtualCameraAsync();
        public Task EnableConfiguredOutputsAsync() => _impl.EnableConfiguredOutputsAsync();
        public Task DisableAllOutputsAsync() => _impl.DisableAllOutputsAsync();

        /// <summary>
        /// Read live from the engine on each access; nothing is cached here.
        /// </summary>
        public StreamingStatus StreamingStatus => _impl.StreamingStatus;


        /// <summary>
        /// Переключает (вкл/выкл) конкретный выход по имени
        /// </summary>
        public Task<bool> ToggleOutputAsync(string outputName, bool enable) => _impl.ToggleOutputAsync(outputName, enable);

        /// <summary>
        /// Проверяет, активен ли выход
        /// </summary>
        public bool IsOutputActive(string outputName) => _impl.IsOutputActive(outputName);

        /// <summary>
        /// Добавляет пользовательский выход
        /// </summary>
        public Task<bool> AddCustomOutputAsync(string outputName, IFrameOutput output) => _impl.AddCustomOutputAsync(outputName, output);

        /// <summary>
        /// Удаляет выход
        /// </summary>
        public Task<bool> RemoveCustomOutputAsync(string outputName) => _impl.RemoveCustomOutputAsync(outputName);

        // ===== Реализация IAsyncDisposable =====
        public async ValueTask DisposeAsync()
        {
            // Отписываемся от событий перед диспозом
            _impl.StatusChanged -= HandleStatusChanged;
            // These handlers are detached before the engine's disposal is awaited, so events
            // raised during shutdown for these six do not reach the service's subscribers.
            _impl.ProgressUpdated -= HandleProgressUpdated;
            _impl.RecordingCompleted -= HandleRecordingCompleted;
            _impl.RecordingError -= HandleRecordingError;
            _impl.StreamingStatusChanged -= HandleStreamingStatusChanged;
            _impl.VirtualCameraFpsUpdated -= HandleVirtualCameraFpsUpdated;
            
            // Awaited, so the service's disposal completes only after the engine's has.
            await _impl.DisposeAsync();
        }

        // ===== Обработчики событий =====
        private void HandleStatusChanged(RecordingStatus status) => StatusChanged?.Invoke(status);
        /// <summary>
        /// Each handler reads the public event at the moment it is raised, so subscribers added at
        /// any time after construction still receive engine events. With no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        private void HandleProgressUpdated(RecordingProgress progress) => ProgressUpdated?.Invoke(progress);
        private void HandleRecordingCompleted(string outputPath) => RecordingCompleted?.Invoke(outputPath);
        private void HandleRecordingError(Exception ex) => RecordingError?.Invoke(ex);
        private void HandleStreamingStatusChanged(StreamingStatus status) => StreamingStatusChanged?.Invoke(status);
        private void HandleVirtualCameraFpsUpdated(double fps) => VirtualCameraFpsUpdated?.Invoke(fps);
        private void HandleAudioLevelUpdated(double level) => AudioLevelUpdated?.Invoke(level);

        // ===== Публичные события (единый интерфейс) =====
        public event Action<RecordingStatus>? StatusChanged;
        public event Action<RecordingProgress>? ProgressUpdated;
        public event Action<string>? RecordingCompleted;
        public event Action<Exception>? RecordingError;
        public event Action<StreamingStatus>? StreamingStatusChanged;
        public event Action<double>? VirtualCameraFpsUpdated;
        public event Action<double>? AudioLevelUpdated;
    }
}
