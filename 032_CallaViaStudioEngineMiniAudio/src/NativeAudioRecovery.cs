/*
 * Serialises start, stop, recovery and disposal under one lock around caller-supplied delegates.
 * _wanted records whether the device should run; Start sets it, and Stop, Dispose and
 * non-retryable failures clear it. RequestRecovery restarts a dropped device only while wanted,
 * and schedules itself again after RetryDelay when the failure is NativeAudioUnavailableException.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// Serialises start, stop and recovery of one device. Recovery restarts a device that the backend
/// dropped while it was wanted, retrying unavailable backends after a delay.
/// </summary>
internal sealed class NativeAudioRecovery : IDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    private readonly System.Action _start;
    private readonly System.Action _stop;
    private readonly Func<bool> _isActive;
    private readonly Func<Exception?> _failure;
    private readonly Action<Exception> _report;
    private readonly object _gate = new();
    private bool _wanted;
    private bool _disposed;

    internal NativeAudioRecovery(System.Action start, System.Action stop, Func<bool> isActive,
        Func<Exception?> failure, Action<Exception> report)
    {
        _start = start;
        _stop = stop;
        _isActive = isActive;
        _failure = failure;
        _report = report;
    }

    internal void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Already running, so a repeated Start is a no-op.
            if (_isActive()) return;
            _wanted = true;
            try
            {
                _start();
            }
            catch
            {
                // A failed start clears the wish and runs _stop to tear down a partial start
                // before rethrowing.
                _wanted = false;
                _stop();
                throw;
            }
        }
    }

    internal void Stop()
    {
        lock (_gate)
        {
            _wanted = false;
            // After disposal _stop has already run once, so it is not repeated.
            if (!_disposed) _stop();
        }
    }

    internal void RequestRecovery()
    {
        lock (_gate)
        {
            if (!_wanted || _disposed || _isActive()) return;
            try
            {
                // Stops first so the dropped device is torn down before a fresh start.
                _stop();
                _start();
                return;
            }
            catch (Exception error)
            {
                _report(error);
                // Only unavailable backends are retried; any other failure ends recovery until the
                // next Start.
                if (error is not NativeAudioUnavailableException) { _wanted = false; return; }
            }
        }
        // Reached only after an unavailable failure, and outside the lock, so the log write does
        // not hold it.
        DiagnosticsLogger.Warn("NativeAudioRecovery", $"Audio device unavailable, retrying: {_failure()?.Message}");
        // The retry re-checks _wanted and _disposed, so a Stop or Dispose during the delay ends
        // the loop.
        _ = Task.Delay(RetryDelay).ContinueWith(_ => RequestRecovery(), TaskScheduler.Default);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _wanted = false;
            // _disposed is set even if _stop throws, so Dispose never stops twice.
            try { _stop(); }
            finally { _disposed = true; }
        }
    }
}
