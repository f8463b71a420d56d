/*
 * Tracks one watchdog generation. Callbacks enter with TryEnter and leave by disposing the
 * returned scope, and closing starts a single retirement whose drain task completes after every
 * entered execution has exited and the timer has been disposed. A per-thread chain of scopes tells
 * whether the calling thread is inside one of this lifetime's executions, so WaitForDrain declines
 * to wait on itself. Repeated closes return the same drain, and RequireDrained refuses while work
 * or a live timer remains.
 */
using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Camera.Windows;

internal sealed class CameraWatchdogLifetime
{
    internal static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Innermost scope on this thread. Each scope links to the one it replaced, so scopes of
    /// different lifetimes can nest.
    /// </summary>
    [ThreadStatic]
    private static ExecutionScope? s_currentScope;

    private readonly Lock _gate = new();
    /// <summary>
    /// Asynchronous continuations keep waiters off the thread that completes this task in
    /// ExitExecution.
    /// </summary>
    private readonly TaskCompletionSource _executionsDrained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool _closed;
    private int _executing;
    /// <summary>
    /// The timer passed to the first retirement; later calls must pass the same timer again or
    /// null.
    /// </summary>
    private Timer? _retiredTimer;
    private Task? _timerDrain;
    private Task? _drain;

    internal bool IsClosed
    {
        get
        {
            lock (_gate) return _closed;
        }
    }

    internal bool IsDrained
    {
        get
        {
            lock (_gate) return _drain?.IsCompletedSuccessfully == true;
        }
    }

    internal Task? DrainTask
    {
        get
        {
            lock (_gate) return _drain;
        }
    }

    internal Task? TimerDrainTask
    {
        get
        {
            lock (_gate) return _timerDrain;
        }
    }

    internal bool IsExecutingOnCurrentThread
    {
        get
        {
            for (ExecutionScope? scope = s_currentScope;
                 scope is not null;
                 scope = scope.Previous)
            {
                if (ReferenceEquals(scope.Owner, this)) return true;
            }
            return false;
        }
    }

    internal bool TryEnter([NotNullWhen(true)] out ExecutionScope? scope)
    {
        lock (_gate)
        {
            if (_closed)
            {
                scope = null;
                return false;
            }

            // Counting under the same lock that sets _closed means retirement either sees this
            // entry or refuses it, with nothing in between.
            scope = new ExecutionScope(this, s_currentScope);
            _executing++;
            return true;
        }
    }

    internal Task CloseAndRetire(Timer timer)
    {
        return BeginRetirement(timer, timerWasNeverCreated: false);
    }

    internal Task CloseBeforeTimerCreation()
    {
        return BeginRetirement(timer: null, timerWasNeverCreated: true);
    }

    private Task BeginRetirement(Timer? timer, bool timerWasNeverCreated)
    {
        TaskCompletionSource timerDisposed;
        Task drain;
        bool executionsAlreadyDrained;
        Task timerDrain;
        lock (_gate)
        {
            // Later calls return the first drain. A non-null timer that differs from the retired
            // one is rejected, even when the first call had no timer.
            if (_drain is not null)
            {
                if (timer is not null && !ReferenceEquals(timer, _retiredTimer))
                {
                    throw new InvalidOperationException(
                        "Another timer cannot be attached to a retired watchdog generation.");
                }
                return _drain;
            }

            _closed = true;
            _retiredTimer = timer;
            executionsAlreadyDrained = _executing == 0;
            // Nothing to wait for, so both tasks complete at once.
            if (timerWasNeverCreated && executionsAlreadyDrained)
            {
                return _drain = _timerDrain = Task.CompletedTask;
            }

            timerDisposed = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            drain = _drain = Task.WhenAll(
                timerDisposed.Task,
                _executionsDrained.Task);
        }

        // Otherwise the last ExitExecution completes it.
        if (executionsAlreadyDrained)
        {
            _executionsDrained.TrySetResult();
        }

        try
        {
            // An unknown timer yields a faulted task, so the drain fails instead of reporting
            // retirement. DisposeAsync completes once the timer's running callbacks finish.
            timerDrain = timerWasNeverCreated
                ? Task.CompletedTask
                : timer is null
                    ? Task.FromException(new InvalidOperationException(
                        "The actual watchdog timer is unknown; physical retirement cannot be acknowledged."))
                    : timer.DisposeAsync().AsTask();
        }
        catch (Exception ex)
        {
            timerDrain = Task.FromException(ex);
        }
        lock (_gate) _timerDrain = timerDrain;
        // Not awaited. The helper catches every exception and completes timerDisposed, the other
        // half of the drain.
        _ = PublishPhysicalDrainAsync(timerDrain, timerDisposed);
        return drain;
    }

    private static async Task PublishPhysicalDrainAsync(
        Task physicalDrain,
        TaskCompletionSource completion)
    {
        try
        {
            await physicalDrain.ConfigureAwait(false);
            // Deliberately separate physical retirement from execution drain,
            // preventing async callback reentrancy from deadlocking shutdown.
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            // Publish failure rather than claiming a timer that may still be
            // physically active.
            completion.TrySetException(ex);
            System.Diagnostics.Trace.TraceError(
                "[CameraWatchdogLifetime] Physical timer retirement failed: {0}",
                ex);
        }
    }

    internal bool WaitForDrain()
    {
        Task drain = RequiredDrain();
        // Waiting from inside one of its own executions would wait on itself, so this returns
        // false instead.
        if (IsExecutingOnCurrentThread) return false;
        // Throws TimeoutException after DrainTimeout, or rethrows the drain's fault.
        drain.WaitAsync(DrainTimeout).GetAwaiter().GetResult();
        return true;
    }

    internal void RequireDrained()
    {
        Task drain = RequiredDrain();
        // Never blocks. A drain that completed with a fault rethrows it through GetResult.
        if (!drain.IsCompleted)
            throw new InvalidOperationException(
                "The previous watchdog generation still owns executing work or timer callbacks.");
        drain.GetAwaiter().GetResult();
    }

    private Task RequiredDrain()
    {
        lock (_gate)
        {
            return _drain ?? throw new InvalidOperationException(
                "Watchdog retirement has not begun.");
        }
    }

    private void ExitExecution()
    {
        bool drained;
        lock (_gate)
        {
            _executing--;
            // Signalled only after close, so executions that finish while the lifetime is open
            // never complete it.
            drained = _closed && _executing == 0;
        }
        if (drained) _executionsDrained.TrySetResult();
    }

    internal sealed class ExecutionScope : IDisposable
    {
        private readonly int _threadId;
        private int _disposed;

        internal CameraWatchdogLifetime Owner { get; }
        internal ExecutionScope? Previous { get; }

        internal ExecutionScope(
            CameraWatchdogLifetime owner,
            ExecutionScope? previous)
        {
            Owner = owner;
            Previous = previous;
            _threadId = Environment.CurrentManagedThreadId;
            s_currentScope = this;
        }

        public void Dispose()
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Scopes must unwind last-in-first-out on their entering thread. A violation throws
            // before any count changes.
            if (Environment.CurrentManagedThreadId != _threadId ||
                !ReferenceEquals(s_currentScope, this))
                throw new InvalidOperationException(
                    "Watchdog execution scopes must exit on their entering thread in reverse order and cannot cross await.");
            // The exchange makes racing disposes decrement _executing only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            s_currentScope = Previous;
            Owner.ExitExecution();
        }
    }
}
