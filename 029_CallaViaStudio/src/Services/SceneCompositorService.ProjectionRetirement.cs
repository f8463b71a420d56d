/*
 * Retires a projection by looping until the caller's retirement task completes or the service can
 * no longer maintain its renderer. Each pass looks for pending renderer work in a fixed order and
 * waits on the first task it finds. When nothing is pending, it claims the canvas-reconfiguration
 * slot and runs a maintenance pass that suspends the preview, takes renderer ownership and flushes
 * pending projection disposals on the graphics owner. Failures are recorded rather than thrown
 * midway, and the first and last are rethrown at the end. The nested types carry scope chains kept
 * in AsyncLocal fields, shared video sink reference state, GPU recovery admission state and a
 * run-once canvas operation.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Compositor;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Each scope records the scope it replaced, so nested callbacks can restore the outer value
    /// when they end, as the maintenance pass below does.
    /// </summary>
    private static readonly AsyncLocal<CanvasCallbackScope?> s_canvasCallback = new();
    private static readonly AsyncLocal<TerminalRendererStopExecution?>
        s_terminalRendererStopExecution = new();
    /// <summary>
    /// This field and s_terminalExecution share a scope type but are separate flow-local slots, so
    /// setting one never changes the other.
    /// </summary>
    private static readonly AsyncLocal<TerminalExecutionScope?>
        s_gpuRecoveryExecution = new();
    private static readonly AsyncLocal<OutputPreparationRegistration?>
        s_outputPreparation = new();
    private static readonly AsyncLocal<TerminalExecutionScope?>
        s_terminalExecution = new();

    /// <summary>
    /// Callers must not be inside a canvas callback or a renderer disposal owner context. The
    /// retirement task is awaited only after the loop ends, so its failure is reported together
    /// with any maintenance failures.
    /// </summary>
    internal async Task RetireProjectionAsync(Task retirement)
    {
        ArgumentNullException.ThrowIfNull(retirement);
        ThrowIfCanvasCallbackOwnsTransaction(nameof(RetireProjectionAsync));
        if (IsRendererDisposalOwnerContext())
            throw new InvalidOperationException(
                "A renderer owner cannot await its own projection retirement.");
        // Only the first and the most recent failure are kept, and any failures in between are
        // dropped. Both are reported together at the end of the method.
        Exception? firstFailure = null, lastFailure = null;
        while (!retirement.IsCompleted)
        {
            TaskCompletionSource? completion = null;
            ISceneRenderer? renderer = null;
            Task? pending;
            lock (_previewLifecycleLock)
            {
                lock (_videoSinkLock)
                {
                    // Each of these states ends the loop without further maintenance. The break
                    // leaves the while loop, and both lock statements release their locks as it
                    // exits.
                    if (_disposed || Volatile.Read(ref _disposeStarted) != 0 ||
                        _gpuRecoveryAdmission is { Sealed: true } ||
                        _canvasReconfigurationFailure is not null ||
                        _renderer is null)
                        break;
                    // Blockers are checked in priority order: renderer initialization, an active
                    // canvas reconfiguration (including another maintenance pass), initial
                    // renderer admissions, external admissions, terminal renderer stops, then a
                    // running preview. Only the first one found is awaited in each iteration.
                    pending = Volatile.Read(ref _rendererInitializationCompletion)?.Task;
                    pending ??= _canvasReconfigurationCompletion?.Task;
                    if (pending is null && _rendererInitializationAdmissions != 0)
                    {
                        // The drain signal is created lazily and shared by every waiter. Its
                        // continuations run asynchronously, so whoever completes it under a lock
                        // does not resume this loop inline.
                        _initialRendererAdmissionsDrained ??= new(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        pending = _initialRendererAdmissionsDrained.Task;
                    }

                    if (pending is null && _externalRendererAdmissions != 0)
                        pending = SnapshotExternalRendererDrainLocked();
                    if (pending is null && _terminalRendererStops != 0)
                        pending = _terminalRendererStopsDrained.Task;
                    if (pending is null)
                    {
                        Task? preview = _previewTask;
                        if (preview is not null && !preview.IsCompleted)
                            pending = preview;
                    }

                    // With nothing pending, this claims the idle admission by publishing its own
                    // completion. Other callers then find it on the reconfiguration check above
                    // and wait for it. The renderer is captured while both locks are still held.
                    if (pending is null)
                    {
                        completion = new(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        _canvasReconfigurationCompletion = completion;
                        _canvasReconfigurationActive = true;
                        _previewSuspendedForCanvas = true;
                        renderer = _renderer;
                    }
                }
            }

            if (pending is not null)
            {
                // If the retirement task finishes first, waiting stops. Otherwise the pending task
                // is awaited so that its fault is observed and recorded, and then the loop
                // re-checks state.
                if (await Task.WhenAny(retirement, pending).ConfigureAwait(false) ==
                    retirement)
                    break;
                try
                {
                    await pending.ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    RememberTerminalFailure(failure);
                }

                continue;
            }

            bool passFailed = false;
            try
            {
                await CompleteProjectionMaintenancePassAsync(renderer!, completion!)
                    .ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                passFailed = true;
                RememberTerminalFailure(failure);
            }

            // Another pass runs only while retirement is unfinished, the service is not disposing,
            // GPU recovery is not sealed, the graphics owner exists without a worker failure, and
            // construction cleanup is still pending. Checking IsValueCreated avoids creating the
            // graphics owner just to test it.
            if (retirement.IsCompleted ||
                _disposed ||
                Volatile.Read(ref _disposeStarted) != 0 ||
                IsProjectionRecoverySealed() ||
                !_graphicsOwner.IsValueCreated ||
                _graphicsOwner.Value.WorkerFailure is not null ||
                !D3D11ProjectionOutput.HasPendingConstructionCleanup) break;
            // A failed pass with no retry delay ends the loop. A positive delay waits, but
            // retirement or disposal cuts the wait short. A zero delay, or a null delay after a
            // successful pass, retries at once; for example, a delay of 0 ticks skips the wait
            // entirely.
            TimeSpan? retryDelay =
                D3D11ProjectionOutput.PendingConstructionRetryDelay;
            if (retryDelay is null && passFailed) break;
            if (retryDelay is { Ticks: > 0 })
                await Task.WhenAny(retirement, Task.Delay(retryDelay.Value),
                    _disposeCompletion.Task)
                    .ConfigureAwait(false);

            void RememberTerminalFailure(Exception failure)
            {
                firstFailure ??= failure;
                lastFailure = failure;
            }
        }

        // The completed retirement task is awaited so that its exception surfaces. That exception
        // becomes the last failure, and also the first if nothing failed earlier.
        if (retirement.IsCompleted)
            try
            {
                await retirement.ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                if (firstFailure is null)
                    firstFailure = failure;
                lastFailure = failure;
            }

        // A single distinct failure is rethrown with its original stack. If the first and last
        // failures differ, they are combined; for example, pass failure A followed by retirement
        // failure B throws AggregateException(A, B).
        if (firstFailure is not null)
            ExceptionDispatchInfo.Capture(
                    lastFailure is null || ReferenceEquals(firstFailure, lastFailure)
                        ? firstFailure
                        : new AggregateException(firstFailure, lastFailure))
                .Throw();
    }

    /// <summary>
    /// The admission is read under _videoSinkLock, the same lock the retirement loop holds when it
    /// checks Sealed.
    /// </summary>
    private bool IsProjectionRecoverySealed()
    {
        lock (_videoSinkLock)
            return _gpuRecoveryAdmission is { Sealed: true };
    }

    /// <summary>
    /// The caller must already have published completion as _canvasReconfigurationCompletion. The
    /// pass always completes it, and all failures are merged and thrown only after cleanup.
    /// </summary>
    private async Task CompleteProjectionMaintenancePassAsync(
        ISceneRenderer renderer, TaskCompletionSource completion)
    {
        // Forcing a yield makes the rest of the pass run as a continuation instead of
        // synchronously on the caller's stack.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        CanvasCallbackScope? prior = s_canvasCallback.Value;
        var execution = new CanvasCallbackScope(this, prior);
        s_canvasCallback.Value = execution;
        Exception? failure = null;
        bool ownsRenderer = false;
        try
        {
            try
            {
                // A suspend failure is tolerated only when the preview lifecycle task has
                // finished. If the preview is still running, the rethrow skips the renderer work
                // and goes straight to cleanup.
                await SuspendPreviewForCanvasAsync().ConfigureAwait(false);
            }
            catch (Exception suspendFailure)
            {
                failure = MergeTerminalFailure(failure, suspendFailure);
                lock (_previewLifecycleLock)
                {
                    Task? lifecycle = _previewTask;
                    if (lifecycle is not null && !lifecycle.IsCompleted)
                        throw;
                }
            }

            // The flag is set only after the wait succeeds, so the finally block never releases
            // ownership it did not acquire.
            await _rendererOwnership.WaitAsync().ConfigureAwait(false);
            ownsRenderer = true;
            // The delegate runs on the graphics owner's context, where the outer flow-local scope
            // may not be in effect. It therefore pushes its own callback scope and restores the
            // prior one.
            await _graphicsOwner.Value.ScheduleAsync(() =>
            {
                CanvasCallbackScope? priorOperation = s_canvasCallback.Value;
                var operationExecution = new CanvasCallbackScope(this, priorOperation);
                s_canvasCallback.Value = operationExecution;
                Exception? operationFailure = null;
                try
                {
                    // The flush runs inside a frame cycle scope. A failure while disposing the
                    // cycle is merged with any flush failure instead of replacing it.
                    SceneFrameCycleScope cycle = SceneFrameCycleScope.Begin(renderer);
                    try
                    {
                        renderer.FlushPendingProjectionDisposals();
                    }
                    catch (Exception flushFailure)
                    {
                        operationFailure = MergeTerminalFailure(operationFailure, flushFailure);
                    }
                    finally
                    {
                        try
                        {
                            cycle.Dispose();
                        }
                        catch (Exception cycleFailure)
                        {
                            operationFailure = MergeTerminalFailure(operationFailure, cycleFailure);
                        }
                    }
                }
                finally
                {
                    // The scope is marked inactive before the prior value is restored, so any
                    // holder of this scope instance can see that it has ended.
                    Volatile.Write(ref operationExecution.Active, 0);
                    s_canvasCallback.Value = priorOperation;
                }

                // Rethrowing here faults the task that ScheduleAsync returns, and the outer catch
                // merges that fault.
                if (operationFailure is not null)
                    ExceptionDispatchInfo.Capture(operationFailure).Throw();
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception operationFailure)
        {
            failure = MergeTerminalFailure(failure, operationFailure);
        }
        finally
        {
            try
            {
                if (ownsRenderer)
                    _rendererOwnership.Release();
            }
            catch (Exception releaseFailure)
            {
                failure = MergeTerminalFailure(failure, releaseFailure);
            }

            // Cleanup takes the preview lifecycle lock even if the thread is interrupted, so the
            // admission bookkeeping below always runs. The Exit of _videoSinkLock that follows
            // assumes EnterExternalRendererBookkeeping left that lock held.
            EnterProjectionMaintenanceGate(_previewLifecycleLock, ref failure);
            try
            {
                EnterExternalRendererBookkeeping(ref failure);
                bool currentAdmission;
                try
                {
                    // State is cleared only if this pass's completion is still the published one.
                    // _canvasReconfigurationActive stays true when a reconfiguration failure has
                    // been recorded.
                    currentAdmission = ReferenceEquals(_canvasReconfigurationCompletion, completion);
                    if (currentAdmission)
                    {
                        _canvasReconfigurationCompletion = null;
                        _canvasReconfigurationActive = _canvasReconfigurationFailure is not null;
                    }
                    else
                    {
                        failure = MergeTerminalFailure(failure, new InvalidOperationException(
                            "Projection maintenance lost its exact idle admission."));
                    }
                }
                finally
                {
                    _videoSinkLock.Exit();
                }

                if (currentAdmission)
                {
                    try
                    {
                        // The preview is resumed after _videoSinkLock is released but while the
                        // lifecycle lock is still held.
                        ResumePreviewAfterCanvas(false);
                    }
                    catch (Exception resumeFailure)
                    {
                        failure = MergeTerminalFailure(failure, resumeFailure);
                    }
                }

                // The completion is always signalled, even when the admission was lost, so that
                // waiters in RetireProjectionAsync can continue.
                completion.TrySetResult();
            }
            finally
            {
                _previewLifecycleLock.Exit();
                Volatile.Write(ref execution.Active, 0);
                s_canvasCallback.Value = prior;
            }
        }

        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Acquisition is retried until it succeeds, and each interrupt is merged into failure instead
    /// of aborting cleanup.
    /// </summary>
    private static void EnterProjectionMaintenanceGate(Lock gate, ref Exception? failure)
    {
        while (true)
        {
            try
            {
                gate.Enter();
                return;
            }
            catch (ThreadInterruptedException failureInterrupt)
            {
                failure = MergeTerminalFailure(failure, failureInterrupt);
            }
        }
    }

    /// <summary>
    /// If the exact candidate can no longer be acquired, the receipt is faulted and then awaited,
    /// so the caller receives that InvalidOperationException. Otherwise the method rebuilds the
    /// canvas and waits on the receipt, and only that wait observes cancellation.
    /// </summary>
    private async Task RebuildCanvasOnUnpublishedCandidateAsync(
        GpuRecoveryAdmission admission,
        SharedGpuDevice.DeviceLease candidate,
        TaskCompletionSource receipt,
        CancellationToken cancellationToken)
    {
        if (!SharedGpuDevice.TryAcquireUnpublishedRecoveryCandidate(candidate,
                out SharedGpuDevice.DeviceLease exactCandidate))
        {
            receipt.TrySetException(new InvalidOperationException(
                "The exact unpublished GPU candidate is no longer available."));
            await receipt.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await CompleteGpuRecoveryCanvasRebuildAsync(admission, exactCandidate, receipt)
            .ConfigureAwait(false);
        await receipt.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private sealed record PreviewTextEdit(object Owner, string ElementId);
    /// <summary>
    /// Active starts at 1 and is set to 0 with Volatile.Write when the scope ends.
    /// </summary>
    private sealed class CanvasCallbackScope(
        SceneCompositorService owner,
        CanvasCallbackScope? parent)
    {
        internal int Active = 1;
        internal SceneCompositorService Owner { get; } = owner;
        internal CanvasCallbackScope? Parent { get; } = parent;
    }
    private sealed class TerminalRendererStopExecution(
        SceneCompositorService owner,
        TerminalRendererStopExecution? parent)
    {
        internal int Active = 1;
        internal SceneCompositorService Owner { get; } = owner;
        internal TerminalRendererStopExecution? Parent { get; } = parent;
    }
    private sealed class SharedVideoSinkRegistration(
        OutputSinkLease<IGpuOutputSink> physicalLease)
    {
        /// <summary>
        /// A null lease is rejected at construction. ReferenceCount has no synchronization of its
        /// own.
        /// </summary>
        internal OutputSinkLease<IGpuOutputSink> PhysicalLease { get; } = physicalLease ??
            throw new ArgumentNullException(nameof(physicalLease));
        internal int ReferenceCount { get; set; }
    }
    private sealed class SharedVideoSinkReference : IDisposable
    {
        private SharedVideoSinkClaim? _claim;
        internal SharedVideoSinkReference(
            SceneCompositorService owner,
            SharedVideoSinkRegistration registration)
            => _claim = new(owner, registration);
        public void Dispose()
        {
            // The exchange lets only the first Dispose release the registration, even when calls
            // race; later calls find null and do nothing.
            SharedVideoSinkClaim? claim = Interlocked.Exchange(
                ref _claim, null);
            claim?.Owner.ReleaseSharedVideoSink(claim.Registration);
        }
    }
    private sealed class SharedVideoSinkClaim(
        SceneCompositorService owner,
        SharedVideoSinkRegistration registration)
    {
        internal SceneCompositorService Owner { get; } = owner;
        internal SharedVideoSinkRegistration Registration { get; } = registration;
    }
    /// <summary>
    /// Sealed is read under _videoSinkLock in this file, and a sealed admission stops projection
    /// maintenance.
    /// </summary>
    internal sealed class GpuRecoveryAdmission(
        SceneCompositorService owner,
        Task admissionsDrained)
    {
        internal SceneCompositorService Owner { get; } = owner;
        internal TaskCompletionSource? Quiescence;
        internal Exception? DriverFailure;
        internal Task AdmissionsDrained { get; } = admissionsDrained;
        internal bool Sealed;
        internal CalibrationCameraGpuPreview? CalibrationPreview;
        internal D3D11SceneRendererFactory.GpuRecoveryPayload? Payload;
        internal bool ReplacementProbed;
        internal TaskCompletionSource? NativeOperation;
        internal int NativeShutdownWon;
        internal int NativeFailureCleanupConfirmed;

        // Runs on the graphics owner: the primary factory hands its native chain to the payload.
        internal void BeginRecovery() =>
            Payload = ((D3D11SceneRendererFactory)Owner._factory).DetachGpuRecoveryPayload();
    }

    /// <summary>
    /// Deriving from OperationCanceledException lets existing cancellation handling catch the case
    /// where shutdown wins over recovery.
    /// </summary>
    private sealed class GpuRecoveryShutdownWonException()
        : OperationCanceledException("Application shutdown superseded GPU recovery.");
    private sealed class OutputPreparationRegistration(
        SceneCompositorService owner,
        OutputPreparationRegistration? parent) : IDisposable
    {
        internal int Released;
        internal SceneCompositorService Owner { get; } = owner;
        internal OutputPreparationRegistration? Parent { get; } = parent;
        /// <summary>
        /// Each Dispose call is forwarded to the owner, and any guard against repeated returns is
        /// left to ReturnOutputPreparation.
        /// </summary>
        public void Dispose() => Owner.ReturnOutputPreparation(this);
    }

    private sealed class TerminalExecutionScope(
        SceneCompositorService owner,
        TerminalExecutionScope? parent)
    {
        internal int Active = 1;
        internal SceneCompositorService Owner { get; } = owner;
        internal TerminalExecutionScope? Parent { get; } = parent;
    }

    /// <summary>
    /// The compare-exchange on _started makes the operation run-once. Either Execute runs the
    /// action or FailBeforeExecution faults it, never both, and later calls do nothing.
    /// Continuations run asynchronously, so awaiters do not resume on the executing thread.
    /// </summary>
    private sealed class CanvasOwnerOperation(Action action)
    {
        private readonly TaskCompletionSource _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _started;
        internal Task Completion => _completion.Task;
        internal void Execute()
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
                return;
            try
            {
                action();
                _completion.TrySetResult();
            }
            catch (Exception failure)
            {
                _completion.TrySetException(failure);
            }
        }

        internal void FailBeforeExecution(Exception failure)
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) == 0)
                _completion.TrySetException(failure);
        }
    }
}
