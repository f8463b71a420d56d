/*
 * Watches one Direct3D 11 device generation for the device-removed signal, reports it at most once
 * to a handler, and makes sure the registration, the three events, the native owner and the waiter
 * thread are released even when creation fails. TryCreate gets ID3D11Device4, or returns null if
 * the device lacks it, creates three manual-reset events, builds the monitor, starts a background
 * waiter and then registers the removed event and signals readiness. The waiter and Dispose race
 * through an interlocked lifecycle state, so a notification is delivered only if the waiter claims
 * it before retirement starts. A failed creation whose rollback cannot finish is handed to a
 * static pump, whose single background worker retries each owner with growing delays until its
 * cleanup reports completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Retains pure failed-cleanup owners until their native/event releases are proven complete.
/// Foreground creation returns quickly because cleanup continues as background work.
/// </summary>
internal static class D3D11DeviceRemovedEventFailedCleanupPump
{
    /// <summary>
    /// Guards Pending and _workerRunning together, so the worker's final emptiness check and the
    /// clearing of the flag cannot interleave with Retain.
    /// </summary>
    private static readonly Lock Gate = new();
    private static readonly List<ID3D11DeviceRemovedEventFailedCleanupOwner> Pending = [];
    /// <summary>
    /// Set when a worker is scheduled and cleared only in the worker's finally block;
    /// EnsureWorkerScheduled checks it so that at most one retry loop is active.
    /// </summary>
    private static bool _workerRunning;
    /// <summary>
    /// Replaced only through SetWorkerThreadFactoryForTests; EnsureWorkerScheduled calls it under
    /// Gate to build each dedicated worker thread.
    /// </summary>
    private static Func<ThreadStart, Thread> _workerThreadFactory = CreateWorkerThread;
    /// <summary>
    /// The pause between retry passes starts at 10 ms and doubles up to the 1000 ms cap.
    /// </summary>
    private const int InitialRetryDelayMilliseconds = 10;
    private const int MaximumRetryDelayMilliseconds = 1000;

    /// <summary>Number of retained owners in tests and diagnostics.</summary>
    internal static int PendingCount
    {
        get
        {
            lock (Gate)
            {
                return Pending.Count;
            }
        }
    }

    /// <summary>True after all retained cleanup and the dedicated worker have fully retired.</summary>
    internal static bool IsIdle
    {
        get
        {
            lock (Gate)
            {
                return Pending.Count == 0 && !_workerRunning;
            }
        }
    }

    /// <summary>
    /// Adopts an owner only after every normal foreground cleanup stage has failed or timed out.
    /// The caller must remain referenced by its generation state while retry continues.
    /// </summary>
    internal static void Retain(ID3D11DeviceRemovedEventFailedCleanupOwner owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The owner is added before scheduling. If scheduling throws, the owner stays in Pending,
        // and a later Retain call or a worker restart still processes it.
        lock (Gate)
        {
            Pending.Add(owner);
            EnsureWorkerScheduled();
        }
    }

    /// <summary>Test-only override for deterministic retained-cleanup worker exhaustion tests.</summary>
    internal static void SetWorkerThreadFactoryForTests(
        Func<ThreadStart, Thread>? workerThreadFactory)
    {
        lock (Gate)
        {
            // Passing null restores the default factory at any time. A non-null factory is
            // accepted only while nothing is pending and no worker runs.
            if (workerThreadFactory is not null && (Pending.Count != 0 || _workerRunning))
                throw new InvalidOperationException(
                    "The cleanup worker factory cannot change until the pump is terminally idle.");
            _workerThreadFactory = workerThreadFactory ?? CreateWorkerThread;
        }
    }

    private static void WorkerMain()
    {
        try
        {
            // A single COM release may legitimately exceed a short delay while D3D finishes teardown.
            // Retry indefinitely instead of starting additional retry threads.
            var delay = InitialRetryDelayMilliseconds;
            while (true)
            {
                ID3D11DeviceRemovedEventFailedCleanupOwner[] snapshot;
                // The list is copied under the lock and TryCleanup runs outside it, so a slow
                // cleanup does not block Retain or the count properties. A cleanup can join a
                // waiter for up to ten seconds. Owners added during a pass are picked up on the
                // next pass.
                lock (Gate)
                {
                    if (Pending.Count == 0)
                        return;
                    snapshot = Pending.ToArray();
                }

                foreach (var owner in snapshot)
                {
                    bool completed;
                    // A throwing owner counts as incomplete and stays in Pending, so one faulty
                    // owner cannot stop the loop or the other owners.
                    try { completed = owner.TryCleanup(); }
                    catch (Exception failure)
                    {
                        completed = false;
                        TryTraceError($"Retained device-removed creation cleanup failed: {failure}");
                    }

                    if (completed)
                    {
                        lock (Gate) Pending.Remove(owner);
                    }
                }
                // Checked again after the pass, so the worker ends as soon as the last owner is
                // removed, without sleeping first.
                lock (Gate)
                {
                    if (Pending.Count == 0)
                    {
                        return;
                    }
                }

                // The delay sequence is 10, 20, 40, 80, 160, 320 and 640 ms, then 1000 ms for
                // every later pass. The delay is not reset when some owners complete.
                Thread.Sleep(delay);
                delay = Math.Min(delay * 2, MaximumRetryDelayMilliseconds);
            }
        }
        catch (Exception failure)
        {
            // Cleanup tasks must normally report failures themselves. This last-resort
            // observer prevents an unexpected wrapper exception from becoming silently
            // unobserved while still using only pure cleanup predicates for disposal.
            TryTraceError($"Device-removed failed-cleanup worker terminated unexpectedly: {failure}");
        }
        finally
        {
            // Clearing the flag and checking again under one lock covers a gap. Retain can add an
            // owner after the loop's last emptiness check while _workerRunning is still true, and
            // then it starts nothing. It also restarts the loop after an unexpected exception
            // while owners remain.
            lock (Gate)
            {
                _workerRunning = false;
                if (Pending.Count > 0)
                {
                    // A restart failure is only traced here; the owners stay in Pending until a
                    // later Retain schedules a worker again.
                    try { EnsureWorkerScheduled(); }
                    catch (Exception failure)
                    {
                        TryTraceError("Failed to restart the device-removed cleanup worker: " + failure);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Callers hold Gate. The flag is set before the thread starts, so a concurrent Retain that
    /// arrives while the worker starts does not launch a second loop.
    /// </summary>
    private static void EnsureWorkerScheduled()
    {
        if (_workerRunning)
            return;
        _workerRunning = true;
        try
        {
            _workerThreadFactory(WorkerMain).Start();
        }
        catch (Exception threadFailure)
        {
            // Keep the owner retained while retrying cleanup later on the process thread pool.
            // If that fallback cannot be scheduled, restore the worker flag for a future retry.
            TryTraceError(
                "Dedicated device-removed cleanup worker failed to start; " +
                $"using ThreadPool fallback: {threadFailure}");
            // The same WorkerMain loop runs on the thread pool. If even this fails, the flag is
            // cleared so a later Retain can try again, and the exception goes back to Retain's
            // caller.
            try { Task.Run(WorkerMain); }
            catch { _workerRunning = false; throw; }
        }
    }

    /// <summary>
    /// A background thread does not keep the process alive while retained cleanup is still
    /// retrying.
    /// </summary>
    private static Thread CreateWorkerThread(ThreadStart workerMain) =>
        new(workerMain)
        {
            IsBackground = true,
            Name = "CallaVia.D3D11.DeviceRemoved.FailedCleanup",
        };

    /// <summary>
    /// Tracing failures are swallowed, so reporting one error can never end the worker or hide the
    /// failure being reported.
    /// </summary>
    private static void TryTraceError(string message)
    {
        try { Trace.TraceError(message); }
        catch (Exception) { }
    }
}

/// <summary>Creates waiter resources outside monitor construction without changing native ownership.</summary>
internal sealed class D3D11DeviceRemovedEventResourceFactory : ID3D11DeviceRemovedEventResourceFactory
{
    internal static D3D11DeviceRemovedEventResourceFactory Instance { get; } = new();

    public D3D11DeviceRemovedEventResourceFactory()
    {
    }

    /// <summary>
    /// Events start unsignaled and stay signaled once Set. The monitor relies on this because the
    /// stop and ready events are each seen by a WaitAny call that may begin after they were set.
    /// </summary>
    public EventWaitHandle CreateEvent() =>
        new(false, EventResetMode.ManualReset);

    public Thread CreateWaiter(ThreadStart waiterMain, string name)
    {
        ArgumentNullException.ThrowIfNull(waiterMain);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The waiter is a background thread, so a monitor that was never disposed does not block
        // process exit.
        return new Thread(waiterMain) { IsBackground = true, Name = name };
    }
}

/// <summary>
/// Owns one Direct3D 11.4 device-removed event registration for a device generation.
/// </summary>
internal sealed class D3D11DeviceRemovedEventMonitor :
    IDisposable, ID3D11DeviceRemovedEventFailedCleanupOwner
{
    /// <summary>
    /// Active moves by CompareExchange either to NotificationClaimed, when the waiter delivers, or
    /// to Retiring, in Dispose or failed cleanup, whichever comes first. Disposed is written only
    /// once all four resources have been released.
    /// </summary>
    private const int LifecycleActive = 0;
    private const int LifecycleNotificationClaimed = 1;
    private const int LifecycleRetiring = 2;
    private const int LifecycleDisposed = 3;
    /// <summary>
    /// Bounds the join in Dispose() and every join attempt of failed-creation cleanup.
    /// </summary>
    private static readonly TimeSpan DefaultJoinTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Counts WaiterMain bodies running at the moment, across all monitors in the process.
    /// </summary>
    private static int _liveWaiterCount;

    /// <summary>
    /// Order matters, because WaitAny returns the lowest signaled index. Index 0 means ready or
    /// removed, even when stop is also set, and index 1 means only stop.
    /// </summary>
    private readonly WaitHandle[] _registrationWaitHandles;
    private readonly WaitHandle[] _notificationWaitHandles;
    private readonly Lock _disposeGate = new();
    /// <summary>
    /// Used only by the failed-creation path, which runs for monitors that CreateOwned never
    /// returns. Dispose runs only on returned monitors and uses _disposeGate.
    /// </summary>
    private readonly Lock _failedCreationCleanupGate = new();
    private readonly Action<GpuDeviceRemovedEventNotification> _notificationHandler;
    private readonly long _generation;
    /// <summary>
    /// These resource fields become null only after their Dispose succeeds, so a non-null value
    /// means the resource is still owned and must still be released.
    /// </summary>
    private ID3D11DeviceRemovedEventNative? _native;
    private EventWaitHandle? _removedEvent;
    private EventWaitHandle? _registrationReadyEvent;
    private EventWaitHandle? _stopEvent;
    private Thread? _waiter;
    private Exception? _workerFailure;
    /// <summary>
    /// The cookie from Register, needed to unregister the same registration later.
    /// </summary>
    private int _registrationCookie;
    private bool _registrationSucceeded;
    /// <summary>
    /// _unregistered, _waiterJoined and _resourcesDisposed record finished stages, so a retried
    /// cleanup or Dispose skips work that already succeeded.
    /// </summary>
    private bool _unregistered;
    private bool _resourcesDisposed;
    /// <summary>
    /// Set once by Interlocked.Exchange, so this monitor is handed to the pump at most once.
    /// </summary>
    private int _failedCreationCleanupRetained;
    private int _notificationCount;
    private int _waiterExited;
    private int _waiterJoined;
    private int _waiterStarted;
    private int _lifecycleState;

    /// <summary>True when the bounded join completed after synchronous disposal.</summary>
    internal bool IsWaiterJoined => Volatile.Read(ref _waiterJoined) != 0;

    /// <summary>Number of reason callbacks emitted by this monitor.</summary>
    internal int NotificationCount => Volatile.Read(ref _notificationCount);

    internal bool IsDisposed =>
        Volatile.Read(ref _lifecycleState) == LifecycleDisposed;

    /// <summary>Count of alive monitor waiter threads, observable for leak regression tests.</summary>
    internal static int LiveWaiterCount => Volatile.Read(ref _liveWaiterCount);

    /// <summary>Failed-creation cleanup owners retained by the process-lifetime pump.</summary>
    internal static int PendingFailedCreationCleanupCount =>
        D3D11DeviceRemovedEventFailedCleanupPump.PendingCount;

    /// <summary>
    /// Only stores references and builds the wait arrays. No native call is made here, and
    /// CreateOwned relies on this when it treats the events as transferred right after
    /// construction.
    /// </summary>
    private D3D11DeviceRemovedEventMonitor(
        ID3D11DeviceRemovedEventNative native,
        EventWaitHandle removedEvent,
        EventWaitHandle registrationReadyEvent,
        EventWaitHandle stopEvent,
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler)
    {
        _native = native;
        _removedEvent = removedEvent;
        _registrationReadyEvent = registrationReadyEvent;
        _stopEvent = stopEvent;
        _registrationWaitHandles = [registrationReadyEvent, stopEvent];
        _notificationWaitHandles = [removedEvent, stopEvent];
        _generation = generation;
        _notificationHandler = notificationHandler;
    }

    internal static D3D11DeviceRemovedEventMonitor? TryCreate(
        ID3D11Device device,
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler)
    {
        ArgumentNullException.ThrowIfNull(device);
        ValidateArguments(generation, notificationHandler);

        // Returns null when the device does not implement ID3D11Device4, and then nothing is
        // allocated. Otherwise the new adapter owns the extended reference and releases it when
        // disposed, including during a creation rollback.
        var extended = device.QueryInterfaceOrNull<ID3D11Device4>();
        return extended == null
            ? null
            : CreateOwned(
                new VorticeD3D11DeviceRemovedEventNative(extended),
                generation,
                notificationHandler,
                D3D11DeviceRemovedEventResourceFactory.Instance);
    }

    /// <summary>
    /// A null native yields null after argument validation, for devices where no adapter could be
    /// made.
    /// </summary>
    internal static D3D11DeviceRemovedEventMonitor? TryCreate(
        ID3D11DeviceRemovedEventNative? native,
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler) =>
        TryCreate(native, generation, notificationHandler,
            D3D11DeviceRemovedEventResourceFactory.Instance);

    /// <summary>
    /// Internal test seam for injecting event/waiter/registration adapters without making the
    /// production monitor or its native registration API publicly reusable.
    /// </summary>
    internal static D3D11DeviceRemovedEventMonitor? TryCreate(
        ID3D11DeviceRemovedEventNative? native,
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler,
        ID3D11DeviceRemovedEventResourceFactory resourceFactory)
    {
        // Arguments are validated before the null check, so a negative generation or a null
        // handler throws even when native is null.
        ValidateArguments(generation, notificationHandler);
        ArgumentNullException.ThrowIfNull(resourceFactory);

        return native == null
            ? null
            : CreateOwned(native, generation, notificationHandler, resourceFactory);
    }

    private static D3D11DeviceRemovedEventMonitor CreateOwned(
        ID3D11DeviceRemovedEventNative native,
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler,
        ID3D11DeviceRemovedEventResourceFactory resourceFactory)
    {
        EventWaitHandle? removedEvent = null;
        EventWaitHandle? registrationReadyEvent = null;
        EventWaitHandle? stopEvent = null;
        // Becomes true once the constructor has taken the events. From then on, rollback belongs
        // to the monitor and not to this method.
        var transferred = false;

        try
        {
            removedEvent = resourceFactory.CreateEvent();
            registrationReadyEvent = resourceFactory.CreateEvent();
            stopEvent = resourceFactory.CreateEvent();
            var monitor = new D3D11DeviceRemovedEventMonitor(
                native,
                removedEvent,
                registrationReadyEvent,
                stopEvent,
                generation,
                notificationHandler);
            transferred = true;
            // Locals are cleared after the handoff so the catch block can never dispose events
            // that the monitor now owns.
            removedEvent = null;
            registrationReadyEvent = null;
            stopEvent = null;

            monitor.Initialize(resourceFactory);
            return monitor;
        }
        catch (Exception creationFailure)
        {
            // Initialize has already rolled back or handed the monitor to the pump, and the
            // exception it threw already carries any rollback failures.
            if (transferred)
                throw;

            // For example, if the third CreateEvent throws, the first two events and the native
            // owner are disposed here, and the null stopEvent is skipped.
            throw CleanupUntransferredResources(
                native,
                removedEvent,
                registrationReadyEvent,
                stopEvent,
                creationFailure);
        }
    }

    private static void ValidateArguments(
        long generation,
        Action<GpuDeviceRemovedEventNotification> notificationHandler)
    {
        // Zero is accepted. The generation shows up in the waiter thread's name and in every
        // notification and trace.
        if (generation < 0)
            throw new ArgumentOutOfRangeException(nameof(generation));
        ArgumentNullException.ThrowIfNull(notificationHandler);
    }

    /// <summary>
    /// Starts the waiter and registers the removed event for an already-created monitor.
    /// Any failure here rolls back what was acquired and never returns a monitor.
    /// </summary>
    private void Initialize(ID3D11DeviceRemovedEventResourceFactory resourceFactory)
    {
        try
        {
            // The waiter starts before Register. It first blocks on the ready event, so it begins
            // watching the removed event only after registration has succeeded.
            _waiter = resourceFactory.CreateWaiter(
                WaiterMain,
                $"CallaVia.D3D11.DeviceRemoved.{_generation}");
            if (_waiter is null)
                throw new InvalidOperationException(
                    "The device-removed resource factory returned a null waiter.");

            _waiter.Start();
            // Written only after Start returns, so failed cleanup joins only a thread that really
            // started.
            Volatile.Write(ref _waiterStarted, 1);
        }
        catch (Exception waiterStartFailure)
        {
            throw CleanupFailedWaiterStart(waiterStartFailure);
        }

        try
        {
            var native = _native ?? throw new InvalidOperationException(
                "The device-removed native owner was unavailable during registration.");
            var removedEvent = _removedEvent ?? throw new InvalidOperationException(
                "The device-removed event was unavailable during registration.");
            _registrationCookie = native.Register(removedEvent);
            // Recorded right after Register, so rollback still unregisters if setting the ready
            // event then fails.
            _registrationSucceeded = true;
            (_registrationReadyEvent ?? throw new InvalidOperationException(
                "The device-removed registration-ready event was unavailable.")).Set();
        }
        catch (Exception registrationFailure)
        {
            throw CleanupFailedRegistration(registrationFailure);
        }
    }

    private void WaiterMain()
    {
        Interlocked.Increment(ref _liveWaiterCount);
        try
        {
            // A stop signal before readiness, from failed registration cleanup, ends the waiter
            // without a notification.
            if (WaitHandle.WaitAny(_registrationWaitHandles) != 0)
                return;

            // If removed and stop are both signaled, WaitAny returns 0. The lifecycle
            // CompareExchange that follows then decides whether Dispose or failed cleanup has
            // already retired the monitor.
            if (WaitHandle.WaitAny(_notificationWaitHandles) != 0)
                return;

            // Ownership transfers when this waiter wins before Dispose. A dispose winner first
            // unregisters and stops this waiter, then releases the handle after the pending wait exits.
            if (Interlocked.CompareExchange(
                    ref _lifecycleState, LifecycleNotificationClaimed, LifecycleActive) != LifecycleActive)
                return;

            // Stays null when the query throws, or when the adapter reports a non-failure result.
            int? hresult = null;
            string? queryError = null;
            try
            {
                hresult = (_native ?? throw new InvalidOperationException(
                    "The device-removed native owner was unavailable during reason query."))
                    .GetDeviceRemovedReasonHResult();
            }
            catch (Exception failure)
            {
                // The type and message are passed to the handler, so a failed reason query is
                // still reported as a removal.
                queryError = $"{failure.GetType().FullName}: {failure.Message}";
                TryTraceError(
                    "D3D11 device-removed reason query failed for generation " +
                    $"{_generation}: {failure}");
            }

            var diagnostic = GpuFaultClassifier.Classify(
                GpuFaultOperation.DeviceRemovedEvent,
                operationHResult: null,
                deviceRemovedReasonHResult: hresult,
                deviceRemovedEventSignaled: true);
            // Incremented before the handler runs, so the count includes a delivery whose handler
            // throws.
            Interlocked.Increment(ref _notificationCount);
            // The handler runs on the waiter thread. A Dispose call from inside it is rejected,
            // because the waiter cannot join itself.
            _notificationHandler(new GpuDeviceRemovedEventNotification(
                _generation,
                diagnostic,
                queryError));
        }
        catch (Exception failure)
        {
            // Kept so that the next Dispose can report it, since nothing else observes an
            // exception on the waiter thread.
            Volatile.Write(ref _workerFailure, failure);
            TryTraceError(
                $"D3D11 device-removed waiter failed for generation {_generation}: {failure}");
        }
        finally
        {
            Interlocked.Decrement(ref _liveWaiterCount);
            // Written in finally, so it is set even when the waiter exits early or fails.
            Volatile.Write(ref _waiterExited, 1);
        }
    }

    /// <summary>
    /// Start failed, so _waiterStarted is still 0 and nothing was registered. Cleanup therefore
    /// only disposes the events and the native owner.
    /// </summary>
    private Exception CleanupFailedWaiterStart(Exception waiterStartFailure)
    {
        var failures = new List<Exception> { waiterStartFailure };
        if (!TryCleanupFailedCreation(failures))
            RetainFailedCreationCleanup(failures);

        // A single entry means the rollback succeeded, so the caller gets the original failure
        // without a wrapper.
        return failures.Count == 1
            ? waiterStartFailure
            : new AggregateException(
                "Device-removed waiter start and rollback failed.",
                failures);
    }

    /// <summary>
    /// The waiter is already running here, so rollback must unregister if needed, set stop and join
    /// before any event is disposed.
    /// </summary>
    private Exception CleanupFailedRegistration(Exception registrationFailure)
    {
        var failures = new List<Exception> { registrationFailure };
        if (!TryCleanupFailedCreation(failures))
            RetainFailedCreationCleanup(failures);

        return failures.Count == 1
            ? registrationFailure
            : new AggregateException(
                "Device-removed registration and rollback failed.",
                failures);
    }

    /// <summary>
    /// Called by the pump on each retry pass. Failures are traced rather than thrown, so the pump
    /// only sees a completed or not-completed result.
    /// </summary>
    bool ID3D11DeviceRemovedEventFailedCleanupOwner.TryCleanup()
    {
        var failures = new List<Exception>();
        var completed = TryCleanupFailedCreation(failures);
        if (failures.Count > 0)
        {
            TryTraceError(
                "Retained device-removed creation cleanup is still incomplete for " +
                $"generation {_generation}: {new AggregateException(failures)}");
        }

        return completed;
    }

    /// <summary>
    /// Works in three stages: unregister, then stop and join, then dispose. A failing stage adds
    /// its error and returns false at once, so the events are never disposed while the waiter may
    /// still wait on them. The flags let the next call resume at the stage that failed.
    /// </summary>
    private bool TryCleanupFailedCreation(ICollection<Exception> failures)
    {
        lock (_failedCreationCleanupGate)
        {
            if (_resourcesDisposed)
                return true;
            // Moves the state only from Active, so a notification the waiter has already claimed
            // keeps its state.
            Interlocked.CompareExchange(
                ref _lifecycleState,
                LifecycleRetiring,
                LifecycleActive);

            if (_registrationSucceeded && !_unregistered)
            {
                try
                {
                    (_native ?? throw new InvalidOperationException(
                        "The failed device-removed registration owner was unavailable."))
                        .Unregister(_registrationCookie);
                    _unregistered = true;
                }
                catch (Exception unregisterFailure)
                {
                    failures.Add(new InvalidOperationException(
                        "Failed to unregister a partially initialized device-removed monitor.",
                        unregisterFailure));
                    return false;
                }
            }

            // The join is skipped when the waiter never started or has already been joined on an
            // earlier attempt.
            if (Volatile.Read(ref _waiterStarted) != 0 &&
                Volatile.Read(ref _waiterJoined) == 0)
            {
                try
                {
                    (_stopEvent ?? throw new InvalidOperationException(
                        "The failed device-removed monitor had no stop event.")).Set();
                    if (!(_waiter ?? throw new InvalidOperationException(
                            "The failed device-removed monitor had no waiter."))
                        .Join(DefaultJoinTimeout))
                    {
                        throw new TimeoutException(
                            "Failed device-removed waiter for generation " +
                            $"{_generation} did not join within {DefaultJoinTimeout}.");
                    }

                    Volatile.Write(ref _waiterJoined, 1);
                }
                catch (Exception joinFailure)
                {
                    failures.Add(new InvalidOperationException(
                        "Failed to stop and join a partially initialized device-removed monitor.",
                        joinFailure));
                    return false;
                }
            }

            DisposePendingResources(failures);
            // Disposed is recorded only when all four resources are released; otherwise the pump
            // keeps retrying.
            if (_resourcesDisposed) Volatile.Write(ref _lifecycleState, LifecycleDisposed);
            return _resourcesDisposed;
        }
    }

    /// <summary>
    /// Only called after a rollback attempt has reported incomplete.
    /// </summary>
    private void RetainFailedCreationCleanup(ICollection<Exception> failures)
    {
        if (Interlocked.Exchange(ref _failedCreationCleanupRetained, 1) != 0)
            return;

        // Wrap a failure to start the retry scheduler, which is independent from the
        // already-failed native cleanup.
        try { D3D11DeviceRemovedEventFailedCleanupPump.Retain(this); }
        catch (Exception retainFailure)
        {
            failures.Add(new InvalidOperationException(
                "Failed to start retained device-removed creation cleanup.",
                retainFailure));
        }
    }

    /// <summary>
    /// Disposes the removed, registration-ready and stop events and the native owner,
    /// and records whether all of them were released.
    /// </summary>
    private void DisposePendingResources(ICollection<Exception> failures)
    {
        DisposeResource(ref _removedEvent, "removed event", failures);
        DisposeResource(ref _registrationReadyEvent, "registration-ready event", failures);
        DisposeResource(ref _stopEvent, "stop event", failures);
        DisposeResource(ref _native, "native registration owner", failures);
        // Any field left non-null failed to dispose in this pass and will be tried again on the
        // next cleanup call.
        _resourcesDisposed = _removedEvent is null &&
                             _registrationReadyEvent is null &&
                             _stopEvent is null &&
                             _native is null;
    }

    private static Exception CleanupUntransferredResources(
        ID3D11DeviceRemovedEventNative? native,
        EventWaitHandle? removedEvent,
        EventWaitHandle? registrationReadyEvent,
        EventWaitHandle? stopEvent,
        Exception creationFailure)
    {
        var failures = new List<Exception> { creationFailure };
        // Wraps only what was allocated before the failure, since null arguments are skipped when
        // it is disposed.
        var owner = new UntransferredFailedCleanupOwner(
            native, removedEvent, registrationReadyEvent, stopEvent);
        owner.TryCleanup(failures);

        // Retained only when a disposal failed, so a full rollback leaves nothing in the pump.
        if (!owner.IsCleaned)
        {
            try
            {
                D3D11DeviceRemovedEventFailedCleanupPump.Retain(owner);
            }
            catch (Exception retentionFailure)
            {
                failures.Add(new InvalidOperationException(
                    "Failed to start retained untransferred device-removed cleanup.",
                    retentionFailure));
            }
        }

        return failures.Count == 1
            ? creationFailure
            : new AggregateException(
                "Device-removed monitor allocation and rollback failed.",
                failures);
    }

    /// <summary>
    /// Owner for resources that failed before the monitor construction call returned.
    /// It is never wrapped in <see cref="D3D11DeviceRemovedEventMonitor"/>.
    /// </summary>
    private sealed class UntransferredFailedCleanupOwner : ID3D11DeviceRemovedEventFailedCleanupOwner
    {
        private ID3D11DeviceRemovedEventNative? _native;
        private EventWaitHandle? _removedEvent;
        private EventWaitHandle? _registrationReadyEvent;
        private EventWaitHandle? _stopEvent;
        private readonly Lock _gate = new();

        internal UntransferredFailedCleanupOwner(
            ID3D11DeviceRemovedEventNative? native,
            EventWaitHandle? removedEvent,
            EventWaitHandle? registrationReadyEvent,
            EventWaitHandle? stopEvent)
        {
            _native = native;
            _removedEvent = removedEvent;
            _registrationReadyEvent = registrationReadyEvent;
            _stopEvent = stopEvent;
        }

        internal bool IsCleaned
        {
            // Reads the fields under the same lock as TryCleanup, so a check cannot see a pass
            // that is only half finished.
            get { lock (_gate) return IsCleanedCore(); }
        }

        /// <summary>
        /// Called by the pump on each pass. It traces remaining failures and returns whether every
        /// resource is now released.
        /// </summary>
        public bool TryCleanup()
        {
            var failures = new List<Exception>();
            var completed = TryCleanup(failures);
            if (failures.Count > 0)
            {
                TryTraceError(
                    "Retained untransferred device-removed cleanup is still incomplete: " +
                    new AggregateException(failures));
            }

            return completed;
        }

        internal bool TryCleanup(ICollection<Exception> failures)
        {
            // Serializes cleanup passes, so no resource is disposed twice by concurrent attempts.
            lock (_gate)
            {
                DisposeResource(ref _removedEvent, "untransferred removed event", failures);
                DisposeResource(
                    ref _registrationReadyEvent,
                    "untransferred registration-ready event",
                    failures);
                DisposeResource(ref _stopEvent, "untransferred stop event", failures);
                DisposeResource(ref _native, "untransferred native owner", failures);
                return IsCleanedCore();
            }
        }

        private bool IsCleanedCore() =>
            _removedEvent is null &&
            _registrationReadyEvent is null &&
            _stopEvent is null &&
            _native is null;
    }

    private static void DisposeResource<T>(
        ref T? resource,
        string name,
        ICollection<Exception> failures)
        where T : class, IDisposable
    {
        // Works on a local copy and clears the field only after Dispose returns. A resource that
        // throws stays owned for a retry, and a null field does nothing, so repeated passes are
        // harmless.
        var current = resource;
        if (current is null) return;
        try
        {
            current.Dispose();
            resource = null;
        }
        catch (Exception failure)
        {
            failures.Add(new InvalidOperationException(
                $"Failed to dispose device-removed monitor {name}.",
                failure));
        }
    }

    private static void ThrowCleanupFailures(IReadOnlyCollection<Exception> failures)
    {
        // With no failures it returns normally. One failure is rethrown as it is, and two or more
        // are wrapped in an AggregateException.
        if (failures.Count == 1)
            throw failures.First();
        if (failures.Count > 0)
            throw new AggregateException("Device-removed monitor cleanup failed.", failures);
    }

    private static void TryTraceError(string message)
    {
        // Tracing failures are swallowed so diagnostics cannot replace the failure being reported.
        try { Trace.TraceError(message); }
        catch (Exception) { }
    }

    /// <summary>Unregisters, stops and joins the waiter, then releases every resource.</summary>
    public void Dispose()
    {
        // Uses the same ten-second bound as failed-creation cleanup.
        Dispose(DefaultJoinTimeout);
    }

    internal void Dispose(TimeSpan joinTimeout)
    {
        if (joinTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(joinTimeout));
        var waiter = _waiter ?? throw new InvalidOperationException(
            "The device-removed waiter was not initialized.");
        // The waiter thread would block on its own Join, so disposal from it, for example from
        // inside the handler, is refused before any state changes.
        if (Environment.CurrentManagedThreadId == waiter.ManagedThreadId)
        {
            throw new InvalidOperationException(
                "The device-removed waiter cannot synchronously dispose and join itself.");
        }

        lock (_disposeGate)
        {
            // After a complete disposal, later calls return at once, so a stored waiter failure is
            // reported only by the first successful call.
            if (_resourcesDisposed) return;
            Interlocked.CompareExchange(
                ref _lifecycleState,
                LifecycleRetiring,
                LifecycleActive);
            // If Unregister throws, the exception leaves Dispose with _unregistered still false,
            // and the next call retries it.
            if (!_unregistered)
            {
                (_native ?? throw new InvalidOperationException(
                    "The device-removed native owner was released before unregister."))
                    .Unregister(_registrationCookie);
                _unregistered = true;
            }

            // Stop is set before the join, so the waiter exits its wait and a removed signal after
            // retirement is not delivered.
            if (Volatile.Read(ref _waiterJoined) == 0)
            {
                (_stopEvent ?? throw new InvalidOperationException(
                    "The device-removed stop event was released before waiter join.")).Set();
                // On timeout every resource stays owned. A later Dispose skips the unregister
                // stage and tries the join again.
                if (!waiter.Join(joinTimeout))
                {
                    throw new TimeoutException(
                        $"Device-removed waiter for generation {_generation} did not join " +
                        $"within {joinTimeout}.");
                }

                Volatile.Write(ref _waiterJoined, 1);
            }

            var failures = new List<Exception>();
            // Only reached after this object owns the bounded join proof of waiter exit.
            DisposePendingResources(failures);
            if (_resourcesDisposed) Volatile.Write(ref _lifecycleState, LifecycleDisposed);

            // Added after the resources are released, so a failed callback never stops disposal.
            var workerFailure = Volatile.Read(ref _workerFailure);
            if (workerFailure is not null)
            {
                failures.Add(new InvalidOperationException(
                    "The device-removed waiter callback failed.",
                    workerFailure));
            }

            ThrowCleanupFailures(failures);
        }
    }
}

/// <summary>
/// Adapts an ID3D11Device4 to the native registration interface. Disposing it releases the device
/// reference it holds.
/// </summary>
internal sealed class VorticeD3D11DeviceRemovedEventNative :
    ID3D11DeviceRemovedEventNative, IDisposable
{
    private readonly ID3D11Device4 _device;

    internal VorticeD3D11DeviceRemovedEventNative(ID3D11Device4 device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public int Register(EventWaitHandle removedEvent)
    {
        ArgumentNullException.ThrowIfNull(removedEvent);
        // The returned cookie is the only handle that Unregister accepts for this registration.
        return _device.RegisterDeviceRemovedEvent(removedEvent);
    }

    public void Unregister(int cookie)
    {
        _device.UnregisterDeviceRemoved(cookie);
    }

    public int? GetDeviceRemovedReasonHResult()
    {
        var result = _device.DeviceRemovedReason;
        // Only a failing result gives a code, so a device that still reports success yields null.
        return result.Failure ? result.Code : null;
    }

    public void Dispose()
    {
        _device.Dispose();
    }
}
