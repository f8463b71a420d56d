/*
 * Coordinates start-up and tear-down of a shared SceneGraphicsOwner worker and the one borrower
 * that uses it. InitializeAsync, QuiesceAsync and ShutdownAsync each create their
 * TaskCompletionSource once under the lock and hand the same task to later callers, while the work
 * itself runs after a forced yield. Borrow hands out the worker only after successful
 * initialization, and AttachCompositor records the compositor that quiescence disposes. Shutdown
 * quiesces first, then runs the native shutdown action and disposes the worker only once sources
 * and compositor confirm retirement. An AsyncLocal chain of callback scopes lets entry points
 * refuse calls made from inside this owner's own callbacks.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Startup;

namespace CallaVia.Studio.Services;

internal sealed class ApplicationGraphicsOwner
{
    private readonly Action? _initialize, _shutdown;
    private readonly ApplicationSourceLifetime? _sources;
    private readonly SceneGraphicsOwner _owner;
    private readonly Lock _gate = new();
    /// <summary>
    /// Each is set once, under _gate, when its phase starts; a non-null _retirement or _quiescence
    /// makes initialization, Borrow and AttachCompositor refuse further use.
    /// </summary>
    private TaskCompletionSource? _initialization, _retirement, _quiescence;
    private SceneCompositorService? _compositor;
    /// <summary>
    /// A worker failure waits in _workerFailure until a handler exists; _failureDelivered goes from
    /// 0 to 1 so the handler runs at most once.
    /// </summary>
    private Action<Exception>? _failureHandler;
    private Exception? _workerFailure;
    private int _failureDelivered;
    /// <summary>
    /// Static and shared by every instance; each scope records its Owner so RejectSelfWait reacts
    /// only to this instance's callbacks.
    /// </summary>
    private static readonly AsyncLocal<CallbackScope?> s_callback = new();
    internal ApplicationGraphicsOwner(Action initialize, Action shutdown, ApplicationSourceLifetime? sources = null)
    {
        ArgumentNullException.ThrowIfNull(initialize);
        ArgumentNullException.ThrowIfNull(shutdown);
        _initialize = initialize;
        _shutdown = shutdown;
        _sources = sources;
        _owner = new SceneGraphicsOwner(onWorkerFailure: OnWorkerFailure);
    }
    internal Task InitializeAsync()
    {
        RejectSelfWait();
        TaskCompletionSource completion;
        lock (_gate)
        {
            // Once quiescence or shutdown has started, initialization is refused with a faulted
            // task rather than a thrown exception.
            if (_retirement is not null || _quiescence is not null)
                return Task.FromException(new ObjectDisposedException(nameof(ApplicationGraphicsOwner)));
            // Later calls share the first task, including a failure; initialization is not
            // retried.
            if (_initialization is not null) return _initialization.Task;
            completion = _initialization = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = CompleteInitializationAsync(completion);
        return completion.Task;
    }
    private async Task CompleteInitializationAsync(TaskCompletionSource completion)
    {
        // With a completed task, ForceYielding makes the rest resume on the thread pool, so the
        // caller gets its task before any native work starts.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var callbackScope = EnterCallbackScope();
        Exception? failure;
        try
        {
            failure = CaptureDiagnostic("[ApplicationGraphicsOwner] InitializeAsync");
            try { await _owner.ScheduleAsync(() => ExecuteNativeAction(_initialize!, "initialize"), CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) { failure = Combine(exception, failure); }
        }
        finally { ExitCallbackScope(callbackScope); }
        Complete(completion, failure);
    }
    internal SceneGraphicsOwner Borrow(Action<Exception> onFailure)
    {
        var callbackScope = EnterCallbackScope();
        try
        {
        ArgumentNullException.ThrowIfNull(onFailure);
        lock (_gate)
        {
            if (_retirement is not null || _quiescence is not null) throw new ObjectDisposedException(nameof(ApplicationGraphicsOwner));
            // A pending or faulted initialization is rejected; only one that already succeeded
            // allows borrowing.
            if (_initialization?.Task.IsCompletedSuccessfully != true) throw new InvalidOperationException("The application graphics owner has not initialized successfully.");
            // Setting the handler only from null makes borrowing one-shot: a second Borrow throws,
            // whatever handler it passes.
            if (Interlocked.CompareExchange(ref _failureHandler, onFailure, null) is not null)
                throw new InvalidOperationException("The application graphics owner already has its compositor.");
        }
        // A worker failure that arrived before this handler was published is delivered now.
        DeliverWorkerFailure();
        return _owner;
        }
        finally { ExitCallbackScope(callbackScope); }
    }
    internal void AttachCompositor(SceneCompositorService compositor)
    {
        ArgumentNullException.ThrowIfNull(compositor);
        Exception? failure;
        lock (_gate)
        {
            if (_retirement is not null || _quiescence is not null) throw new ObjectDisposedException(nameof(ApplicationGraphicsOwner));
            // Attaching the same compositor again is allowed; a different one is refused.
            if (_compositor is not null && !ReferenceEquals(_compositor, compositor))
                throw new InvalidOperationException("The application graphics owner already has its compositor lifetime.");
            // BeginQuiescence snapshots this field, so the compositor must be attached before
            // quiescence starts; later attaches are refused.
            Volatile.Write(ref _compositor, compositor);
        }
        failure = CaptureDiagnostic("[ApplicationGraphicsOwner] AttachCompositor");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    internal Task QuiesceAsync()
    {
        RejectSelfWait();
        return BeginQuiescence();
    }
    /// <summary>
    /// True only when sources are absent or retired and the compositor is absent or its retirement
    /// completed successfully; a faulted compositor retirement makes it false.
    /// </summary>
    internal bool CanReleaseNativeResources => (_sources is null || _sources.IsRetired) &&
        (Volatile.Read(ref _compositor)?.ApplicationRetirementCompletion.IsCompletedSuccessfully ?? true);
    private Task BeginQuiescence()
    {
        TaskCompletionSource completion;
        SceneCompositorService? compositor;
        lock (_gate)
        {
            // Shared by QuiesceAsync and shutdown, so whichever starts first performs the single
            // retirement of sources and compositor.
            if (_quiescence is not null) return _quiescence.Task;
            completion = _quiescence = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            compositor = _compositor;
        }
        _ = CompleteQuiescenceAsync(completion, compositor);
        return completion.Task;
    }
    private async Task CompleteQuiescenceAsync(TaskCompletionSource completion, SceneCompositorService? compositor)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var callbackScope = EnterCallbackScope();
        Exception? failure;
        try
        {
        failure = CaptureDiagnostic("[ApplicationGraphicsOwner] QuiesceAsync");
        // Source retirement starts before the compositor is disposed and is awaited last, so the
        // two overlap; each awaited step runs even after an earlier failure, and failures are
        // combined.
        Task sourceRetirement = _sources?.RetireAsync() ?? Task.CompletedTask;
        if (compositor is not null)
        {
            try { await compositor.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure = Combine(exception, failure); }
            // CanReleaseNativeResources reads this completion later, so it is awaited here as well
            // as the disposal.
            try { await compositor.ApplicationRetirementCompletion.ConfigureAwait(false); }
            catch (Exception exception) { failure = Combine(exception, failure); }
        }
        try { await sourceRetirement.ConfigureAwait(false); }
        catch (Exception exception) { failure = Combine(exception, failure); }
        }
        finally { ExitCallbackScope(callbackScope); }
        Complete(completion, failure);
    }
    internal Task ShutdownAsync()
    {
        RejectSelfWait();
        TaskCompletionSource completion;
        Task? initialization;
        lock (_gate)
        {
            if (_retirement is not null) return _retirement.Task;
            completion = _retirement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // When InitializeAsync was never called this stays null, and the native shutdown
            // action is skipped.
            initialization = _initialization?.Task;
        }
        _ = CompleteRetirementAsync(completion, initialization);
        return completion.Task;
    }
    private async Task CompleteRetirementAsync(
        TaskCompletionSource completion,
        Task? initialization)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var callbackScope = EnterCallbackScope();
        Exception? failure;
        try
        {
            failure = CaptureDiagnostic("[ApplicationGraphicsOwner] ShutdownAsync");
            // BeginQuiescence rather than QuiesceAsync, because the callback scope entered above
            // would make RejectSelfWait throw.
            try { await BeginQuiescence().ConfigureAwait(false); }
            catch (Exception exception) { failure = Combine(exception, failure); }
            bool canReleaseNativeResources = CanReleaseNativeResources;
            if (!canReleaseNativeResources)
                failure = Combine(new InvalidOperationException("Native children have not confirmed retirement; shared graphics owner remains retained."), failure);
            if (canReleaseNativeResources && initialization is not null)
            {
                // Waiting for initialization to settle keeps shutdown from overlapping it; an
                // initialization failure is recorded but shutdown still runs.
                try { await initialization.ConfigureAwait(false); }
                catch (Exception exception) { failure = Combine(exception, failure); }
                try { await _owner.ScheduleAsync(() => ExecuteNativeAction(_shutdown!, "shutdown"), CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) { failure = Combine(exception, failure); }
            }
            if (canReleaseNativeResources)
            {
                try { await _owner.DisposeAsync().ConfigureAwait(false); }
                catch (Exception exception) { failure = Combine(exception, failure); }
            }
        }
        finally { ExitCallbackScope(callbackScope); }
        Complete(completion, failure);
    }
    private void RejectSelfWait()
    {
        // Only scopes still active and owned by this instance count, so exited scopes kept by
        // older execution contexts are ignored.
        for (var scope = s_callback.Value; scope is not null; scope = scope.Parent)
            if (Volatile.Read(ref scope.Active) != 0 && ReferenceEquals(scope.Owner, this))
                throw new InvalidOperationException("The application graphics owner cannot await its own lifecycle callback.");
        // Also refuses the worker thread and work it started, since lifecycle work is itself
        // scheduled onto that worker.
        if (_owner.IsOwnerThread || _owner.IsLogicalExecutionDescendant)
            throw new InvalidOperationException("The application graphics owner cannot await its own lifecycle.");
        Volatile.Read(ref _compositor)?.ValidateAsyncDisposalCaller();
    }
    private void OnWorkerFailure(Exception failure)
    {
        // Stored first so that a handler published later can still pick it up through Borrow.
        Volatile.Write(ref _workerFailure, failure);
        var callbackScope = EnterCallbackScope();
        try
        {
            Exception? diagnosticFailure = CaptureDiagnostic("[ApplicationGraphicsOwner] OnWorkerFailure");
            try { DeliverWorkerFailure(); }
            catch (Exception exception) { diagnosticFailure = Combine(exception, diagnosticFailure); }
            try { DiagnosticsLogger.Error(nameof(ApplicationGraphicsOwner), failure); }
            catch (Exception exception) { diagnosticFailure = Combine(exception, diagnosticFailure); }
            // Delivery and logging are both attempted before their errors are rethrown to the
            // worker.
            if (diagnosticFailure is not null) ExceptionDispatchInfo.Capture(diagnosticFailure).Throw();
        }
        finally { ExitCallbackScope(callbackScope); }
    }
    private void DeliverWorkerFailure()
    {
        // A worker failure may arrive before the compositor has finished its own
        // construction and thus before the failure consumer is published. Leave
        // it pending for the later Borrow/DeliverWorkerFailure call instead of losing it.
        Exception? failure = Volatile.Read(ref _workerFailure);
        Action<Exception>? handler = Volatile.Read(ref _failureHandler);
        // Acts only when both a failure and a handler exist and no delivery happened yet; Borrow
        // and OnWorkerFailure both call this, so the second of them delivers.
        if (failure is null || handler is null || Interlocked.CompareExchange(ref _failureDelivered, 1, 0) != 0) return;
        var callbackScope = EnterCallbackScope();
        Exception? diagnosticFailure = CaptureDiagnostic("[ApplicationGraphicsOwner] DeliverWorkerFailure");
        try { handler(failure); }
        catch (Exception exception) { diagnosticFailure = Combine(exception, diagnosticFailure); }
        finally { ExitCallbackScope(callbackScope); }
        // A handler exception propagates to whichever call triggered delivery, so Borrow can throw
        // after the handler is registered.
        if (diagnosticFailure is not null) ExceptionDispatchInfo.Capture(diagnosticFailure).Throw();
    }
    private Exception? CaptureDiagnostic(string message)
    {
        var callbackScope = EnterCallbackScope();
        try { return null; }
        catch (Exception exception) { return exception; }
        finally { ExitCallbackScope(callbackScope); }
    }
    private CallbackScope EnterCallbackScope()
    {
        var scope = new CallbackScope(this, s_callback.Value);
        s_callback.Value = scope;
        return scope;
    }
    private static void ExitCallbackScope(CallbackScope scope)
    {
        // Execution contexts copied while this scope was current still hold it in their chain;
        // clearing Active stops it counting there, while restoring Parent affects only the current
        // flow.
        Volatile.Write(ref scope.Active, 0);
        s_callback.Value = scope.Parent;
    }
    private void ExecuteNativeAction(Action operation, string phase)
    {
        var callbackScope = EnterCallbackScope();
        try
        {
            Exception? diagnosticFailure = CaptureDiagnostic("[ApplicationGraphicsOwner] ExecuteNativeAction");
            try { operation(); }
            catch (Exception exception) { diagnosticFailure = Combine(exception, diagnosticFailure); }
            // The log line is written even when the operation failed, and both errors are rethrown
            // together so the scheduled task faults.
            try { DiagnosticsLogger.Log(nameof(ApplicationGraphicsOwner), $"Graphics {phase} action finished on owner thread {Environment.CurrentManagedThreadId}; succeeded={diagnosticFailure is null}."); }
            catch (Exception exception) { diagnosticFailure = Combine(exception, diagnosticFailure); }
            if (diagnosticFailure is not null) ExceptionDispatchInfo.Capture(diagnosticFailure).Throw();
        }
        finally { ExitCallbackScope(callbackScope); }
    }
    private static Exception? Combine(Exception? failure, Exception? other)
    {
        // Combine(e, null) is e, Combine(null, d) is d, Combine(e, e) is e, and two distinct
        // exceptions become one AggregateException with failure first.
        return failure is null ? other :
            other is null || ReferenceEquals(failure, other) ? failure :
                new AggregateException("Application graphics lifecycle failed.", failure, other);
    }
    private void Complete(TaskCompletionSource completion, Exception? failure)
    {
        failure = Combine(failure, CaptureDiagnostic("[ApplicationGraphicsOwner] Complete"));
        // TrySet leaves an already-completed task alone instead of throwing; awaiters resume
        // asynchronously because of the creation option.
        if (failure is null) completion.TrySetResult();
        else completion.TrySetException(failure);
    }
    private sealed class CallbackScope(
        ApplicationGraphicsOwner owner,
        CallbackScope? parent)
    {
        /// <summary>
        /// 1 while the scope is entered, 0 after ExitCallbackScope; read by RejectSelfWait.
        /// </summary>
        internal int Active = 1;
        internal ApplicationGraphicsOwner Owner { get; } = owner;
        internal CallbackScope? Parent { get; } = parent;
    }
}
