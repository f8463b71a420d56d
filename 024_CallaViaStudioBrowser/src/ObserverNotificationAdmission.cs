using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace CallaVia.Studio.Browser;

/// <summary>
/// Admits CEF observer notifications only while their lifecycle epoch is current.
/// In-flight notifications are counted so callers can wait for them to drain, while closing admission
/// immediately prevents new ones. Nested notifications on the same OS thread are tracked on a per-thread
/// stack; a lifecycle request made during a notification is deferred until the last in-flight notification exits.
/// Observers from independent lifecycles are never conflated even if they happen to reuse an object instance.
/// </summary>
internal sealed class ObserverNotificationAdmission
{
    private readonly object _gate = new();
    /// <summary>
    /// Each epoch is a fresh object compared by reference, so an observer holding an old epoch is
    /// never admitted after a new lifecycle begins.
    /// </summary>
    private Epoch _lifecycleEpoch = new();
    /// <summary>
    /// Starts retired, so nothing is admitted until BeginLifecycle runs.
    /// </summary>
    private bool _retired = true;
    private int _notificationsInFlight;
    private ObserverLifecycleRequest _deferredRequest;
    [ThreadStatic]
    private static List<ObserverNotificationAdmission>? s_notificationStack;

    internal Epoch CurrentEpoch => Volatile.Read(in _lifecycleEpoch);

    internal Epoch BeginLifecycle()
    {
        lock (_gate)
        {
            _retired = false;
            _lifecycleEpoch = new();
            return _lifecycleEpoch;
        }
    }

    internal void CloseAdmission()
    {
        lock (_gate)
        {
            _retired = true;
            // A new epoch is issued on close too, so callbacks captured before the close stay
            // rejected even after a later BeginLifecycle.
            _lifecycleEpoch = new();
        }
    }

    internal bool TryEnter(Epoch lifecycleEpoch)
    {
        lock (_gate)
        {
            if (_retired || !ReferenceEquals(_lifecycleEpoch, lifecycleEpoch)) return false;
            _notificationsInFlight++;
        }
        (s_notificationStack ??= []).Add(this);
        return true;
    }

    internal ObserverLifecycleRequest Exit()
    {
        var stack = s_notificationStack;
        // Exits must be strictly LIFO per thread; an exit out of order throws before the in-flight
        // count is changed.
        if (stack is null || stack.Count == 0 || !ReferenceEquals(stack[^1], this))
            throw new InvalidOperationException("Browser observer notification stack is unbalanced.");
        stack.RemoveAt(stack.Count - 1);
        lock (_gate)
        {
            _notificationsInFlight--;
            // Only the last exit returns the deferred request and wakes waiters, so a request made
            // during nested callbacks runs once all of them have unwound.
            if (_notificationsInFlight != 0) return ObserverLifecycleRequest.None;
            var request = _deferredRequest;
            _deferredRequest = ObserverLifecycleRequest.None;
            Monitor.PulseAll(_gate);
            return request;
        }
    }

    internal bool TryDefer(ObserverLifecycleRequest request)
    {
        // A request is deferred only when it is made from inside this instance's own notification;
        // otherwise the caller must act on it now.
        if (request == ObserverLifecycleRequest.None || !IsEnteredOnCurrentThread()) return false;
        lock (_gate)
        {
            // Dispose supersedes any earlier deferred request.
            if (request == ObserverLifecycleRequest.Dispose || _deferredRequest == ObserverLifecycleRequest.None)
                _deferredRequest = request;
        }
        return true;
    }

    internal bool IsEnteredOnCurrentThread() => s_notificationStack?.Contains(this) == true;

    internal static bool IsAnyEnteredOnCurrentThread()
    {
        var stack = s_notificationStack;
        return stack is not null && stack.Count > 0;
    }

    internal bool WaitForDrain(TimeSpan timeout)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(timeout, TimeSpan.Zero);
        // Monitor.Wait takes the timeout as whole milliseconds in an int, so longer timeouts are
        // rejected here.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(timeout.TotalMilliseconds, int.MaxValue);
        var started = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            while (_notificationsInFlight != 0)
            {
                // The deadline is measured from the first call, so spurious or repeated wakeups do
                // not extend the total wait.
                var remaining = timeout - Stopwatch.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(_gate, remaining)) return _notificationsInFlight == 0;
            }
            return true;
        }
    }

    internal sealed class Epoch;
}
