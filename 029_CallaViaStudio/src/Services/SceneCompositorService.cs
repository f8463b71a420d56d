/*
 * Manages the calibration camera GPU preview and the two-phase canvas (resolution) change of the
 * scene compositor. ReconfigureCanvasAsync hands back a receipt while ReconfigureCanvasCoreAsync
 * runs the transaction: it rejects re-entrant callers, closes output admission under
 * _videoSinkLock, stops the preview loop, takes _rendererOwnership, then runs the Windows idle
 * exchange or a portable detach, commit and attach sequence, or hands live Windows renderers to
 * ReconfigureLiveWindowsCanvasAsync. A failure that leaves native ownership uncertain is recorded
 * by QuarantineCanvas in _canvasReconfigurationFailure; after that,
 * ThrowIfCanvasReconfigurationActive rejects operations and ResumePreviewAfterCanvas does not
 * restart the preview. The shown lock order is _previewLifecycleLock, then _videoSinkLock, then
 * _calibrationPreviewLock.
 */
using System.Buffers;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Сервис композитора сцены.
/// </summary>
public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Canvas frame rate; here it is passed to MetricsExporter after a committed Windows canvas
    /// replacement.
    /// </summary>
    public const int CanvasFps = 60;

    private readonly ISceneRendererFactory _factory;
    /// <summary>
    /// Read without a lock to choose the reconfiguration path; ReplaceWindowsCanvasAsync captures
    /// it as the renderer to republish on rollback.
    /// </summary>
    private volatile ISceneRenderer? _renderer;
    private bool _initialized;
    private long _driverFrameCount;
    private long _completedFrameCount;
    private long _driverCpuReadbackEpoch;
    private bool _driverCpuReadbackDemandPresent;
    private long _driverLaggedCount;
    private readonly IElementAudioChains _elementAudio;
    private int _width;
    private int _height;
    private float _baseWidth;
    private float _baseHeight;
    private SceneGraphBridge? _bridge;
    private PresentationDocumentSession? _activeDocument;
    private bool _bridgeWasRequested;
    private int _bridgeWidth;
    private int _bridgeHeight;

    private CancellationTokenSource? _previewCts;
    private Task? _previewTask;
    private readonly Lazy<SceneGraphicsOwner> _graphicsOwner;
    private readonly bool _ownsGraphicsOwner;
    /// <summary>
    /// ResumePreviewAfterCanvas sets this when a renderer first appeared during a canvas change and
    /// _previewIntentWasSpecified is false.
    /// </summary>
    private bool _previewRequested;
    private bool _previewIntentWasSpecified;
    /// <summary>
    /// Set by SuspendPreviewForCanvasAsync and cleared by ResumePreviewAfterCanvas, which leaves it
    /// set while the canvas is quarantined.
    /// </summary>
    private bool _previewSuspendedForCanvas;
    internal const int PreviewPreparationBudgetMs = 10;
    private int _outputConsumerCount;
    private ExternalRendererRegistration? _externalRendererOwner;
    private int _externalRendererAdmissions;
    private int _rendererInitializationAdmissions;
    private TaskCompletionSource? _externalRendererDrain;
    [ThreadStatic] private static SceneCompositorService? s_rendererOwnershipScopeOwner;
    /// <summary>
    /// Per-thread marker; ReconfigureCanvasCoreAsync refuses to run when it refers to this
    /// instance.
    /// </summary>
    [ThreadStatic] private static SceneCompositorService? s_previewCompletionOwner;
    private int _previewTickFailures;
    private int _sinkEmitFailures;
    private int _nv12ConversionFailures;
    private double _instrRenderMs;
    private double _instrProjectionMs;
    private double _instrAdmissionMs;
    private double _instrConvertMs;
    private double _instrSinkMs;
    private double _instrEndFrameMs;
    private double _instrTickMaxMs;
    private int _instrFrames;
    /// <summary>
    /// A recorded driver failure blocks canvas changes and preview restarts, and rewords preview
    /// failures in SuspendPreviewForCanvasAsync.
    /// </summary>
    private Exception? _renderDriverFailure;
    private int _videoSinkVersion;
    private bool _driverWarmupComplete;
    private int _driverWarmupTicks;
    private System.Func<PresentationDocumentSession, string?>? _documentIdentitySource;
    private Project? _frameIdentityProject;
    private int _frameIdentityPublicationQueued;

    private int _animCtxFailures;

    private GpuDeviceLossDetectionService? _gpuDeviceLossDetection;
    private GpuRecoveryAdmission? _gpuRecoveryAdmission;

    private volatile bool _disposed;
    /// <summary>
    /// Nonzero once disposal begins; read with Volatile and checked apart from _disposed so
    /// admission closes before disposal finishes.
    /// </summary>
    private int _disposeStarted;
    private int _terminalRendererStops;
    private TaskCompletionSource? _terminalRendererStopsDrained;

    private int _renderThreadId;

    private readonly SceneAudioMixDriver _audioMixDriver;
    private TaskCompletionSource? _initialRendererAdmissionsDrained;
    private readonly D3D11SceneRendererFactory.TerminalOwner? _primaryFactoryOwner;
    /// <summary>
    /// While non-null, renderer initialization counts as a canvas transaction for both admission
    /// checks below.
    /// </summary>
    private TaskCompletionSource<bool>? _rendererInitializationCompletion;

    /// <summary>
    /// Holds at most one preview; written with Volatile.Write under _calibrationPreviewLock and
    /// read without a lock by DriveCalibrationPreview.
    /// </summary>
    private CalibrationCameraGpuPreview? _calibrationPreview;
    /// <summary>
    /// Once set, RegisterCalibrationPreview throws ObjectDisposedException.
    /// </summary>
    private bool _calibrationPreviewAdmissionClosed;
    /// <summary>
    /// Single slot filled by CompareExchange while the preview loop runs; a second waiting
    /// operation is rejected instead of queued.
    /// </summary>
    private CanvasOwnerOperation? _canvasOwnerOperation;
    /// <summary>
    /// Stays true after a quarantine (see QuarantineCanvas and the finally block of
    /// ReconfigureCanvasCoreAsync), so admission stays closed.
    /// </summary>
    private bool _canvasReconfigurationActive;
    /// <summary>
    /// First quarantine cause; QuarantineCanvas keeps it when a later failure arrives.
    /// </summary>
    private Exception? _canvasReconfigurationFailure;
    /// <summary>
    /// Non-null while a non-live canvas transaction runs; its presence rejects other operations and
    /// makes synchronous disposal on the UI thread throw.
    /// </summary>
    private TaskCompletionSource? _canvasReconfigurationCompletion;

    private SceneCompositorService.PreviewTextEdit? _previewTextEdit;

    private string? _framePreviewEditingElementId;
    private volatile Func<SceneItemRenderContext>? _animationContextProvider;

    /// <summary>
    /// Registers the single calibration preview and starts the preview loop that drives it; a loop
    /// start failure removes the registration again before rethrowing.
    /// </summary>
    internal CalibrationCameraGpuPreview RegisterCalibrationPreview(
        SharedCameraSource source,
        IDisposable sourceLease,
        int width,
        int height,
        Func<Task> detach)
    {
        // Held for the whole call, so registration and the loop start cannot interleave with other
        // preview lifecycle changes.
        using var lifecycle = _previewLifecycleLock.EnterScope();
        // Reconfiguration state is guarded by _videoSinkLock, so the canvas check takes that lock
        // on its own.
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
        }
        CalibrationCameraGpuPreview preview;
        using (_calibrationPreviewLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed || _calibrationPreviewAdmissionClosed, this);
            // A second registration fails even when the first preview is terminal but not yet
            // removed by DriveCalibrationPreview.
            if (_calibrationPreview is not null)
            {
                throw new InvalidOperationException("A calibration GPU preview is already registered.");
            }
            preview = new CalibrationCameraGpuPreview(source, sourceLease, width, height, detach);
            Volatile.Write(ref _calibrationPreview, preview);
        }
        try
        {
            StartPreviewLoop();
        }
        catch
        {
            // Clears the slot only if it still holds this preview, so a preview registered or
            // removed meanwhile is left alone.
            using var rollbackLock = _calibrationPreviewLock.EnterScope();
            if (ReferenceEquals(_calibrationPreview, preview))
            {
                Volatile.Write(ref _calibrationPreview, null);
            }
            throw;
        }
        return preview;
    }

    /// <summary>
    /// Ticks the registered preview each call and removes it once it is terminal and its Closed
    /// task ran to completion; a preview whose Closed task faulted or was canceled stays in the
    /// slot.
    /// </summary>
    private void DriveCalibrationPreview()
    {
        var preview = Volatile.Read(ref _calibrationPreview);
        if (preview is null)
        {
            return;
        }
        preview.Tick();
        if (preview.IsTerminal && preview.Closed.IsCompletedSuccessfully)
        {
            // Re-checks identity under the lock because the slot was read without one.
            using var calibrationLock = _calibrationPreviewLock.EnterScope();
            if (ReferenceEquals(_calibrationPreview, preview))
            {
                Volatile.Write(ref _calibrationPreview, null);
            }
        }
    }

    /// <summary>
    /// Closes admission first so no preview can register during shutdown, then detaches and drains
    /// the current one; a detach failure still lets the drain run, and both failures are combined
    /// by MergeTerminalFailure and rethrown with their original stack.
    /// </summary>
    private async Task CloseCalibrationPreviewForShutdownAsync()
    {
        Exception? failure = null;
        CalibrationCameraGpuPreview? preview;
        using (_calibrationPreviewLock.EnterScope())
        {
            _calibrationPreviewAdmissionClosed = true;
            preview = _calibrationPreview;
        }
        if (preview is not null)
        {
            try { await preview.DetachForShutdownAsync().ConfigureAwait(false); }
            catch (Exception detach) { failure = MergeTerminalFailure(failure, detach); }
            try { await preview.Closed.ConfigureAwait(false); } catch (Exception drain) { failure = MergeTerminalFailure(failure, drain); }
        }
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// A committed endpoint or D3D shutdown failure is quarantine for the preview lifetime.
    /// Preserving the handle must not preserve source admission or its attached decoder.
    /// </summary>
    private void RetainCalibrationPreviewOnDriverExit()
    {
        CalibrationCameraGpuPreview? preview;
        using (_calibrationPreviewLock.EnterScope())
        {
            // Only a disposed compositor closes admission on driver exit.
            if (_disposed)
            {
                _calibrationPreviewAdmissionClosed = true;
            }
            preview = _calibrationPreview;
        }
        // The handle stays in the slot; only a preview still short of terminal is moved to
        // quarantine.
        if (preview is not null && !preview.IsTerminal)
        {
            preview.Quarantine(new InvalidOperationException(
                "The graphics owner stopped before the calibration preview completed its detach and drain."));
        }
    }

    /// <summary>
    /// Runs an action with renderer ownership on the graphics owner; when the preview loop is
    /// running the action is parked in _canvasOwnerOperation for the loop to run, otherwise it is
    /// scheduled directly after a blocking wait on _rendererOwnership.
    /// </summary>
    private async Task RunCanvasOwnerOperationAsync(Action action)
    {
        var operation = new CanvasOwnerOperation(action);
        Task? scheduled = null;
        Task? epoch;
        using (_previewLifecycleLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeStarted) != 0, this);
            epoch = _previewTask;
            // A completed preview task counts as no loop, so the action is scheduled directly
            // instead of waiting on a loop that will never take it.
            if (epoch is not null && !epoch.IsCompleted)
            {
                if (Interlocked.CompareExchange(ref _canvasOwnerOperation, operation, null) is not null)
                {
                    throw new InvalidOperationException("A canvas operation is already waiting for the render boundary.");
                }
            }
            else
            {
                epoch = null;
                scheduled = _graphicsOwner.Value.ScheduleAsync(() =>
                {
                    _rendererOwnership.Wait();
                    EnterRendererOwnershipScope();
                    try { operation.Execute(); }
                    finally { ExitRendererOwnershipScopeAndRelease(); }
                });
            }
        }
        if (epoch is null)
        {
            await scheduled!;
        }
        else
        {
            // Returns when the action finishes or the loop exits, whichever comes first.
            await Task.WhenAny(operation.Completion, epoch).ConfigureAwait(false);
            // If the loop exited first, the action is withdrawn (only if the slot still holds it)
            // and failed with the loop's exception attached.
            if (!operation.Completion.IsCompleted && epoch.IsCompleted)
            {
                Interlocked.CompareExchange(ref _canvasOwnerOperation, null, operation);
                operation.FailBeforeExecution(new InvalidOperationException(
                    "The render driver exited before the canvas operation completed.", epoch.Exception));
            }
        }
        // Surfaces the action's own result or failure on both paths.
        await operation.Completion.ConfigureAwait(false);
    }

    internal string CanvasReconfigurationPhase
    {
        get
        {
            using (_videoSinkLock.EnterScope())
            {
                // The failure check comes first because a quarantined canvas also keeps the active
                // flag set; e.g. failure set and active true gives "cleanup_pending", active alone
                // gives "applying".
                return _canvasReconfigurationFailure is not null ? "cleanup_pending"
                    : _canvasReconfigurationActive ? "applying" : "idle";
            }
        }
    }

    internal bool CanvasReconfigurationCleanupConfirmed
    {
        get
        {
            using (_videoSinkLock.EnterScope())
            {
                // True only when no transaction is running or pending completion and no quarantine
                // is recorded.
                return !_canvasReconfigurationActive
                    && _canvasReconfigurationCompletion is null
                    && _canvasReconfigurationFailure is null;
            }
        }
    }

    /// <summary>
    /// Copies the outcome of the transaction into the receipt; every exception, cancellation
    /// included, is set with TrySetException, so the receipt faults rather than cancels.
    /// </summary>
    private static async Task CompleteCanvasReceiptAsync(Task operation, TaskCompletionSource receipt)
    {
        Exception? failure = null;
        try { await operation.ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        if (failure is null) { receipt.TrySetResult(); } else { receipt.TrySetException(failure); }
    }

    private void ThrowIfCanvasCallbackOwnsTransaction(string operation)
    {
        // Waiting from the graphics owner thread, other than the render thread, for a pending
        // canvas or initialization transaction would block the thread that transaction needs.
        if (Volatile.Read(ref _canvasReconfigurationCompletion) is not null || Volatile.Read(ref _rendererInitializationCompletion) is not null)
        {
            if (_graphicsOwner.IsValueCreated && _graphicsOwner.Value.IsOwnerThread
                && Volatile.Read(ref _renderThreadId) != Environment.CurrentManagedThreadId)
            {
                throw new InvalidOperationException($"{operation} cannot wait for the current graphics owner's canvas transaction.");
            }
        }
        // Walks the callback scope chain; only active scopes belonging to this instance reject, so
        // callbacks of other compositors do not.
        for (var scope = s_canvasCallback.Value; scope is not null; scope = scope.Parent)
        {
            if (ReferenceEquals(scope.Owner, this) && Volatile.Read(ref scope.Active) != 0)
            {
                throw new InvalidOperationException($"{operation} cannot wait for the current canvas callback's transaction.");
            }
        }
    }

    /// <summary>
    /// Marks code running inside this instance's canvas callback so nested transaction calls are
    /// rejected by ThrowIfCanvasCallbackOwnsTransaction.
    /// </summary>
    private async Task InvokeCanvasCallbackAsync(Func<Task> callback)
    {
        var prior = s_canvasCallback.Value;
        var scope = new CanvasCallbackScope(this, prior);
        s_canvasCallback.Value = scope;
        try { await callback(); }
        finally
        {
            // Clearing Active as well as restoring the prior value means a scope still reachable
            // as another scope's Parent no longer counts.
            Volatile.Write(ref scope.Active, 0);
            s_canvasCallback.Value = prior;
        }
    }

    /// <summary>
    /// Synchronous counterpart of InvokeCanvasCallbackAsync, used for the commit action.
    /// </summary>
    private void InvokeCanvasOperation(Action operation)
    {
        var prior = s_canvasCallback.Value;
        var scope = new CanvasCallbackScope(this, prior);
        s_canvasCallback.Value = scope;
        try { operation(); }
        finally
        {
            Volatile.Write(ref scope.Active, 0);
            s_canvasCallback.Value = prior;
        }
    }

    /// <summary>Rejects public operations that must not race a two-phase canvas commit.</summary>
    private void ThrowIfCanvasReconfigurationActive()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
        // Any pending GPU recovery admission closes the compositor to these operations.
        if (_gpuRecoveryAdmission is not null)
        {
            throw new InvalidOperationException("GPU recovery has closed compositor admission.");
        }
        // Checked before the active flag so the quarantine cause is reported as the inner
        // exception.
        var failure = _canvasReconfigurationFailure;
        if (failure is not null)
        {
            throw new InvalidOperationException("Canvas ownership is quarantined after an incomplete native retirement.", failure);
        }
        // A renderer initialization in flight is treated like a canvas transaction.
        if (_canvasReconfigurationActive || _canvasReconfigurationCompletion is not null
            || Volatile.Read(ref _rendererInitializationCompletion) is not null)
        {
            throw new InvalidOperationException("Изменяется разрешение. Дождитесь завершения переключения.");
        }
    }

    /// <summary>
    /// Synchronous wrappers may be called from the UI thread; blocking the UI here would
    /// deadlock any continuation that marshals back to the UI thread.
    /// </summary>
    private void ValidateSynchronousCanvasDisposal()
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(Dispose));
        // Held for the rest of the call, then _calibrationPreviewLock inside it, matching the
        // shown lock order.
        using var scope = _videoSinkLock.EnterScope();
        using (_calibrationPreviewLock.EnterScope())
        {
            // After disposal the calibration preview is no longer checked here.
            if (!_disposed)
            {
                var preview = _calibrationPreview;
                if (preview is not null && !preview.Closed.IsCompleted)
                {
                    throw new InvalidOperationException(
                        "Use DisposeAsync to detach and drain the calibration GPU preview before stopping its driver.");
                }
            }
        }
        // The null-conditional comparisons are false when no recovery admission or task exists, so
        // only incomplete work counts.
        var waitsForReceipt = _canvasReconfigurationCompletion is not null
            || _gpuRecoveryAdmission?.Quiescence?.Task.IsCompleted == false
            || _gpuRecoveryAdmission?.NativeOperation?.Task.IsCompleted == false;
        if (waitsForReceipt && Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Use DisposeAsync while a graphics transaction may be awaiting the UI thread.");
        }
    }

    /// <summary>
    /// Removes the lease once its drain succeeds; a failed drain is only logged, the lease stays in
    /// _drainingCanvasSinks and keeps blocking canvas changes.
    /// </summary>
    private async Task ObserveCanvasSinkDrainAsync(OutputSinkLease<IGpuOutputSink> lease)
    {
        try
        {
            await lease.DrainCompletion.ConfigureAwait(false);
            using (_videoSinkLock.EnterScope())
            {
                _drainingCanvasSinks.Remove(lease);
            }
        }
        catch (Exception error)
        {
            DiagnosticsLogger.Error(nameof(SceneCompositorService), error);
        }
    }

    /// <summary>
    /// Starts the transaction without awaiting it and returns a receipt whose continuations run
    /// asynchronously, so callers do not resume inside the transaction's finally block.
    /// </summary>
    internal Task ReconfigureCanvasAsync(int width, int height,
        Func<Task> detachPreview, Func<Task> attachPreview, Action commit, OutputColorPlan? targetColorPlan = null)
    {
        var receipt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = CompleteCanvasReceiptAsync(
            ReconfigureCanvasCoreAsync(width, height, detachPreview, attachPreview, commit, targetColorPlan),
            receipt);
        return receipt.Task;
    }

    private async Task ReconfigureCanvasCoreAsync(int width, int height,
        Func<Task> detachPreview, Func<Task> attachPreview, Action commit, OutputColorPlan? targetColorPlan = null)
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(ReconfigureCanvasAsync));
        ThrowIfCurrentThreadOwnsRenderer(nameof(ReconfigureCanvasAsync));
        // Reject awaiting our own transaction from the graphics owner before any gate/lease bookkeeping.
        if (s_previewCompletionOwner is not null && ReferenceEquals(s_previewCompletionOwner, this)
            || (_graphicsOwner.IsValueCreated && _graphicsOwner.Value.IsOwnerThread))
        {
            throw new InvalidOperationException("A graphics owner cannot await its own canvas transaction.");
        }
        ArgumentNullException.ThrowIfNull(detachPreview);
        ArgumentNullException.ThrowIfNull(attachPreview);
        ArgumentNullException.ThrowIfNull(commit);
        // Both sides must be positive and even; 1920x1080 passes, 1921x1080 or 0x1080 throws.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Canvas dimensions must be positive and even.");
        }
        // A live Windows renderer with no requested HDR10 change goes straight to
        // ReconfigureLiveWindowsCanvasAsync and skips the admission, suspension and ownership
        // steps below.
        if (_renderer is D3D11SceneGraphRenderer liveWindowsRenderer)
        {
            if (_factory is D3D11SceneRendererFactory factory)
            {
                if (targetColorPlan is null || targetColorPlan.Hdr10Output == factory.SceneHdr10Output)
                {
                    await ReconfigureLiveWindowsCanvasAsync(liveWindowsRenderer, width, height, commit);
                    return;
                }
            }
        }

        // These producers must close before the canvas changes.
        TaskCompletionSource completion;
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            // Leases whose drain succeeded are pruned first, so only sinks still draining or
            // failed count.
            _drainingCanvasSinks.RemoveWhere(static lease => lease.DrainCompletion.IsCompletedSuccessfully);
            if (_videoSinks.Count != 0
                || _sharedVideoSinks.Count != 0
                || _externalRendererAdmissions != 0
                || _rendererInitializationAdmissions != 0
                || _drainingCanvasSinks.Count != 0)
            {
                throw new InvalidOperationException("Остановите запись, трансляцию, NDI, виртуальные камеры и проекции перед сменой разрешения.");
            }
            // Setting the flag and the completion in the same lock as the checks closes admission
            // for any later caller.
            _canvasReconfigurationActive = true;
            completion = _canvasReconfigurationCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var ownsRenderer = false;
        var previewSuspended = false;
        // Captured before suspension so ResumePreviewAfterCanvas can request a preview when the
        // transaction produced the first renderer.
        var initialRendererAbsent = _renderer is null;
        Exception? outcome = null;
        try
        {
            // Set before the await so the finally block resumes the preview even if suspension
            // throws partway.
            previewSuspended = true;
            await SuspendPreviewForCanvasAsync();
            // Taken after the loop has stopped, so the loop is not holding ownership while the
            // transaction waits.
            await _rendererOwnership.WaitAsync();
            ownsRenderer = true;
            ObjectDisposedException.ThrowIf(_disposed, this);
            ThrowIfRenderDriverFailed();

            if (_factory is D3D11SceneRendererFactory windowsFactory)
            {
                // The HDR10 argument is the plan's Hdr10Output when a plan is given (possibly
                // null), and the factory's current setting when no plan is given.
                await ReplaceWindowsCanvasAsync(windowsFactory, width, height,
                    detachPreview, attachPreview, commit,
                    targetColorPlan?.Hdr10Output
                    ?? (targetColorPlan is null ? windowsFactory.SceneHdr10Output : null));
            }
            else
            {
                if (targetColorPlan?.IsHdr == true && !OperatingSystem.IsLinux())
                {
                    throw new NotSupportedException("HDR10 Program composition is not available on this renderer.");
                }

                // Only a null factory reaches the portable path; any other non-Windows factory is
                // rejected.
                if (_factory is not null)
                {
                    throw new NotSupportedException("The renderer factory does not support idle canvas replacement.");
                }
                // No native resource exists yet.
                await InvokeCanvasCallbackAsync(detachPreview);
                // If the commit fails the preview is reattached, and when that fails too both
                // errors are thrown together.
                try
                {
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
                    InvokeCanvasOperation(commit);
                }
                catch (Exception publishFailure)
                {
                    try { await InvokeCanvasCallbackAsync(attachPreview); }
                    catch (Exception restoreFailure)
                    {
                        throw new AggregateException("Portable canvas commit and preview resumption both failed.",
                            publishFailure, restoreFailure);
                    }
                    throw;
                }
                // No native transaction existed to roll back; keep the committed geometry and resume.
                await InvokeCanvasCallbackAsync(attachPreview);
            }
        }
        catch (Exception error)
        {
            outcome = error;
        }
        finally
        {
            // Ownership is released before the preview resumes, then the flags are cleared and the
            // completion signalled under the sink lock.
            if (ownsRenderer)
            {
                _rendererOwnership.Release();
            }
            if (previewSuspended)
            {
                try { ResumePreviewAfterCanvas(initialRendererAbsent); }
                catch (Exception error) { outcome = MergeTerminalFailure(outcome, error); }
            }
            using (_videoSinkLock.EnterScope())
            {
                // Stays true when a quarantine was recorded, keeping admission closed.
                _canvasReconfigurationActive = _canvasReconfigurationFailure is not null;
                _canvasReconfigurationCompletion = null;
                completion.TrySetResult();
            }
        }
        if (outcome is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcome).Throw();
        }
    }

    /// <summary>
    /// Cancels and awaits the running preview loop for a canvas change; an expected cancellation is
    /// swallowed, other failures are combined and rethrown.
    /// </summary>
    private async Task SuspendPreviewForCanvasAsync()
    {
        Exception? failure = null;
        CancellationToken requestToken = default;
        Task? preview;
        using (_previewLifecycleLock.EnterScope())
        {
            _previewSuspendedForCanvas = true;
            preview = _previewTask;
            if (preview is not null)
            {
                // The token is captured before cancelling so the filter below can match it even
                // after the source is disposed.
                requestToken = _previewCts!.Token;
                try { _previewCts.Cancel(); }
                catch (Exception error) { failure = MergeTerminalFailure(failure, error); }
            }
        }
        if (preview is not null)
        {
            try
            {
                await preview.ConfigureAwait(false);
            }
            catch (OperationCanceledException error)
                when (preview.IsCanceled
                    && requestToken.IsCancellationRequested
                    && error.CancellationToken == requestToken
                    && IsExpectedPreviewCancellation(error))
            {
            }
            catch (Exception error)
            {
                // When the render driver failed but the graphics owner worker did not, the error
                // is wrapped with a restart message.
                Exception normalized = _graphicsOwner.IsValueCreated
                    && _graphicsOwner.Value.WorkerFailure is null
                    && Volatile.Read(ref _renderDriverFailure) is not null
                    ? new InvalidOperationException(
                        "The render driver failed; restart Studio before changing the canvas.", error)
                    : error;
                failure = MergeTerminalFailure(failure, normalized);
            }
            finally
            {
                using var clear = _previewLifecycleLock.EnterScope();
                // The slot is cleared only if it still holds this completed task, so a loop
                // started meanwhile is kept.
                if (ReferenceEquals(_previewTask, preview) && preview.IsCompleted)
                {
                    _previewCts?.Dispose();
                    _previewCts = null;
                    _previewTask = null;
                }
            }
        }
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Restarts the preview loop after a canvas change when it is still requested and nothing has
    /// disposed the compositor or failed the driver.
    /// </summary>
    private void ResumePreviewAfterCanvas(bool initialRendererAbsent)
    {
        Exception? failure = null;
        using var lifecycle = _previewLifecycleLock.EnterScope();
        if (Volatile.Read(ref _canvasReconfigurationFailure) is not null)
        {
            // Retained native ownership forbids draw admission.
            return;
        }
        _previewSuspendedForCanvas = false;
        // A renderer that first appeared during the change turns the preview on unless a caller
        // set the preview intent explicitly.
        if (initialRendererAbsent && _renderer is not null && !_previewIntentWasSpecified)
        {
            _previewRequested = true;
        }
        if (_previewRequested && _previewTask is null && !_disposed && Volatile.Read(ref _disposeStarted) == 0
            && Volatile.Read(ref _renderDriverFailure) is null)
        {
            StartPreviewLoopCore();
        }
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Records the first failure as the quarantine cause and leaves the active flag set, which
    /// blocks later operations and preview restarts.
    /// </summary>
    private void QuarantineCanvas(Exception failure)
    {
        Exception? quarantineFailure = null;
        using (_videoSinkLock.EnterScope())
        {
            if (_canvasReconfigurationFailure is null)
            {
                Volatile.Write(ref _canvasReconfigurationFailure,
                    quarantineFailure is null ? failure : new AggregateException(
                        "Canvas native ownership and quarantine diagnostics failed.", failure, quarantineFailure));
            }
            _canvasReconfigurationActive = true;
        }
    }

    /// <summary>
    /// Replaces the idle Windows canvas: detaches the preview, builds a candidate renderer on the
    /// graphics owner, exchanges it in and publishes it at the new size, reattaches, then commits;
    /// on failure it restores the prior exchange and renderer where possible and quarantines when
    /// it cannot.
    /// </summary>
    private async Task ReplaceWindowsCanvasAsync(D3D11SceneRendererFactory factory,
        int width, int height, Func<Task> detachPreview, Func<Task> attachPreview,
        Action commit, Hdr10OutputSettings? hdr10Output)
    {
        object? failure = null;
        var oldRenderer = _renderer;
        var oldWidth = _width;
        var oldHeight = _height;
        D3D11SceneRendererFactory? candidateOwner = null;
        var exchanged = false;
        var committed = false;
        var previewDetached = false;
        D3D11SceneRendererFactory.IdleCanvasExchange? exchange = null;
        Exception? outcome = null;
        try
        {
            // Rollback restores the prior exchange when the commit did not happen.
            await InvokeCanvasCallbackAsync(detachPreview);
            previewDetached = true;
            ISceneRenderer? candidate = null;
            await _graphicsOwner.Value.ScheduleAsync(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                candidateOwner = new(hdr10Output);
                // Every candidate owner is added to the retired list, so it is disposed later
                // whether or not it ends up in use.
                _retiredCanvasOwners.Add(candidateOwner);
                candidate = PrepareCanvasCandidate(candidateOwner, width, height);
            });
            await _graphicsOwner.Value.ScheduleAsync(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                exchange = factory.ExchangeIdleCanvas(candidateOwner);
                exchanged = true;
                PublishCanvasRenderer(candidate, width, height);
            });
            await InvokeCanvasCallbackAsync(attachPreview);
            previewDetached = false;
            ObjectDisposedException.ThrowIf(_disposed, this);
            InvokeCanvasOperation(commit);
            committed = true;
            MetricsExporter.SetRenderConfiguration(width, height, CanvasFps);
        }
        catch (Exception error)
        {
            failure = error;
        }

        if (failure is Exception exception)
        {
            outcome = exception;
            // Quarantines when detach itself failed and no candidate was built.
            if (!previewDetached && candidateOwner is null)
            {
                QuarantineCanvas(exception);
            }
            // The exchange happened but the commit did not: the preview is detached again, the old
            // exchange restored and the old renderer republished at its old size, e.g. back to
            // 1280x720 from 1920x1080.
            if (exchanged && !committed)
            {
                try
                {
                    await InvokeCanvasCallbackAsync(detachPreview);
                    previewDetached = true;
                    await _graphicsOwner.Value.ScheduleAsync(() =>
                    {
                        exchange!.Restore();
                        exchanged = false;
                        PublishCanvasRenderer(oldRenderer, oldWidth, oldHeight);
                    });
                }
                catch (Exception restoreFailure)
                {
                    outcome = MergeTerminalFailure(outcome, restoreFailure);
                    QuarantineCanvas(restoreFailure);
                }
            }
            // An unused candidate is disposed unless the canvas is quarantined.
            if (candidateOwner is not null && !exchanged
                && Volatile.Read(ref _canvasReconfigurationFailure) is null)
            {
                try { await DisposeRetiredCanvasAsync(candidateOwner); }
                catch (Exception disposeFailure) { outcome = MergeTerminalFailure(outcome, disposeFailure); }
            }
            // The old renderer gets its preview back when the preview is still detached and no
            // quarantine is recorded.
            if (previewDetached && !committed && oldRenderer is not null
                && Volatile.Read(ref _canvasReconfigurationFailure) is null)
            {
                try { await InvokeCanvasCallbackAsync(attachPreview); }
                catch (Exception restoreFailure)
                {
                    outcome = MergeTerminalFailure(outcome, restoreFailure);
                    QuarantineCanvas(restoreFailure);
                }
            }
        }
        // After a commit, every owner in the retired list is disposed, with failures combined into
        // the outcome.
        if (committed)
        {
            foreach (var ownedFactory in _retiredCanvasOwners.ToArray())
            {
                try { await DisposeRetiredCanvasAsync(ownedFactory); }
                catch (Exception disposeFailure) { outcome = MergeTerminalFailure(outcome, disposeFailure); }
            }
        }
        if (outcome is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcome).Throw();
        }
        // Logged only when the change succeeded.
        DiagnosticsLogger.Log(nameof(SceneCompositorService),
            $"Canvas reconfigured: {oldWidth}x{oldHeight} -> {width}x{height}; physical GPU preserved.");
    }

}
