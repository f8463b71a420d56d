/*
 * Runs a WASAPI capture session on a worker thread and coordinates its start, stop and disposal
 * across threads. Integer flags changed through Interlocked and Volatile hold the lifecycle state.
 * _lifecycleLock serializes the checks that read several flags together, and it guards every touch
 * of the stop event once disposal may have begun. Stop sets the manual-reset stop event, joins the
 * worker unless startup timed out, and rethrows any recorded terminal failure. Disposal of the two
 * wait handles is deferred while any start call is counted. The static helpers classify and
 * combine failures, and they treat only device removal or invalidation as recoverable.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed partial class WasapiCaptureBackend : IDisposable
{
    /// <summary>
    /// Disposed only together with _stopEvent, and only once no start call is counted.
    /// </summary>
    private readonly ManualResetEventSlim _startupCompleted = new(false);
    private static readonly TimeSpan DefaultStartupTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DefaultReconnectInterval = TimeSpan.FromSeconds(3);
    private readonly AudioEndpointIdentity _identity;
    private readonly IWasapiNativeCaptureSessionFactory _factory;
    private readonly TimeSpan _startupTimeout;
    private readonly TimeSpan _reconnectInterval;
    private readonly WasapiPacketHandler _packetHandler;
    private readonly WasapiFormatHandler? _formatHandler;
    private readonly WasapiStreamBoundaryHandler? _streamBoundaryHandler;
    private readonly Action? _workerCompletedHandler;
    private readonly Action? _beforeWorkerPublicationHandler;
    private readonly Action? _afterWorkerPublicationHandler;
    private readonly Action? _beforeStopLifecycleLockHandler;
    private readonly Action? _beforeIsRunningStopCheckHandler;
    private readonly WasapiGenerationCounter _generationCounter = new();
    private readonly WasapiNativeCaptureEvidenceAccumulator _nativeEvidence = new();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Manual reset, so once Stop or SignalStop sets it, it stays set and every later wait or poll
    /// sees the stop.
    /// </summary>
    private readonly EventWaitHandle _stopEvent = new(initialState: false, EventResetMode.ManualReset);
    private Thread? _worker;
    private Exception? _startupFailure;
    private Exception? _terminalFailure;
    private WasapiCaptureFormat? _format;
    /// <summary>
    /// The ints below serve as 0/1 flags so they can be changed atomically with Interlocked; the
    /// two counters at the end are changed inside _lifecycleLock.
    /// </summary>
    private int _started;
    private int _disposed;
    private int _startupTimedOut;
    private int _stopRequested;
    private int _sessionStartState;
    private int _synchronizationPrimitivesDisposed;
    private int _synchronizationDisposalPending;
    private int _activeStartCalls;
    private int _activeStopCalls;

    internal WasapiCaptureBackend(
        AudioEndpointIdentity identity,
        IWasapiNativeCaptureSessionFactory factory,
        WasapiPacketHandler packetHandler,
        WasapiFormatHandler? formatHandler = null,
        WasapiStreamBoundaryHandler? streamBoundaryHandler = null,
        TimeSpan? startupTimeout = null,
        Action? workerCompletedHandler = null,
        TimeSpan? reconnectInterval = null,
        Action? beforeWorkerPublicationHandler = null,
        Action? afterWorkerPublicationHandler = null,
        Action? beforeStopLifecycleLockHandler = null,
        Action? beforeIsRunningStopCheckHandler = null)
    {
        // Identity is validated first, so an invalid identity is reported even when factory or
        // packetHandler is also null.
        AudioEndpointIdentity.ThrowIfInvalid(identity, nameof(identity));
        var timeout = startupTimeout ?? DefaultStartupTimeout;
        // Both limits keep the timeout a positive Int32 millisecond count: the 15 s default is
        // 15000 ms and passes, while TimeSpan.Zero is rejected here.
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(startupTimeout), startupTimeout,
                "Startup timeout must be positive and no greater than Int32.MaxValue milliseconds.");
        }

        var interval = reconnectInterval ?? DefaultReconnectInterval;
        // Unlike the startup timeout, a zero interval passes this check.
        if (interval < TimeSpan.Zero || interval.TotalMilliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reconnectInterval), reconnectInterval,
                "Reconnect interval must be non-negative and no greater than Int32.MaxValue milliseconds.");
        }

        _identity = identity;
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _startupTimeout = timeout;
        _reconnectInterval = interval;
        _packetHandler = packetHandler ?? throw new ArgumentNullException(nameof(packetHandler));
        _formatHandler = formatHandler;
        _streamBoundaryHandler = streamBoundaryHandler;
        _workerCompletedHandler = workerCompletedHandler;
        _beforeWorkerPublicationHandler = beforeWorkerPublicationHandler;
        _afterWorkerPublicationHandler = afterWorkerPublicationHandler;
        _beforeStopLifecycleLockHandler = beforeStopLifecycleLockHandler;
        _beforeIsRunningStopCheckHandler = beforeIsRunningStopCheckHandler;
    }

    internal event Action<WasapiCaptureUnavailableException>? CaptureFaulted;
    internal bool IsWorkerAlive => Volatile.Read(ref _worker)?.IsAlive == true;
    internal bool AreSynchronizationPrimitivesDisposed => Volatile.Read(ref _synchronizationPrimitivesDisposed) != 0;
    internal bool IsRunning
    {
        get
        {
            lock (_lifecycleLock)
            {
                // Checked under the lock so the WaitOne below never runs on a disposed stop event,
                // because disposal needs the same lock.
                if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _synchronizationPrimitivesDisposed) != 0)
                {
                    return false;
                }

                if (Volatile.Read(ref _started) == 0 || Volatile.Read(ref _worker)?.IsAlive != true)
                {
                    return false;
                }

                _beforeIsRunningStopCheckHandler?.Invoke();
                // WaitOne(0) polls without blocking: a set stop event makes the backend report not
                // running even while the worker thread is still alive.
                return !_stopEvent.WaitOne(0);
            }
        }
    }

    internal WasapiCaptureFormat Format => Volatile.Read(ref _format) ?? throw new InvalidOperationException("WASAPI backend has not completed startup.");
    internal WasapiNativeCaptureEvidenceSnapshot NativeCaptureEvidence => _nativeEvidence.Snapshot();

    internal void Stop()
    {
        // Invoked before the lock is taken.
        _beforeStopLifecycleLockHandler?.Invoke();
        Thread? worker;
        bool startupTimedOut;
        Exception? failure;
        lock (_lifecycleLock)
        {
            // Counted under the lock; the catch undoes the count if the block throws, keeping the
            // counter balanced.
            _activeStopCalls++;
            try
            {
                // Clearing _started atomically means a second Stop sees wasStarted false and
                // signals again only if the worker is still alive.
                var wasStarted = Interlocked.Exchange(ref _started, 0) != 0;
                worker = Volatile.Read(ref _worker);
                if (wasStarted || worker?.IsAlive == true)
                {
                    Interlocked.Exchange(ref _stopRequested, 1);
                    // Skips Set once the handles are disposed, as when Stop is reached after
                    // DisposeSynchronizationPrimitives.
                    if (Volatile.Read(ref _synchronizationPrimitivesDisposed) == 0)
                    {
                        _stopEvent.Set();
                    }
                }

                startupTimedOut = Volatile.Read(ref _startupTimedOut) != 0;
            }
            catch
            {
                _activeStopCalls--;
                throw;
            }
        }

        try
        {
            // Join runs outside the lock so other users of the lock are not blocked while Stop
            // waits; it is skipped on the worker thread itself, which would deadlock, and after a
            // startup timeout.
            if (worker is not null && !ReferenceEquals(worker, Thread.CurrentThread)
                && !startupTimedOut)
            {
                worker.Join();
            }
        }
        finally
        {
            lock (_lifecycleLock)
            {
                // Read after the join and under the lock; a recorded failure is rethrown with its
                // original stack trace on every Stop call while it stays set.
                failure = Volatile.Read(ref _terminalFailure);
                _activeStopCalls--;
            }
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private bool TryBeginSessionStart()
    {
        // Stop is checked before and after claiming _sessionStartState: the second check catches a
        // stop that arrived in between and returns the state to 0.
        if (Volatile.Read(ref _stopRequested) != 0)
        {
            return false;
        }

        // Only one start may hold the state at a time; an overlapping attempt throws instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _sessionStartState, 1, 0) != 0)
        {
            throw new InvalidOperationException("A WASAPI native session start is already in progress.");
        }

        if (Volatile.Read(ref _stopRequested) != 0)
        {
            Volatile.Write(ref _sessionStartState, 0);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The flag is raised before the lock so TryBeginSessionStart sees it without waiting, while
    /// the event is set inside the lock so it cannot race with disposal.
    /// </summary>
    private void SignalStop()
    {
        Interlocked.Exchange(ref _stopRequested, 1);
        lock (_lifecycleLock)
        {
            if (Volatile.Read(ref _synchronizationPrimitivesDisposed) == 0)
            {
                _stopEvent.Set();
            }
        }
    }

    private void DisposeSynchronizationPrimitives()
    {
        lock (_lifecycleLock)
        {
            // While a start call is counted, disposal is only marked pending;
            // CompleteStartOperation runs it when the count reaches 0.
            if (_activeStartCalls > 0)
            {
                Volatile.Write(ref _synchronizationDisposalPending, 1);
                return;
            }

            // Only the first call that gets this far disposes the handles; later calls return.
            if (Interlocked.Exchange(ref _synchronizationPrimitivesDisposed, 1) != 0)
            {
                return;
            }

            Volatile.Write(ref _synchronizationDisposalPending, 0);
            _startupCompleted.Dispose();
            _stopEvent.Dispose();
        }
    }

    private void CompleteStartOperation()
    {
        bool disposeDeferred;
        lock (_lifecycleLock)
        {
            _activeStartCalls--;
            // Wakes threads blocked in WaitForActiveStartOperations so they recheck the count.
            Monitor.PulseAll(_lifecycleLock);
            disposeDeferred = _activeStartCalls == 0 && Volatile.Read(ref _synchronizationDisposalPending) != 0;
        }

        // Runs after the lock is released; DisposeSynchronizationPrimitives takes the lock again
        // and rechecks the count.
        if (disposeDeferred)
        {
            DisposeSynchronizationPrimitives();
        }
    }

    private void WaitForActiveStartOperations()
    {
        lock (_lifecycleLock)
        {
            while (_activeStartCalls > 0)
            {
                // Monitor.Wait releases the lock while blocked and retakes it before the loop
                // rechecks, so a pulse with starts still counted keeps the caller waiting.
                Monitor.Wait(_lifecycleLock);
            }
        }
    }

    /// <summary>
    /// An AggregateException is recoverable only if every inner exception is: DeviceRemoved plus
    /// DeviceInvalidated is recoverable, but adding any other exception makes it not. The Count
    /// guard matters because All is true on an empty list.
    /// </summary>
    private static bool IsRecoverableRuntimeFailure(Exception failure) => failure switch
    {
        WasapiCaptureUnavailableException captureFailure => IsRecoverableFailureReason(captureFailure.Reason),
        AggregateException aggregate when aggregate.InnerExceptions.Count > 0 => aggregate.InnerExceptions.All(IsRecoverableRuntimeFailure),
        _ => false
    };

    internal static bool IsRecoverableFailureReason(WasapiCaptureFailureReason reason) => reason is
        WasapiCaptureFailureReason.DeviceRemoved or WasapiCaptureFailureReason.DeviceInvalidated;

    /// <summary>
    /// Follows first inner exceptions down, so Aggregate(Aggregate(A, B), C) yields A; an empty
    /// aggregate is returned as is.
    /// </summary>
    private static Exception GetPrimaryFailure(Exception failure) => failure is AggregateException aggregate
        && aggregate.InnerExceptions.Count > 0
            ? GetPrimaryFailure(aggregate.InnerExceptions[0])
            : failure;

    /// <summary>
    /// Searches depth-first in inner-exception order and returns the first match, or null.
    /// </summary>
    private static WasapiCaptureUnavailableException? FindUnavailableFailure(Exception failure)
    {
        if (failure is WasapiCaptureUnavailableException unavailable)
        {
            return unavailable;
        }

        if (failure is not AggregateException aggregate)
        {
            return null;
        }

        foreach (Exception inner in aggregate.InnerExceptions)
        {
            WasapiCaptureUnavailableException? nested = FindUnavailableFailure(inner);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// With no primary failure the additional one is returned unwrapped; otherwise the primary
    /// comes first, so GetPrimaryFailure still picks it.
    /// </summary>
    private static Exception CombineFailures(Exception? primaryFailure, Exception additionalFailure, string message) =>
        primaryFailure is null
            ? additionalFailure
            : new AggregateException(message, primaryFailure, additionalFailure);

    /// <summary>
    /// Stops the worker, then releases the wait handles once no start call still uses them.
    /// </summary>
    public void Dispose()
    {
        // Only the first Dispose call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            Stop();
        }
        finally
        {
            // Runs even when Stop rethrows a terminal failure, so the handles are released and the
            // exception still propagates.
            DisposeSynchronizationPrimitives();
        }
    }
}
