/*
 * Manages the end of the compositor's lifetime: exclusive external-renderer ownership, terminal
 * renderer stops, GPU-recovery admission and quiescence, frame-identity publication and
 * asynchronous disposal. The external-renderer and terminal-stop counters change only under
 * _videoSinkLock. Each has a lazily created TaskCompletionSource that waiters receive while the
 * count is nonzero and that is completed when the count returns to zero. GPU recovery first closes
 * admission by snapshotting those drains and every sink's DrainCompletion. A detached task then
 * waits for them, closes the calibration preview and cancels the preview loop, and
 * TrySealGpuRecoveryAdmission seals only once nothing is left running. Disposal merges every
 * step's failure into one rethrown exception.
 */
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Commands;

using System.Collections.Concurrent;
using System.Collections.Immutable;

using System.Linq.Expressions;

using Avalonia.Threading;
using SkiaSharp;
using CallaVia.Studio.Ai;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Effects.Maxine;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Model3D;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace CallaVia.Studio.Services;

public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Teardown runs in a fixed order and continues past each failing step, folding exceptions
    /// through MergeTerminalFailure so the caller sees all of them. The graphics owner is released
    /// last; if it fails after earlier steps also failed, both failures are wrapped in one
    /// AggregateException.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        UnwireFrameIdentitySource();
        Exception? teardownFailure = null;
        // Setting _disposed before the sinks are detached makes the ThrowIf(_disposed ...) checks
        // in admission paths reject new registrations while teardown is still running.
        _disposed = true;
        Interlocked.Exchange(ref _previewTextEdit, null);

        // Live and retiring sinks are snapshotted under the lock so the awaits below run without
        // holding it; bumping _videoSinkVersion marks any earlier view of the sink set as stale.
        OutputSinkLease<IGpuOutputSink>[] leases;
        Task[] retiredSinkDrains;
        using (_videoSinkLock.EnterScope())
        {
            leases = _videoSinks.ToArray();
            retiredSinkDrains = new Task[_drainingCanvasSinks.Count];
            int retiredIndex = 0;
            foreach (OutputSinkLease<IGpuOutputSink> lease in _drainingCanvasSinks)
                retiredSinkDrains[retiredIndex++] = lease.DrainCompletion;
            _videoSinks.Clear();
            _videoSinkVersion++;
        }

        // Every lease stops accepting before the preview loop is halted, so no new frames are
        // queued into sinks that are about to be drained.
        for (int i = 0; i < leases.Length; i++)
        {
            try
            {
                leases[i].StopAccepting();
            }
            catch (Exception failure)
            {
                teardownFailure = MergeTerminalFailure(teardownFailure, failure);
            }
        }

        try
        {
            StopPreviewLoop();
        }
        catch (Exception failure)
        {
            // StopPreviewLoop failed, so the preview task may still be running. The loop blocks
            // synchronously until that task completes; a thread interrupt is recorded and the wait
            // resumes, so later steps never overlap a live loop.
            teardownFailure = MergeTerminalFailure(teardownFailure, failure);
            Task? epoch;
            using (_previewLifecycleLock.EnterScope()) epoch = _previewTask;
            while (epoch is not null && !epoch.IsCompleted)
            {
                try
                {
                    epoch.GetAwaiter().GetResult();
                }
                catch (ThreadInterruptedException interrupted)
                {
                    teardownFailure = MergeTerminalFailure(teardownFailure, interrupted);
                }
                catch (Exception epochFailure)
                {
                    teardownFailure = MergeTerminalFailure(teardownFailure, epochFailure);
                }
            }
        }

        // Leases are awaited one at a time so each drain failure is recorded separately; retired
        // canvas sinks are then awaited together.
        for (int i = 0; i < leases.Length; i++)
        {
            try { await leases[i].DrainCompletion.ConfigureAwait(false); }
            catch (Exception failure) { teardownFailure = MergeTerminalFailure(teardownFailure, failure); }
        }
        try { await Task.WhenAll(retiredSinkDrains).ConfigureAwait(false); }
        catch (Exception failure) { teardownFailure = MergeTerminalFailure(teardownFailure, failure); }

        try
        {
            // The audio driver, bridge and retired-resource steps swallow their own exceptions so
            // none of them can skip the others; only RetainCalibrationPreviewOnDriverExit can
            // reach the outer catch.
            RetainCalibrationPreviewOnDriverExit();
            try { _audioMixDriver.Dispose(); } catch (Exception) { }
            try { DisposeBridge(); } catch (Exception) { }
            try { _scene.FlushRetiredRenderResources(); } catch (Exception) { }
            _activeDocument = null;
        }
        catch (Exception failure)
        {
            teardownFailure = MergeTerminalFailure(teardownFailure, failure);
        }

        // Iterating a copy keeps the loop independent of any change to _retiredCanvasOwners while
        // each disposal is awaited.
        D3D11SceneRendererFactory[] owners = _retiredCanvasOwners.ToArray();
        for (int i = 0; i < owners.Length; i++)
        {
            D3D11SceneRendererFactory owner = owners[i];
            try { await DisposeRetiredCanvasAsync(owner).ConfigureAwait(false); }
            catch (Exception failure) { teardownFailure = MergeTerminalFailure(teardownFailure, failure); }
        }
        try { await RetirePrimaryFactoryAsync().ConfigureAwait(false); }
        catch (Exception failure) { teardownFailure = MergeTerminalFailure(teardownFailure, failure); }

        // Release the owner's own native resources last.
        try
        {
            // Only an owner this compositor owns and whose lazy value was actually created is
            // disposed; otherwise nothing is touched.
            if (_ownsGraphicsOwner && _graphicsOwner.IsValueCreated)
                await _graphicsOwner.Value.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception failure) when (teardownFailure is not null)
        {
            // This filter matches only when earlier steps failed too; if the owner's disposal is
            // the only failure, its exception propagates unchanged.
            throw new AggregateException("Scene teardown and graphics owner retirement failed.",
                teardownFailure, failure);
        }
        // ExceptionDispatchInfo rethrows the merged failure with its original stack trace.
        if (teardownFailure is not null)
            ExceptionDispatchInfo.Capture(teardownFailure).Throw();
    }

    /// <summary>
    /// Disposal waits for renderer executions, canvas callbacks and terminal owners to finish, so
    /// awaiting it from inside any of them would wait on itself; those contexts are rejected up
    /// front.
    /// </summary>
    internal void ValidateAsyncDisposalCaller()
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(DisposeAsync));
        if (IsRendererDisposalOwnerContext() || IsTerminalExecutionOwner())
            throw new InvalidOperationException(
                "DisposeAsync cannot await the current renderer execution's retirement.");
    }

    // Register a pipeline before awaiting its drain. Renderer-factory replacement,
    // device creation, and application disposal cannot complete until the shared
    // handle has either returned or finished its blocking teardown.
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The successful return transfers exclusive ownership to the caller.")]
    public ExternalRendererRegistration RegisterOutputPipeline()
    {
        // Admission has phases: count it under the lock, block for the single-renderer ownership
        // outside the lock, publish the owner under the lock, then run an empty execution. A
        // failure in any phase is compensated.
        ThrowIfCurrentThreadOwnsRenderer(nameof(RegisterOutputPipeline));
        if (IsRendererExecutionOwnerContext())
            throw new InvalidOperationException("The current execution already owns this renderer.");

        var registration = new ExternalRendererRegistration(this);
        bool clearOccupancy;
        bool publishedDuringCleanup;
        using (_videoSinkLock.EnterScope())
        {
            ThrowIfCanvasReconfigurationActive();
            ThrowIfRenderDriverFailed();
            // Both counters rise before the ownership wait, so drains snapshotted meanwhile by
            // disposal or GPU recovery already include this registration.
            _externalRendererAdmissions++;
            Interlocked.Increment(ref _outputConsumerCount);
        }

        // The flags tell compensation how far admission got: without ownership the registration is
        // pending and nothing is released; with ownership but no publication it is unpublished.
        // Both cases require State 0.
        clearOccupancy = false;
        publishedDuringCleanup = false;
        try
        {
            // Blocks until the previous external owner gives the ownership handle back.
            _rendererOwnership.Wait();
            clearOccupancy = true;
            using (_videoSinkLock.EnterScope())
            {
                _externalRendererOwner = registration;
                // Volatile assignment also makes this single owner visible to disposal's
                // lock-free scan immediately after the lock contributes its happens-before edge.
                Volatile.Write(ref registration.State, 1);
                publishedDuringCleanup = true;
                // Checked again after publishing because disposal may have started while this
                // thread waited for ownership.
                ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(in _disposeStarted) != 0, this);
                ThrowIfRenderDriverFailed();
            }

            // An exception from this execution or from the disposal check below also reaches the
            // compensation path, which returns the ownership taken above.
            ExternalRendererRegistration.Execute(registration, static () => { }, false);
            using (_videoSinkLock.EnterScope())
                ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(in _disposeStarted) != 0, this);
            return registration;
        }
        catch (Exception failure)
        {
            // Example: if Wait throws, clearOccupancy is false, so pending is true and ownership
            // is not released. If the first disposed check throws, publishedDuringCleanup is
            // already true, so the registration returns as a normal published owner in State 1.
            try { ReturnExternalRenderer(registration, pending: !clearOccupancy, unpublished: clearOccupancy && !publishedDuringCleanup); }
            catch (Exception cleanupFailure) { throw new AggregateException(
                "External renderer admission and compensation failed.", failure, cleanupFailure); }
            // When compensation succeeds, the original admission failure is rethrown untouched.
            throw;
        }
    }

    internal ExternalRendererExecution EnterExternalRendererExecution(
        ExternalRendererRegistration registration)
    {
        using (_videoSinkLock.EnterScope())
        {
            // The registration must come from this compositor, still be active and be the
            // currently published owner, all checked together under the lock.
            if (!ReferenceEquals(registration.Owner, this) || !registration.IsActive ||
                !ReferenceEquals(_externalRendererOwner, registration))
                throw new InvalidOperationException("The external renderer registration is not the active owner.");
        }

        var execution = new ExternalRendererExecution(registration);
        try
        {
            return execution;
        }
        catch (Exception failure)
        {
            try { execution.Dispose(); }
            catch (Exception cleanupFailure) { throw new AggregateException(failure, cleanupFailure); }
            throw;
        }
    }

    internal void ReturnExternalRenderer(ExternalRendererRegistration registration)
        => ReturnExternalRenderer(registration, pending: false, unpublished: false);

    /// <summary>
    /// State moves from 0 (created or pending) or 1 (published owner) to 2 (retiring) and then 3
    /// (returned); a return in state 2 or 3 is ignored. The first locked section validates and
    /// marks retiring, ownership is released outside the lock, and the second section clears the
    /// owner and counters.
    /// </summary>
    private void ReturnExternalRenderer(
        ExternalRendererRegistration registration, bool pending, bool unpublished)
    {
        Exception? failure = null;
        TaskCompletionSource? drained = null;
        // The lock is acquired by EnterExternalRendererBookkeeping and released in the finally;
        // any interrupt seen while acquiring is kept in failure and rethrown only after both
        // sections finish.
        EnterExternalRendererBookkeeping(ref failure);
        try
        {
            if (!ReferenceEquals(registration.Owner, this))
                throw new InvalidOperationException("The registration belongs to another compositor.");
            var state = registration.State;
            if (state is 2 or 3)
                return;
            // Every slot reset below must have started exactly once, including the
            // pending or unpublished compensation entered before the registration was
            // completed or accepted by the single active-renderer owner.
            if (_externalRendererAdmissions <= 0 ||
                Volatile.Read(in _outputConsumerCount) <= 0 ||
                (pending || unpublished ? registration.State != 0
                    : registration.State != 1 ||
                      !ReferenceEquals(_externalRendererOwner, registration)))
                throw new InvalidOperationException("External renderer ownership is inconsistent; retirement remains fenced.");
            // Writing state 2 inside the first section means a concurrent second return sees 2 and
            // exits instead of validating again.
            Volatile.Write(ref registration.State, 2);
        }
        finally
        {
            _videoSinkLock.Exit();
        }

        // From this point the registration owns reusable state and cannot return to
        // Created. Cancellation may propagate; resumption preserves the same teardown
        // order and releases each owner only once. A pending registration never owned
        // the single-renderer handle.
        if (!pending) _rendererOwnership.Release();
        // Ownership is already released here, so the remaining bookkeeping is completed even when
        // an interrupt was recorded.
        EnterExternalRendererBookkeeping(ref failure);
        try
        {
            if (ReferenceEquals(_externalRendererOwner, registration))
                _externalRendererOwner = null;
            Volatile.Write(ref registration.State, 3);
            Interlocked.Decrement(ref _outputConsumerCount);
            // Example: with two admissions, the first return leaves the count at 1 and the drain
            // untouched; the second brings it to 0 and takes the drain source, so waiters from
            // SnapshotExternalRendererDrainLocked complete.
            if (--_externalRendererAdmissions == 0)
            {
                drained = _externalRendererDrain;
                _externalRendererDrain = null;
            }
        }
        finally
        {
            _videoSinkLock.Exit();
        }
        // The drain completes outside the lock; because it was created with
        // RunContinuationsAsynchronously, waiters do not resume on this thread.
        drained?.TrySetResult();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Enter is retried until it succeeds. A ThreadInterruptedException is merged into failure
    /// instead of escaping, so the counters still get updated and the caller rethrows afterwards.
    /// </summary>
    private void EnterExternalRendererBookkeeping(ref Exception? failure)
    {
        while (true)
        {
            try { _videoSinkLock.Enter(); return; }
            catch (ThreadInterruptedException interrupted)
            {
                // Resume volatile registration teardown and count decrement under the
                // published lock; retain the cancellation for the caller instead of
                // leaking a retiring owner with wedged admission bookkeeping.
                failure = MergeTerminalFailure(failure, interrupted);
            }
        }
    }

    // Caller must hold the sink/state lock.
    private Task SnapshotExternalRendererDrainLocked()
        => _externalRendererAdmissions == 0
            ? Task.CompletedTask
            : (_externalRendererDrain ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    /// <summary>
    /// Walks the async-local chain of nested executions, so an inactive inner execution does not
    /// hide an active outer one for this compositor.
    /// </summary>
    private bool IsExternalRendererExecutionOwner()
    {
        for (ExternalRendererExecution? execution = ExternalRendererExecution.Current.Value;
            execution is not null; execution = execution.Parent)
        {
            if (Volatile.Read(in execution.Active) != 0 && execution.Registration.IsActive &&
                ReferenceEquals(execution.Registration.Owner, this))
                return true;
        }
        return false;
    }

    private bool IsRendererDisposalOwnerContext()
        => IsOutputPreparationOwnerContext() || IsRendererExecutionOwnerContext();

    /// <summary>
    /// True when the current thread or logical flow is any renderer owner: an external execution,
    /// terminal stop, GPU recovery, the render thread, either static ownership scope, the graphics
    /// owner's thread or a descendant of it, or a holder of the shared 3D admission. Callers use it
    /// to refuse waits on themselves.
    /// </summary>
    private bool IsRendererExecutionOwnerContext()
    {
        if (IsExternalRendererExecutionOwner() || IsTerminalRendererStopExecutionOwner() ||
            IsGpuRecoveryExecutionOwner() ||
            Volatile.Read(in _renderThreadId) == Environment.CurrentManagedThreadId ||
            ReferenceEquals(s_rendererOwnershipScopeOwner, this) ||
            ReferenceEquals(s_previewCompletionOwner, this) ||
            (_graphicsOwner.IsValueCreated && (_graphicsOwner.Value.IsOwnerThread ||
                _graphicsOwner.Value.IsLogicalExecutionDescendant)) ||
            NativeModel3DGraphicsAdmission.Shared.IsEnteredByCurrentThread)
            return true;
        return false;
    }

    /// <summary>
    /// Supplies the exact project-identity snapshot published beside completed
    /// frames. Replacing the delegate synchronously retires the previous owner's
    /// project subscription before the new document source is used.
    /// </summary>
    public void WireDocumentIdentitySource(Func<PresentationDocumentSession, string> source)
    {
        // The FrameSourceInvalidated handler is attached only when no source was wired yet, so
        // replacing the delegate never attaches it twice.
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_documentIdentitySource is null)
            _scene.FrameSourceInvalidated += ScheduleFrameIdentityPublication;
        _documentIdentitySource = source;
        RefreshFrameIdentityDocumentSubscription();
    }

    private void RefreshFrameIdentityDocumentSubscription()
    {
        if (_documentIdentitySource is null) return;
        // The previous project is detached before the current one is attached, so only one project
        // drives invalidation; invalidating afterwards forces a new publication for the new
        // document.
        if (_frameIdentityProject is not null)
            _frameIdentityProject.ContentVersionChanged -= OnFrameIdentityContentChanged;

        _frameIdentityProject = _activeDocument?.Project;
        if (_frameIdentityProject is not null)
            _frameIdentityProject.ContentVersionChanged += OnFrameIdentityContentChanged;
        _scene.InvalidateFrameSourceIdentity();
    }

    private void OnFrameIdentityContentChanged(object? sender, EventArgs args)
        => _scene.InvalidateFrameSourceIdentity();

    private void ScheduleFrameIdentityPublication()
    {
        // The queued flag coalesces bursts: only the caller that flips it from 0 to 1 posts a
        // publication, and others return until PublishFrameIdentity clears it.
        if (_disposed || Interlocked.Exchange(ref _frameIdentityPublicationQueued, 1) != 0) return;
        Dispatcher.UIThread.Post(
            PublishFrameIdentity,
            DispatcherPriority.Background);
    }

    // Build the aggregate invalidation key on the UI thread, then atomically bind
    // it to the exact scene-renderer epoch observed beforehand.
    private void PublishFrameIdentity()
    {
        // The flag is cleared before any state is read, so an invalidation that arrives during
        // this publication queues another pass instead of being lost.
        Interlocked.Exchange(ref _frameIdentityPublicationQueued, 0);
        if (_disposed) return;

        Func<PresentationDocumentSession, string>? source = _documentIdentitySource;
        PresentationDocumentSession? document = _activeDocument;
        // Nothing is published when no source is wired, the bridge cannot attest committed inputs,
        // or the document is closing, closed or has no current scene.
        if (source is null || _bridge is null || !_bridge.CanAttestCommittedInputs ||
            document is null || document.IsClosing || document.StorageContext.IsClosed ||
            document.Project.CurrentScene is not { } scene)
            return;

        // The epoch is read before the identity is built, so a scene that advances in the meantime
        // makes TryPublishFrameSourceIdentity reject this stale identity.
        long epoch = _scene.FrameSourceEpoch;
        var identity = new SceneFrameSourceIdentity(
            source(document),
            document.Project.ContentVersion,
            scene.Metadata.Id,
            scene.AnimationStore,
            scene.AnimationStore.Schedule.PlaybackState?.Generation ?? 0,
            _scene.TransitionFromSlideId,
            _scene.ActiveTransition,
            _bridge.GetCommittedAnimationSchedule(scene.AnimationStore));

        // Only an idle scene can fail; preserve one newest pending publication and retry.
        if (!_scene.TryPublishFrameSourceIdentity(epoch, identity)) ScheduleFrameIdentityPublication();
    }

    /// <summary>
    /// Undoes WireDocumentIdentitySource; disposal calls it first so no publication is scheduled
    /// while teardown runs.
    /// </summary>
    private void UnwireFrameIdentitySource()
    {
        _scene.FrameSourceInvalidated -= ScheduleFrameIdentityPublication;
        if (_frameIdentityProject is not null)
            _frameIdentityProject.ContentVersionChanged -= OnFrameIdentityContentChanged;
        _frameIdentityProject = null;
        _documentIdentitySource = null;
        _scene.InvalidateFrameSourceIdentity();
    }

    // Wired once after App.Services exists. Keeping this explicit makes it
    // impossible for any later scene/explorer update to replace the detector.
    internal void BindGpuDeviceLossDetection(GpuDeviceLossDetectionService detection)
    {
        ArgumentNullException.ThrowIfNull(detection);
        // CompareExchange against null makes binding one-shot even under races: a second caller
        // finds the existing detector and throws.
        if (Interlocked.CompareExchange(ref _gpuDeviceLossDetection, detection, null) is not null)
            throw new InvalidOperationException("GPU-loss detection is already bound.");
    }

    // Capture the native pair owned by this operation before final GPU observation;
    // a racing replacement then adopts only its own retained identity or no device.
    private GpuDeviceSnapshot? CaptureGpuOperationDevice()
    {
        // Example: if the bound snapshot recorded device pointer A and context pointer B and the
        // current device still exposes A and B, the snapshot is returned; if either pointer
        // differs or is missing, null is returned and the failure report below is dropped.
        GpuDeviceSnapshot? bound = Volatile.Read(ref _gpuDeviceLossDetection)?.BoundSnapshot;
        D3D11CompositorDevice? device = D3D11Device;
        return bound is not null && device?.RawDevice?.NativePointer == bound.DevicePointer &&
                device.Context?.NativePointer == bound.ContextPointer ? bound : null;
    }

    private void ReportGpuOperationFailure(GpuDeviceSnapshot? operationDevice, Exception exception)
    {
        // Failures are forwarded only with a matched device snapshot and are tagged as playback
        // faults.
        if (operationDevice is not null)
            Volatile.Read(ref _gpuDeviceLossDetection)?.ReportExceptionFailure(
                operationDevice, GpuFaultOperation.Playback, exception);
    }

    private bool IsGpuRecoveryExecutionOwner()
    {
        for (TerminalExecutionScope? scope = s_gpuRecoveryExecution.Value; scope is not null;
            scope = scope.Parent)
        {
            // Same chain walk as the external execution check, matching active recovery scopes
            // owned by this compositor.
            if (Volatile.Read(in scope.Active) != 0 && ReferenceEquals(scope.Owner, this)) return true;
        }
        return false;
    }

    private bool IsTerminalRendererStopExecutionOwner()
    {
        for (TerminalRendererStopExecution? scope = s_terminalRendererStopExecution.Value; scope is not null;
            scope = scope.Parent)
        {
            // Same chain walk for active terminal stop scopes owned by this compositor.
            if (Volatile.Read(in scope.Active) != 0 && ReferenceEquals(scope.Owner, this)) return true;
        }
        return false;
    }

    private bool TryAdmitTerminalRendererStop(OutputSinkLease<IGpuOutputSink> lease)
    {
        // Only sinks that support terminal NV12 readback take part, and a lease whose callback
        // admission is closed returns false. A caller inside an external execution, a disposing
        // compositor, an unregistered lease or a sealed recovery throws instead.
        if (!lease.Sink.SupportsTerminalNv12Readback) return false;
        using (_videoSinkLock.EnterScope())
        {
            if (!lease.IsCallbackAdmissionOpen) return false;
            if (IsExternalRendererExecutionOwner())
                throw new InvalidOperationException(
                    "An external renderer execution cannot wait for its own terminal renderer stop.");
            ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(in _disposeStarted) != 0, this);
            if (!_videoSinks.Contains(lease) || _gpuRecoveryAdmission?.Sealed == true)
                throw new InvalidOperationException(
                    "A terminal renderer stop requires this compositor's live registration.");
            // The drain source is created on first use and cleared by the last
            // ReturnTerminalRendererStop.
            _terminalRendererStopsDrained ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            _terminalRendererStops++;
            return true;
        }
    }

    private void ReturnTerminalRendererStop()
    {
        Exception? failure = null;
        TaskCompletionSource? drained = null;
        EnterExternalRendererBookkeeping(ref failure);
        try
        {
            // Mirrors ReturnExternalRenderer's counting: the stop that brings the count to zero
            // takes and completes the drain source.
            if (_terminalRendererStops <= 0)
                throw new InvalidOperationException(
                    "Terminal renderer stop ownership is inconsistent.");
            if (--_terminalRendererStops == 0)
            {
                drained = _terminalRendererStopsDrained;
                _terminalRendererStopsDrained = null;
            }
        }
        finally
        {
            _videoSinkLock.Exit();
        }
        drained?.TrySetResult();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private async Task WaitForTerminalRendererStopsAsync()
    {
        Exception? failure = null;
        // Loops because a new stop may be admitted after a drain completes; it exits only after
        // seeing the count at zero under the lock.
        while (true)
        {
            EnterExternalRendererBookkeeping(ref failure);
            Task? drained;
            try
            {
                drained = _terminalRendererStops == 0 ? null : _terminalRendererStopsDrained!.Task;
            }
            finally
            {
                _videoSinkLock.Exit();
            }
            if (drained is null) break;
            await drained.ConfigureAwait(false);
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Seal the producer side before device loss can be reported. The terminal
    // device never toggles these flags around a still-running render loop.
    internal GpuRecoveryAdmission CloseGpuRecoveryAdmission()
    {
        // Locks are taken in the order preview lifecycle then sink, the same order as
        // TrySealGpuRecoveryAdmission. A second call returns the existing admission rather than
        // snapshotting again.
        using (_previewLifecycleLock.EnterScope())
        using (_videoSinkLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(in _disposeStarted) != 0, this);
            if (_gpuRecoveryAdmission is { } existing)
                return existing;

            // The external drain is Task.CompletedTask when no renderer is admitted, so the list
            // is never empty.
            var drains = new List<Task> { SnapshotExternalRendererDrainLocked() };
            if (_canvasReconfigurationCompletion is { } reconfiguration)
                drains.Add(reconfiguration.Task);
            if (Volatile.Read(in _rendererInitializationCompletion) is { } initialization)
                drains.Add(initialization.Task);
            // The initial-admissions drain source is created only when admissions are outstanding.
            if (_rendererInitializationAdmissions != 0)
                drains.Add((_initialRendererAdmissionsDrained ??= new(
                    TaskCreationOptions.RunContinuationsAsynchronously)).Task);
            foreach (OutputSinkLease<IGpuOutputSink> lease in _videoSinks)
                drains.Add(lease.DrainCompletion);
            foreach (OutputSinkLease<IGpuOutputSink> retired in _drainingCanvasSinks)
                drains.Add(retired.DrainCompletion);

            var admission = new GpuRecoveryAdmission(this, Task.WhenAll(drains));
            // The calibration preview is read under its own lock, nested inside the other two.
            using (_calibrationPreviewLock.EnterScope()) admission.CalibrationPreview = _calibrationPreview;
            // Once published, a sealed admission makes TryAdmitTerminalRendererStop refuse new
            // stops.
            Volatile.Write(ref _gpuRecoveryAdmission, admission);
            return admission;
        }
    }

    // Await only admissions sealed by the current worker epoch. Each external
    // lease supplies this signal after its frame and failure callbacks return.
    internal Task WaitForGpuRecoveryQuiescenceAsync(GpuRecoveryAdmission admission, CancellationToken cancellationToken)
    {
        // Only the first caller for an admission creates Quiescence and starts the completion;
        // later callers share that task. Cancellation abandons only this caller's wait, not the
        // background work.
        ThrowIfCanvasCallbackOwnsTransaction(nameof(WaitForGpuRecoveryQuiescenceAsync));
        if (IsRendererDisposalOwnerContext())
            throw new InvalidOperationException("A renderer owner cannot await its own GPU quiescence.");
        TaskCompletionSource receipt;
        bool scheduleCompletion;
        using (_videoSinkLock.EnterScope())
        {
            ValidateGpuRecoveryAdmissionLocked(admission);
            scheduleCompletion = admission.Quiescence is null;
            receipt = admission.Quiescence ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // The task is discarded on purpose; its outcome reaches callers through the receipt.
        if (scheduleCompletion) _ = CompleteGpuRecoveryQuiescenceAsync(admission, receipt);
        return receipt.Task.WaitAsync(cancellationToken);
    }

    private async Task CompleteGpuRecoveryQuiescenceAsync(
        GpuRecoveryAdmission admission, TaskCompletionSource receipt)
    {
        // Forcing a yield lets the caller receive the receipt before any waiting starts.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        TerminalExecutionScope? prior = s_gpuRecoveryExecution.Value;
        // The recovery scope marks this flow as a renderer owner, so a nested quiescence wait or
        // disposal started from inside it is rejected.
        var scope = new TerminalExecutionScope(this, prior);
        s_gpuRecoveryExecution.Value = scope;
        Exception? outcome = null;
        try
        {
            // Order: sealed admissions drain, terminal stops finish, the calibration preview
            // closes and is cleared only if still current, then the preview loop is suspended.
            await admission.AdmissionsDrained.ConfigureAwait(false);
            await WaitForTerminalRendererStopsAsync().ConfigureAwait(false);

            if (admission.CalibrationPreview is { } preview)
            {
                await preview.DetachForShutdownAsync().ConfigureAwait(false);
                await preview.Closed.ConfigureAwait(false);
                using (_calibrationPreviewLock.EnterScope())
                {
                    if (ReferenceEquals(_calibrationPreview, preview))
                        Volatile.Write(ref _calibrationPreview, null);
                }
            }

            await SuspendPreviewForGpuRecoveryAsync(admission).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            outcome = failure;
        }
        finally
        {
            // Deactivating the scope first means any chain still holding it no longer counts it as
            // an owner.
            Volatile.Write(ref scope.Active, 0);
            s_gpuRecoveryExecution.Value = prior;
        }

        if (outcome is null) receipt.TrySetResult();
        else receipt.TrySetException(outcome);
    }

    /// <summary>
    /// The preview loop is cancelled under the lock and awaited outside it. This epoch's expected
    /// cancellation is ignored, other preview failures go to admission.DriverFailure instead of
    /// being thrown, and cancellation or worker failures are thrown.
    /// </summary>
    private async Task SuspendPreviewForGpuRecoveryAsync(GpuRecoveryAdmission admission)
    {
        Exception? failure = null;
        CancellationToken cancellationToken = default;
        Task? epoch;
        using (_previewLifecycleLock.EnterScope())
        {
            epoch = _previewTask;
            if (epoch is not null)
            {
                // The token is captured before Cancel so the catch filter can tell this epoch's
                // cancellation from any other.
                cancellationToken = _previewCts.Token;
                try { _previewCts.Cancel(); }
                catch (Exception cancellationFailure) { failure = MergeTerminalFailure(failure, cancellationFailure); }
            }
        }

        if (epoch is not null)
        {
            try { await epoch.ConfigureAwait(false); }
            catch (OperationCanceledException ex) when (
                epoch.IsCanceled && cancellationToken.IsCancellationRequested &&
                ex.CancellationToken == cancellationToken && IsExpectedPreviewCancellation(ex))
            {
                // The token identifies this capture's epoch; the expected cancellation is not a failure.
            }
            catch (Exception previewFailure)
            {
                Volatile.Write(ref admission.DriverFailure, previewFailure);
            }
            finally
            {
                using (_previewLifecycleLock.EnterScope())
                {
                    // State is cleared only if no newer preview task replaced this one and it has
                    // finished.
                    if (ReferenceEquals(_previewTask, epoch) && epoch.IsCompleted)
                    {
                        _previewCts.Dispose();
                        _previewCts = null;
                        _previewTask = null;
                    }
                }
            }
        }

        // Surface a failure already recorded by the graphics owner's worker.
        if (_graphicsOwner.IsValueCreated)
        {
            // A failure already recorded by the graphics owner's worker is merged so it is not
            // lost.
            Exception? ownerFailure = _graphicsOwner.Value.WorkerFailure;
            if (ownerFailure is not null) failure = MergeTerminalFailure(failure, ownerFailure);
        }

        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Callbacks preserve the device's synchronous contract while this fast check
    // prevents celebrating a failed callback after a newer loss invalidated the epoch.
    internal bool TrySealGpuRecoveryAdmission(GpuRecoveryAdmission admission)
    {
        // Sealing succeeds only when quiescence completed successfully and every counter, pending
        // completion and sink collection is empty. Otherwise it returns false without changing
        // state.
        using (_previewLifecycleLock.EnterScope())
        using (_videoSinkLock.EnterScope())
        {
            ValidateGpuRecoveryAdmissionLocked(admission);
            if (admission.Quiescence?.Task.IsCompletedSuccessfully != true || _previewTask is not null ||
                _externalRendererAdmissions != 0 || _rendererInitializationAdmissions != 0 ||
                _terminalRendererStops != 0 ||
                Volatile.Read(in _rendererInitializationCompletion) is not null ||
                _canvasReconfigurationCompletion is not null || _canvasReconfigurationActive ||
                _canvasReconfigurationFailure is not null || _videoSinks.Count != 0 ||
                _sharedVideoSinks.Count != 0) return false;

            // Retiring sinks whose drain finished successfully are pruned first; any left over
            // means work is still in flight.
            _drainingCanvasSinks.RemoveWhere(static lease => lease.DrainCompletion.IsCompletedSuccessfully);
            if (_drainingCanvasSinks.Count != 0 || _retiredCanvasOwners.Count != 0 ||
                _failedCanvasOwners.Count != 0 ||
                admission.CalibrationPreview is { Closed.IsCompletedSuccessfully: false })
                return false;
            admission.Sealed = true;
            return true;
        }
    }

    /// <summary>
    /// Reopening is rejected inside a canvas callback transaction, and the reopen itself runs
    /// through InvokeCanvasOperation.
    /// </summary>
    internal void ReopenGpuRecoveryAdmission(GpuRecoveryAdmission admission)
    {
        ThrowIfCanvasCallbackOwnsTransaction(nameof(ReopenGpuRecoveryAdmission));
        InvokeCanvasOperation(() => ReopenGpuRecoveryAdmissionCore(admission));
    }
}
