/*
 * Serializes Direct3D work onto one dedicated worker thread. ScheduleAsync wraps an action in a
 * WorkItem, writes it to a bounded channel of capacity one and returns the item's completion task.
 * Run reads items on the worker and executes them one at a time. An async-local chain of
 * ExecutionScope objects, together with the recorded worker thread id, lets the owner refuse
 * disposal from its own thread or logical flow. On a worker failure the owner closes, completes
 * the channel with that failure and fails the current and queued items; DisposeAsync completes the
 * channel and returns the worker task.
 */
using System.Threading.Channels;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services;

/// <summary>Runs all Direct3D work on one managed thread selected by the visible canvas runtime.</summary>
internal sealed partial class SceneGraphicsOwner : IAsyncDisposable
{
    /// <summary>
    /// Async-local, so each logical flow sees its own chain of scopes, linked through Parent.
    /// </summary>
    private static readonly AsyncLocal<ExecutionScope?> s_execution = new();

    private sealed partial class WorkItem
    {
        private readonly SceneGraphicsOwner _owner;
        private readonly Action _operation;
        private readonly CancellationToken _cancellationToken;
        private readonly Func<OperationCanceledException, bool>? _expectedCancellation;
        /// <summary>
        /// Continuations run asynchronously, so awaiters of Completion do not resume inline on the
        /// graphics thread when the item completes.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal WorkItem(
            SceneGraphicsOwner owner,
            Action operation,
            CancellationToken cancellationToken,
            Func<OperationCanceledException, bool>? expectedCancellation)
        {
            _owner = owner;
            _operation = operation;
            _cancellationToken = cancellationToken;
            _expectedCancellation = expectedCancellation;
            Completion = _completion.Task;
        }

        internal Task Completion { get; }

        // Keep continuation off the owner -> graphics path when deliberately canceled work faults uniformly.
        private static async Task PreserveExpectedCancellationAsync(OperationCanceledException failure)
        {
            await Task.CompletedTask.ConfigureAwait(false);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// TrySetException means a second completion attempt on an already finished item is
        /// ignored.
        /// </summary>
        internal void Fail(Exception failure)
        {
            var outcome = failure;
            try
            {
            }
            catch (Exception callbackFailure)
            {
                outcome = new AggregateException(
                    "Graphics command failure diagnostics failed.", failure, callbackFailure);
            }
            _completion.TrySetException(outcome);
        }

        /// <summary>
        /// Completes the item as canceled with the caller's token, so awaiting it throws a
        /// cancellation for that token.
        /// </summary>
        internal void Cancel(CancellationToken token)
        {
            try
            {
            }
            catch (Exception callbackFailure)
            {
                _completion.TrySetException(new AggregateException(
                    "Canceled graphics admission diagnostics failed.", new OperationCanceledException(token), callbackFailure));
                return;
            }
            _completion.TrySetCanceled(token);
        }
    }

    /// <summary>
    /// Pushes itself onto the async-local chain on construction and pops back to Parent on Dispose.
    /// </summary>
    private sealed class ExecutionScope : IDisposable
    {
        internal SceneGraphicsOwner Owner { get; }
        internal ExecutionScope? Parent { get; }
        internal int Active = 1;

        internal ExecutionScope(SceneGraphicsOwner owner)
        {
            Owner = owner;
            Parent = s_execution.Value;
            s_execution.Value = this;
        }

        public void Dispose()
        {
            // The exchange makes Dispose run once. Setting Active to zero also hides this scope
            // from IsLogicalExecutionDescendant in any flow that still holds it.
            if (Interlocked.Exchange(ref Active, 0) == 0) return;
            s_execution.Value = Parent;
        }
    }

    private readonly Action? _initializeOwner;
    private readonly Action<Exception>? _onWorkerFailure;
    private readonly Action<Task>? _afterReceiptPublished;
    private readonly Task _worker;
    /// <summary>
    /// With capacity one and Wait mode, a writer waits while an item is still pending. SingleReader
    /// matches the single worker loop.
    /// </summary>
    private readonly Channel<WorkItem> _commands = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(1)
    { SingleReader = true, SingleWriter = false, AllowSynchronousContinuations = false, FullMode = BoundedChannelFullMode.Wait });
    private readonly Lock _disposeGate = new();
    private Task? _disposeTask;
    private Exception? _workerFailure;
    private int _threadId;
    private int _closed;

    internal SceneGraphicsOwner(
        Action? initializeOwner = null,
        Action<Exception>? onWorkerFailure = null,
        Action<Task>? afterReceiptPublished = null)
    {
        _initializeOwner = initializeOwner;
        _onWorkerFailure = onWorkerFailure;
        _afterReceiptPublished = afterReceiptPublished;
        // The worker starts in the constructor, so items can be scheduled as soon as the owner
        // exists.
        _worker = DedicatedOutputWorker.Start(Run);
    }

    /// <summary>
    /// True on the recorded worker thread, or when DedicatedOutputWorker reports the current thread
    /// is executing this owner. The recorded id is zero once Run exits.
    /// </summary>
    internal bool IsOwnerThread =>
        Environment.CurrentManagedThreadId == Volatile.Read(in _threadId) || DedicatedOutputWorker.IsCurrentThreadExecuting(this);

    internal bool IsLogicalExecutionDescendant
    {
        get
        {
            // Walks the Parent chain; only scopes that belong to this owner and are still active
            // count.
            for (var scope = s_execution.Value; scope is not null; scope = scope.Parent)
            {
                if (ReferenceEquals(scope.Owner, this) && Volatile.Read(in scope.Active) != 0) return true;
            }
            return false;
        }
    }
    internal Exception? WorkerFailure => Volatile.Read(in _workerFailure);

    internal Task ScheduleAsync(
        Action operation, CancellationToken cancellationToken = default,
        Func<OperationCanceledException, bool>? expectedCancellation = null)
    {
        // This scope is active only until the method returns, so async work started here that
        // captured it sees it as inactive afterwards.
        using var logicalScope = new ExecutionScope(this);
        ArgumentNullException.ThrowIfNull(operation);
        // Once closed, the method returns a faulted task carrying the worker failure, or
        // ObjectDisposedException if there is none, and nothing is written.
        if (Volatile.Read(in _closed) != 0) return Task.FromException(WorkerFailure ?? new ObjectDisposedException(nameof(SceneGraphicsOwner)));
        var item = new WorkItem(this, operation, cancellationToken, expectedCancellation);
        var admission = _commands.Writer.WriteAsync(item, cancellationToken);
        // Fast path: the channel accepted the item synchronously. Otherwise CompleteAdmissionAsync
        // finishes the write, and its outcome reaches the caller only through item.Completion.
        if (admission.IsCompletedSuccessfully) admission.GetAwaiter().GetResult();
        else CompleteAdmissionAsync(admission, item, cancellationToken);
        return item.Completion;
    }

    private async Task CompleteAdmissionAsync(
        ValueTask admission, WorkItem item, CancellationToken cancellationToken)
    {
        // A cancellation counts as cancellation only when the caller's token requested it. A
        // closed channel fails the item with the worker failure, and any other exception fails it
        // as is.
        try { await admission.ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { item.Cancel(cancellationToken); }
        catch (ChannelClosedException) { item.Fail(WorkerFailure ?? new ObjectDisposedException(nameof(SceneGraphicsOwner))); }
        catch (Exception failure) { item.Fail(failure); }
    }

    private void Run()
    {
        // Records the worker thread id so IsOwnerThread can recognize calls made on it.
        Volatile.Write(ref _threadId, Environment.CurrentManagedThreadId);
        WorkItem? current = null;
        try
        {
            // Initialization runs inside a scope, so code it calls counts as a logical descendant
            // of this owner.
            using (new ExecutionScope(this))
            {
                Thread.CurrentThread.Name = "CallaVia-Render-Driver";
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                _initializeOwner?.Invoke();
            }
            // Blocks the worker until items arrive. The loop ends after the writer completes and
            // the queue is empty, so Run returns normally and the worker task succeeds.
            while (_commands.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (_commands.Reader.TryRead(out var item))
                {
                    // The in-flight item is tracked so the failure path can fail it if Execute
                    // throws.
                    current = item;
                    item.Execute();
                    current = null;
                }
            }
        }
        catch (Exception failure)
        {
            using var logicalScope = new ExecutionScope(this);
            Volatile.Write(ref _workerFailure, failure);
            var observableFailure = failure;
            // A throwing failure callback is wrapped together with the original failure in an
            // AggregateException.
            try { _onWorkerFailure?.Invoke(failure); }
            catch (Exception callbackFailure)
            { observableFailure = new AggregateException("Graphics worker and failure reporting failed.", failure, callbackFailure); }
            try { }
            catch (Exception callbackFailure)
            { observableFailure = new AggregateException("Graphics worker failure diagnostics failed.", observableFailure, callbackFailure); }
            Volatile.Write(ref _workerFailure, observableFailure);
            // Closing and completing the channel with the failure makes later ScheduleAsync calls
            // fail fast and pending writers get ChannelClosedException.
            Interlocked.Exchange(ref _closed, 1);
            _commands.Writer.TryComplete(observableFailure);
            current?.Fail(observableFailure);
            while (_commands.Reader.TryRead(out var item)) item.Fail(observableFailure);
            // Rethrows so the worker task, which is also the dispose task, faults with the
            // observable failure.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(observableFailure).Throw();
        }
        finally
        {
            Volatile.Write(ref _threadId, 0);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposing from the worker thread or its own flow would wait on the worker it is running
        // in, so it is refused.
        if (IsOwnerThread || IsLogicalExecutionDescendant)
            throw new InvalidOperationException("A graphics owner cannot join its own physical thread.");
        using var logicalScope = new ExecutionScope(this);
        lock (_disposeGate)
        {
            // Repeated calls return the same task.
            if (_disposeTask is not null) return new(_disposeTask);
            Interlocked.Exchange(ref _closed, 1);
            // Completing the writer lets Run finish any queued items and then exit its loop.
            _commands.Writer.TryComplete();
            _disposeTask = _worker;
            try { }
            catch (Exception diagnosticFailure) { _disposeTask = JoinAfterDiagnosticFailureAsync(diagnosticFailure); }
            return new(_disposeTask);
        }
    }

    // Preserve the original diagnostic and any worker failure without suspending while holding the dispose monitor.
    private Task JoinAfterDiagnosticFailureAsync(Exception diagnosticFailure)
    {
        // The returned task always faults: with the diagnostic failure alone if the worker
        // succeeded, or with an AggregateException holding both failures otherwise.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = JoinAsync();
        return completion.Task;

        async Task JoinAsync()
        {
            var outcome = diagnosticFailure;
            try { await _worker.ConfigureAwait(false); }
            catch (Exception workerFailure)
            { outcome = new AggregateException(
                "Graphics owner retirement and its diagnostics failed.", workerFailure, diagnosticFailure); }
            completion.TrySetException(outcome);
        }
    }
}
