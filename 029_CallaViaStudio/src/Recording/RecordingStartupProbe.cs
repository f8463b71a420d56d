/*
 * While startup metrics are sampling, periodically posts a callback to the Avalonia UI thread and
 * lets the metrics time how long each posted probe takes to run. Meanwhile it forwards the
 * compositor's startup render ticks to the metrics. A thread-pool timer fires every 100 ms; on
 * each tick it checks sampling, asks the metrics whether a probe may start, and posts one. When
 * sampling ends or posting fails, the probe disposes itself, which stops sampling, disposes the
 * timer and unhooks the render-tick handler, and a guard makes that teardown run only once.
 */
using System;
using System.Threading;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Owns optional high-rate UI roundtrip probing for a single recording session.
/// </summary>
internal sealed class RecordingStartupProbe : IDisposable
{
    private const int UiProbeIntervalMs = 100;

    private readonly RecordingStartupMetrics _metrics;
    private readonly SceneCompositorService? _compositor;
    private readonly Timer _timer;
    private readonly Action _uiCallback;
    private int _disposed;

    internal RecordingStartupProbe(
        RecordingStartupMetrics metrics,
        SceneCompositorService? compositor)
    {
        _metrics = metrics;
        _compositor = compositor;
        // The delegate is created once here, so every post reuses the same instance instead of
        // allocating a new one.
        _uiCallback = OnUiCallback;
        // The timer starts stopped so the render-tick handler can be attached before any tick
        // fires.
        _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);

        if (_compositor is not null)
        {
            _compositor.StartupRenderTick += _metrics.RecordRenderTick;
        }

        _timer.Change(UiProbeIntervalMs, UiProbeIntervalMs);
        // Runs one probe right away instead of waiting for the first interval, so later ticks
        // follow at about 100, 200 and 300 ms.
        OnTimer(null);
    }

    private void OnTimer(object? state)
    {
        // A timer callback can still arrive after Dispose has started, so each tick checks the
        // flag first.
        if (Volatile.Read(ref _disposed) != 0) return;

        long now = MonotonicClock.NowNs;
        if (!_metrics.IsSampling(now))
        {
            // Once sampling has ended, the probe tears itself down from the timer thread.
            Dispose();
            return;
        }

        // When the metrics decline to start a probe at this moment, this tick posts nothing.
        if (!_metrics.TryBeginUiProbe(now))
        {
            return;
        }

        try
        {
            Dispatcher.UIThread.Post(_uiCallback, DispatcherPriority.Normal);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn(
                "RecordingStartupProbe",
                $"UI startup probe could not be posted: {ex.GetType().Name}: {ex.Message}");
            // If a probe cannot be posted, sampling stops instead of retrying on every tick.
            Dispose();
        }
    }

    private void OnUiCallback()
    {
        _metrics.CompleteUiProbe(MonotonicClock.NowNs);
    }

    public void Dispose()
    {
        // Only the first caller does the teardown, so the timer thread and the owner calling
        // Dispose at the same time cannot run it twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _metrics.StopSampling(MonotonicClock.NowNs);
        _timer.Dispose();
        if (_compositor is not null)
        {
            // This removes the same handler method that the constructor attached.
            _compositor.StartupRenderTick -= _metrics.RecordRenderTick;
        }
    }
}
