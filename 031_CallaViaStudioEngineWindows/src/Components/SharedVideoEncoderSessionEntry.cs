/*
 * Manages one shared video encoder session: it creates a backend through the factory, prepares it,
 * and starts it only when an attachment first needs it. It passes encoded packets and generation
 * completions on to attachments and generation waiters, then tears everything down once. State is
 * guarded by _sync, while _accepting, _startTask and _stopTask also have lock-free fast-path
 * reads. BeginInitialize runs RunInitializeAsync, which completes Ready. AttachAsync waits on
 * Ready and then EnsureStartedAsync. StopAsync, whether called directly or queued after a backend
 * terminal failure, waits for initialization and start, then stops and disposes the backend,
 * settles waiters and attachments, and calls the terminal observer last.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class SharedVideoEncoderSessionEntry
{
    private readonly ISharedVideoEncoderBackendFactory _factory;
    private readonly Action<SharedVideoEncoderSessionEntry> _terminalObserver;
    private readonly Lock _sync = new();
    private readonly SharedPacketOutputAttachmentSet _attachments = new();
    /// <summary>
    /// Completed by initialization, with a result when preparation finished while still accepting
    /// and with an exception or cancellation otherwise; continuations run asynchronously so
    /// awaiting attachers never run inline on the completing thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ISharedVideoEncoderBackend? _backend;
    private Task? _initializeTask;
    private Task? _startTask;
    private Task? _stopTask;
    private Exception? _initializeFailure;
    private Exception? _requestStopFailure;
    private Exception? _terminalFailure;
    /// <summary>
    /// Waiters for generations not yet reported; null when there are none and reset to null
    /// whenever the list is drained.
    /// </summary>
    private List<GenerationCompletionWaiter>? _generationWaiters;
    /// <summary>
    /// Highest generation the backend has reported; starting at -1 keeps generation 0 pending until
    /// it is actually reported.
    /// </summary>
    private long _completedGeneration = -1;
    /// <summary>
    /// 1 while new work is accepted; cleared by StopAsync, by initialization or start failure and
    /// by a backend terminal failure, and read lock-free through IsAccepting.
    /// </summary>
    private int _accepting = 1;
    private bool _started;
    /// <summary>
    /// Flipped from 0 to 1 by CompareExchange so backend.RequestStop is called at most once; it
    /// also lets cancellations caused by that request be told apart from real failures.
    /// </summary>
    private int _backendStopRequested;
    /// <summary>
    /// Set once by CompareExchange so a backend terminal failure queues teardown only once, however
    /// often the backend reports it.
    /// </summary>
    private int _terminalFailureQueued;

    internal SharedVideoEncoderSessionEntry(
        EncoderShareKey key,
        ISharedVideoEncoderBackendFactory factory,
        Action<SharedVideoEncoderSessionEntry> terminalObserver)
    {
        Key = key;
        _factory = factory;
        _terminalObserver = terminalObserver;
    }

    internal EncoderShareKey Key { get; }

    internal bool IsAccepting => Volatile.Read(ref _accepting) != 0;

    internal Task Ready => _ready.Task;

    internal Exception? GetTerminalFailure()
    {
        lock (_sync)
        {
            return _terminalFailure;
        }
    }

    /// <summary>
    /// Reads _backend under the lock and assumes initialization already assigned it; a backend that
    /// does not implement the D3D11 interface, or a null one, makes the cast yield null and throws.
    /// </summary>
    internal ID3D11SharedVideoEncoderBackend GetD3D11Backend()
    {
        ISharedVideoEncoderBackend backend;
        lock (_sync)
        {
            backend = _backend!;
        }

        return backend as ID3D11SharedVideoEncoderBackend
            ?? throw new InvalidOperationException("The reserved encoder session is not backed by the production D3D11 backend.");
    }

    /// <summary>
    /// D3D11 backends delegate to their GPU sink; otherwise long.MaxValue marks an unset cutoff and
    /// the first caller wins: cutoff unset with observed 42 sets and returns 42, and a later call
    /// with 50 leaves 42 and returns 42.
    /// </summary>
    internal long PublishTerminalDrainGeneration(ref long cutoffGeneration, long observedGeneration)
    {
        ISharedVideoEncoderBackend backend;
        lock (_sync)
        {
            backend = _backend!;
        }

        if (backend is ID3D11SharedVideoEncoderBackend d3d11)
        {
            return d3d11.GpuSink.PublishTerminalDrainGeneration(ref cutoffGeneration);
        }

        long original = Interlocked.CompareExchange(ref cutoffGeneration, observedGeneration, long.MaxValue);
        return original == long.MaxValue ? observedGeneration : original;
    }

    /// <summary>
    /// Negative generations need no wait. Under the lock, a terminal failure is checked first, so
    /// it is returned even for generations already completed, then completion, then stopped state;
    /// registering under the same lock as OnGenerationCompleted means no completion can slip
    /// between the check and the registration.
    /// </summary>
    internal Task WaitForGenerationCompletedAsync(long sourceGeneration)
    {
        if (sourceGeneration < 0)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            if (_terminalFailure is not null)
            {
                return Task.FromException(_terminalFailure);
            }

            if (_completedGeneration >= sourceGeneration)
            {
                return Task.CompletedTask;
            }

            if (!IsAccepting)
            {
                return Task.FromException(new ObjectDisposedException(nameof(SharedVideoEncoderSessionEntry)));
            }

            TaskCompletionSource waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            (_generationWaiters ??= []).Add(new GenerationCompletionWaiter(sourceGeneration, waiter));
            return waiter.Task;
        }
    }

    /// <summary>
    /// Only the first call does anything. If the entry stopped before initialization began, Ready
    /// is faulted and _initializeTask is marked complete so RunStopAsync has nothing to wait for;
    /// otherwise the backend work runs outside the lock.
    /// </summary>
    internal void BeginInitialize()
    {
        TaskCompletionSource owner;
        lock (_sync)
        {
            if (_initializeTask is not null)
            {
                return;
            }

            if (!IsAccepting)
            {
                _initializeTask = Task.CompletedTask;
                _ready.TrySetException(new ObjectDisposedException(nameof(SharedVideoEncoderSessionEntry)));
                return;
            }

            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _initializeTask = owner.Task;
        }

        _ = RunInitializeAsync(owner);
    }

    /// <summary>
    /// A stopped entry rethrows its terminal failure with its original stack trace, or throws
    /// ObjectDisposedException when it stopped without one.
    /// </summary>
    internal void ThrowIfNotAccepting()
    {
        if (IsAccepting)
        {
            return;
        }

        Exception? failure;
        lock (_sync)
        {
            failure = _terminalFailure;
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        throw new ObjectDisposedException(nameof(SharedVideoEncoderSessionEntry));
    }

    /// <summary>
    /// The attachment is added uncommitted, the shared start is awaited, and only then is it
    /// committed; the accepting check after Commit catches a stop that raced the start, and any
    /// failure along the way detaches the attachment before rethrowing.
    /// </summary>
    internal async Task<SharedPacketOutputAttachment> AttachAsync(
        string ownerIdentity,
        Action<SharedEncodedVideoPacket> packetHandler,
        Action<Exception> failureObserver)
    {
        await Ready.ConfigureAwait(false);
        ThrowIfNotAccepting();
        SharedPacketOutputAttachment attachment = _attachments.Attach(
            ownerIdentity,
            packetHandler,
            failureObserver);
        try
        {
            await EnsureStartedAsync().ConfigureAwait(false);
            attachment.Commit();
            ThrowIfNotAccepting();
            return attachment;
        }
        catch
        {
            await attachment.DetachAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal Task StopAsync()
    {
        // Lock-free fast path; the second check under the lock makes concurrent callers share one
        // stop task.
        Task? published = Volatile.Read(ref _stopTask);
        if (published is not null)
        {
            return published;
        }

        TaskCompletionSource owner;
        Task? initializeTask;
        bool requestBackendStop;
        lock (_sync)
        {
            published = _stopTask;
            if (published is not null)
            {
                return published;
            }

            // Cleared before the stop task is published, so no new wait, attachment or start can
            // begin once stop is underway.
            Volatile.Write(ref _accepting, 0);
            initializeTask = _initializeTask;
            // An early stop request is needed while initialization is still running, or when
            // initialization is done (or never began) and a start is in flight; with
            // initialization done and no start, nothing is running and RunStopAsync handles the
            // rest.
            requestBackendStop = initializeTask is null
                || initializeTask.IsCompleted
                ? _startTask is not null && !_startTask.IsCompleted
                : true;
            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            published = owner.Task;
            _stopTask = published;
        }

        if (requestBackendStop)
        {
            // Called outside the lock because it takes the lock itself and then calls into the
            // backend.
            RequestBackendStop();
        }

        _ = RunStopAsync(initializeTask, owner);
        return published;
    }

    private async Task RunInitializeAsync(TaskCompletionSource owner)
    {
        try
        {
            ISharedVideoEncoderBackend backend = _factory.Create(Key.Descriptor);
            lock (_sync)
            {
                _backend = backend;
            }

            // Handlers are subscribed before PrepareAsync so callbacks raised during preparation
            // already reach this entry.
            backend.PacketEncoded += OnPacketEncoded;
            backend.GenerationCompleted += OnGenerationCompleted;
            backend.TerminalFailure += OnBackendTerminalFailure;
            // A stop that arrived while Create ran could not request a backend stop because
            // _backend was still null, so it is requested here.
            if (!IsAccepting)
            {
                RequestBackendStop();
            }

            await backend.PrepareAsync().ConfigureAwait(false);
            // Re-checked after preparation; if a stop or terminal failure came in meanwhile, Ready
            // faults with the terminal failure or ObjectDisposedException instead of succeeding.
            if (IsAccepting)
            {
                _ready.TrySetResult();
            }
            else
            {
                Exception? failure;
                lock (_sync)
                {
                    failure = _terminalFailure;
                }

                _ready.TrySetException(
                    failure ?? new ObjectDisposedException(nameof(SharedVideoEncoderSessionEntry)));
            }
        }
        catch (OperationCanceledException ex) when (Volatile.Read(ref _backendStopRequested) != 0)
        {
            // Cancellation caused by our own stop request surfaces as the terminal failure if
            // there is one, and otherwise as cancellation.
            Exception? failure;
            lock (_sync)
            {
                failure = _terminalFailure;
            }

            if (failure is not null)
            {
                _ready.TrySetException(failure);
            }
            else
            {
                _ready.TrySetCanceled(ex.CancellationToken);
            }
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                // Recorded so RunStopAsync reports the failure in the stop task's result.
                _initializeFailure = ex;
            }

            Volatile.Write(ref _accepting, 0);
            _ready.TrySetException(ex);
        }
        finally
        {
            // Always completed with a result, so RunStopAsync's await of the initialization task
            // never throws; failures travel through _initializeFailure instead.
            owner.TrySetResult();
        }
    }

    /// <summary>
    /// All attachers share a single start task; the accepting check under the lock keeps a start
    /// from beginning after StopAsync has published its task.
    /// </summary>
    private Task EnsureStartedAsync()
    {
        Task? published = Volatile.Read(ref _startTask);
        if (published is not null)
        {
            return published;
        }

        TaskCompletionSource owner;
        lock (_sync)
        {
            ThrowIfNotAccepting();
            published = _startTask;
            if (published is not null)
            {
                return published;
            }

            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            published = owner.Task;
            _startTask = published;
        }

        _ = RunStartAsync(owner);
        return published;
    }

    private async Task RunStartAsync(TaskCompletionSource owner)
    {
        try
        {
            ISharedVideoEncoderBackend backend = _backend
                ?? throw new InvalidOperationException("Prepared encoder backend is missing.");
            // _started is set only if no terminal failure arrived during StartAsync; otherwise
            // attachers see that failure through the start task.
            await backend.StartAsync().ConfigureAwait(false);
            Exception? terminal;
            lock (_sync)
            {
                terminal = _terminalFailure;
                if (terminal is null)
                {
                    _started = true;
                }
            }

            if (terminal is null)
            {
                owner.TrySetResult();
            }
            else
            {
                owner.TrySetException(terminal);
            }
        }
        catch (OperationCanceledException ex) when (Volatile.Read(ref _backendStopRequested) != 0)
        {
            Exception? failure;
            lock (_sync)
            {
                failure = _terminalFailure;
            }

            if (failure is not null)
            {
                owner.TrySetException(failure);
            }
            else
            {
                owner.TrySetCanceled(ex.CancellationToken);
            }
        }
        catch (Exception ex)
        {
            // A start failure stops accepting, and RunStopAsync later collects it by awaiting the
            // start task.
            Volatile.Write(ref _accepting, 0);
            owner.TrySetException(ex);
        }
    }

    private async Task RunStopAsync(Task? initializeTask, TaskCompletionSource owner)
    {
        if (initializeTask is not null)
        {
            // Waiting for initialization first guarantees _backend and _initializeFailure are
            // final before they are snapshotted.
            await initializeTask.ConfigureAwait(false);
        }

        Exception? initializeFailure;
        Exception? requestStopFailure;
        Task? startTask;
        ISharedVideoEncoderBackend? backend;
        bool started;
        lock (_sync)
        {
            initializeFailure = _initializeFailure;
            requestStopFailure = _requestStopFailure;
            startTask = _startTask;
            backend = _backend;
            started = _started;
        }

        List<Exception>? failures = null;
        if (initializeFailure is not null)
        {
            (failures ??=[]).Add(initializeFailure);
        }

        if (requestStopFailure is not null)
        {
            (failures ??=[]).Add(requestStopFailure);
        }

        // Awaiting the start prevents backend.StopAsync from racing an in-flight StartAsync; a
        // cancellation produced by our own stop request is not counted as a failure.
        if (startTask is not null)
        {
            try
            {
                await startTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (Volatile.Read(ref _backendStopRequested) != 0)
            {
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }

            lock (_sync)
            {
                // Re-read because the start may have finished after the snapshot.
                started = _started;
            }
        }

        // The backend is stopped only if it fully started; otherwise it is just unsubscribed and
        // disposed below.
        if (backend is not null && started)
        {
            try
            {
                await backend.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }
        }

        Exception? terminalFailure;
        lock (_sync)
        {
            terminalFailure = _terminalFailure;
        }

        // The terminal failure is added unless the same instance already arrived through the start
        // task, so it is reported once.
        if (terminalFailure is not null
            && (failures is null || !failures.Exists(existing => ReferenceEquals(existing, terminalFailure))))
        {
            (failures ??= []).Add(terminalFailure);
        }

        // Waiters are failed before attachments are detached.
        CompletePendingGenerationWaitersAtTerminal(ref failures, terminalFailure);

        Task detach = terminalFailure is null
            ? _attachments.StopAsync()
            : _attachments.FailAsync(terminalFailure);
        try
        {
            await detach.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }

        // Each teardown step catches and collects its own exception so one failure never skips
        // unsubscription or disposal.
        if (backend is not null)
        {
            try
            {
                backend.PacketEncoded -= OnPacketEncoded;
                backend.GenerationCompleted -= OnGenerationCompleted;
                backend.TerminalFailure -= OnBackendTerminalFailure;
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }

            try
            {
                await backend.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }
        }

        Complete(owner, failures);
        // The observer is notified only after the stop task has completed.
        _terminalObserver(this);
    }

    /// <summary>
    /// Drains the remaining waiters and fails them with the terminal failure if there is one.
    /// Otherwise it uses the single collected failure, an AggregateException of several, or, when
    /// nothing failed, an InvalidOperationException because stop came before those generations
    /// completed.
    /// </summary>
    private void CompletePendingGenerationWaitersAtTerminal(
        ref List<Exception>? failures,
        Exception? terminalFailure)
    {
        List<TaskCompletionSource>? waits = null;
        lock (_sync)
        {
            if (_generationWaiters is not null)
            {
                waits = new List<TaskCompletionSource>(_generationWaiters.Count);
                for (int index = 0; index < _generationWaiters.Count; index++)
                {
                    waits.Add(_generationWaiters[index].Completion);
                }

                _generationWaiters = null;
            }
        }

        if (waits is null)
        {
            return;
        }

        Exception? failure = terminalFailure;
        if (failure is null)
        {
            failure = failures is { Count: > 0 }
                ? failures.Count == 1
                    ? failures[0]
                    : new AggregateException(
                        "Shared encoder terminal operation failed.",
                        failures)
                : new InvalidOperationException(
                    "Shared encoder stopped before every accepted canvas generation reached its terminal completion fence.");
        }

        // Assigning through ref makes the stop task fault as well when waiters were pending and
        // nothing else had failed.
        failures ??= [failure];
        for (int index = 0; index < waits.Count; index++)
        {
            waits[index].TrySetException(failure);
        }
    }

    private void OnPacketEncoded(SharedEncodedVideoPacket packet)
    {
        _attachments.Publish(packet);
    }

    /// <summary>
    /// The completed generation only moves forward: with 5 completed, a late report of 3 changes
    /// nothing. Waiters are scanned backwards so RemoveAt does not skip entries. With 5 completed
    /// and waiters for 3 and 7, only 3 is released, and its task is completed outside the lock.
    /// </summary>
    private void OnGenerationCompleted(long sourceGeneration)
    {
        List<TaskCompletionSource>? ready = null;
        lock (_sync)
        {
            if (sourceGeneration > _completedGeneration)
            {
                _completedGeneration = sourceGeneration;
            }

            List<GenerationCompletionWaiter>? waiters = _generationWaiters;
            if (waiters is not null)
            {
                for (int index = waiters.Count - 1; index >= 0; index--)
                {
                    GenerationCompletionWaiter waiter = waiters[index];
                    if (waiter.Generation > _completedGeneration)
                    {
                        continue;
                    }

                    (ready ??= []).Add(waiter.Completion);
                    waiters.RemoveAt(index);
                }

                if (waiters.Count == 0)
                {
                    _generationWaiters = null;
                }
            }
        }

        _attachments.CompleteGeneration(sourceGeneration);
        if (ready is null)
        {
            return;
        }

        for (int index = 0; index < ready.Count; index++)
        {
            ready[index].TrySetResult();
        }
    }

    private readonly record struct GenerationCompletionWaiter(
        long Generation,
        TaskCompletionSource Completion);

    /// <summary>
    /// The first failure is kept as the terminal failure; each report still stops accepting and
    /// fails any waiters registered since. Teardown runs on the thread pool so StopAsync does not
    /// run on the backend's callback thread; if the pool rejects the item, it is logged and run
    /// inline.
    /// </summary>
    private void OnBackendTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        List<TaskCompletionSource>? waits = null;
        lock (_sync)
        {
            if (_terminalFailure is null)
            {
                _terminalFailure = failure;
            }

            Volatile.Write(ref _accepting, 0);
            if (_generationWaiters is not null)
            {
                waits = new List<TaskCompletionSource>(_generationWaiters.Count);
                for (int index = 0; index < _generationWaiters.Count; index++)
                {
                    waits.Add(_generationWaiters[index].Completion);
                }

                _generationWaiters = null;
            }
        }

        if (waits is not null)
        {
            for (int index = 0; index < waits.Count; index++)
            {
                waits[index].TrySetException(failure);
            }
        }

        if (Interlocked.CompareExchange(ref _terminalFailureQueued, 1, 0) != 0)
        {
            return;
        }

        if (!ThreadPool.UnsafeQueueUserWorkItem(
            static entry => _ = entry.StopAfterBackendFailureAsync(),
            this,
            preferLocal: false))
        {
            DiagnosticsLogger.Error(
                nameof(SharedVideoEncoderSessionEntry),
                "ThreadPool rejected backend terminal-failure teardown.");
            _ = StopAfterBackendFailureAsync();
        }
    }

    /// <summary>
    /// Nobody awaits this task, so stop failures are only logged.
    /// </summary>
    private async Task StopAfterBackendFailureAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                nameof(SharedVideoEncoderSessionEntry),
                $"Backend terminal teardown completed with diagnostic: {ex}");
        }
    }

    /// <summary>
    /// With no backend yet, nothing is requested and the flag stays clear, so RunInitializeAsync
    /// can still request once the backend exists; a RequestStop exception is kept (first only) and
    /// reported by RunStopAsync.
    /// </summary>
    private void RequestBackendStop()
    {
        ISharedVideoEncoderBackend? backend;
        lock (_sync)
        {
            backend = _backend;
        }

        if (backend is null
            || Interlocked.CompareExchange(ref _backendStopRequested, 1, 0) != 0)
        {
            return;
        }

        try
        {
            backend.RequestStop();
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                _requestStopFailure ??= ex;
            }
        }
    }

    /// <summary>
    /// No failures gives success, one gives that exception itself, and several are wrapped in an
    /// AggregateException.
    /// </summary>
    private static void Complete(TaskCompletionSource owner, List<Exception>? failures)
    {
        if (failures is null)
        {
            owner.TrySetResult();
            return;
        }

        if (failures.Count == 1)
        {
            owner.TrySetException(failures[0]);
            return;
        }

        owner.TrySetException(new AggregateException(failures));
    }
}
