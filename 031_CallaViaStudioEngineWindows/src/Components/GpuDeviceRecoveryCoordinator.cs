/*
 * Recovers from GPU device loss by retiring the published device generation and publishing a
 * freshly built one, coordinating a set of participants ordered by their declared dependencies. An
 * admitted fault closes publication, poisons the old lease source and starts a background chain
 * that quiesces participants in reverse order, waits for leases to drain, releases, disposes the
 * old owner, creates a candidate with retries, then rebuilds and restores in dependency order,
 * probes and commits under the lock. Faults against the retiring generation share the running
 * outcome; one fault against the target generation is held and starts a follow-up once recovery
 * succeeds. Any failure forces Fatal, and native owners that cannot be freed are retained so
 * disposal throws. `_sync` guards state and ownership, `_journalGate` guards the journal, and
 * counters use `Interlocked`.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// `TDevice` is only carried through candidates, build contexts and published generations; the
/// coordinator itself never calls into the device.
/// </summary>
internal sealed class GpuDeviceRecoveryCoordinator<TDevice> : IAsyncDisposable
    where TDevice : class
{
    /// <summary>
    /// Dependencies come before their dependents; used for rebuild, restore and, reversed, for
    /// rollback.
    /// </summary>
    private readonly IReadOnlyList<IGpuRecoveryParticipant<TDevice>> _topologicalParticipants;
    /// <summary>
    /// Dependents come before what they depend on, so quiesce and release (including during
    /// disposal) retire consumers before their providers.
    /// </summary>
    private readonly IReadOnlyList<IGpuRecoveryParticipant<TDevice>> _reverseParticipants;
    private readonly IGpuRecoveryCandidateFactory<TDevice> _candidateFactory;
    private readonly IGpuRecoveryProbe<TDevice> _probe;
    private readonly IGpuRecoveryRetryClock _retryClock;
    private readonly GpuDeviceRecoveryOptions _options;
    /// <summary>
    /// Awaited as the last step before the commit lock; the default implementation only honours
    /// cancellation.
    /// </summary>
    private readonly IGpuRecoveryPublicationBoundary<TDevice> _publicationBoundary;
    /// <summary>
    /// Linked to the constructor's lifetime token and cancelled first thing in disposal; recovery
    /// checks it between steps, so a cancel ends the current recovery as Cancelled and Fatal.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation;
    /// <summary>
    /// Guards state, published and retained owners, the active operation, the pending fault,
    /// retained failures, the idle completion and the disposal fields.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Taken inside `_sync` by `RecordEvent`, never the other way round, so a journal snapshot
    /// never waits on recovery work.
    /// </summary>
    private readonly object _journalGate = new();
    /// <summary>
    /// Every journal entry is also posted here with the handler list current at that moment;
    /// disposal closes and drains it after the final event.
    /// </summary>
    private readonly OutputEventDispatcher _eventDispatcher = new();
    private readonly List<GpuRecoveryEvent> _journal = new();

    /// <summary>
    /// Legal moves follow `IsTransitionAllowed`: Healthy, Lost, Quiescing, Rebuilding, Restoring,
    /// Healthy; Fatal and Disposed are set directly.
    /// </summary>
    private GpuDeviceRecoveryState _state;
    /// <summary>
    /// Null from fault admission until a new candidate is committed, and after Fatal or disposal
    /// begins.
    /// </summary>
    private PublishedOwner? _publishedOwner;
    /// <summary>
    /// An owner whose native resources could not be released; once set, `DisposeCoreAsync` throws
    /// `GpuRecoveryOwnershipRetainedException` instead of finishing.
    /// </summary>
    private PublishedOwner? _retainedOwner;
    /// <summary>
    /// The recovery currently running; replaced by a follow-up within the same chain and cleared
    /// when the chain ends.
    /// </summary>
    private RecoveryOperation? _activeOperation;
    /// <summary>
    /// At most one fault reported against the active target generation; later reports at that
    /// generation share its completion.
    /// </summary>
    private PendingFault? _pendingFault;
    private IReadOnlyList<GpuRecoveryFailure> _retainedFailures =
        Array.Empty<GpuRecoveryFailure>();
    /// <summary>
    /// Created when the first operation of a chain is prepared and completed by
    /// `MarkBackgroundIdle`; disposal awaits it before retiring anything.
    /// </summary>
    private TaskCompletionSource? _backgroundIdleCompletion;
    /// <summary>
    /// Shared by every `DisposeAsync` call, so all callers observe the same result or exception.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// The generation of the last committed candidate; it only advances at the publication commit.
    /// </summary>
    private long _logicalGeneration;
    /// <summary>
    /// Recovery ids start at 1; events not tied to a recovery (initialisation, stale or ignored
    /// faults, disposal) use 0.
    /// </summary>
    private long _nextRecoveryId;
    /// <summary>
    /// Incremented per journal entry, so the first entry has sequence 1.
    /// </summary>
    private long _eventSequence;
    /// <summary>
    /// Backing field for `RecoveryEvent`, swapped with compare-exchange rather than a lock.
    /// </summary>
    private Action<GpuRecoveryEvent>? _recoveryEvent;
    private int _transactionCount;
    private int _coalescedFaultCount;
    private int _staleFaultCount;
    private int _pendingTargetFaultCount;
    private int _executingRecoveryCount;
    /// <summary>
    /// High-water mark of `_executingRecoveryCount`, maintained by
    /// `UpdateMaximumConcurrentRecoveries`.
    /// </summary>
    private int _maxConcurrentRecoveries;
    /// <summary>
    /// Set under `_sync` by the first `DisposeAsync`; it rejects new fault reports and makes a
    /// pending commit lose to disposal.
    /// </summary>
    private bool _disposeRequested;

    internal GpuDeviceRecoveryCoordinator(
        IEnumerable<IGpuRecoveryParticipant<TDevice>> participants,
        GpuRecoveryCandidate<TDevice> initialCandidate,
        IGpuRecoveryCandidateFactory<TDevice> candidateFactory,
        IGpuRecoveryProbe<TDevice> probe,
        IGpuRecoveryRetryClock retryClock,
        GpuDeviceRecoveryOptions? options = null,
        IGpuRecoveryPublicationBoundary<TDevice>? publicationBoundary = null,
        long initialGeneration = 0,
        CancellationToken lifetimeToken = default)
    {
        // Validation runs before any field is assigned, so bad arguments throw before the linked
        // cancellation source is created.
        ArgumentNullException.ThrowIfNull(participants);
        ArgumentNullException.ThrowIfNull(initialCandidate);
        ArgumentNullException.ThrowIfNull(candidateFactory);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(retryClock);
        ArgumentOutOfRangeException.ThrowIfNegative(initialGeneration);

        // Also validates ids, executors, timeouts and dependencies, throwing `ArgumentException`
        // on a bad or cyclic graph.
        _topologicalParticipants = BuildTopologicalOrder(participants.ToArray());
        _reverseParticipants = _topologicalParticipants.Reverse().ToArray();
        // The initial candidate must carry exactly `initialGeneration`, be usable and not have
        // started disposing.
        ValidateCandidate(initialCandidate, initialGeneration);

        _candidateFactory = candidateFactory;
        _probe = probe;
        _retryClock = retryClock;
        // Without options the retry-delay list is empty, so candidate creation gets no retry
        // delays to use.
        _options = options
            ?? new GpuDeviceRecoveryOptions(Array.Empty<TimeSpan>());
        _publicationBoundary = publicationBoundary
            ?? new ImmediateGpuRecoveryPublicationBoundary<TDevice>();
        _lifetimeCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(lifetimeToken);
        _logicalGeneration = initialGeneration;
        _state = GpuDeviceRecoveryState.Healthy;
        // The initial candidate is published at once with its own lease source, so the coordinator
        // starts Healthy.
        _publishedOwner = CreatePublishedOwner(initialCandidate);
        // First journal entry, under recovery id 0 since no recovery exists yet.
        RecordEvent(0, "state:Healthy", initialGeneration, "initialization", default);
    }

    /// <summary>
    /// Subscription uses compare-and-swap loops so handlers can be added or removed without
    /// `_sync`, and `RecordEvent` can read the current list while locks are held.
    /// </summary>
    internal event Action<GpuRecoveryEvent>? RecoveryEvent
    {
        add
        {
            Action<GpuRecoveryEvent>? original;
            Action<GpuRecoveryEvent>? updated;
            do
            {
                original = Volatile.Read(in _recoveryEvent);
                updated = (Action<GpuRecoveryEvent>?)Delegate.Combine(original, value);
            }
            // Retries when another thread swapped the delegate between the read and the exchange,
            // so no concurrent subscription is lost.
            while (Interlocked.CompareExchange(
                ref _recoveryEvent, updated, original) != original);
        }
        remove
        {
            Action<GpuRecoveryEvent>? original;
            Action<GpuRecoveryEvent>? updated;
            do
            {
                original = Volatile.Read(in _recoveryEvent);
                updated = (Action<GpuRecoveryEvent>?)Delegate.Remove(original, value);
            }
            while (Interlocked.CompareExchange(
                ref _recoveryEvent, updated, original) != original);
        }
    }

    /// <summary>
    /// Read under `_sync` so the value matches the last completed transition rather than a
    /// half-updated one.
    /// </summary>
    internal GpuDeviceRecoveryState State
    {
        get
        {
            lock (_sync)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Null while a recovery is in progress, after Fatal, and once disposal has started.
    /// </summary>
    internal GpuPublishedGeneration<TDevice>? PublishedGeneration
    {
        get
        {
            lock (_sync)
            {
                return _publishedOwner?.Published;
            }
        }
    }

    /// <summary>
    /// True once quiesce, drain, release, rollback or dispose failed and native resources were kept
    /// rather than freed.
    /// </summary>
    internal bool HasRetainedNativeOwner
    {
        get
        {
            lock (_sync)
            {
                return _retainedOwner != null;
            }
        }
    }

    /// <summary>
    /// Returns a copy, so later events do not change a snapshot already handed out.
    /// </summary>
    internal IReadOnlyList<GpuRecoveryEvent> JournalSnapshot
    {
        get
        {
            lock (_journalGate)
            {
                return _journal.ToArray();
            }
        }
    }

    /// <summary>
    /// Each counter is read on its own; together they are not a consistent snapshot.
    /// </summary>
    internal int TransactionCount => Volatile.Read(in _transactionCount);
    internal int CoalescedFaultCount => Volatile.Read(in _coalescedFaultCount);
    internal int StaleFaultCount => Volatile.Read(in _staleFaultCount);
    internal int PendingTargetFaultCount =>
        Volatile.Read(in _pendingTargetFaultCount);
    internal int MaxConcurrentRecoveries => Volatile.Read(in _maxConcurrentRecoveries);

    /// <summary>
    /// No caller cancellation: the returned task is the shared outcome task for the matching
    /// recovery.
    /// </summary>
    internal Task<GpuRecoveryOutcome> ReportFaultAsync(
        long observedGeneration,
        GpuFaultDiagnostic diagnostic,
        string source)
    {
        return ReportFaultCoreAsync(
            observedGeneration,
            diagnostic,
            source,
            CancellationToken.None);
    }

    /// <summary>
    /// Cancelling the token only abandons this caller's wait via `WaitAsync`; the recovery itself
    /// keeps running and other waiters still get the outcome.
    /// </summary>
    internal Task<GpuRecoveryOutcome> ReportFaultWithCallerCancellationAsync(
        long observedGeneration,
        GpuFaultDiagnostic diagnostic,
        string source,
        CancellationToken callerCancellationToken)
    {
        return ReportFaultCoreAsync(
            observedGeneration,
            diagnostic,
            source,
            callerCancellationToken);
    }

    /// <summary>
    /// Routes a fault in a fixed order: not a device loss, then against the active operation, then
    /// stale, then closed admission, then a new recovery. Argument errors, disposal and generations
    /// ahead of the expected one throw synchronously instead of returning a faulted task, because
    /// this method is not `async`.
    /// </summary>
    private Task<GpuRecoveryOutcome> ReportFaultCoreAsync(
        long observedGeneration,
        GpuFaultDiagnostic diagnostic,
        string source,
        CancellationToken callerCancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(observedGeneration);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        RecoveryOperation? operation = null;
        Task<GpuRecoveryOutcome> result;
        lock (_sync)
        {
            // Checked before anything else under the lock, so even non-device-loss diagnostics
            // throw after disposal begins.
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            // Diagnostics not requiring recovery change no state and get recovery id 0.
            if (!diagnostic.RequiresRecovery)
            {
                result = Task.FromResult(new GpuRecoveryOutcome(
                    GpuRecoveryDisposition.NotDeviceLossIgnored,
                    observedGeneration,
                    _logicalGeneration,
                    0,
                    diagnostic,
                    Array.Empty<GpuRecoveryFailure>(),
                    "Non-device-loss diagnostic from " + source + " was not admitted."));
                RecordEvent(0, "fault:not-device-loss", observedGeneration, source, diagnostic);
                return BindCallerCancellation(result, callerCancellationToken);
            }
            // While recovering, the fault is compared with the operation's generations; e.g.
            // during 4 to 5, a fault at 4 joins, at 5 waits, at 3 is stale and at 6 throws.
            if (_activeOperation != null)
            {
                RecoveryOperation active = _activeOperation;
                // A fault at the generation already being retired adds no work; the caller
                // receives the running operation's outcome.
                if (observedGeneration == active.OldGeneration)
                {
                    Interlocked.Increment(ref _coalescedFaultCount);
                    RecordEvent(
                        active.RecoveryId,
                        "fault:coalesced",
                        observedGeneration,
                        source,
                        diagnostic);
                    return BindCallerCancellation(
                        active.Completion.Task,
                        callerCancellationToken);
                }
                // Only the first target-generation fault creates the pending record; later ones
                // just increment the counter and share its completion.
                if (observedGeneration == active.TargetGeneration)
                {
                    Interlocked.Increment(ref _pendingTargetFaultCount);
                    _pendingFault ??= new PendingFault(
                        observedGeneration,
                        source,
                        diagnostic,
                        CreateOutcomeCompletion());
                    RecordEvent(
                        active.RecoveryId,
                        "fault:pending-target",
                        observedGeneration,
                        source,
                        diagnostic);
                    return BindCallerCancellation(
                        _pendingFault.Completion.Task,
                        callerCancellationToken);
                }
                // Older than the retiring generation, so it describes a device already replaced.
                if (observedGeneration < active.OldGeneration)
                {
                    return BindCallerCancellation(
                        CreateStaleOutcomeLocked(observedGeneration, source, diagnostic),
                        callerCancellationToken);
                }
                throw new ArgumentOutOfRangeException(
                    nameof(observedGeneration),
                    observedGeneration,
                    $"Fault generation is ahead of active target {active.TargetGeneration}.");
            }
            // No recovery running: anything older than the published generation is stale.
            if (observedGeneration < _logicalGeneration)
            {
                return BindCallerCancellation(
                    CreateStaleOutcomeLocked(observedGeneration, source, diagnostic),
                    callerCancellationToken);
            }
            // Reached without an active operation when recovery is closed, for example after a
            // failed recovery forced Fatal; no journal entry is written.
            if (_state != GpuDeviceRecoveryState.Healthy || _publishedOwner == null)
            {
                result = Task.FromResult(new GpuRecoveryOutcome(
                    GpuRecoveryDisposition.Failed,
                    observedGeneration,
                    _logicalGeneration,
                    0,
                    diagnostic,
                    Array.Empty<GpuRecoveryFailure>(),
                    $"Coordinator is {_state}; recovery admission is closed."));
                return BindCallerCancellation(result, callerCancellationToken);
            }
            // Only the exact published generation may start a recovery; a newer one means the
            // caller saw a generation that was never published.
            if (observedGeneration != _logicalGeneration)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(observedGeneration),
                    observedGeneration,
                    $"Expected published generation {_logicalGeneration}.");
            }
            // Transitions to Lost and closes publication while still holding the lock, so any
            // report arriving after this sees `_activeOperation` set.
            operation = PrepareOperationLocked(
                observedGeneration,
                source,
                diagnostic,
                completion: null);
            _activeOperation = operation;
            result = operation.Completion.Task;
        }
        // Started after the lock is released because the chain takes `_sync` itself and runs
        // synchronously on this thread until its first incomplete await; its exceptions are
        // handled inside the chain.
        _ = RunRecoveryChainAsync(operation);
        return BindCallerCancellation(result, callerCancellationToken);
    }

    /// <summary>
    /// Only the first call sets `_disposeRequested` and starts the work; every call returns the
    /// same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? start = null;
        Task task;
        lock (_sync)
        {
            if (_disposeTask == null)
            {
                _disposeRequested = true;
                start = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = start.Task;
            }
            task = _disposeTask;
        }
        if (start != null)
        {
            // Started outside the lock because disposal takes `_sync` itself.
            _ = CompleteDisposeAsync(start);
        }
        return new ValueTask(task);
    }

    /// <summary>
    /// Without a cancellable token the shared task is returned unchanged; otherwise the `WaitAsync`
    /// wrapper cancels only this caller's wait.
    /// </summary>
    private static Task<GpuRecoveryOutcome> BindCallerCancellation(
        Task<GpuRecoveryOutcome> sharedTask,
        CancellationToken callerCancellationToken)
    {
        return callerCancellationToken.CanBeCanceled
            ? sharedTask.WaitAsync(callerCancellationToken)
            : sharedTask;
    }

    /// <summary>
    /// Asynchronous continuations keep awaiting callers from running inline when the result is set
    /// while `_sync` is held.
    /// </summary>
    private static TaskCompletionSource<GpuRecoveryOutcome> CreateOutcomeCompletion()
    {
        return new TaskCompletionSource<GpuRecoveryOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Must be called with `_sync` held; the outcome reports the current published generation
    /// alongside the stale one.
    /// </summary>
    private Task<GpuRecoveryOutcome> CreateStaleOutcomeLocked(
        long observedGeneration,
        string source,
        GpuFaultDiagnostic diagnostic)
    {
        Interlocked.Increment(ref _staleFaultCount);
        RecordEvent(0, "fault:stale", observedGeneration, source, diagnostic);
        return Task.FromResult(new GpuRecoveryOutcome(
            GpuRecoveryDisposition.StaleIgnored,
            observedGeneration,
            _logicalGeneration,
            0,
            diagnostic,
            Array.Empty<GpuRecoveryFailure>(),
            "Stale GPU fault from " + source + " was ignored."));
    }

    /// <summary>
    /// Requires Healthy with the given generation published, then moves to Lost and takes the old
    /// owner out of publication. A caller-supplied completion is reused so waiters on a pending
    /// fault receive the follow-up's outcome.
    /// </summary>
    private RecoveryOperation PrepareOperationLocked(
        long oldGeneration,
        string source,
        GpuFaultDiagnostic diagnostic,
        TaskCompletionSource<GpuRecoveryOutcome>? completion)
    {
        if (_state != GpuDeviceRecoveryState.Healthy ||
            _publishedOwner?.Generation != oldGeneration)
        {
            throw new InvalidOperationException(
                "GPU recovery can start only from the published healthy generation.");
        }
        long recoveryId = Interlocked.Increment(ref _nextRecoveryId);
        // The successor is one higher; e.g. 41 targets 42. At `long.MaxValue` the target equals
        // the old generation, `HasSuccessor` is false, and the recovery fails with an overflow
        // after the old owner has been released.
        long target = oldGeneration == long.MaxValue
            ? oldGeneration
            : oldGeneration + 1;
        PublishedOwner oldOwner = _publishedOwner;
        // The transition is checked first, so an illegal state throws before any owner is touched.
        TransitionLocked(
            GpuDeviceRecoveryState.Lost,
            oldGeneration,
            recoveryId,
            source,
            diagnostic);
        // Poisoning stops new leases on the old generation; the drain is awaited later with a
        // timeout and is not tied to the lifetime token.
        Task generationDrain = oldOwner.LeaseSource
            .PoisonAndDrainAsync(CancellationToken.None);
        _publishedOwner = null;
        RecordEvent(recoveryId, "fault:admitted", oldGeneration, source, diagnostic);
        RecordEvent(recoveryId, "publication:closed", oldGeneration, source, diagnostic);
        var operation = new RecoveryOperation(
            recoveryId,
            oldGeneration,
            target,
            target != oldGeneration,
            source,
            diagnostic,
            oldOwner,
            generationDrain,
            completion ?? CreateOutcomeCompletion());
        Interlocked.Increment(ref _transactionCount);
        // Only created when none exists, so a follow-up prepared in the same chain shares the
        // chain's idle completion.
        _backgroundIdleCompletion ??= new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        return operation;
    }

    /// <summary>
    /// Runs one operation at a time: each outcome completes its task under `_sync`, and a
    /// successful recovery with a pending fault immediately chains a follow-up from the new
    /// generation.
    /// </summary>
    private async Task RunRecoveryChainAsync(RecoveryOperation initialOperation)
    {
        RecoveryOperation? current = initialOperation;
        try
        {
            while (current != null)
            {
                GpuRecoveryOutcome outcome = await ExecuteSingleRecoveryAsync(current)
                    .ConfigureAwait(false);
                RecoveryOperation? next = null;
                lock (_sync)
                {
                    // Completed under the lock so the outcome and the follow-up decision happen
                    // atomically with respect to new fault reports.
                    current.Completion.TrySetResult(outcome);
                    // Example: 4 to 5 recovers while a fault at 5 is pending, so a 5 to 6
                    // operation starts, reusing the pending completion.
                    if (outcome.Disposition == GpuRecoveryDisposition.Recovered &&
                        _pendingFault is { } pending)
                    {
                        _pendingFault = null;
                        next = PrepareOperationLocked(
                            current.TargetGeneration,
                            pending.Source,
                            pending.Diagnostic,
                            pending.Completion);
                        _activeOperation = next;
                    }
                    else
                    {
                        // A pending fault cannot start from a failed or cancelled recovery, so its
                        // waiters receive the same outcome.
                        _pendingFault?.Completion.TrySetResult(outcome);
                        _pendingFault = null;
                        _activeOperation = null;
                    }
                }
                current = next;
            }
        }
        catch (Exception exception)
        {
            // Reached only by exceptions escaping `ExecuteSingleRecoveryAsync` or
            // `PrepareOperationLocked`; the coordinator goes Fatal and both waiting completions
            // get a Failed outcome.
            GpuRecoveryFailure failure = CreateFailure(
                GpuRecoveryPhase.Shutdown,
                null,
                exception);
            lock (_sync)
            {
                ForceFatalLocked(
                    current?.TargetGeneration ?? _logicalGeneration,
                    current?.RecoveryId ?? 0,
                    current?.Source ?? "recovery-chain",
                    current?.Diagnostic ?? default);
                var fatal = new GpuRecoveryOutcome(
                    GpuRecoveryDisposition.Failed,
                    current?.OldGeneration ?? _logicalGeneration,
                    _logicalGeneration,
                    current?.RecoveryId ?? 0,
                    current?.Diagnostic ?? default,
                    new[] { failure },
                    "Unexpected GPU recovery chain failure: " +
                    exception.GetType().Name + ": " + exception.Message);
                // `TrySetResult` leaves a completion that already received its outcome unchanged.
                current?.Completion.TrySetResult(fatal);
                _pendingFault?.Completion.TrySetResult(fatal);
                _pendingFault = null;
                _activeOperation = null;
            }
        }
        finally
        {
            // Runs on every exit; both the normal end and the catch clear `_activeOperation`, so
            // disposal waiting on idle is released.
            MarkBackgroundIdle();
        }
    }

    /// <summary>
    /// Performs one full recovery and returns an outcome instead of throwing for expected failures.
    /// Failures before the old owner is disposed retain it; failures after it roll back and dispose
    /// or retain the candidate; every failure ends Fatal.
    /// </summary>
    private async Task<GpuRecoveryOutcome> ExecuteSingleRecoveryAsync(
        RecoveryOperation operation)
    {
        // Tracks concurrently executing recoveries for `MaxConcurrentRecoveries`.
        int concurrent = Interlocked.Increment(ref _executingRecoveryCount);
        UpdateMaximumConcurrentRecoveries(concurrent);
        var failures = new List<GpuRecoveryFailure>();
        GpuRecoveryCandidate<TDevice>? candidate = null;
        GpuRecoveryBuildContext<TDevice>? buildContext = null;
        // Participants are added before their rebuild call, so one that fails mid-rebuild is
        // rolled back too.
        var rebuiltParticipants = new List<IGpuRecoveryParticipant<TDevice>>();
        try
        {
            Transition(
                GpuDeviceRecoveryState.Quiescing,
                operation.OldGeneration,
                operation);
            var retireContext = new GpuRecoveryRetireContext(
                operation.RecoveryId,
                operation.OldGeneration,
                operation.Source,
                operation.Diagnostic);
            // Quiesce ignores the lifetime token, so disposal cannot interrupt it; each
            // participant is still bounded by its phase timeout and every participant is
            // attempted.
            await ExecuteRetirePhaseAsync(
                GpuRecoveryPhase.Quiesce,
                retireContext,
                failures)
                .ConfigureAwait(false);
            // The old owner was neither drained nor released, so it is retained rather than
            // disposed.
            if (failures.Count != 0)
            {
                RetainOwnerAndForceFatal(operation, failures);
                return CreateFailedOutcome(
                    operation,
                    failures,
                    "One or more GPU participants failed to quiesce; " +
                    "native ownership is retained.");
            }
            RecordEvent(
                operation.RecoveryId,
                "generation:drain-wait",
                operation.OldGeneration,
                operation.Source,
                operation.Diagnostic);
            // The drain waits on the lifetime token as well as the configured timeout, so disposal
            // can stop it.
            GpuRecoveryFailure? drainFailure = await WaitForGenerationDrainAsync(
                operation.GenerationDrain,
                operation.OldGeneration,
                _lifetimeCancellation.Token)
                .ConfigureAwait(false);
            if (drainFailure != null)
            {
                failures.Add(drainFailure);
                RecordFailure(operation, drainFailure);
                RetainOwnerAndForceFatal(operation, failures);
                // Cancelled only when the drain stopped because the lifetime token fired; a
                // timeout or drain fault is Failed.
                return new GpuRecoveryOutcome(
                    drainFailure.Exception is OperationCanceledException &&
                        _lifetimeCancellation.IsCancellationRequested
                        ? GpuRecoveryDisposition.Cancelled
                        : GpuRecoveryDisposition.Failed,
                    operation.OldGeneration,
                    operation.OldGeneration,
                    operation.RecoveryId,
                    operation.Diagnostic,
                    failures.ToArray(),
                    "GPU recovery could not drain native callbacks that still " +
                    "owned the retired generation; native ownership is retained.");
            }
            RecordEvent(
                operation.RecoveryId,
                "generation:drained",
                operation.OldGeneration,
                operation.Source,
                operation.Diagnostic);
            // Release runs only after every lease on the old generation has drained.
            await ExecuteRetirePhaseAsync(
                GpuRecoveryPhase.Release,
                retireContext,
                failures)
                .ConfigureAwait(false);
            if (failures.Count != 0)
            {
                RetainOwnerAndForceFatal(operation, failures);
                return CreateFailedOutcome(
                    operation,
                    failures,
                    "One or more GPU participants failed to release; " +
                    "native ownership is retained.");
            }
            try
            {
                RecordEvent(
                    operation.RecoveryId,
                    "owner:dispose",
                    operation.OldGeneration,
                    operation.Source,
                    operation.Diagnostic);
                // The candidate is disposed before its lease source; if the candidate throws, the
                // lease source is not disposed and the old owner is retained.
                await operation.OldOwner.Candidate.DisposeAsync().ConfigureAwait(false);
                await operation.OldOwner.LeaseSource.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                GpuRecoveryFailure failure = CreateFailure(
                    GpuRecoveryPhase.OldOwnerDispose,
                    null,
                    exception);
                failures.Add(failure);
                RecordFailure(operation, failure);
                RetainOwnerAndForceFatal(operation, failures);
                return CreateFailedOutcome(
                    operation,
                    failures,
                    "The retired GPU native owner failed to dispose.");
            }

            // The old owner is already disposed, so there is nothing to retain; the coordinator
            // just goes Fatal.
            if (!operation.HasSuccessor)
            {
                var overflow = new GpuGenerationOverflowException(operation.OldGeneration);
                GpuRecoveryFailure failure = CreateFailure(
                    GpuRecoveryPhase.CandidateCreate,
                    null,
                    overflow);
                failures.Add(failure);
                RecordFailure(operation, failure);
                ForceFatal(operation.TargetGeneration, operation);
                return CreateFailedOutcome(
                    operation,
                    failures,
                    overflow.Message);
            }

            // Cancellation here goes to the cancel path with no candidate yet, so nothing is
            // rolled back.
            _lifetimeCancellation.Token.ThrowIfCancellationRequested();
            Transition(
                GpuDeviceRecoveryState.Rebuilding,
                operation.TargetGeneration,
                operation);
            try
            {
                // Exhaustion failures are recorded here and rethrown wrapped, so the matching
                // catch below does not add them again.
                candidate = await CreateCandidateWithRetryAsync(operation)
                    .ConfigureAwait(false);
            }
            catch (CandidateCreationExhaustedException exhausted)
            {
                failures.AddRange(exhausted.Failures);
                foreach (GpuRecoveryFailure failure in exhausted.Failures)
                {
                    RecordFailure(operation, failure);
                }
                throw new RecoveryFailureAlreadyCapturedException(exhausted);
            }
            try
            {
                // The candidate is non-null, so a validation failure still disposes it through
                // rollback, with no participants to roll back.
                ValidateCandidate(candidate, operation.TargetGeneration);
            }
            catch (Exception exception)
            {
                throw CreatePhaseException(
                    GpuRecoveryPhase.CandidateValidate,
                    null,
                    exception);
            }
            // One build context is shared by rebuild, restore, probe, the publication boundary and
            // rollback.
            buildContext = new GpuRecoveryBuildContext<TDevice>(
                operation.RecoveryId,
                operation.TargetGeneration,
                candidate.DeviceIdentity,
                candidate.Device,
                operation.Source,
                operation.Diagnostic);
            foreach (IGpuRecoveryParticipant<TDevice> participant in
                _topologicalParticipants)
            {
                _lifetimeCancellation.Token.ThrowIfCancellationRequested();
                rebuiltParticipants.Add(participant);
                RecordParticipant(
                    operation,
                    participant.Id,
                    GpuRecoveryPhase.Rebuild,
                    operation.TargetGeneration);
                try
                {
                    await InvokeParticipantAsync(
                        participant,
                        GpuRecoveryPhase.Rebuild,
                        cancellationToken =>
                            participant.RebuildAsync(buildContext, cancellationToken),
                        _lifetimeCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when
                    (_lifetimeCancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw CreatePhaseException(
                        GpuRecoveryPhase.Rebuild,
                        participant.Id,
                        exception);
                }
            }
            // Restore starts only after every participant rebuilt against the candidate.
            Transition(
                GpuDeviceRecoveryState.Restoring,
                operation.TargetGeneration,
                operation);
            foreach (IGpuRecoveryParticipant<TDevice> participant in
                _topologicalParticipants)
            {
                _lifetimeCancellation.Token.ThrowIfCancellationRequested();
                RecordParticipant(
                    operation,
                    participant.Id,
                    GpuRecoveryPhase.Restore,
                    operation.TargetGeneration);
                try
                {
                    await InvokeParticipantAsync(
                        participant,
                        GpuRecoveryPhase.Restore,
                        cancellationToken =>
                            participant.RestoreAsync(buildContext, cancellationToken),
                        _lifetimeCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when
                    (_lifetimeCancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw CreatePhaseException(
                        GpuRecoveryPhase.Restore,
                        participant.Id,
                        exception);
                }
            }
            try
            {
                RecordEvent(
                    operation.RecoveryId,
                    "probe:begin",
                    operation.TargetGeneration,
                    operation.Source,
                    operation.Diagnostic);
                // The probe runs once with no retry; any exception other than lifetime
                // cancellation fails the recovery.
                await _probe.ProbeAsync(buildContext, _lifetimeCancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when
                (_lifetimeCancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw CreatePhaseException(
                    GpuRecoveryPhase.Probe,
                    null,
                    exception);
            }
            try
            {
                await _publicationBoundary
                    .BeforePublishAsync(buildContext, _lifetimeCancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when
                (_lifetimeCancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw CreatePhaseException(
                    GpuRecoveryPhase.Publication,
                    null,
                    exception);
            }
            // A final check so a cancel after the boundary does not publish.
            _lifetimeCancellation.Token.ThrowIfCancellationRequested();
            lock (_sync)
            {
                // Checked under the same lock `DisposeAsync` uses to set the flag, so a commit
                // either completes before disposal starts or does not happen.
                if (_disposeRequested)
                {
                    throw new OperationCanceledException(
                        "GPU coordinator disposal won before publication.",
                        _lifetimeCancellation.Token);
                }
                // Revalidated because the candidate may have become unusable or begun disposing
                // during rebuild or probe; a failure here is caught by the general handler below.
                ValidateCandidate(candidate, operation.TargetGeneration);
                _publishedOwner = CreatePublishedOwner(candidate);
                // Cleared so a later exception cannot roll back and dispose the device that is now
                // published.
                candidate = null;
                // The published generation only advances here, together with the new owner.
                _logicalGeneration = operation.TargetGeneration;
                RecordEvent(
                    operation.RecoveryId,
                    "publication:committed",
                    operation.TargetGeneration,
                    operation.Source,
                    operation.Diagnostic);
                TransitionLocked(
                    GpuDeviceRecoveryState.Healthy,
                    operation.TargetGeneration,
                    operation.RecoveryId,
                    operation.Source,
                    operation.Diagnostic);
            }
            return new GpuRecoveryOutcome(
                GpuRecoveryDisposition.Recovered,
                operation.OldGeneration,
                operation.TargetGeneration,
                operation.RecoveryId,
                operation.Diagnostic,
                Array.Empty<GpuRecoveryFailure>(),
                $"Recovered GPU generation {operation.OldGeneration} " +
                $"to {operation.TargetGeneration}.");
        }
        catch (OperationCanceledException)
        {
            // Rollback runs before forcing Fatal; the outcome still reports the old generation
            // because nothing was published.
            await RollbackCandidateAsync(
                operation,
                candidate,
                buildContext,
                rebuiltParticipants,
                failures).ConfigureAwait(false);
            ForceFatal(operation.TargetGeneration, operation);
            return new GpuRecoveryOutcome(
                GpuRecoveryDisposition.Cancelled,
                operation.OldGeneration,
                operation.OldGeneration,
                operation.RecoveryId,
                operation.Diagnostic,
                failures.ToArray(),
                "GPU recovery was cancelled before publication.");
        }
        catch (RecoveryPhaseException exception)
        {
            // The failure is carried inside the exception and recorded once here.
            failures.Add(exception.Failure);
            RecordFailure(operation, exception.Failure);
            await RollbackCandidateAsync(
                operation,
                candidate,
                buildContext,
                rebuiltParticipants,
                failures).ConfigureAwait(false);
            ForceFatal(operation.TargetGeneration, operation);
            return CreateFailedOutcome(
                operation,
                failures,
                "GPU recovery failed before publication: " +
                exception.GetType().Name + ": " + exception.Message);
        }
        catch (RecoveryFailureAlreadyCapturedException exception)
        {
            // Failures were already added by the exhaustion catch, so only rollback and Fatal
            // remain.
            await RollbackCandidateAsync(
                operation,
                candidate,
                buildContext,
                rebuiltParticipants,
                failures).ConfigureAwait(false);
            ForceFatal(operation.TargetGeneration, operation);
            return CreateFailedOutcome(
                operation,
                failures,
                "GPU recovery failed before publication: " +
                exception.GetType().Name + ": " + exception.Message);
        }
        catch (Exception exception)
        {
            // Any other exception is recorded under the candidate-creation phase.
            GpuRecoveryFailure failure = CreateFailure(
                GpuRecoveryPhase.CandidateCreate,
                null,
                exception);
            failures.Add(failure);
            RecordFailure(operation, failure);
            await RollbackCandidateAsync(
                operation,
                candidate,
                buildContext,
                rebuiltParticipants,
                failures).ConfigureAwait(false);
            ForceFatal(operation.TargetGeneration, operation);
            return CreateFailedOutcome(
                operation,
                failures,
                "GPU recovery failed before publication: " +
                exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Decremented on every exit, including each catch path.
            Interlocked.Decrement(ref _executingRecoveryCount);
        }
    }

    /// <summary>
    /// Returns a failure instead of throwing, or null when the drain finished within the configured
    /// timeout.
    /// </summary>
    private async Task<GpuRecoveryFailure?> WaitForGenerationDrainAsync(
        Task drain,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            await drain.WaitAsync(_options.GenerationDrainTimeout, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        catch (Exception exception)
        {
            // A timeout is rewrapped with the generation and the timeout in milliseconds;
            // cancellation and other exceptions pass through unchanged for the caller to classify.
            Exception normalized = exception is TimeoutException
                ? new TimeoutException(
                    $"GPU generation {generation} did not drain within " +
                    $"{_options.GenerationDrainTimeout.TotalMilliseconds:0.###} ms; " +
                    "native ownership is retained.",
                    exception)
                : exception;
            return CreateFailure(
                GpuRecoveryPhase.GenerationDrain,
                null,
                normalized);
        }
    }

    /// <summary>
    /// Visits participants in reverse dependency order and keeps going after a failure, so every
    /// participant gets its call; failures are collected and journaled, not thrown.
    /// </summary>
    private async Task ExecuteRetirePhaseAsync(
        GpuRecoveryPhase phase,
        GpuRecoveryRetireContext context,
        ICollection<GpuRecoveryFailure> failures)
    {
        foreach (IGpuRecoveryParticipant<TDevice> participant in _reverseParticipants)
        {
            RecordParticipant(
                context.RecoveryId,
                context.Source,
                context.Fault,
                participant.Id,
                phase,
                context.Generation);
            try
            {
                if (phase == GpuRecoveryPhase.Quiesce)
                {
                    await InvokeParticipantAsync(
                        participant,
                        phase,
                        cancellationToken => participant.QuiesceAsync(
                            context,
                            cancellationToken),
                        CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    await InvokeParticipantAsync(
                        participant,
                        phase,
                        cancellationToken => participant.ReleaseAsync(
                            context,
                            cancellationToken),
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                GpuRecoveryFailure failure = CreateFailure(
                    phase,
                    participant.Id,
                    exception);
                failures.Add(failure);
                RecordEvent(
                    context.RecoveryId,
                    $"failure:{phase}",
                    context.Generation,
                    context.Source,
                    context.Fault,
                    failure);
            }
        }
    }

    /// <summary>
    /// Runs a participant's phase through its executor on the thread pool and races it against
    /// `PhaseTimeout`. If the deadline wins or the coordinator token fires, the participant is
    /// cancelled and left running in the background while this method throws.
    /// </summary>
    private static async Task InvokeParticipantAsync(
        IGpuRecoveryParticipant<TDevice> participant,
        GpuRecoveryPhase phase,
        Func<CancellationToken, Task> operation,
        CancellationToken coordinatorCancellation)
    {
        // Passed to the participant and linked to the coordinator token; it is disposed only after
        // the participant's task has finished.
        var phaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            coordinatorCancellation);
        Task execution;
        try
        {
            // `Task.Run` keeps a participant that blocks synchronously from holding up the
            // deadline race.
            execution = Task.Run(
                () => InvokeParticipantExecutorAsync(
                    participant,
                    phase,
                    operation,
                    phaseCancellation.Token),
                CancellationToken.None);
        }
        catch
        {
            phaseCancellation.Dispose();
            throw;
        }
        // A separate source lets the deadline timer be cancelled after the participant finishes
        // without cancelling the participant.
        CancellationTokenSource? deadlineCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(coordinatorCancellation);
        try
        {
            Task deadline = Task.Delay(
                participant.PhaseTimeout,
                deadlineCancellation.Token);
            Task completed = await Task.WhenAny(execution, deadline)
                .ConfigureAwait(false);
            if (completed == execution)
            {
                try
                {
                    // Awaiting the finished task rethrows the participant's own exception to the
                    // caller.
                    await execution.ConfigureAwait(false);
                }
                finally
                {
                    deadlineCancellation.Cancel();
                    phaseCancellation.Dispose();
                }
                return;
            }
            try
            {
                // Awaiting the deadline throws only when the coordinator token cancelled the
                // delay; the participant is cancelled and that cancellation is rethrown.
                await deadline.ConfigureAwait(false);
            }
            catch
            {
                CancelAndObserveLateParticipantExecution(
                    execution,
                    phaseCancellation,
                    participant.Id,
                    phase);
                throw;
            }
            CancelAndObserveLateParticipantExecution(
                execution,
                phaseCancellation,
                participant.Id,
                phase);
            // The deadline elapsed normally; rollback later detects this exception type and
            // retains the candidate.
            throw new GpuRecoveryPhaseTimeoutException(
                participant.Id,
                phase,
                participant.PhaseTimeout);
        }
        finally
        {
            deadlineCancellation?.Dispose();
        }
    }

    /// <summary>
    /// Delegates to the participant's executor and turns a null task into an error instead of a
    /// null-reference fault.
    /// </summary>
    private static async Task InvokeParticipantExecutorAsync(
        IGpuRecoveryParticipant<TDevice> participant,
        GpuRecoveryPhase phase,
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        Task executorTask = participant.Executor.InvokeAsync(
            participant.Id,
            phase,
            operation,
            cancellationToken);
        if (executorTask == null)
        {
            throw new InvalidOperationException(
                $"GPU recovery executor for participant '{participant.Id}' " +
                $"returned null for phase {phase}.");
        }
        await executorTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Exceptions from cancellation callbacks are swallowed so they cannot replace the timeout or
    /// cancellation being reported.
    /// </summary>
    private static void CancelAndObserveLateParticipantExecution(
        Task execution,
        CancellationTokenSource phaseCancellation,
        string participantId,
        GpuRecoveryPhase phase)
    {
        try
        {
            phaseCancellation.Cancel();
        }
        catch (Exception)
        {
        }
        _ = ObserveLateParticipantExecutionAsync(
            execution,
            phaseCancellation,
            participantId,
            phase);
    }

    /// <summary>
    /// Awaits the abandoned participant so its exception is observed, then disposes the phase
    /// source only once the participant can no longer use its token.
    /// </summary>
    private static async Task ObserveLateParticipantExecutionAsync(
        Task execution,
        CancellationTokenSource phaseCancellation,
        string participantId,
        GpuRecoveryPhase phase)
    {
        try
        {
            await execution.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            phaseCancellation.Dispose();
        }
    }

    /// <summary>
    /// Attempts are numbered from 1 and the total is `RetryDelays.Count` + 1. With delays of 100 ms
    /// and 500 ms: attempt 1 fails, wait 100 ms; attempt 2 fails, wait 500 ms; attempt 3 fails and
    /// exhaustion is thrown with three failures.
    /// </summary>
    private async Task<GpuRecoveryCandidate<TDevice>> CreateCandidateWithRetryAsync(
        RecoveryOperation operation)
    {
        var failures = new List<GpuRecoveryFailure>();
        int attempt = 1;
        while (true)
        {
            _lifetimeCancellation.Token.ThrowIfCancellationRequested();
            RecordEvent(
                operation.RecoveryId,
                $"candidate:create:attempt{attempt}",
                operation.TargetGeneration,
                operation.Source,
                operation.Diagnostic);
            try
            {
                GpuRecoveryCandidate<TDevice>? candidate = await _candidateFactory
                    .CreateAsync(
                        operation.TargetGeneration,
                        attempt,
                        _lifetimeCancellation.Token)
                    .ConfigureAwait(false);
                // A null candidate is treated like a failed attempt and retried.
                if (candidate == null)
                {
                    throw new GpuCandidateValidationException(
                        "GPU candidate factory returned null.");
                }
                return candidate;
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops retrying at once, whatever its source.
                throw;
            }
            catch (Exception exception)
            {
                GpuRecoveryFailure failure = CreateFailure(
                    GpuRecoveryPhase.CandidateCreate,
                    null,
                    exception);
                failures.Add(failure);
                if (attempt > _options.RetryDelays.Count)
                {
                    throw new CandidateCreationExhaustedException(
                        failures,
                        exception);
                }
                TimeSpan delay = _options.RetryDelays[attempt - 1];
                RecordEvent(
                    operation.RecoveryId,
                    $"candidate:retry:attempt{attempt}",
                    operation.TargetGeneration,
                    operation.Source,
                    operation.Diagnostic,
                    failure);
                // Delays go through the injected clock and stop when the lifetime token is
                // cancelled.
                await _retryClock.DelayAsync(delay, _lifetimeCancellation.Token)
                    .ConfigureAwait(false);
                attempt++;
            }
        }
    }

    /// <summary>
    /// Undoes a candidate that was not published. Rebuilt participants are rolled back in reverse
    /// rebuild order, each attempted even if an earlier one fails; the candidate is disposed only
    /// if every rollback succeeded, otherwise it is retained.
    /// </summary>
    private async Task RollbackCandidateAsync(
        RecoveryOperation operation,
        GpuRecoveryCandidate<TDevice>? candidate,
        GpuRecoveryBuildContext<TDevice>? buildContext,
        IReadOnlyList<IGpuRecoveryParticipant<TDevice>> rebuiltParticipants,
        ICollection<GpuRecoveryFailure> failures)
    {
        if (candidate == null)
        {
            return;
        }
        // After a phase timeout a participant may still be running against the candidate, so it is
        // retained with no rollback or dispose.
        if (failures.Any(failure =>
            failure.Exception is GpuRecoveryPhaseTimeoutException))
        {
            RetainCandidateOwner(candidate, failures);
            return;
        }
        int failureCountBeforeRollback = failures.Count;
        for (int index = rebuiltParticipants.Count - 1; index >= 0; --index)
        {
            IGpuRecoveryParticipant<TDevice> participant = rebuiltParticipants[index];
            RecordParticipant(
                operation,
                participant.Id,
                GpuRecoveryPhase.Rollback,
                candidate.Generation);
            try
            {
                // Participants are only added after the context is created, so this guard turns an
                // impossible state into a recorded rollback failure.
                if (buildContext == null)
                {
                    throw new InvalidOperationException(
                        "A rebuilt GPU participant has no immutable build context.");
                }
                await InvokeParticipantAsync(
                    participant,
                    GpuRecoveryPhase.Rollback,
                    cancellationToken => participant.RollbackAsync(
                        buildContext,
                        cancellationToken),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                GpuRecoveryFailure failure = CreateFailure(
                    GpuRecoveryPhase.Rollback,
                    participant.Id,
                    exception);
                failures.Add(failure);
                RecordFailure(operation, failure);
            }
        }
        if (failures.Count != failureCountBeforeRollback)
        {
            RetainCandidateOwner(candidate, failures);
            return;
        }
        try
        {
            await candidate.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            GpuRecoveryFailure failure = CreateFailure(
                GpuRecoveryPhase.CandidateDispose,
                null,
                exception);
            failures.Add(failure);
            RecordFailure(operation, failure);
            RetainCandidateOwner(candidate, failures);
        }
    }

    /// <summary>
    /// Wraps the candidate as an owner so disposal can report its generation, and poisons its
    /// leases; this replaces any earlier retained owner and failure list.
    /// </summary>
    private void RetainCandidateOwner(
        GpuRecoveryCandidate<TDevice> candidate,
        ICollection<GpuRecoveryFailure> failures)
    {
        lock (_sync)
        {
            _retainedOwner = CreatePublishedOwner(candidate);
            _ = _retainedOwner.LeaseSource.PoisonAndDrainAsync(CancellationToken.None);
            _retainedFailures = failures.ToArray();
        }
    }

    /// <summary>
    /// Keeps the old owner undisposed and forces Fatal in one locked step.
    /// </summary>
    private void RetainOwnerAndForceFatal(
        RecoveryOperation operation,
        IReadOnlyList<GpuRecoveryFailure> failures)
    {
        lock (_sync)
        {
            _retainedOwner = operation.OldOwner;
            _retainedFailures = failures.ToArray();
            ForceFatalLocked(
                operation.TargetGeneration,
                operation.RecoveryId,
                operation.Source,
                operation.Diagnostic);
        }
    }

    /// <summary>
    /// Failed outcomes report the old generation as the new one because nothing was published.
    /// </summary>
    private static GpuRecoveryOutcome CreateFailedOutcome(
        RecoveryOperation operation,
        IReadOnlyList<GpuRecoveryFailure> failures,
        string detail)
    {
        return new GpuRecoveryOutcome(
            GpuRecoveryDisposition.Failed,
            operation.OldGeneration,
            operation.OldGeneration,
            operation.RecoveryId,
            operation.Diagnostic,
            failures.ToArray(),
            detail);
    }

    private static GpuRecoveryFailure CreateFailure(
        GpuRecoveryPhase phase,
        string? participantId,
        Exception exception)
    {
        return new GpuRecoveryFailure(phase, participantId, exception);
    }

    /// <summary>
    /// Wraps the failure so it passes through the rebuild and probe `try` blocks to the
    /// phase-exception catch.
    /// </summary>
    private static RecoveryPhaseException CreatePhaseException(
        GpuRecoveryPhase phase,
        string? participantId,
        Exception exception)
    {
        return new RecoveryPhaseException(
            CreateFailure(phase, participantId, exception));
    }

    /// <summary>
    /// Journaled under the target generation, even for failures from retire-side steps such as the
    /// drain.
    /// </summary>
    private void RecordFailure(
        RecoveryOperation operation,
        GpuRecoveryFailure failure)
    {
        RecordEvent(
            operation.RecoveryId,
            $"failure:{failure.Phase}",
            operation.TargetGeneration,
            operation.Source,
            operation.Diagnostic,
            failure);
    }

    private void RecordParticipant(
        RecoveryOperation operation,
        string participantId,
        GpuRecoveryPhase phase,
        long generation)
    {
        RecordParticipant(
            operation.RecoveryId,
            operation.Source,
            operation.Diagnostic,
            participantId,
            phase,
            generation);
    }

    /// <summary>
    /// Event codes take the form `participant:{id}:{phase}`.
    /// </summary>
    private void RecordParticipant(
        long recoveryId,
        string source,
        GpuFaultDiagnostic diagnostic,
        string participantId,
        GpuRecoveryPhase phase,
        long generation)
    {
        RecordEvent(
            recoveryId,
            $"participant:{participantId}:{phase}",
            generation,
            source,
            diagnostic);
    }

    private void Transition(
        GpuDeviceRecoveryState next,
        long generation,
        RecoveryOperation operation)
    {
        lock (_sync)
        {
            TransitionLocked(
                next,
                generation,
                operation.RecoveryId,
                operation.Source,
                operation.Diagnostic);
        }
    }

    /// <summary>
    /// Callers must hold `_sync`; an illegal move throws `InvalidOperationException` before the
    /// state changes.
    /// </summary>
    private void TransitionLocked(
        GpuDeviceRecoveryState next,
        long generation,
        long recoveryId,
        string source,
        GpuFaultDiagnostic diagnostic)
    {
        if (!IsTransitionAllowed(_state, next))
        {
            throw new InvalidOperationException(
                $"Illegal GPU recovery transition {_state} -> {next}.");
        }
        _state = next;
        RecordEvent(recoveryId, $"state:{next}", generation, source, diagnostic);
    }

    private void ForceFatal(
        long generation,
        RecoveryOperation operation)
    {
        lock (_sync)
        {
            ForceFatalLocked(
                generation,
                operation.RecoveryId,
                operation.Source,
                operation.Diagnostic);
        }
    }

    /// <summary>
    /// Bypasses the transition table, so any state can become Fatal; only the first entry is
    /// journaled. The published owner is dropped without disposal, which callers handle by
    /// retaining or disposing it themselves.
    /// </summary>
    private void ForceFatalLocked(
        long generation,
        long recoveryId,
        string source,
        GpuFaultDiagnostic diagnostic)
    {
        if (_state != GpuDeviceRecoveryState.Fatal)
        {
            _state = GpuDeviceRecoveryState.Fatal;
            RecordEvent(recoveryId, "state:Fatal", generation, source, diagnostic);
        }
        _publishedOwner = null;
    }

    /// <summary>
    /// Fatal and Disposed do not appear here; they are set only by `ForceFatalLocked` and
    /// `DisposeCoreAsync`.
    /// </summary>
    private static bool IsTransitionAllowed(
        GpuDeviceRecoveryState current,
        GpuDeviceRecoveryState next)
    {
        return (current, next) switch
        {
            (GpuDeviceRecoveryState.Healthy, GpuDeviceRecoveryState.Lost) => true,
            (GpuDeviceRecoveryState.Lost, GpuDeviceRecoveryState.Quiescing) => true,
            (GpuDeviceRecoveryState.Quiescing, GpuDeviceRecoveryState.Rebuilding) => true,
            (GpuDeviceRecoveryState.Rebuilding, GpuDeviceRecoveryState.Restoring) => true,
            (GpuDeviceRecoveryState.Restoring, GpuDeviceRecoveryState.Healthy) => true,
            _ => false,
        };
    }

    /// <summary>
    /// Each owner gets its own lease source, so poisoning one generation never affects another.
    /// </summary>
    private static PublishedOwner CreatePublishedOwner(
        GpuRecoveryCandidate<TDevice> candidate)
    {
        var source = new GpuGenerationLeaseSource(candidate.Generation);
        var published = new GpuPublishedGeneration<TDevice>(
            candidate.Generation,
            candidate.DeviceIdentity,
            candidate.Device,
            source);
        return new PublishedOwner(candidate, source, published);
    }

    /// <summary>
    /// Checks run in order: null, then generation mismatch, then unusable, then disposal already
    /// started; the first failing check throws.
    /// </summary>
    private static void ValidateCandidate(
        GpuRecoveryCandidate<TDevice>? candidate,
        long expectedGeneration)
    {
        if (candidate == null)
        {
            throw new GpuCandidateValidationException("GPU candidate is null.");
        }
        if (candidate.Generation != expectedGeneration)
        {
            throw new GpuCandidateValidationException(
                $"GPU candidate generation {candidate.Generation} does not " +
                $"match target {expectedGeneration}.");
        }
        if (!candidate.IsUsable)
        {
            throw new GpuCandidateValidationException(
                $"GPU candidate generation {candidate.Generation} is not usable.");
        }
        if (candidate.IsDisposeStarted)
        {
            throw new GpuCandidateValidationException(
                $"GPU candidate generation {candidate.Generation} is already disposing.");
        }
    }

    /// <summary>
    /// The sequence number is taken before the journal lock, so with concurrent callers journal
    /// order can differ slightly from sequence order.
    /// </summary>
    private void RecordEvent(
        long recoveryId,
        string code,
        long generation,
        string source,
        GpuFaultDiagnostic fault,
        GpuRecoveryFailure? failure = null)
    {
        var recoveryEvent = new GpuRecoveryEvent(
            Interlocked.Increment(ref _eventSequence),
            recoveryId,
            code,
            generation,
            source,
            fault,
            failure);
        lock (_journalGate)
        {
            _journal.Add(recoveryEvent);
        }
        _eventDispatcher.PostLifecycle(
            Volatile.Read(in _recoveryEvent),
            recoveryEvent,
            nameof(GpuDeviceRecoveryCoordinator<TDevice>),
            code);
    }

    /// <summary>
    /// Raises the stored maximum only when `concurrent` is larger, retrying if another thread
    /// changed it meanwhile.
    /// </summary>
    private void UpdateMaximumConcurrentRecoveries(int concurrent)
    {
        int observed;
        do
        {
            observed = Volatile.Read(in _maxConcurrentRecoveries);
            if (concurrent <= observed)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(
            ref _maxConcurrentRecoveries,
            concurrent,
            observed) != observed);
    }

    /// <summary>
    /// Does nothing while an operation is active; otherwise it hands off the idle completion and
    /// completes it outside the lock.
    /// </summary>
    private void MarkBackgroundIdle()
    {
        TaskCompletionSource? idle;
        lock (_sync)
        {
            if (_activeOperation != null)
            {
                return;
            }
            idle = _backgroundIdleCompletion;
            _backgroundIdleCompletion = null;
        }
        idle?.TrySetResult();
    }

    /// <summary>
    /// Re-reads after each wait in case a new idle completion was created while the previous one
    /// was awaited.
    /// </summary>
    private async Task WaitForBackgroundIdleAsync()
    {
        while (true)
        {
            Task? idle;
            lock (_sync)
            {
                idle = _backgroundIdleCompletion?.Task;
            }
            if (idle == null)
            {
                return;
            }
            await idle.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any disposal exception, such as retained ownership, faults the shared dispose task that
    /// every caller awaits.
    /// </summary>
    private async Task CompleteDisposeAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Cancels first, so a running recovery stops at its next check and cannot publish, then waits
    /// for the chain to finish before retiring the published owner the same way a recovery would.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        _lifetimeCancellation.Cancel();
        await WaitForBackgroundIdleAsync().ConfigureAwait(false);
        Task? generationDrain = null;
        long generation;
        PublishedOwner? owner;
        lock (_sync)
        {
            generation = _logicalGeneration;
            // A previously retained owner ends disposal here: the state never becomes Disposed and
            // the dispatcher and cancellation source stay open.
            if (_retainedOwner != null)
            {
                throw new GpuRecoveryOwnershipRetainedException(
                    _retainedOwner.Generation,
                    _retainedFailures);
            }
            owner = _publishedOwner;
            if (owner != null)
            {
                if (_state == GpuDeviceRecoveryState.Healthy)
                {
                    TransitionLocked(
                        GpuDeviceRecoveryState.Lost,
                        generation,
                        0,
                        "dispose",
                        default);
                }
                // Poisoning closes new leases before participants are quiesced.
                generationDrain = owner.LeaseSource.PoisonAndDrainAsync(
                    CancellationToken.None);
                _publishedOwner = null;
            }
        }
        if (owner != null)
        {
            var failures = new List<GpuRecoveryFailure>();
            var retireContext = new GpuRecoveryRetireContext(
                0,
                generation,
                "dispose",
                default);
            // Read again through the property, which takes `_sync` once more, before moving to
            // Quiescing.
            if (State == GpuDeviceRecoveryState.Lost)
            {
                lock (_sync)
                {
                    TransitionLocked(
                        GpuDeviceRecoveryState.Quiescing,
                        generation,
                        0,
                        "dispose",
                        default);
                }
            }
            await ExecuteRetirePhaseAsync(
                GpuRecoveryPhase.Quiesce,
                retireContext,
                failures).ConfigureAwait(false);
            if (failures.Count == 0)
            {
                // No cancellation: disposal waits for the drain until the configured timeout only.
                GpuRecoveryFailure? drainFailure = await WaitForGenerationDrainAsync(
                    generationDrain!,
                    generation,
                    CancellationToken.None).ConfigureAwait(false);
                if (drainFailure != null)
                {
                    failures.Add(drainFailure);
                    RecordEvent(
                        0,
                        "failure:GenerationDrain",
                        generation,
                        "dispose",
                        default,
                        drainFailure);
                }
                else
                {
                    // Release runs only if quiesce and the drain both succeeded.
                    await ExecuteRetirePhaseAsync(
                        GpuRecoveryPhase.Release,
                        retireContext,
                        failures).ConfigureAwait(false);
                }
            }
            if (failures.Count == 0)
            {
                try
                {
                    await owner.Candidate.DisposeAsync().ConfigureAwait(false);
                    await owner.LeaseSource.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failures.Add(CreateFailure(
                        GpuRecoveryPhase.OldOwnerDispose,
                        null,
                        exception));
                }
            }
            // Any failure keeps the owner undisposed as retained, forces Fatal and throws, so the
            // state never becomes Disposed.
            if (failures.Count != 0)
            {
                lock (_sync)
                {
                    _retainedOwner = owner;
                    _retainedFailures = failures.ToArray();
                    ForceFatalLocked(generation, 0, "dispose", default);
                }
                throw new GpuRecoveryOwnershipRetainedException(
                    generation,
                    failures);
            }
        }
        lock (_sync)
        {
            // Set directly rather than through the transition table, from whatever state remains.
            _state = GpuDeviceRecoveryState.Disposed;
            RecordEvent(0, "state:Disposed", generation, "dispose", default);
        }
        // Closed only after the final event was posted, then the cancellation source is disposed
        // last.
        _eventDispatcher.CloseAndDrain();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Validates every participant, then orders them by repeatedly taking the first one in input
    /// order whose dependencies have all been emitted. With input [A, B] where A depends on B, B
    /// comes first. A cycle, including a self-dependency, leaves no eligible participant and
    /// throws.
    /// </summary>
    internal static IReadOnlyList<IGpuRecoveryParticipant<TDevice>>
        BuildTopologicalOrder(IReadOnlyList<IGpuRecoveryParticipant<TDevice>> participants)
    {
        ArgumentNullException.ThrowIfNull(participants);
        var byId = new Dictionary<string, IGpuRecoveryParticipant<TDevice>>(
            StringComparer.Ordinal);
        foreach (IGpuRecoveryParticipant<TDevice> participant in participants)
        {
            if (participant == null)
            {
                throw new ArgumentException(
                    "GPU recovery participant cannot be null.",
                    nameof(participants));
            }
            if (string.IsNullOrWhiteSpace(participant.Id))
            {
                throw new ArgumentException(
                    "GPU recovery participant id cannot be null or whitespace.",
                    nameof(participants));
            }
            if (participant.Dependencies == null)
            {
                throw new ArgumentException(
                    $"GPU recovery participant '{participant.Id}' has null dependencies.",
                    nameof(participants));
            }
            if (participant.Executor == null)
            {
                throw new ArgumentException(
                    $"GPU recovery participant '{participant.Id}' has no executor.",
                    nameof(participants));
            }
            // A finite positive timeout is required because `InvokeParticipantAsync` races every
            // phase against it.
            if (participant.PhaseTimeout <= TimeSpan.Zero ||
                participant.PhaseTimeout == Timeout.InfiniteTimeSpan)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(participants),
                    $"GPU recovery participant '{participant.Id}' must declare " +
                    "a finite positive phase timeout.");
            }
            // Ids are compared ordinally, so ids differing only in case are distinct.
            if (!byId.TryAdd(participant.Id, participant))
            {
                throw new ArgumentException(
                    $"Duplicate GPU recovery participant id '{participant.Id}'.",
                    nameof(participants));
            }
        }
        foreach (IGpuRecoveryParticipant<TDevice> participant in participants)
        {
            foreach (string dependency in participant.Dependencies)
            {
                if (string.IsNullOrWhiteSpace(dependency))
                {
                    throw new ArgumentException(
                        $"GPU recovery participant '{participant.Id}' has a null or " +
                        "whitespace dependency.",
                        nameof(participants));
                }
                // All ids are collected first, so a dependency may refer to a participant listed
                // later in the input.
                if (!byId.ContainsKey(dependency))
                {
                    throw new ArgumentException(
                        $"GPU recovery participant '{participant.Id}' depends " +
                        $"on unknown participant '{dependency}'.",
                        nameof(participants));
                }
            }
        }
        var order = new List<IGpuRecoveryParticipant<TDevice>>(participants.Count);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        // Each pass either emits exactly one participant or throws, so the loop ends after at most
        // as many passes as there are participants.
        while (order.Count != participants.Count)
        {
            IGpuRecoveryParticipant<TDevice>? next = null;
            foreach (IGpuRecoveryParticipant<TDevice> participant in participants)
            {
                if (!emitted.Contains(participant.Id) &&
                    participant.Dependencies.All(emitted.Contains))
                {
                    next = participant;
                    break;
                }
            }
            if (next == null)
            {
                throw new ArgumentException(
                    "GPU recovery participant dependency graph contains a cycle.",
                    nameof(participants));
            }
            order.Add(next);
            emitted.Add(next.Id);
        }
        return order;
    }

    /// <summary>
    /// Binds a candidate to the lease source and the published view created for it, so the
    /// generation can be poisoned, drained and disposed as one unit.
    /// </summary>
    private sealed class PublishedOwner
    {
        internal PublishedOwner(
            GpuRecoveryCandidate<TDevice> candidate,
            GpuGenerationLeaseSource leaseSource,
            GpuPublishedGeneration<TDevice> published)
        {
            Candidate = candidate;
            LeaseSource = leaseSource;
            Published = published;
        }

        internal long Generation => Candidate.Generation;
        internal GpuRecoveryCandidate<TDevice> Candidate { get; }
        internal GpuGenerationLeaseSource LeaseSource { get; }
        internal GpuPublishedGeneration<TDevice> Published { get; }
    }

    /// <summary>
    /// Immutable description of one recovery, read from several steps without locking.
    /// </summary>
    private sealed class RecoveryOperation
    {
        internal RecoveryOperation(
            long recoveryId,
            long oldGeneration,
            long targetGeneration,
            bool hasSuccessor,
            string source,
            GpuFaultDiagnostic diagnostic,
            PublishedOwner oldOwner,
            Task generationDrain,
            TaskCompletionSource<GpuRecoveryOutcome> completion)
        {
            RecoveryId = recoveryId;
            OldGeneration = oldGeneration;
            TargetGeneration = targetGeneration;
            HasSuccessor = hasSuccessor;
            Source = source;
            Diagnostic = diagnostic;
            OldOwner = oldOwner;
            GenerationDrain = generationDrain;
            Completion = completion;
        }

        internal long RecoveryId { get; }
        internal long OldGeneration { get; }
        internal long TargetGeneration { get; }
        internal bool HasSuccessor { get; }
        internal string Source { get; }
        internal GpuFaultDiagnostic Diagnostic { get; }
        internal PublishedOwner OldOwner { get; }
        internal Task GenerationDrain { get; }
        internal TaskCompletionSource<GpuRecoveryOutcome> Completion { get; }
    }

    /// <summary>
    /// The completion is handed to the follow-up operation, so waiters on this fault receive that
    /// recovery's outcome.
    /// </summary>
    private sealed record PendingFault(
        long Generation,
        string Source,
        GpuFaultDiagnostic Diagnostic,
        TaskCompletionSource<GpuRecoveryOutcome> Completion);

    /// <summary>
    /// Carries a `GpuRecoveryFailure` out of the phase that produced it; the message names the
    /// phase and, when present, the participant.
    /// </summary>
    private sealed class RecoveryPhaseException : Exception
    {
        internal RecoveryPhaseException(GpuRecoveryFailure failure)
            : base(
                $"GPU recovery phase {failure.Phase} failed" +
                (failure.ParticipantId == null
                    ? string.Empty
                    : $" in participant '{failure.ParticipantId}'") +
                $": {failure.Message}",
                failure.Exception)
        {
            Failure = failure;
        }

        internal GpuRecoveryFailure Failure { get; }
    }

    /// <summary>
    /// Signals that the failures were already added to the failure list, so the catch only rolls
    /// back and forces Fatal.
    /// </summary>
    private sealed class RecoveryFailureAlreadyCapturedException : Exception
    {
        internal RecoveryFailureAlreadyCapturedException(Exception innerException)
            : base(
                "GPU recovery failure was already captured in the reason chain.",
                innerException)
        {
        }
    }

    /// <summary>
    /// Holds one failure per attempt, in attempt order.
    /// </summary>
    private sealed class CandidateCreationExhaustedException : Exception
    {
        internal CandidateCreationExhaustedException(
            IReadOnlyList<GpuRecoveryFailure> failures,
            Exception innerException)
            : base(
                "GPU candidate creation exhausted its finite retry schedule.",
                innerException)
        {
            Failures = failures;
        }

        internal IReadOnlyList<GpuRecoveryFailure> Failures { get; }
    }

    /// <summary>
    /// Default boundary: publishes with no extra step beyond a cancellation check.
    /// </summary>
    private sealed class ImmediateGpuRecoveryPublicationBoundary<T> :
        IGpuRecoveryPublicationBoundary<T>
        where T : class
    {
        public Task BeforePublishAsync(
            GpuRecoveryBuildContext<T> context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }
}
