/*
 * Keeps a projection window's back buffer acquired at the latest positive requested size by
 * running release, resize and acquire from Prepare, once per frame. Each native step goes through
 * TryRun, which turns exceptions into RecordFailure calls. That method counts the failure by
 * stage, then either marks the device lost, after which every Prepare returns DeviceLost, or
 * schedules a doubling retry delay that Prepare honours through _nextAttemptMs. Width and Height
 * hold the size last resized to, and the desired fields hold the latest request.
 */
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Owns a projection HWND's native backbuffer state.
/// </summary>
internal sealed class ProjectionBackbufferLifecycle
{
    internal const long DefaultInitialBackoffMs = 16;
    internal const long DefaultMaxBackoffMs = 2_000;

    private readonly IProjectionBackbufferOperations _operations;
    private readonly long _initialBackoffMs;
    private readonly long _maxBackoffMs;

    private int _desiredWidth;
    private int _desiredHeight;
    private bool _acquired;
    private bool _deviceLost;
    /// <summary>
    /// Zero, as after a success, lets the next Prepare try at once; a failure sets it to nowMs plus
    /// the current delay.
    /// </summary>
    private long _nextAttemptMs;
    private long _currentBackoffMs;

    internal ProjectionBackbufferLifecycle(
        IProjectionBackbufferOperations operations,
        int width,
        int height,
        bool acquired,
        long initialBackoffMs = DefaultInitialBackoffMs,
        long maxBackoffMs = DefaultMaxBackoffMs)
    {
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialBackoffMs);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBackoffMs, initialBackoffMs);

        _operations = operations;
        Width = width;
        Height = height;
        _desiredWidth = width;
        _desiredHeight = height;
        _acquired = acquired;
        _initialBackoffMs = initialBackoffMs;
        _maxBackoffMs = maxBackoffMs;
    }

    internal int Width { get; private set; }
    internal int Height { get; private set; }
    /// <summary>
    /// Counts only failures that scheduled a backoff, and resets only after a full Acquire success,
    /// so an Acquire that recovers after a failed resize leaves it raised.
    /// </summary>
    internal int ConsecutiveFailures { get; private set; }
    internal long ReleaseFailureCount { get; private set; }
    internal long ResizeFailureCount { get; private set; }
    internal long AcquireFailureCount { get; private set; }
    internal long TotalFailureCount => ReleaseFailureCount + ResizeFailureCount + AcquireFailureCount;
    internal ProjectionBackbufferStage? LastFailureStage { get; private set; }
    internal Exception? LastFailure { get; private set; }

    internal GpuFaultDiagnostic? DeviceLossDiagnostic { get; private set; }

    internal ProjectionBackbufferReadiness Prepare(int desiredWidth, int desiredHeight, long nowMs)
    {
        if (_deviceLost)
        {
            return ProjectionBackbufferReadiness.DeviceLost;
        }

        // A zero or negative request keeps the previous desired size, so a 0×0 frame neither
        // resizes nor drops an acquired buffer.
        if (desiredWidth > 0 && desiredHeight > 0)
        {
            _desiredWidth = desiredWidth;
            _desiredHeight = desiredHeight;
        }

        bool sizeChanged = _desiredWidth != Width || _desiredHeight != Height;
        if (!sizeChanged && _acquired)
        {
            return ProjectionBackbufferReadiness.Ready;
        }

        // While backing off, a buffer still held at the old size keeps reporting Ready, so frames
        // keep presenting at the previous size until the retry.
        if (nowMs < _nextAttemptMs)
        {
            return _acquired
                ? ProjectionBackbufferReadiness.Ready
                : ProjectionBackbufferReadiness.NotReady;
        }

        if (sizeChanged)
        {
            if (_acquired)
            {
                // DXGI requires releasing the back buffer before ResizeBuffers.
                _acquired = false;
                // _acquired is cleared first, so if Release throws, the buffer counts as released
                // and the retry after backoff goes straight to Resize.
                if (!TryRun(ProjectionBackbufferStage.Release, nowMs))
                {
                    return Unready();
                }
            }

            if (!TryRun(ProjectionBackbufferStage.Resize, nowMs))
            {
                if (_deviceLost)
                {
                    return ProjectionBackbufferReadiness.DeviceLost;
                }

                // A failed resize can leave this HWND without a back buffer. Acquire the
                // existing contents immediately instead of serializing that valid recovery
                // behind the resize backoff; DXGI rejects the call only when none exist.
                if (!TryRun(ProjectionBackbufferStage.Acquire, nowMs, scheduleBackoff: false))
                {
                    return Unready();
                }

                // Width and Height stay at the old size here, so sizeChanged stays true and a
                // later Prepare retries the release and resize once the resize backoff expires.
                _acquired = true;
                return ProjectionBackbufferReadiness.Ready;
            }

            // Set only after a successful resize; if the Acquire below fails, the next Prepare
            // sees no size change and retries only Acquire.
            Width = _desiredWidth;
            Height = _desiredHeight;
        }

        if (!TryRun(ProjectionBackbufferStage.Acquire, nowMs))
        {
            return Unready();
        }

        _acquired = true;
        // A full success clears the backoff, so the next failure starts again from the initial
        // delay.
        ConsecutiveFailures = 0;
        _currentBackoffMs = 0;
        _nextAttemptMs = 0;
        return ProjectionBackbufferReadiness.Ready;
    }

    private ProjectionBackbufferReadiness Unready()
    {
        return _deviceLost
            ? ProjectionBackbufferReadiness.DeviceLost
            : ProjectionBackbufferReadiness.NotReady;
    }

    /// <summary>
    /// Every exception from a step is caught and recorded; with scheduleBackoff false the failure
    /// still counts and can still mark device loss, but the retry timer is left alone.
    /// </summary>
    private bool TryRun(ProjectionBackbufferStage stage, long nowMs, bool scheduleBackoff = true)
    {
        try
        {
            switch (stage)
            {
                case ProjectionBackbufferStage.Release:
                    _operations.Release();
                    break;
                case ProjectionBackbufferStage.Resize:
                    _operations.ResizeBuffers(_desiredWidth, _desiredHeight);
                    break;
                case ProjectionBackbufferStage.Acquire:
                    _operations.Acquire();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stage), stage, null);
            }

            return true;
        }
        catch (Exception ex)
        {
            RecordFailure(stage, ex, nowMs, scheduleBackoff);
            return false;
        }
    }

    private void RecordFailure(
        ProjectionBackbufferStage stage,
        Exception failure,
        long nowMs,
        bool scheduleBackoff)
    {
        switch (stage)
        {
            case ProjectionBackbufferStage.Release:
                ReleaseFailureCount++;
                break;
            case ProjectionBackbufferStage.Resize:
                ResizeFailureCount++;
                break;
            default:
                AcquireFailureCount++;
                break;
        }

        LastFailureStage = stage;
        LastFailure = failure;

        var diagnostic = GpuFaultClassifier.Classify(
            GpuFaultOperation.Present,
            failure.HResult,
            _operations.QueryDeviceRemovedReason());

        // Any kind other than None or InvalidCall is sticky device loss: no backoff is scheduled,
        // and Prepare returns DeviceLost from then on.
        if (diagnostic.Kind is not GpuFaultKind.None and not GpuFaultKind.InvalidCall)
        {
            _deviceLost = true;
            DeviceLossDiagnostic = diagnostic;
            return;
        }

        if (!scheduleBackoff)
        {
            return;
        }

        // Delays double from the initial value up to the cap; with the defaults that is 16, 32, 64
        // … 1024, then 2000 for every later failure, because 2048 is capped.
        ConsecutiveFailures++;
        _currentBackoffMs = _currentBackoffMs == 0
            ? _initialBackoffMs
            : Math.Min(_currentBackoffMs * 2, _maxBackoffMs);
        _nextAttemptMs = nowMs + _currentBackoffMs;
    }
}
