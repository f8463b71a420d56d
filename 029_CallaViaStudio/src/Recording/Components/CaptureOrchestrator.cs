/*
 * Runs a timed frame-capture loop on a background task. StartAsync initializes the IFrameCapture,
 * clears the counters and starts CaptureLoopAsync. The loop captures each frame on the Avalonia UI
 * thread, raises FrameCaptured with it, and lets FrameOptimizer wait until the next frame is due.
 * PauseAsync and ResumeAsync only flip a flag that the loop reads under _pauseSemaphore, so the
 * loop keeps running and idles while paused. StopAsync cancels the loop, awaits it and returns to
 * Idle, and Dispose calls it synchronously before disposing the capture source. Start is allowed
 * only from Idle or Error, Pause only from Running, and Resume only from Paused.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Оркестратор захвата видео
    /// Радикально упрощен по сравнению с оригинальными AvalonVideoRecorder/FFmpegRecorder
    /// 
    /// Применяет Open/Closed Principle - можно расширять функциональность без изменения кода
    /// Применяет Single Responsibility - одна задача: координация захвата
    /// </summary>
    public class CaptureOrchestrator : ICaptureOrchestrator, IDisposable
    {
        /// <summary>
        /// The orchestrator owns the capture source: Dispose disposes it after stopping the loop.
        /// </summary>
        private readonly IFrameCapture _frameCapture;
        /// <summary>
        /// The constructor always sets this, so frame pacing in the loop goes through the
        /// optimizer.
        /// </summary>
        private readonly FrameOptimizer? _frameOptimizer; // 🚀 Оптимизация FPS по образцу FFmpegRecorder
        private readonly int _targetFps;
        private readonly bool _adaptiveFps;
        /// <summary>
        /// Guards _isPaused between PauseAsync/ResumeAsync and the loop. The loop holds it during
        /// its 100 ms paused sleep, so a pause or resume call may wait for that sleep to finish.
        /// </summary>
        private readonly SemaphoreSlim _pauseSemaphore = new(1, 1);
        /// <summary>
        /// ResetStatistics restarts this on each start and StopAsync stops it, so Uptime stays
        /// frozen after a stop until the next start.
        /// </summary>
        private readonly Stopwatch _uptimeStopwatch = new();
        /// <summary>
        /// Times the current one-second FPS window and restarts whenever that window closes.
        /// </summary>
        private readonly Stopwatch _fpsStopwatch = new();
        
        private CaptureState _state = CaptureState.Idle;
        private Task? _captureTask;
        private CancellationTokenSource? _cancellationTokenSource;
        private bool _isPaused;
        
        // Статистика
        private long _capturedFrames;
        private long _droppedFrames;
        /// <summary>
        /// Counts frames in the current FPS window and is cleared each time CurrentFps is
        /// recomputed.
        /// </summary>
        private int _fpsFrameCount;
        private double _currentFps;
        /// <summary>
        /// Sum of per-frame capture times; GetStatistics divides it by _capturedFrames to get the
        /// average.
        /// </summary>
        private double _totalCaptureTimeMs;
        
        public event Action<CapturedFrame>? FrameCaptured;
        public event Action<CaptureState>? StateChanged;
        public event Action<Exception>? CaptureError;
        
        public CaptureState State => _state;
        
        public CaptureOrchestrator(
            IFrameCapture frameCapture,
            int targetFps = 30,
            bool adaptiveFps = true)
        {
            // A null source is rejected here, so the loop and Dispose never need to check it.
            _frameCapture = frameCapture ?? throw new ArgumentNullException(nameof(frameCapture));
            _targetFps = targetFps;
            _adaptiveFps = adaptiveFps;
            
            // 🚀 Инициализируем FrameOptimizer для адаптивного FPS
            _frameOptimizer = new FrameOptimizer(targetFps, adaptiveFps);
        }
        
        /// <summary>
        /// Начать захват
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // A restart is allowed after an error as well as from Idle. Starting, Running, Paused
            // or Stopping throw instead.
            if (_state != CaptureState.Idle && _state != CaptureState.Error)
                throw new InvalidOperationException($"Cannot start from state: {_state}");
            
            UpdateState(CaptureState.Starting);
            
            try
            {
                // Initialize runs before any task or token source exists. If it throws, the catch
                // moves to Error, raises CaptureError and rethrows, leaving nothing to clean up.
                _frameCapture.Initialize();
                
                // 🚀 Запускаем отслеживание FPS как в FFmpegRecorder
                _frameOptimizer?.StartTracking();
                
                // Counters are cleared on every start, so the statistics describe only the current
                // session.
                ResetStatistics();
                
                // Создаем линкованный cancellation token
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
                // Запускаем задачу захвата
                _captureTask = Task.Run(() => CaptureLoopAsync(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
                
                // Running is reported as soon as the loop task is queued, not after the first
                // frame arrives.
                UpdateState(CaptureState.Running);
            }
            catch (Exception ex)
            {
                UpdateState(CaptureState.Error);
                CaptureError?.Invoke(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Остановить захват
        /// </summary>
        public async Task StopAsync()
        {
            // Stopping twice, or stopping when never started, does nothing. From Running, Paused
            // or Error the call still cancels and awaits the loop.
            if (_state == CaptureState.Idle || _state == CaptureState.Stopping)
                return;
            
            UpdateState(CaptureState.Stopping);
            
            try
            {
                // Cancelling wakes the loop from whatever it is waiting on: the semaphore, the
                // pause sleep, the UI-thread capture or the pacing delay.
                _cancellationTokenSource?.Cancel();
                
                if (_captureTask != null)
                {
                    try
                    {
                        // If Task.Run saw the token already cancelled, the task itself is
                        // cancelled and this await throws the exception ignored below. The loop
                        // catches its own failures, so those are not rethrown here.
                        await _captureTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Ожидаемое исключение при отмене
                    }
                }
                
                _frameOptimizer?.StopTracking(); // 🚀 Останавливаем отслеживание FPS
                _uptimeStopwatch.Stop();
                
                UpdateState(CaptureState.Idle);
            }
            catch (Exception ex)
            {
                UpdateState(CaptureState.Error);
                CaptureError?.Invoke(ex);
                throw;
            }
            finally
            {
                // This runs on success and on failure, so the next StartAsync always gets a fresh
                // token source and task.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _captureTask = null;
            }
        }
        
        /// <summary>
        /// Приостановить захват
        /// </summary>
        public async Task PauseAsync()
        {
            if (_state != CaptureState.Running)
                throw new InvalidOperationException($"Cannot pause from state: {_state}");
            
            await _pauseSemaphore.WaitAsync();
            try
            {
                // This only sets the flag. The loop sees it on its next pass, so one more frame
                // may be captured after PauseAsync returns.
                _isPaused = true;
                UpdateState(CaptureState.Paused);
            }
            finally
            {
                _pauseSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Возобновить захват
        /// </summary>
        public async Task ResumeAsync()
        {
            if (_state != CaptureState.Paused)
                throw new InvalidOperationException($"Cannot resume from state: {_state}");
            
            await _pauseSemaphore.WaitAsync();
            try
            {
                _isPaused = false;
                UpdateState(CaptureState.Running);
            }
            finally
            {
                _pauseSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Основной цикл захвата с поддержкой паузы и адаптивного FPS
        /// </summary>
        private async Task CaptureLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Проверяем паузу
                    await _pauseSemaphore.WaitAsync(cancellationToken);
                    try
                    {
                        // While paused, the loop sleeps 100 ms and checks again, without capturing
                        // frames or counting them as dropped.
                        if (_isPaused)
                        {
                            await Task.Delay(100, cancellationToken);
                            continue;
                        }
                    }
                    finally
                    {
                        _pauseSemaphore.Release();
                    }
                    
                    // Times the whole pass, including the wait for the UI thread. The result feeds
                    // both CaptureTimeMs and frame pacing.
                    var sw = Stopwatch.StartNew();
                    
                    // Захватываем кадр в UI потоке (интегрированный подход)
                    // The wait ends on cancellation, so a caller blocking the UI thread in Dispose
                    // is not left waiting for a frame that the UI thread cannot capture.
                    var frameData = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => 
                        cancellationToken.IsCancellationRequested ? null : _frameCapture.CaptureFrame()
                    ).GetTask().WaitAsync(cancellationToken);
                    
                    // A null result comes from a cancelled request or from CaptureFrame itself,
                    // and is counted as a dropped frame.
                    if (frameData != null)
                    {
                        // FrameNumber below is read before UpdateCaptureStatistics increments the
                        // count, so frames are numbered from 0.
                        var captureTime = sw.Elapsed.TotalMilliseconds;
                        
                        // Создаем объект кадра
                        var capturedFrame = new CapturedFrame
                        {
                            Data = frameData,
                            Timestamp = DateTime.UtcNow,
                            FrameNumber = _capturedFrames,
                            CaptureTimeMs = captureTime
                        };
                        
                        // Отправляем кадр (БЕЗ буферизации)
                        FrameCaptured?.Invoke(capturedFrame);
                        
                        // Обновляем статистику
                        UpdateCaptureStatistics(captureTime);
                        
                        // 🚀 Регистрируем кадр в оптимизаторе для отслеживания FPS
                        _frameOptimizer?.RegisterProcessedFrame();
                    }
                    else
                    {
                        _droppedFrames++;
                    }
                    
                    // 🚀 Используем FrameOptimizer для адаптивного FPS
                    if (_frameOptimizer != null)
                    {
                        // Passes this pass's elapsed time to FrameOptimizer, which decides how
                        // long to wait before the next capture; cancellation ends the wait.
                        await _frameOptimizer.WaitForNextFrameAsync(sw.Elapsed.TotalMilliseconds, cancellationToken);
                    }
                    else
                    {
                        // Fallback: фиксированный FPS
                        var delay = Math.Max(0, (int)(1000.0 / _targetFps - sw.Elapsed.TotalMilliseconds));
                        if (delay > 0)
                        {
                            await Task.Delay(delay, cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Нормальное завершение
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop for good and sets Error. StopAsync can still be
                // called afterwards to clean up and return to Idle.
                UpdateState(CaptureState.Error);
                CaptureError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// Обновить статистику захвата
        /// </summary>
        private void UpdateCaptureStatistics(double captureTimeMs)
        {
            _capturedFrames++;
            _totalCaptureTimeMs += captureTimeMs;
            
            // Обновляем FPS
            _fpsFrameCount++;
            if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                // Example: 31 frames counted when the window reaches 1033 ms gives 31 / 1.033 ≈
                // 30.0. The value changes only once per window, so it stays 0 during the first
                // second.
                _currentFps = _fpsFrameCount / (_fpsStopwatch.ElapsedMilliseconds / 1000.0);
                _fpsFrameCount = 0;
                _fpsStopwatch.Restart();
            }
        }
        
        /// <summary>
        /// Получить текущую статистику
        /// </summary>
        public CaptureStatistics GetStatistics()
        {
            // The average is guarded against zero frames. For example, 300 frames totalling 1500
            // ms give 5 ms.
            return new CaptureStatistics
            {
                CapturedFrames = _capturedFrames,
                DroppedFrames = _droppedFrames,
                CurrentFps = _currentFps,
                TargetFps = _targetFps,
                AverageCaptureTimeMs = _capturedFrames > 0 ? _totalCaptureTimeMs / _capturedFrames : 0,
                Uptime = _uptimeStopwatch.Elapsed
            };
        }
        
        /// <summary>
        /// Сбросить статистику
        /// </summary>
        private void ResetStatistics()
        {
            _capturedFrames = 0;
            _droppedFrames = 0;
            _currentFps = 0;
            _fpsFrameCount = 0;
            _totalCaptureTimeMs = 0;
            _uptimeStopwatch.Restart();
            _fpsStopwatch.Restart();
        }
        
        /// <summary>
        /// Обновить состояние
        /// </summary>
        private void UpdateState(CaptureState newState)
        {
            // StateChanged fires only on a real change. When the loop reports Error, handlers run
            // on the capture task's thread.
            if (_state != newState)
            {
                _state = newState;
                StateChanged?.Invoke(newState);
            }
        }
        
        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // Синхронная остановка
            StopAsync().GetAwaiter().GetResult();
            
            // By this point StopAsync has awaited the loop, so the loop no longer uses the
            // semaphore or the capture source.
            _pauseSemaphore?.Dispose();
            _frameCapture?.Dispose();
        }
    }
}
