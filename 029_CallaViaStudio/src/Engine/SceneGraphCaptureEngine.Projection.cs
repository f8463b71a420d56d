/*
 * Manages the capture engine's virtual-camera and fullscreen projection outputs, the recording
 * progress timer and the recording audio level tap. A virtual camera is removed in a fixed order:
 * its VCam output instances are stopped, the camera is removed through the manager, then the
 * renderer's GPU publish and filter state for it are cleaned up, all under a cleanup admission and
 * _vcamOpLock. Projections are D3D11 outputs added to the renderer and kept in _projectionOutputs
 * with a retirement task. Each one's release callback decrements _pendingProjectionDisposals under
 * _pipelineLock and completes that task, and closing hands retirements to the compositor service
 * or stops a standalone projection pipeline. The audio level tap is reference counted and tagged
 * with a generation number, and level updates are coalesced into pending slots that a worker
 * drains and publishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Services;
using CallaVia.Studio.VCamSource.Protocol;
using static CallaVia.Studio.Services.SceneCompositorService;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Tears down a virtual camera: stops its outputs, removes the camera and
    /// cleans up its GPU publish and filter state, serialized with the other
    /// virtual-camera operations. Callers may await it.
    /// </summary>
    public async Task RemoveVirtualCameraAsync(string channelId)
    {
        // A null operation means cleanup must not run now, and the method returns without touching
        // anything; otherwise the using scope holds the admission until removal finishes.
        using var operation = await BeginCleanupAfterCanvasAsync().ConfigureAwait(false);
        if (operation is null)
            return;
        // _vcamOpLock serializes this with StopVirtualCameraAsync, and it is taken only after
        // admission; the finally releases it even when removal throws, so later virtual-camera
        // operations are not left blocked.
        await _vcamOpLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await RemoveVirtualCameraCoreAsync(channelId).ConfigureAwait(false);
        }
        finally
        {
            _vcamOpLock.Release();
        }
    }

    /// <summary>
    /// Delete the on-disk backing files of the named virtual camera slot.
    /// </summary>
    public void DeleteVirtualCameraFiles(string displayName)
    {
        // With no manager or an empty name there is nothing to delete, and the call returns
        // silently.
        if (_vcamManager is null || string.IsNullOrEmpty(displayName)) return;
        // The display name goes through the same protocol sanitizer used for channel ids, so the
        // backing files are looked up under the sanitized id rather than the raw name.
        string sanitized = VCamProtocol.SanitizeChannelId(displayName);
        _vcamManager.DeleteChannelBackingFiles(sanitized);
    }

    /// <summary>
    /// Builds the filter chain from the configs and hands it to the renderer for the
    /// given virtual camera channel. Returns false if admission is closed or the
    /// renderer does not accept the chain.
    /// </summary>
    public bool SetVirtualCameraFilters(string channelId, IReadOnlyList<FilterConfig>? filters)
    {
        // When the transient lifecycle admission is refused, this returns false without touching
        // the renderer.
        using var operation = TryBeginTransientLifecycleOperation();
        if (operation is null)
            return false;
        // A null or empty list becomes a null chain rather than an empty one; for example, zero
        // configs pass instances = null to the renderer.
        IReadOnlyList<IFilterInstance>? instances =
            filters is { Count: > 0 } ? FilterRegistry.Instance.BuildChain(filters) : null;
        // With no renderer factory the call reports false.
        return _rendererFactory?.SetVCamChannelFilterChain(channelId, instances) ?? false;
    }

    /// <summary>
    /// Selects what a channel shows. A Region source gets a crop plan computed against the engine's
    /// _width and _height, and any other source passes a null plan along with the flip flag.
    /// Returns false when admission is closed or no renderer factory is set.
    /// </summary>
    public bool SetVirtualCameraContent(string channelId, VCamContentSpec content)
    {
        using var operation = TryBeginTransientLifecycleOperation();
        if (operation is null)
            return false;
        VCamCropPlan? plan = content.Source == VCamContentSource.Region
            ? VCamCropPlan.Compute(_width, _height, content.CropX, content.CropY,
                content.CropWidth, content.CropHeight)
            : null;
        return _rendererFactory?.SetVCamChannelContent(channelId, plan, content.FlipHorizontal) ?? false;
    }

    /// <summary>
    /// Runs with _vcamOpLock already held by the caller. The steps run in order (stop outputs,
    /// remove camera, clean GPU publish and filters, reconcile projection), and a throw in any step
    /// skips the steps after it.
    /// </summary>
    async Task RemoveVirtualCameraCoreAsync(string channelId)
    {
        if (_vcamManager is null)
            return;

        // The channel's outputs must be stopped before the camera is removed.
        await StopVcamOutputsAsync(channelId).ConfigureAwait(false);

        try
        {
            // A removal failure is recorded against the manager for GPU recovery diagnostics and
            // rethrown, so GPU cleanup and reconcile do not run.
            await _vcamManager.RemoveCameraAsync(channelId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RecordGpuRecoveryCleanupFailure(ex, _vcamManager);
            throw;
        }
        // The texture name is derived from the channel id by the protocol, so cleanup targets the
        // same shared texture the channel published to.
        string sharedTextureName = VCamProtocol.SharedTextureNameFor(channelId);
        try
        {
            _rendererFactory?.CleanupVCamGpuPublish(sharedTextureName);
            _rendererFactory?.CleanupVCamFilters(channelId);
        }
        catch (Exception ex)
        {
            // The failure is attributed to the renderer factory, or to the engine when no factory
            // is set, and rethrown before reconcile runs.
            RecordGpuRecoveryCleanupFailure(ex, _rendererFactory ?? (object)this);
            throw;
        }

        ReconcileVcamProjection();
    }

    /// <summary>Stop the VCam output instances, optionally only one channel's.
    /// The ids are snapshotted under _pipelineLock and each is stopped in turn;
    /// failures are collected and rethrown together at the end.</summary>
    async Task StopVcamOutputsAsync(string? channelId = null)
    {
        // Ids are copied while _pipelineLock is held so the awaited stops below run outside the
        // lock; a null channelId selects every VCam instance.
        var ids = new List<int>();
        using (_pipelineLock.EnterScope())
        {
            foreach (OutputInstance inst in _registry.Values)
                if (inst.Kind == OutputKind.VCam &&
                    (channelId is null || inst.VirtualCameraChannelId == channelId))
                    ids.Add(inst.Id);
        }
        // Failures are collected so that one failing stop does not prevent the remaining ids from
        // being stopped.
        var failures = new List<System.Runtime.ExceptionServices.ExceptionDispatchInfo>();
        foreach (int id in ids)
        {
            try
            {
                await StopOutputByIdAsync(id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Each failure is tagged with its instance; for example, id 7 is labelled
                // "vcam#7".
                CaptureDistinctStopAllFailure(failures, ex, $"vcam#{id}");
            }
        }
        // channelId == null is whole-device teardown: also join the in-flight VCam stop
        // transactions that the per-id loop above could not address.
        if (channelId is null)
        {
            try
            {
                await WaitForStopTransactionsAsync(OutputKind.VCam).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CaptureDistinctStopAllFailure(failures, ex, "vcam concurrent-stop join");
            }
        }
        // Collected failures are reported together only after every id, and the join when one was
        // made, has been attempted.
        ThrowStopAllFailures(failures, "Virtual-camera output stop");
    }

    /// <summary>
    /// Does nothing unless at least one projection output is still registered.
    /// </summary>
    void ReconcileVcamProjection()
    {
        // A projection can be the remaining user of the renderer after the last
        // VCam channel is removed.
        if (_projectionOutputs.Count > 0)
            EnsureCompositorRunning();
    }

    /// <summary>
    /// Stops every VCam output across all channels, including the join of in-flight VCam stop
    /// transactions. Reconcile runs even when stopping throws, and the nested finally releases
    /// _vcamOpLock even if reconcile itself throws.
    /// </summary>
    public async Task StopVirtualCameraAsync()
    {
        using var operation = await BeginCleanupAfterCanvasAsync().ConfigureAwait(false);
        if (operation is null)
            return;
        await _vcamOpLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopVcamOutputsAsync().ConfigureAwait(false);
        }
        finally
        {
            try { ReconcileVcamProjection(); }
            finally { _vcamOpLock.Release(); }
        }
    }

    /// <summary>
    /// _projecting is set true by OpenProjection and set false when CloseProjection or
    /// CloseAllProjections leaves no outputs.
    /// </summary>
    public bool IsProjecting => _projecting;

    /// <summary>
    /// The public overload passes no acquired callback and no calibration overlay.
    /// </summary>
    public void OpenProjection(int monitorIndex, IntPtr hwnd, ProjectionOverlayConfig overlayConfig,
        Action? onGpuReleased = null)
    {
        OpenProjection(monitorIndex, hwnd, overlayConfig, onGpuReleased, null, null);
    }

    /// <summary>Create and register a projection output surface.</summary>
    internal void OpenProjection(int monitorIndex, IntPtr hwnd, ProjectionOverlayConfig overlayConfig,
        Action? onGpuReleased, Action? onGpuAcquired, ProjectionCalibrationOverlayState? calibration = null)
    {
        // Unlike the bool-returning setters, a refused admission throws here; the admission is
        // held for the whole open.
        using var activeCanvasAdmission = TryBeginTransientLifecycleOperation()
            ?? throw new InvalidOperationException("Projection admission is closed during canvas reconfiguration or engine disposal.");
        // Fails early in standalone mode while a previous projection stop transaction is still
        // pending.
        using (_pipelineLock.EnterScope())
            ValidateStandaloneProjectionStartLocked();

        // Only the D3D11 renderer can host a projection, and the output is sized from that
        // renderer's render size.
        EnsureGpuRenderer();
        if (_gpuRenderer is not CallaVia.Studio.Engine.Windows.Compositor.D3D11SceneGraphRenderer d3dRenderer)
            throw new NotSupportedException("Fullscreen GPU projection requires an available D3D11 renderer.");
        int renderWidth = d3dRenderer.RenderWidth;
        int renderHeight = d3dRenderer.RenderHeight;

        // RunContinuationsAsynchronously keeps continuations awaiting this task from running
        // inline inside TrySetResult on the thread that releases the projection.
        var projectionRetirement = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The callback is built before construction so that the success path and the
        // construction-failure path share the same release logic and retirement task.
        Action gpuReleaseCallback = CreateProjectionGpuReleaseCallback(onGpuReleased, projectionRetirement);
        D3D11ProjectionOutput output;
        try
        {
            output = new D3D11ProjectionOutput(
                hwnd, renderWidth, renderHeight, overlayConfig, calibration);
        }
        catch (ProjectionConstructionRetirementException ex)
        {
            // A failed construction still carries a pending retirement. It is counted as pending,
            // and the release callback runs once that retirement completes. Both observations are
            // fire-and-forget, with their failures queued in _projectionRetirementFailures, and
            // the construction exception is rethrown.
            Task constructionRetirement = RegisterProjectionConstructionRetirement(
                ex.Retirement, gpuReleaseCallback, onGpuAcquired);
            _ = ObserveProjectionRetirementAsync(constructionRetirement);
            // With a compositor service the retirement is handed to it; without one, the
            // standalone pipeline path retires the construction.
            _ = _compositorService is null
                ? ObserveProjectionRetirementAsync(RetireStandaloneProjectionConstructionAsync())
                : ObserveProjectionRetirementAsync(_compositorService.RetireProjectionAsync(ex.Retirement));
            throw;
        }
        // The count is raised only after construction succeeds. The matching decrement is in
        // gpuReleaseCallback, which is attached as OnDisposed on the next line.
        using (_pipelineLock.EnterScope()) _pendingProjectionDisposals++;
        output.OnDisposed = gpuReleaseCallback;
        // The retirement task is stored with the output so the close paths can hand it to the
        // compositor service.
        _projectionOutputs.Add((monitorIndex, output, projectionRetirement.Task));
        onGpuAcquired?.Invoke();
        d3dRenderer.AddProjection(output);
        // The flag must be set before EnsureCompositorRunning, which returns early while
        // _projecting is false.
        _projecting = true;
        EnsureCompositorRunning();
        EnsurePropertySyncTimerRunning();
    }

    /// <summary>
    /// Mirrors the success path of OpenProjection for an output whose construction failed: it
    /// counts the output as pending, signals acquisition, awaits the retirement and calls released
    /// only if the retirement succeeds. Each step's failure is chained into an AggregateException
    /// and rethrown at the end, so one failure does not skip the later steps.
    /// </summary>
    internal async Task RegisterProjectionConstructionRetirement(
        Task retirement, Action released, Action? acquired)
    {
        ArgumentNullException.ThrowIfNull(retirement);
        ArgumentNullException.ThrowIfNull(released);
        Exception? failure = null;
        bool lockAcquired = false;
        // Enter can throw ThreadInterruptedException. The loop retries until the lock is owned so
        // the increment always happens, and the interrupt is kept and rethrown at the end.
        while (!lockAcquired)
        {
            try
            {
                _pipelineLock.Enter();
                lockAcquired = true;
            }
            catch (ThreadInterruptedException ex)
            {
                failure = failure is null ? ex : new AggregateException(failure, ex);
            }
        }
        try { _pendingProjectionDisposals++; }
        finally { _pipelineLock.Exit(); }
        try { acquired?.Invoke(); }
        catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        bool retired = false;
        try
        {
            await retirement.ConfigureAwait(false);
            retired = true;
        }
        catch (Exception ex)
        {
            failure = failure is null ? ex : new AggregateException(failure, ex);
        }
        // A faulted retirement leaves released uncalled, so the pending decrement inside it does
        // not happen on this path.
        if (retired)
        {
            try { released(); }
            catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        }
        // ExceptionDispatchInfo rethrows the chained failure with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Callers receive an array copy of the queued failures, not the queue itself.
    /// </summary>
    internal Exception[] ProjectionRetirementFailures => _projectionRetirementFailures.ToArray();

    /// <summary>
    /// Awaits a task no one else observes. A failure is queued, attributed to the GPU recovery
    /// scope and logged, and any failure in attribution or logging is queued too instead of
    /// escaping this method.
    /// </summary>
    internal async Task ObserveProjectionRetirementAsync(Task observation)
    {
        try
        {
            await observation.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _projectionRetirementFailures.Enqueue(ex);
            try { GpuRecoveryFailureAttribution.RecordScope(this); }
            catch (Exception attributionFailure) { _projectionRetirementFailures.Enqueue(attributionFailure); }
            try { DiagnosticsLogger.Error("Projection retirement", ex); }
            catch (Exception diagnosticFailure) { _projectionRetirementFailures.Enqueue(diagnosticFailure); }
        }
    }

    /// <summary>
    /// resourceReleased belongs to each created callback. Interlocked.Exchange lets only the first
    /// call run the body; any second or concurrent call returns at once, so the count is
    /// decremented once per projection.
    /// </summary>
    internal Action CreateProjectionGpuReleaseCallback(Action? onGpuReleased,
        TaskCompletionSource retirement)
    {
        int resourceReleased = 0;
        return () =>
        {
            if (Interlocked.Exchange(ref resourceReleased, 1) != 0)
                return;
            Exception? failure = null;
            bool lockAcquired = false;
            while (!lockAcquired)
            {
                try
                {
                    _pipelineLock.Enter();
                    lockAcquired = true;
                }
                catch (ThreadInterruptedException ex)
                {
                    // An interrupt aborts the blocked lock acquisition. Retry until the lock is
                    // owned; otherwise the projection stays counted live after its release.
                    failure = failure is null ? ex : new AggregateException(failure, ex);
                }
            }
            // This decrement balances the increment made in OpenProjection or
            // RegisterProjectionConstructionRetirement.
            try { _pendingProjectionDisposals--; }
            finally { _pipelineLock.Exit(); }
            // TrySetResult sits in finally, so waiters on the retirement task are released even
            // when onGpuReleased throws.
            try
            {
                onGpuReleased?.Invoke();
            }
            catch (Exception ex)
            {
                failure = failure is null ? ex : new AggregateException(failure, ex);
            }
            finally { retirement.TrySetResult(); }
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        };
    }
    /// <summary>Close the projection output(s) on a given monitor.
    /// Also stops the compositor if no projection outputs remain.</summary>
    public void CloseProjection(int monitorIndex)
    {
        // When closing cannot run now, the lambda is queued and later repeats this call with the
        // same monitor index.
        using var operation = BeginProjectionCloseOrQueue(() => CloseProjection(monitorIndex));
        if (operation is null)
            return; // queued for the current engine generation

        // The loop walks backward so RemoveAt does not shift entries not yet visited. Every entry
        // on the monitor is removed; for example, two outputs on monitor 1 both go.
        for (int i = _projectionOutputs.Count - 1; i >= 0; i--)
        {
            if (_projectionOutputs[i].MonitorIndex == monitorIndex)
            {
                var output = _projectionOutputs[i].Output;
                var retirement = _projectionOutputs[i].Retirement;
                if (_gpuRenderer is D3D11SceneGraphRenderer d3dRenderer)
                    d3dRenderer.RemoveProjection(output);
                _projectionOutputs.RemoveAt(i);
                // A retirement is handed off only when a compositor service exists; without one,
                // the standalone pipeline is stopped below once the list is empty.
                if (_compositorService is not null)
                {
                    _ = ObserveProjectionRetirementAsync(
                        _compositorService.RetireProjectionAsync(retirement));
                }
            }
        }

        // Shutdown of the projection pipeline and property sync happens only when this close
        // removed the last output.
        if (_projectionOutputs.Count == 0)
        {
            _projecting = false;
            // The stop is not awaited; CloseProjection returns before the pipeline finishes
            // stopping.
            _ = StopStandaloneProjectionPipelineAsync();
            StopPropertySyncTimerIfIdle();
        }
    }

    /// <summary>
    /// Updates the projection overlay configuration if a projection window is open on
    /// <paramref name="monitorIndex"/>. The overlay is owned by
    /// <see cref="D3D11ProjectionOutput"/>; callers just push the configuration here.
    /// No-op if no projection is open on that monitor.
    /// </summary>
    public void SetProjectionOverlayConfig(int monitorIndex, ProjectionOverlayConfig config)
    {
        // Only the first entry for the monitor receives the config because of the break.
        foreach (var (idx, output, _) in _projectionOutputs)
        {
            if (idx == monitorIndex) { output.SetOverlayConfig(config); break; }
        }
    }

    /// <summary>Returns the projection output for the given monitor, or null.</summary>
    internal D3D11ProjectionOutput? GetProjectionOutput(int monitorIndex)
    {
        // Returns the first entry registered for that monitor.
        foreach (var (idx, output, _) in _projectionOutputs)
        {
            if (idx == monitorIndex) return output;
        }
        return null;
    }

    public void CloseAllProjections()
    {
        using var operation = BeginProjectionCloseOrQueue(CloseAllProjections);
        if (operation is null)
            return; // queued for the current engine generation
        // Renderer removal and retirement handoff happen only with the D3D11 renderer, but the
        // list is cleared and projecting reset either way.
        if (_gpuRenderer is D3D11SceneGraphRenderer d3dRenderer)
        {
            foreach (var (_, output, retirement) in _projectionOutputs)
            {
                d3dRenderer.RemoveProjection(output);
                if (_compositorService is not null)
                {
                    _ = ObserveProjectionRetirementAsync(
                        _compositorService.RetireProjectionAsync(retirement));
                }
            }
        }
        _projectionOutputs.Clear();
        _projecting = false;
        _ = StopStandaloneProjectionPipelineAsync();
        StopPropertySyncTimerIfIdle();
    }

    /// <summary>
    /// Runs the standalone compositor path even when nothing is projecting
    /// (requireStandalonePipeline), then stops it again if _projecting is false. An attribution
    /// failure is kept and either combined with a pipeline failure into an AggregateException or
    /// rethrown alone at the end.
    /// </summary>
    async Task RetireStandaloneProjectionConstructionAsync()
    {
        Exception? diagnosticFailure = null;
        try { GpuRecoveryFailureAttribution.RecordScope(this); }
        catch (Exception ex) { diagnosticFailure = ex; }
        try
        {
            EnsureCompositorRunningCore(requireStandalonePipeline: true);
            if (!_projecting)
                await StopStandaloneProjectionPipelineAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (diagnosticFailure is not null)
                throw new AggregateException(diagnosticFailure, ex);
            throw;
        }
        if (diagnosticFailure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(diagnosticFailure).Throw();
    }

    /// <summary>Start the compositor loop to drive the D3D11 projection renderer.
    /// Called automatically when the first projection is opened.</summary>
    void EnsureCompositorRunning()
    {
        EnsureCompositorRunningCore(requireStandalonePipeline: false);
    }

    /// <summary>
    /// The Locked suffix means the caller holds _pipelineLock. The check applies only without a
    /// compositor service, and it rejects a start while any projection stop transaction is open.
    /// </summary>
    void ValidateStandaloneProjectionStartLocked()
    {
        if (_compositorService is not null) return;
        foreach (var transaction in _outputLifecycleTransactions)
        {
            if (transaction.Kind == OutputKind.Projection &&
                transaction.Operation == OutputLifecycleOperation.Stop)
            {
                throw new InvalidOperationException(
                    "The previous standalone projection render driver is still retiring.");
            }
        }
    }

    /// <summary>
    /// Has two modes. With a compositor service it keeps a single ProjectionProgramSink lease (the
    /// ??= leaves an existing lease in place) and enables projection participation. Without one it
    /// builds a private OutputPipeline and registers it as a Projection output instance.
    /// </summary>
    void EnsureCompositorRunningCore(bool requireStandalonePipeline)
    {
        using var activeCanvasAdmission = TryBeginTransientLifecycleOperation();
        // Returns when admission is refused, or when nothing is projecting and the caller did not
        // require the standalone pipeline.
        if (activeCanvasAdmission is null || (!_projecting && !requireStandalonePipeline))
            return;
        if (_compositorService is not null)
        {
            using (_pipelineLock.EnterScope())
            {
                _projectionProgramLease ??= _compositorService.RegisterVideoSink(
                    new ProjectionProgramSink());
            }
            _compositorService.EnableParticipation(ProgramParticipant.Projection);
            return;
        }

        // Guards against double-start if projection windows are added progressively.
        if (HasAnyRecording() || HasAnyStreaming()) return;
        if (_compositorService?.HasActiveVideoSinks == true) return;
        // Checked before the pipeline is built, and checked again below because state can change
        // while it is built outside the lock.
        using (_pipelineLock.EnterScope()) ValidateStandaloneProjectionStartLocked();

        EnsureGpuRenderer();
        // Runs at 60 fps with KeepLatest dropping. The compositor thread is raised to AboveNormal
        // only when there is no GPU renderer, that is, on the backend factory path.
        var config = new CompositorConfig
        {
            SceneSize = ResolveSceneSize(),
            Width = _width,
            Height = _height,
            Fps = 60,
            DropPolicy = DropPolicy.KeepLatest,
            CompositorThreadPriority = _gpuRenderer is null
                ? ThreadPriority.AboveNormal
                : ThreadPriority.Normal,
        };

        OutputPipeline pipeline = _gpuRenderer is not null
            ? new OutputPipeline(_scene, config, _gpuRenderer)
            : new OutputPipeline(_scene, config, _compositorBackendFactory);
        WireAnimationStore(pipeline);
        var instance = new OutputInstance(OutputKind.Projection, pipeline, videoFrameSource: null);

        // Each losing case disposes the freshly built pipeline: a pending projection stop, an
        // existing Projection driver, or open GPU recovery, which _gpuRecoveryAdmission being
        // non-null marks.
        using (_pipelineLock.EnterScope())
        {
            try { ValidateStandaloneProjectionStartLocked(); }
            catch { DisposeOutputPipelineForRecovery(pipeline); throw; }
            // Another caller may have registered an equivalent driver in the meantime.
            if (_registry.ContainsKind(OutputKind.Projection)) { DisposeOutputPipelineForRecovery(pipeline); return; }
            if (_gpuRecoveryAdmission is not null) { DisposeOutputPipelineForRecovery(pipeline); return; }
            AddOutputInstanceLocked(instance);
        }
        try
        {
            if (_gpuRenderer is not null)
            {
                // Only a GPU renderer asks for an external registration, and Execute wraps the
                // start with whatever registration was obtained.
                instance.ExternalRendererRegistration = _compositorService?.RegisterOutputPipeline();
            }
            ExternalRendererRegistration.Execute(instance.ExternalRendererRegistration, () =>
            {
                pipeline.Start();
                instance.StartState = OutputStartState.Running;
            });
        }
        catch (Exception startupFailure)
        {
            // Rollback removes the instance from the registry and opens a stop transaction, so its
            // teardown is tracked like any other stop.
            using (_pipelineLock.EnterScope())
            {
                RemoveOutputInstanceLocked(instance.Id, out _);
                BeginStopTransactionLocked(instance);
            }
            try
            {
                // Picks the teardown: StopInstanceAsync, run synchronously, or direct disposal of
                // the tracked pipeline when a GPU renderer and compositor service exist but no
                // registration was obtained.
                if (_gpuRenderer is null || _compositorService is null ||
                    instance.ExternalRendererRegistration is not null)
                {
                    // Private pipelines are stopped before disposal.
                    StopInstanceAsync(instance).GetAwaiter().GetResult();
                }
                else
                {
                    // Dispose the tracked pipeline and complete its stop transaction.
                    Exception? publicationFailure = null;
                    try
                    {
                        DisposeTrackedOutputPipeline(instance);
                    }
                    catch (Exception ex)
                    {
                        publicationFailure = ex;
                        throw;
                    }
                    finally
                    {
                        // The stop transaction is completed whether disposal succeeded or not, and
                        // receives the failure or null.
                        CompleteStopTransaction(instance, publicationFailure);
                    }
                }
            }
            catch (Exception stopFailure) when (!ReferenceEquals(startupFailure, stopFailure))
            {
                // A distinct cleanup failure is attached to the startup failure rather than
                // replacing it, and the startup failure is what gets rethrown.
                AttachOutputRollbackFailure(startupFailure, stopFailure, "projection startup");
            }
            throw;
        }
        finally
        {
            // Unblock queued lifecycle operations waiting on this start.
            instance.StartCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// The platform's loopback endpoint id, if <paramref name="channel"/> is
    /// loopback-kind. "&lt;default-render&gt;" means the system default render endpoint.
    /// Non-loopback channels return null.
    /// </summary>
    internal static string? ResolveLoopbackCaptureEndpointId(IAudioChannel channel)
    {
        // For example, a loopback channel with no device or a blank path yields
        // "<default-render>", and a non-loopback channel yields null regardless of its device.
        if (channel.Kind != AudioChannelKind.Loopback)
            return null;
        string? path = channel.Device?.Path;
        return string.IsNullOrWhiteSpace(path) ? "<default-render>" : path;
    }

    /// <summary>
    /// Creates at most one timer, which ticks every 250 ms. Each tick finds the primary recording
    /// under _pipelineLock and raises ProgressUpdated outside it, and a tick does nothing when
    /// there is no recording or no stopwatch.
    /// </summary>
    void EnsureMetricsTimerRunning()
    {
        if (_metricsTimer is not null) return;
        _metricsTimer = new System.Timers.Timer(250);
        _metricsTimer.AutoReset = true;
        _metricsTimer.Elapsed += (_, _) =>
        {
            OutputInstance? recording;
            using (_pipelineLock.EnterScope())
            {
                recording = _registry.FindPrimary(OutputKind.Recording);
            }
            var sw = recording?.RecordingElapsed;
            if (sw is null) return;
            var elapsed = sw.Elapsed;
            var p = new RecordingProgress
            {
                Duration = elapsed,
                TotalFrames = recording!.Pipeline.VideoFrameCount,
                DroppedFrames = (int)recording.Pipeline.DroppedFrameCount,
                FrameRate = recording.Pipeline.GetRecordingFrameRate(),
            };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so subscribers run off
            // the caller's thread.
            ProgressUpdated?.Invoke(p);
        };
        _metricsTimer.Start();
    }

    void StopMetricsTimerIfNoRecording()
    {
        // The timer is kept while any recording remains; stopping, disposing and clearing it lets
        // EnsureMetricsTimerRunning create a fresh one.
        if (HasAnyRecording()) return;
        _metricsTimer?.Stop();
        _metricsTimer?.Dispose();
        _metricsTimer = null;
    }

    /// <summary>
    /// Reference-counted acquisition. A live tap only gains a reference. With none live, a pending
    /// retirement of the old tap is awaited outside the lock and the loop re-checks. Otherwise a
    /// new generation is created and registered with the compositor's audio mix driver. For
    /// example, the first call moves generation 0 to 1 with count 1, and a second call makes the
    /// count 2.
    /// </summary>
    async Task<bool> AcquireAudioLevelTapAsync()
    {
        while (true)
        {
            Task retirementToAwait;
            using (_audioLevelTapLock.EnterScope())
            {
                // These guards throw before the count or generation would wrap.
                if (_audioLevelTapRefCount == int.MaxValue)
                    throw new InvalidOperationException("Audio level tap refcount overflow.");
                if (_audioLevelTapRefCount > 0)
                {
                    _audioLevelTapRefCount++;
                    return true;
                }
                // A new tap cannot start while the previous one is still retiring.
                if (!_audioLevelTapRetirement.IsCompleted)
                {
                    retirementToAwait = _audioLevelTapRetirement;
                }
                else
                {
                    if (_audioLevelTapGeneration == long.MaxValue)
                        throw new InvalidOperationException("Audio level tap generation overflow.");
                    var audioMix = _compositorService?.AudioMixDriver;
                    if (audioMix is null)
                    {
                        DiagnosticsLogger.Warn(nameof(SceneGraphCaptureEngine),
                            "AudioMixDriver unavailable — recording level meter is disabled; no fallback device is opened.");
                        // Without an audio mix driver no tap is created and the caller gets false.
                        return false;
                    }
                    // The fields are published before registration. If registration throws, they
                    // are reset and the sink disposed, but _audioLevelTapGeneration keeps the new
                    // value.
                    long generation = _audioLevelTapGeneration + 1;
                    var monitor = new AudioLevelMonitor();
                    var sink = new AudioLevelTapSink(generation, monitor, OnAudioLevelTapUpdated);
                    _audioLevelTapGeneration = generation;
                    _audioLevelTapMonitor = monitor;
                    _audioLevelTapSink = sink;
                    _audioLevelTapRefCount = 1;
                    try
                    {
                        _audioLevelTapLease = audioMix.RegisterAudioSink(sink, "recording-level-meter", null, null);
                        return true;
                    }
                    catch
                    {
                        _audioLevelTapLease = null;
                        _audioLevelTapSink = null;
                        _audioLevelTapMonitor = null;
                        _audioLevelTapRefCount = 0;
                        sink.Dispose();
                        throw;
                    }
                }
            }
            // Awaited outside the lock; the loop then re-reads state, since another caller may
            // have created a tap in the meantime.
            await retirementToAwait.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops updates from a sink whose generation is no longer current, or when no tap is held, so
    /// late callbacks from a retired sink are not published.
    /// </summary>
    void OnAudioLevelTapUpdated(long generation, double level)
    {
        bool current;
        using (_audioLevelTapLock.EnterScope())
            current = _audioLevelTapRefCount > 0 && _audioLevelTapGeneration == generation &&
                _audioLevelTapSink is not null;
        if (current)
            QueueAudioLevelNotification(generation, level, isTerminal: false);
    }

    /// <summary>Rebuild the immutable subscriber snapshot the notification worker reads,
    /// preserving the delegate's invocation order. Must be called under
    /// _audioLevelTapLock.</summary>
    void RebuildAudioLevelSubscriberSnapshotLocked()
    {
        // No subscribers publishes an empty array rather than null, so the worker can always
        // iterate the snapshot.
        var handler = _audioLevelSubscriberDelegate;
        if (handler is null)
        {
            Volatile.Write(ref _audioLevelSubscribers, Array.Empty<Action<double>>());
            return;
        }
        // Each delegate in the invocation list becomes its own entry; for example, handlers A then
        // B produce [A, B].
        Delegate[] invocationList = handler.GetInvocationList();
        var snapshot = new Action<double>[invocationList.Length];
        for (int i = 0; i < invocationList.Length; i++)
            snapshot[i] = (Action<double>)invocationList[i];
        // Volatile.Write publishes the finished array so the worker never sees a partially filled
        // snapshot.
        Volatile.Write(ref _audioLevelSubscribers, snapshot);
    }

    /// <summary>The capture thread never invokes subscriber code. It commits one
    /// value/terminal state and wakes the notification worker.</summary>
    void QueueAudioLevelNotification(long generation, double level, bool isTerminal)
    {
        // Only the latest value is kept: a new level overwrites an unread one, and a terminal
        // notification clears any pending level and fills its own slot. After a stop request the
        // notification is logged and discarded.
        var notification = new AudioLevelNotification(generation, level, isTerminal);
        using (_audioLevelNotificationLock.EnterScope())
        {
            if (_audioLevelNotificationStopRequested)
            {
                DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                    $"Audio-level notification rejected after dispatcher shutdown: generation={generation}, terminal={isTerminal}.");
                return;
            }
            if (isTerminal)
            {
                _audioLevelPendingLevel = null;
                _audioLevelPendingTerminal = notification;
            }
            else
                _audioLevelPendingLevel = notification;
        }
        // The signal is written outside the lock and its result is ignored; extra signals are
        // drained by the worker, so several updates can collapse into one publication.
        _audioLevelNotificationSignal.Writer.TryWrite(true);
    }

    /// <summary>
    /// The worker publishes until nothing is pending, leaving once a stop is requested with nothing
    /// left or once the signal channel is completed. Otherwise it waits for a signal and drains
    /// every queued one, because a single pass of TryTake handles all pending state. Any exception
    /// is logged and ends the worker.
    /// </summary>
    async Task ProcessAudioLevelNotificationsAsync()
    {
        try
        {
            while (true)
            {
                if (TryTakeAudioLevelNotification(out var notification, out bool stopRequested))
                {
                    PublishAudioLevelNotification(notification);
                    continue;
                }
                if (stopRequested)
                {
                    break;
                }
                if (!await _audioLevelNotificationSignal.Reader.WaitToReadAsync()
                        .ConfigureAwait(false))
                    break;
                // Leftover signals are discarded here because their notifications are read at the
                // top of the next iteration.
                while (_audioLevelNotificationSignal.Reader.TryRead(out _))
                {
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), ex);
        }
    }

    /// <summary>
    /// Attributes a projection retirement to the engine's GPU recovery scope in the diagnostics
    /// log, so a failure seen while recovery is open is read against that recovery.
    /// </summary>
    private static class GpuRecoveryFailureAttribution
    {
        /// <summary>
        /// Reads the three recovery values together under _pipelineLock and logs outside it. For
        /// example, open recovery with no cleanup failure logs sealed=&lt;flag&gt; and
        /// cleanupFailure=none.
        /// </summary>
        internal static void RecordScope(SceneGraphCaptureEngine engine)
        {
            ArgumentNullException.ThrowIfNull(engine);
            bool recovering, sealedAdmission;
            Exception? cleanupFailure;
            lock (engine._pipelineLock)
            {
                recovering = engine._gpuRecoveryAdmission is not null;
                sealedAdmission = engine._gpuRecoveryAdmissionSealed;
                // The cleanup failure is read with Volatile.Read; only its type name appears in
                // the log.
                cleanupFailure = Volatile.Read(ref engine._gpuRecoveryCleanupFailure);
            }
            DiagnosticsLogger.Log(nameof(GpuRecoveryFailureAttribution), recovering
                ? $"Projection retirement inside GPU recovery (sealed={sealedAdmission}, cleanupFailure={cleanupFailure?.GetType().Name ?? "none"})."
                : "Projection retirement outside GPU recovery.");
        }
    }
}
