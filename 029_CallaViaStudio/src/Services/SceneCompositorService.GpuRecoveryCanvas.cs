/*
 * Coordinates GPU recovery and canvas size changes for the scene compositor. A sealed recovery
 * admission first releases the old canvas and then rebuilds on an unpublished candidate device
 * lease; only after the replacement is probed can the admission be reopened and preview restarted.
 * Concurrent callers share one initial renderer creation, which a single worker builds on the
 * graphics owner while preview is suspended. Live and portable resizes run as transactions flagged
 * under the video sink lock, and they refuse to start while output preparations or
 * initial-creation waiters are counted. Async-local scope chains record which compositor the
 * current flow acts for, so a flow cannot wait on its own work.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Domain;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Ends a recovery transaction under both locks, taken in the order preview lifecycle then
    /// video sink. The admission must still be the one installed, sealed, and any native operation
    /// must have succeeded. When a recovered factory payload exists, its candidate is committed and
    /// both driver failures are cleared, so the driver-failure check below throws only on a path
    /// with no payload.
    /// </summary>
    private void ReopenGpuRecoveryAdmissionCore(GpuRecoveryAdmission admission)
    {
        using (_previewLifecycleLock.EnterScope())
        using (_videoSinkLock.EnterScope())
        {
            ValidateGpuRecoveryAdmissionLocked(admission);
            if (!admission.Sealed)
                throw new InvalidOperationException("GPU recovery requires a sealed compositor barrier.");
            var native = admission.NativeOperation;
            if (native is not null && !native.Task.IsCompletedSuccessfully)
                throw new InvalidOperationException("Native GPU recovery has not completed successfully.");
            // A payload means the rebuild path ran. It must have been probed, its native operation
            // must have succeeded, and the graphics owner must report no worker failure before its
            // candidate is committed.
            if (admission.Payload is { } recoveredFactory)
            {
                if (!admission.ReplacementProbed || admission.NativeOperation?.Task.IsCompletedSuccessfully != true ||
                    _graphicsOwner.Value.WorkerFailure is not null)
                    throw new InvalidOperationException("The replacement chain has not completed its native rebuild and probe.");
                recoveredFactory.CommitPublishedCandidate();
                // Clearing both the service-wide failure and the admission's failure lets the
                // checks that follow pass after a successful rebuild.
                Volatile.Write(ref _renderDriverFailure, null);
                Volatile.Write(ref admission.DriverFailure, null);
            }
            var driverFailure = admission.DriverFailure;
            if (driverFailure is not null)
                throw new InvalidOperationException("A failed render epoch requires native rebuild and probe before reopening.", driverFailure);
            ThrowIfRenderDriverFailed();
            // Clearing the field ends the transaction; from now on
            // ValidateGpuRecoveryAdmissionLocked rejects this admission, because it is no longer
            // the installed one.
            Volatile.Write(ref _gpuRecoveryAdmission, null);
            // Preview restarts only if it was requested, has no running task and is not held off
            // by a canvas operation.
            if (_previewRequested && _previewTask is null && !_previewSuspendedForCanvas)
                StartPreviewLoopCore();
        }
    }

    /// <summary>
    /// Rejects null, a disposed or disposing service, and an admission that is not both owned by
    /// this instance and currently installed. Callers in this file hold the video sink lock when
    /// they call it.
    /// </summary>
    private void ValidateGpuRecoveryAdmissionLocked(GpuRecoveryAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
        if (!ReferenceEquals(admission.Owner, this) || !ReferenceEquals(_gpuRecoveryAdmission, admission))
            throw new InvalidOperationException("GPU recovery admission belongs to another compositor or transaction.");
    }

    /// <summary>
    /// Thrown from inside scheduled recovery work so that CompleteGpuRecoveryCanvasReceipt can tell
    /// a shutdown race from a real failure and cancel the receipt instead of faulting it.
    /// </summary>
    private void ThrowIfGpuRecoverySupersededByShutdown()
    {
        if (_disposed || Volatile.Read(ref _disposeStarted) != 0)
            throw new GpuRecoveryShutdownWonException();
    }

    /// <summary>
    /// First native step: admission allows it only while there is no payload and no native
    /// operation. The release work is started without being awaited. The cancellation token only
    /// ends this caller's wait; it is not passed to the started work.
    /// </summary>
    internal Task ReleaseGpuRecoveryCanvasAsync(
        GpuRecoveryAdmission admission, Func<Task> detachPreview, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(detachPreview);
        var receipt = AdmitGpuRecoveryCanvasOperation(admission, rebuilding: false);
        // The discarded task's outcome is observed through the receipt, which is also stored as
        // the admission's native operation.
        _ = RebuildGpuFactoryAsync(admission, detachPreview, receipt);
        return receipt.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Second native step. Unlike release, the cancellation token is passed into the rebuild call,
    /// and the rebuild task is returned directly.
    /// </summary>
    internal Task RebuildGpuRecoveryCanvasAsync(
        GpuRecoveryAdmission admission, SharedGpuDevice.DeviceLease candidate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var receipt = AdmitGpuRecoveryCanvasOperation(admission, rebuilding: true);
        return RebuildCanvasOnUnpublishedCandidateAsync(admission, candidate, receipt, cancellationToken);
    }

    /// <summary>
    /// Checks ordering and installs a fresh receipt as admission.NativeOperation. A previous native
    /// operation must be finished before a new one replaces it, so only one native step is
    /// outstanding at a time. Quiescence must have succeeded and the factory must be the D3D11 one.
    /// </summary>
    private TaskCompletionSource AdmitGpuRecoveryCanvasOperation(
        GpuRecoveryAdmission admission, bool rebuilding)
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(AdmitGpuRecoveryCanvasOperation));
        if (IsRendererDisposalOwnerContext())
            throw new InvalidOperationException("A graphics execution cannot await its own recovery operation.");
        using var _ = _videoSinkLock.EnterScope();
        ValidateGpuRecoveryAdmissionLocked(admission);
        if (!admission.Sealed ||
            admission.Quiescence?.Task.IsCompletedSuccessfully != true ||
            admission.NativeOperation?.Task.IsCompleted == false ||
            _factory is not D3D11SceneRendererFactory)
            throw new InvalidOperationException("Native recovery requires the exact sealed, idle Windows compositor barrier.");
        // Release (rebuilding false) needs no payload and no native operation yet. Rebuild needs a
        // payload whose ReleaseCompletion succeeded, a succeeded native operation (the release
        // receipt) and ReplacementProbed still false, so a second rebuild after a successful probe
        // fails here.
        if (rebuilding
            ? admission.Payload is null ||
              (!admission.Payload.ReleaseCompletion.IsCompletedSuccessfully ||
               admission.NativeOperation?.Task.IsCompletedSuccessfully != true ||
               admission.ReplacementProbed)
            : admission.Payload is not null || admission.NativeOperation is not null)
            throw new InvalidOperationException("The native recovery operation is out of order.");
        // RunContinuationsAsynchronously stops whoever completes the receipt from running the
        // awaiting callers inline.
        return admission.NativeOperation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Takes renderer ownership, then on the graphics owner wraps the candidate lease in an
    /// unpublished factory, prepares and publishes a renderer, hands the factory to the payload and
    /// marks the replacement probed. In every outcome the candidate factory goes through
    /// retired-canvas disposal and the lease is disposed. Ownership and the async-local scope are
    /// restored before the receipt is completed.
    /// </summary>
    private async Task CompleteGpuRecoveryCanvasRebuildAsync(
        GpuRecoveryAdmission admission, SharedGpuDevice.DeviceLease candidate, TaskCompletionSource receipt)
    {
        // Forces the rest onto a continuation, so the caller gets control back before any
        // ownership wait or scheduling.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // Marks this flow as running recovery work for this service; the previous scope is put
        // back in finally, after Active is cleared.
        var priorExecution = s_gpuRecoveryExecution.Value;
        var execution = new TerminalExecutionScope(this, priorExecution);
        s_gpuRecoveryExecution.Value = execution;
        Exception? failure = null;
        bool ownsRenderer = false;
        D3D11SceneRendererFactory? candidateFactory = null;
        // Starts true and becomes false on any cleanup exception; only fully confirmed cleanup can
        // be recorded on the admission.
        bool candidateCleanupConfirmed = true;
        try
        {
            await _rendererOwnership.WaitAsync().ConfigureAwait(false);
            ownsRenderer = true;
            await _graphicsOwner.Value.ScheduleAsync(() =>
            {
                // Checked inside the scheduled work, so a shutdown that began during the ownership
                // wait becomes cancellation, not a fault.
                ThrowIfGpuRecoverySupersededByShutdown();
                var currentFactory = (D3D11SceneRendererFactory)_factory!;
                candidateFactory = D3D11SceneRendererFactory.ForUnpublishedRecoveryCandidate(
                    candidate, currentFactory.SceneHdr10Output, null);
                // Tracked as a retired owner before any step that can throw; finally disposes it
                // whenever it was created.
                _retiredCanvasOwners.Add(candidateFactory);
                var preparedRenderer = PrepareCanvasCandidate(candidateFactory, _width, _height);
                admission.Payload!.AdoptCandidate(candidateFactory);
                PublishCanvasRenderer(preparedRenderer, _width, _height);
                // Set last, only after publication succeeds; both reopen and rebuild admission
                // read this flag.
                admission.ReplacementProbed = true;
            }, CancellationToken.None, null).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (candidateFactory is not null)
            {
                try { await DisposeRetiredCanvasAsync(candidateFactory).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    candidateCleanupConfirmed = false;
                    failure = MergeTerminalFailure(failure, exception);
                }
            }
            try { candidate.Dispose(); }
            catch (Exception exception)
            {
                candidateCleanupConfirmed = false;
                failure = MergeTerminalFailure(failure, exception);
            }
            if (ownsRenderer) _rendererOwnership.Release();
            Volatile.Write(ref execution.Active, 0);
            s_gpuRecoveryExecution.Value = priorExecution;
        }
        // NativeFailureCleanupConfirmed is set only for a failed rebuild whose candidate cleanup
        // raised nothing and whose earlier release completed successfully.
        if (failure is not null && candidateCleanupConfirmed && admission.Payload!.ReleaseCompletion.IsCompletedSuccessfully)
            Volatile.Write(ref admission.NativeFailureCleanupConfirmed, 1);
        CompleteGpuRecoveryCanvasReceipt(admission, receipt, failure);
    }

    /// <summary>
    /// A shutdown win becomes cancellation plus the NativeShutdownWon flag; any other failure
    /// faults the receipt. The Try* calls do nothing if the receipt is already completed.
    /// </summary>
    private static void CompleteGpuRecoveryCanvasReceipt(GpuRecoveryAdmission admission,
        TaskCompletionSource receipt, Exception? failure)
    {
        if (failure is GpuRecoveryShutdownWonException)
        {
            Volatile.Write(ref admission.NativeShutdownWon, 1);
            receipt.TrySetCanceled();
            return;
        }
        if (failure is null) receipt.TrySetResult();
        else receipt.TrySetException(failure);
    }

    /// <summary>
    /// True when the current thread or flow already acts for this service: as renderer ownership
    /// scope owner, preview completion owner, the graphics owner thread, or an active canvas
    /// callback scope of this instance. IsValueCreated avoids creating the graphics owner just to
    /// ask.
    /// </summary>
    private bool IsInitialCanvasPublicationOwnerContext()
    {
        if (ReferenceEquals(s_rendererOwnershipScopeOwner, this) ||
            ReferenceEquals(s_previewCompletionOwner, this) ||
            (_graphicsOwner.IsValueCreated && _graphicsOwner.Value.IsOwnerThread))
            return true;
        // Walks the parent chain; inactive scopes and scopes of other instances are ignored.
        for (var scope = s_canvasCallback.Value; scope is not null; scope = scope.Parent)
            if (ReferenceEquals(scope.Owner, this) && Volatile.Read(in scope.Active) != 0) return true;
        return false;
    }

    /// <summary>
    /// Returns true only when a renderer of exactly width by height exists afterwards. The first
    /// caller installs the shared completion and starts the worker; later callers only wait on it.
    /// Each caller is counted in _rendererInitializationAdmissions until it leaves, and the last
    /// one out signals _initialRendererAdmissionsDrained if one is installed.
    /// </summary>
    private async Task<bool> EnsureInitialCanvasRendererAsync(
        int width, int height, float baseWidth, float baseHeight)
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(EnsureRenderer));
        TaskCompletionSource<bool> completion;
        bool owner = false;
        using (_videoSinkLock.EnterScope())
        {
            // Returns false instead of throwing while disposing, during a canvas reconfiguration
            // or recovery admission, or after a recorded reconfiguration failure.
            if (_disposed || Volatile.Read(ref _disposeStarted) != 0 ||
                _canvasReconfigurationActive || _gpuRecoveryAdmission is not null ||
                _canvasReconfigurationCompletion is not null || _canvasReconfigurationFailure is not null)
                return false;
            ThrowIfRenderDriverFailed();
            var existing = Volatile.Read(ref _rendererInitializationCompletion);
            // Already initialized with no creation in flight: a request for 1920x1080 on a
            // 1920x1080 renderer returns true, while 1280x720 is logged and refused, because size
            // changes go through canvas reconfiguration.
            if (existing is null && _renderer is not null && _initialized)
            {
                if (_width == width && _height == height)
                    return true;
                DiagnosticsLogger.Error(nameof(SceneCompositorService),
                    $"EnsureRenderer: смена размера {_width}x{_height} → {width}x{height} после init " +
                    "отклонена — требуется idle canvas reconfiguration. Renderer остаётся прежним.");
                return false;
            }
            if (_factory is null) return false;
            ThrowIfCurrentThreadOwnsRenderer(nameof(EnsureRenderer));
            // The graphics owner thread would otherwise block on work that must be scheduled on
            // that same thread.
            if (ReferenceEquals(s_previewCompletionOwner, this) ||
                (_graphicsOwner.IsValueCreated && _graphicsOwner.Value.IsOwnerThread))
                throw new InvalidOperationException("A graphics owner cannot wait for its own initial canvas creation.");
            if (existing is null)
            {
                existing = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Volatile.Write(ref _rendererInitializationCompletion, existing);
                owner = true;
            }
            completion = existing;
            // Counted inside the lock, so a reconfiguration checking this counter under the same
            // lock cannot start while any caller is between admission and exit.
            _rendererInitializationAdmissions++;
        }
        // Started outside the lock; its outcome reaches every caller through the shared
        // completion.
        if (owner) _ = CompleteInitialCanvasInitializationAsync(completion, width, height, baseWidth, baseHeight);
        try
        {
            // A shared success can still be for another size. If callers asking 1920x1080 and
            // 1280x720 share one creation started by the first, the second re-checks under the
            // init lock and gets false.
            if (!await completion.Task.ConfigureAwait(false)) return false;
            using var _ = _initLock.EnterScope();
            return !_disposed && _renderer is not null && _width == width && _height == height;
        }
        finally
        {
            TaskCompletionSource? drained = null;
            using (_videoSinkLock.EnterScope())
            {
                // The drain completion is taken and cleared under the lock but signalled outside
                // it.
                if (--_rendererInitializationAdmissions == 0)
                {
                    drained = _initialRendererAdmissionsDrained;
                    _initialRendererAdmissionsDrained = null;
                }
            }
            drained?.TrySetResult();
        }
    }

    /// <summary>
    /// Suspends preview, takes renderer ownership, then creates the renderer on the graphics owner
    /// inside a canvas operation. In all outcomes ownership is released, preview is resumed and the
    /// shared completion is cleared before it is completed, so a later caller starts a fresh
    /// attempt instead of joining a finished one.
    /// </summary>
    private async Task CompleteInitialCanvasInitializationAsync(TaskCompletionSource<bool> completion,
        int width, int height, float baseWidth, float baseHeight)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        Exception? failure = null;
        bool ownsRenderer = false, initialized = false;
        try
        {
            await SuspendPreviewForCanvasAsync().ConfigureAwait(false);
            await _rendererOwnership.WaitAsync().ConfigureAwait(false);
            ownsRenderer = true;
            if (!_disposed)
            {
                SceneGraphicsOwner owner;
                // Creating the graphics owner can throw. The failure is reported, and if reporting
                // also throws, both exceptions are raised together.
                try { owner = _graphicsOwner.Value; }
                catch (Exception exception)
                {
                    try { OnGraphicsOwnerFailure(exception); }
                    catch (Exception failureObserverException)
                    { throw new AggregateException("Graphics owner creation and failure reporting failed.", exception, failureObserverException); }
                    throw;
                }
                await owner.ScheduleAsync(() =>
                    InvokeCanvasOperation(() => initialized = CreateInitialCanvasRenderer(
                        width, height, baseWidth, baseHeight)), CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception exception) { failure = MergeTerminalFailure(failure, exception); }
        finally
        {
            try { if (ownsRenderer) _rendererOwnership.Release(); }
            catch (Exception exception) { failure = MergeTerminalFailure(failure, exception); }
            using (_previewLifecycleLock.EnterScope())
            {
                try { ResumePreviewAfterCanvas(false); } catch (Exception exception) { failure = MergeTerminalFailure(failure, exception); }
                Volatile.Write(ref _rendererInitializationCompletion, null);
                if (failure is null) completion.TrySetResult(initialized);
                else completion.TrySetException(failure);
            }
        }
    }

    /// <summary>
    /// Stores the base size first, then asks the factory. A throwing factory quarantines the canvas
    /// and rethrows. A null result returns false without touching size or _initialized. Disposal is
    /// checked again after creation, since it can begin while the renderer is built.
    /// </summary>
    private bool CreateInitialCanvasRenderer(int width, int height, float baseWidth, float baseHeight)
    {
        ThrowIfRenderDriverFailed();
        using (var _ = _initLock.EnterScope())
        {
            if (_disposed)
                return false;
            _baseWidth = baseWidth; _baseHeight = baseHeight;
        }

        ISceneRenderer? created;
        try { created = _factory!.TryCreate(_scene, width, height, baseWidth, baseHeight); }
        catch (Exception exception)
        {
            QuarantineCanvas(exception);
            throw;
        }
        if (created is null) return false;
        // The init lock is held to the end of the method, so size, the initialized flag and the
        // renderer are published together.
        using var state = _initLock.EnterScope();
        if (_disposed || Volatile.Read(ref _disposeStarted) != 0)
            return false;
        _width = width; _height = height; _initialized = true;
        MetricsExporter.SetRenderConfiguration(width, height, CanvasFps);
        // Removing before adding leaves one EvictItemCaches handler for this renderer, even if the
        // same instance was attached before.
        _scene.ItemRemoved -= created.EvictItemCaches;
        _scene.ItemRemoved += created.EvictItemCaches;
        _renderer = created;
        return true;
    }

    /// <summary>
    /// Two-phase resize across two flows. The owner operation prepares, activates and probes the
    /// geometry, publishes the new size, signals prepared, then blocks on decision. This caller
    /// runs the commit callback and answers true, or false on any failure. The geometry commits
    /// only on true; otherwise it is disposed and the old size restored.
    /// </summary>
    private async Task ReconfigureLiveWindowsCanvasAsync(
        D3D11SceneGraphRenderer renderer, int width, int height, Action commit)
    {
        TaskCompletionSource completion;
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            // Active output preparations or initial-creation waiters block the resize.
            if (_externalRendererAdmissions != 0 || _rendererInitializationAdmissions != 0)
                throw new InvalidOperationException("Дождитесь завершения переключения владельца изображения.");
            // An output with an open callback admission that needs NV12 readback but lacks
            // terminal NV12 support cannot follow a size change, so the whole resize is refused.
            foreach (var lease in _videoSinks)
                if (lease.IsCallbackAdmissionOpen && lease.Sink.RequiresNv12Readback && !lease.Sink.SupportsTerminalNv12Readback)
                    throw new InvalidOperationException($"Выход «{lease.Name}» не поддерживает смену размера активного холста.");
            _canvasReconfigurationActive = true;
            completion = _canvasReconfigurationCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var prepared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var originalSize = RenderSize;
        Exception? outcome = null;
        Task? ownerOperation = null;
        try
        {
            ownerOperation = RunCanvasOwnerOperationAsync(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
                if (!ReferenceEquals(_renderer, renderer))
                    throw new InvalidOperationException("Canvas renderer changed before the geometry transaction.");
                D3D11CompositorDevice.CanvasGeometryChange geometry;
                try { geometry = renderer.PrepareCanvasGeometry(width, height); }
                catch (Exception exception)
                {
                    // The canvas is quarantined only when the renderer cannot confirm cleanup of
                    // the partly prepared geometry.
                    if (!renderer.CanvasGeometryCleanupConfirmed) QuarantineCanvas(exception);
                    throw;
                }
                Exception? operationFailure = null;
                try
                {
                    geometry.Activate();
                    ProbeLiveCanvas(renderer);
                    // The new size is published before prepared is signalled, so the commit
                    // callback sees it.
                    using (_initLock.EnterScope()) { _width = width; _height = height; }
                    prepared.TrySetResult();
                    // Blocks the graphics owner until the caller decides. The caller's finally
                    // always answers false if true was never set, so this wait ends.
                    if (decision.Task.GetAwaiter().GetResult())
                    {
                        geometry.Commit();
                        MetricsExporter.SetRenderConfiguration(width, height, CanvasFps);
                    }
                }
                catch (Exception exception)
                {
                    operationFailure = exception;
                    // A failure after commit cannot be rolled back, so the canvas is quarantined.
                    if (geometry.IsCommitted) QuarantineCanvas(exception);
                    prepared.TrySetException(exception);
                }
                finally
                {
                    try
                    {
                        // Once a reconfiguration failure is recorded, both the rollback dispose
                        // and the size restore are skipped.
                        if (Volatile.Read(ref _canvasReconfigurationFailure) is null) geometry.Dispose();
                    }
                    catch (Exception exception)
                    {
                        QuarantineCanvas(exception);
                        operationFailure = operationFailure is null
                            ? exception : new AggregateException(
                                "Canvas geometry operation and native rollback failed.", operationFailure, exception);
                    }
                    // Example: a 1920x1080 canvas asked to become 1280x720 goes back to 1920x1080
                    // when the geometry was not committed.
                    if (!geometry.IsCommitted && Volatile.Read(ref _canvasReconfigurationFailure) is null)
                        using (_initLock.EnterScope()) { _width = originalSize.Item1; _height = originalSize.Item2; }
                }
                if (operationFailure is not null) ExceptionDispatchInfo.Capture(operationFailure).Throw();
            });
            // If the owner operation ends without signalling prepared, awaiting it surfaces its
            // exception; if it ended cleanly, an ordering error is raised instead.
            await Task.WhenAny(prepared.Task, ownerOperation);
            if (!prepared.Task.IsCompleted)
            {
                await ownerOperation;
                throw new InvalidOperationException("Canvas operation completed without preparing a geometry transaction.");
            }
            await prepared.Task;
            ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
            InvokeCanvasOperation(commit);
            decision.TrySetResult(true);
        }
        catch (Exception exception) { outcome = exception; }
        finally
        {
            // Has no effect after true was set; otherwise it releases the owner operation waiting
            // on decision.
            decision.TrySetResult(false);
            if (ownerOperation is not null)
            {
                try { await ownerOperation; }
                catch (Exception operationException)
                {
                    // The same exception seen through prepared and the owner operation is kept
                    // once, not merged with itself.
                    if (!ReferenceEquals(outcome, operationException))
                        outcome = outcome is null ? operationException
                            : new AggregateException("Canvas application and native completion failed.",
                                outcome, operationException);
                }
            }
            using (_videoSinkLock.EnterScope())
            {
                // A recorded reconfiguration failure keeps the flag set, so later initial-renderer
                // requests return false.
                _canvasReconfigurationActive = _canvasReconfigurationFailure is not null;
                _canvasReconfigurationCompletion = null;
                completion.TrySetResult();
            }
        }
        if (outcome is not null) ExceptionDispatchInfo.Capture(outcome).Throw();
    }

    /// <summary>
    /// Renders one frame and checks readback. A failure to begin the cycle quarantines and
    /// rethrows. The cleanup steps each run even if earlier ones throw, and any cleanup failure
    /// quarantines the canvas and is merged with the render failure.
    /// </summary>
    private void ProbeLiveCanvas(D3D11SceneGraphRenderer renderer)
    {
        SceneFrameCycleScope cycle;
        try { cycle = SceneFrameCycleScope.Begin(renderer); }
        catch (Exception exception)
        {
            QuarantineCanvas(exception);
            throw;
        }
        // Starts as default so the finally can dispose it whether or not BeginRenderRead ran.
        RecordingScene.RenderReadScope read = default;
        Exception? failure = null, cleanup = null;
        try
        {
            read = _scene.BeginRenderRead();
            renderer.RenderFrame();
            if (!renderer.ProbeCanvasReadback())
                throw new InvalidOperationException("Новая GPU-поверхность не прошла проверку чтения кадра.");
        }
        catch (Exception exception) { failure = exception; }
        finally
        {
            try { renderer.EndFrame(false); }
            catch (Exception exception) { cleanup = exception; }
            try { read.Dispose(); } catch (Exception exception) { cleanup = MergeTerminalFailure(cleanup, exception); }
            try { cycle.Dispose(); } catch (Exception exception) { cleanup = MergeTerminalFailure(cleanup, exception); }
        }
        if (cleanup is not null)
        {
            QuarantineCanvas(cleanup);
            failure = MergeTerminalFailure(failure, cleanup);
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Counts one external renderer user and pushes a registration onto the async-local chain;
    /// ReturnOutputPreparation undoes both.
    /// </summary>
    internal IDisposable RegisterOutputPreparation()
    {
        // Built with the current chain head as parent before the lock; if a check throws, the
        // registration is never published.
        var registration = new OutputPreparationRegistration(this, s_outputPreparation.Value);
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            _externalRendererAdmissions++;
        }
        s_outputPreparation.Value = registration;
        return registration;
    }

    /// <summary>
    /// True when an unreleased registration of this instance exists anywhere up the chain.
    /// </summary>
    private bool IsOutputPreparationOwnerContext()
    {
        for (var registration = s_outputPreparation.Value; registration is not null; registration = registration.Parent)
            if (Volatile.Read(ref registration.Released) == 0 && ReferenceEquals(registration.Owner, this)) return true;
        return false;
    }

    /// <summary>
    /// Each registration is counted down once, because Released flips only once. When the count
    /// reaches zero, the drain completion is taken and signalled outside the lock. A failure
    /// recorded in lockFailure is rethrown only after the count, chain and drain have been handled.
    /// </summary>
    private void ReturnOutputPreparation(OutputPreparationRegistration registration)
    {
        Exception? lockFailure = null; TaskCompletionSource? drained = null;
        EnterExternalRendererBookkeeping(ref lockFailure);
        try
        {
            if (registration.Released == 0)
            {
                // A count of zero or less with an unreleased registration is treated as broken
                // ownership.
                if (_externalRendererAdmissions <= 0)
                    throw new InvalidOperationException("Output preparation lifetime ownership is inconsistent.");
                Volatile.Write(ref registration.Released, 1);
                if (--_externalRendererAdmissions == 0)
                {
                    drained = _externalRendererDrain; _externalRendererDrain = null;
                }
            }
        }
        finally { _videoSinkLock.Exit(); }
        // The head is popped only when it is this registration. A nested one returned out of order
        // stays linked, but its Released flag hides it from owner checks.
        if (ReferenceEquals(s_outputPreparation.Value, registration)) s_outputPreparation.Value = registration.Parent;
        drained?.TrySetResult();
        if (lockFailure is not null) ExceptionDispatchInfo.Capture(lockFailure).Throw();
    }

    /// <summary>
    /// Allowed only with no factory, renderer, output preparation or initial-creation waiter. It
    /// writes the size, then runs the commit callback, and restores the prior size if that throws.
    /// Errors are thrown synchronously; the returned task is always already completed.
    /// </summary>
    internal Task ReconfigurePortableCanvasGeometryAsync(int width, int height, Action commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        // Example: 1280x720 passes, while 1281x720, 1280x0 or negative sizes are rejected.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Canvas dimensions must be positive and even.");
        ThrowIfCanvasCallbackOwnsTransaction(nameof(ReconfigurePortableCanvasGeometryAsync));
        TaskCompletionSource completion;
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            if (_factory is not null || _renderer is not null || _externalRendererAdmissions != 0 || _rendererInitializationAdmissions != 0)
                throw new InvalidOperationException("The portable Program owner must own the canvas geometry transaction.");
            _canvasReconfigurationActive = true;
            completion = _canvasReconfigurationCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var original = RenderSize;
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
            using (_initLock.EnterScope()) { _width = width; _height = height; }
            InvokeCanvasOperation(commit);
            return Task.CompletedTask;
        }
        catch
        {
            using (_initLock.EnterScope()) { _width = original.Item1; _height = original.Item2; }
            throw;
        }
        finally
        {
            using (_videoSinkLock.EnterScope())
            {
                // A recorded reconfiguration failure keeps the flag set, so later initial-renderer
                // requests return false.
                _canvasReconfigurationActive = _canvasReconfigurationFailure is not null;
                _canvasReconfigurationCompletion = null;
                completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// True when an active terminal execution scope of this instance exists anywhere up the
    /// async-local chain.
    /// </summary>
    private bool IsTerminalExecutionOwner()
    {
        for (var scope = s_terminalExecution.Value; scope is not null; scope = scope.Parent)
            if (Volatile.Read(ref scope.Active) != 0 && ReferenceEquals(scope.Owner, this)) return true;
        return false;
    }

    /// <summary>
    /// Rejects joining from terminal execution, from renderer disposal context, or from an active
    /// canvas callback of this instance, then applies the synchronous disposal check.
    /// </summary>
    private void ValidatePrimaryFactoryJoiningCaller()
    {
        if (IsTerminalExecutionOwner() || IsRendererDisposalOwnerContext())
            throw new InvalidOperationException("A primary factory cannot join the current graphics/terminal execution.");
        for (var scope = s_canvasCallback.Value; scope is not null; scope = scope.Parent)
            if (Volatile.Read(ref scope.Active) != 0 && ReferenceEquals(scope.Owner, this))
                throw new InvalidOperationException("A primary factory cannot join the current canvas callback.");
        ValidateSynchronousCanvasDisposal();
    }
}
