/*
 * Handles engine teardown and the plumbing around it. Audio-level notifications pass from pending
 * slots to subscriber callbacks through a dispatch worker. Outputs are registered, published as
 * Running and removed, and runtime metrics are attached to them, with rollback failures recorded
 * on the primary exception rather than replacing it. DisposeAsync runs DisposeCoreAsync at most
 * once per successful attempt and detects calls made from inside an audio-level callback. GPU
 * recovery uses an admission object: CloseGpuRecoveryAdmission creates it, and both
 * WaitForGpuRecoveryLifecycleAsync and TrySealGpuRecoveryAdmission validate it before draining
 * lifecycle work and sealing. Shared state is split across the pipeline, NDI lifecycle, deferred
 * cleanup and audio-level locks.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Drawing;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Hands the dispatch worker at most one pending item per call, taken from two single-value
    /// slots. A pending terminal notification is returned before a pending level. A false return
    /// with shouldStop true tells the worker to exit.
    /// </summary>
    private bool TryTakeAudioLevelNotification(
        out AudioLevelNotification notification,
        out bool shouldStop)
    {
        using (_audioLevelNotificationLock.EnterScope())
        {
            // An abort set by a reentrant dispose drops both slots, so nothing is published after
            // a subscriber disposes the engine. It also reports stop even if items were pending.
            if (_audioLevelNotificationAbortCurrentPublication)
            {
                _audioLevelPendingTerminal = null;
                _audioLevelPendingLevel = null;
                notification = default;
                shouldStop = true;
                return false;
            }

            if (_audioLevelPendingTerminal is { } terminal)
            {
                _audioLevelPendingTerminal = null;
                notification = terminal;
                shouldStop = false;
                return true;
            }

            if (_audioLevelPendingLevel is { } level)
            {
                _audioLevelPendingLevel = null;
                notification = level;
                shouldStop = false;
                return true;
            }

            notification = default;
            // Stop is reported only once both slots are empty, so after a non-reentrant stop the
            // worker still drains the last terminal and level before it exits.
            shouldStop = _audioLevelNotificationStopRequested;
            return false;
        }
    }

    /// <summary>
    /// Iterates an array snapshot read without the subscriber lock. This works because
    /// ClearAudioLevelSubscribersLocked replaces the array instead of mutating it, so a publication
    /// already in progress finishes over its own copy.
    /// </summary>
    private void PublishAudioLevelNotification(AudioLevelNotification notification)
    {
        var subscribers = Volatile.Read(in _audioLevelSubscribers);
        if (subscribers.Length == 0) return;

        // DisposeAsync compares this static marker with the engine to detect a dispose coming from
        // a subscriber. The previous value is restored in the finally block, so nested
        // publications from another engine keep their own marker.
        var previousCallbackEngine = s_audioLevelCallbackEngine;
        s_audioLevelCallbackEngine = this;
        List<Exception>? failures = null;
        try
        {
            for (var index = 0; index < subscribers.Length; index++)
            {
                // Checked before each subscriber, so a subscriber that disposes the engine stops
                // the remaining subscribers in this same publication.
                if (Volatile.Read(in _audioLevelNotificationAbortCurrentPublication))
                    break;
                // A throwing subscriber does not skip the rest. All failures are gathered and
                // logged as one AggregateException and are never rethrown to the worker.
                try
                {
                    subscribers[index](notification.Level);
                }
                catch (Exception exception)
                {
                    (failures ??= []).Add(exception);
                }
            }
        }
        finally
        {
            s_audioLevelCallbackEngine = previousCallbackEngine;
        }
        if (failures != null)
        {
            var aggregate = new AggregateException(
                $"AudioLevelUpdated subscriber failure(s): generation={notification.Generation}, " +
                $"terminal={notification.IsTerminal}.",
                failures);
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), aggregate);
        }
    }

    /// <summary>
    /// Marks the dispatcher stopped and closes subscriber registration. In the reentrant case the
    /// code is running on the worker itself, so it cannot await the worker. Instead it aborts the
    /// current publication, drops pending items and clears subscribers at once. That path contains
    /// no await, so the returned task is already complete.
    /// </summary>
    private async Task StopAudioLevelNotificationDispatcherAsync(bool reentrantFromCallback)
    {
        using (_audioLevelNotificationLock.EnterScope())
        {
            _audioLevelNotificationStopRequested = true;
            if (reentrantFromCallback)
            {
                _audioLevelNotificationAbortCurrentPublication = true;
                _audioLevelPendingTerminal = null;
                _audioLevelPendingLevel = null;
            }
        }
        using (_audioLevelSubscriberLock.EnterScope())
        {
            _audioLevelSubscriberRegistrationClosed = true;
            if (reentrantFromCallback)
                ClearAudioLevelSubscribersLocked();
        }
        // The write wakes a worker that is waiting on the channel before completion ends it. Both
        // results are ignored because the channel may already be full or completed.
        _ = _audioLevelNotificationSignal.Writer.TryWrite(true);
        _ = _audioLevelNotificationSignal.Writer.TryComplete();
        if (!reentrantFromCallback)
        {
            // Subscribers are cleared only after the worker has drained, so the final pending
            // notifications still reach them.
            await _audioLevelNotificationWorker.ConfigureAwait(false);
            using (_audioLevelSubscriberLock.EnterScope())
                ClearAudioLevelSubscribersLocked();
        }
    }

    /// <summary>
    /// Both callers hold _audioLevelSubscriberLock. The array is swapped for an empty one with a
    /// volatile write so lock-free readers in PublishAudioLevelNotification see either the old
    /// snapshot or the empty one.
    /// </summary>
    private void ClearAudioLevelSubscribersLocked()
    {
        _audioLevelSubscriberDelegate = null;
        Volatile.Write(ref _audioLevelSubscribers, []);
    }

    /// <summary>
    /// Moves an output from Starting to Running and refreshes the active-output counts. It throws
    /// while a GPU recovery admission is open. It also throws if the registry holds a different
    /// object under the same id, because the check uses reference equality rather than id alone.
    /// </summary>
    private void PublishOutputRunning(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        using (_pipelineLock.EnterScope())
        {
            if (_gpuRecoveryAdmission is not null)
                throw new InvalidOperationException("Output publication is closed during GPU recovery.");
            if (!ReferenceEquals(_registry.FindById(instance.Id), instance))
            {
                throw new InvalidOperationException(
                    $"Cannot publish unregistered output {instance.Kind}#{instance.Id} as Running.");
            }
            if (instance.StartState != OutputStartState.Starting)
            {
                throw new InvalidOperationException(
                    $"Output {instance.Kind}#{instance.Id} cannot publish Running from {instance.StartState}.");
            }

            instance.StartState = OutputStartState.Running;
            instance.MarkRuntimeMetricsRunning();
            PublishOutputActivityMetricsLocked();
        }
    }

    /// <summary>
    /// The caller holds _pipelineLock. The pipeline stays in _audioReadPipelines;
    /// DisposeTrackedOutputPipeline removes it later. Metrics are marked stopping and the counts
    /// republished only when something was actually removed.
    /// </summary>
    private bool RemoveOutputInstanceLocked(int id, out OutputInstance instance)
    {
        var removed = _registry.Remove(id, out instance);
        if (removed)
        {
            instance.MarkRuntimeMetricsStopping();
            PublishOutputActivityMetricsLocked();
        }
        return removed;
    }

    /// <summary>
    /// The caller holds _pipelineLock. The pipeline also joins the audio read set, and a duplicate
    /// add is ignored. Its removal happens in DisposeTrackedOutputPipeline.
    /// </summary>
    private void AddOutputInstanceLocked(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        _registry.Add(instance);
        _ = _audioReadPipelines.Add(instance.Pipeline);
    }

    /// <summary>
    /// Releases an output's pipeline and always removes it from the tracked
    /// audio read pipelines, even when the release fails.
    /// </summary>
    private void DisposeTrackedOutputPipeline(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        try
        {
            DisposeOutputPipelineForRecovery(instance.Pipeline);
        }
        finally
        {
            // The lock is taken only for removal, so the pipeline's own Dispose runs outside
            // _pipelineLock.
            using (_pipelineLock.EnterScope())
            {
                _ = _audioReadPipelines.Remove(instance.Pipeline);
            }
        }
    }

    /// <summary>
    /// Records the disposal failure as a GPU recovery cleanup failure, then rethrows the original
    /// exception unchanged.
    /// </summary>
    private void DisposeOutputPipelineForRecovery(OutputPipeline pipeline)
    {
        try
        {
            pipeline.Dispose();
        }
        catch (Exception failure)
        {
            RecordGpuRecoveryCleanupFailure(failure, pipeline);
            throw;
        }
    }

    /// <summary>
    /// Frames without a program span are not counted. A GPU frame is counted only when it was
    /// queued and the submission was accepted. For example, a queued frame whose submission is
    /// rejected counts as a render attempt only.
    /// </summary>
    internal static void ReportSharedProgramGpuSubmission(
        OutputRuntimeMetricsSession? session,
        in Nv12FrameMetadata frame,
        in GpuFrameSubmissionResult submission,
        bool currentFrameQueued)
    {
        if (frame.ProgramSpan is null) return;
        session?.ReportRenderAttempted();
        if (currentFrameQueued && submission.IsAccepted)
            session?.ReportProgramGpuFrame();
    }

    /// <summary>
    /// Only Recording, Streaming and VCam outputs get a metrics session; any other kind throws
    /// before a session is registered. The session goes to the instance, its pipeline and, for the
    /// four recognised encoder wrappers, their inner output. A null encoder or any other type gets
    /// no encoder-level metrics.
    /// </summary>
    private static void AttachOutputRuntimeMetrics(
        OutputInstance instance,
        IVideoEncoder? videoEncoder = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var kind = instance.Kind switch
        {
            OutputKind.Recording => OutputSessionKind.Recording,
            OutputKind.Streaming => OutputSessionKind.Streaming,
            OutputKind.VCam => OutputSessionKind.VCam,
            _ => throw new ArgumentOutOfRangeException(
                nameof(instance),
                instance.Kind,
                "Projection pipelines are not media output sessions."),
        };
        var session = MetricsExporter.RegisterOutputRuntimeMetrics(
            instance.Id,
            kind,
            instance.RecordingStartup);
        instance.AttachRuntimeMetricsSession(session);
        instance.Pipeline.AttachRuntimeMetrics(session);

        switch (videoEncoder)
        {
            case FFmpeg.Output.CrossPlatformVideoEncoder recordingDecorator:
                recordingDecorator.InnerOutput.AttachRuntimeMetrics(session);
                break;
            case FFmpeg.Streaming.CrossPlatformStreamingEncoder streamingDecorator:
                streamingDecorator.InnerOutput.AttachRuntimeMetrics(session);
                break;
            case Windows.Output.AvcodecVideoEncoder recording:
                recording.InnerOutput.AttachRuntimeMetrics(session);
                break;
            case Windows.Output.AvcodecStreamingEncoder streaming:
                streaming.InnerOutput.AttachRuntimeMetrics(session);
                break;
        }
    }

    /// <summary>
    /// If completing the metrics fails, it tries to mark them faulted instead. If that also fails,
    /// both failures are combined. With a primaryFailure the result is attached to it and
    /// swallowed. Without one it is rethrown with its original stack.
    /// </summary>
    private static void CompleteOutputRuntimeMetrics(
        OutputInstance instance,
        Exception? primaryFailure = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        try
        {
            instance.CompleteRuntimeMetrics();
        }
        catch (Exception metricsFailure)
        {
            var failure = metricsFailure;
            try
            {
                instance.FailRuntimeMetrics();
            }
            catch (Exception faultFailure)
            {
                failure = new AggregateException(
                    $"Output {instance.Kind}#{instance.Id} runtime metrics terminal and " +
                    "fault publication both failed.",
                    metricsFailure,
                    faultFailure);
            }

            if (primaryFailure != null)
            {
                AttachOutputRollbackFailure(
                    primaryFailure,
                    failure,
                    $"{instance.Kind}#{instance.Id} runtime metrics");
                return;
            }
            ExceptionDispatchInfo.Capture(failure).Throw();
            throw; // Unreachable: ExceptionDispatchInfo.Throw does not return.
        }
    }

    /// <summary>
    /// A failure to mark metrics as faulted is attached to ownershipFailure and logged, never
    /// thrown, so the caller's own exception stays primary.
    /// </summary>
    private static void FailOutputRuntimeMetrics(OutputInstance instance, Exception ownershipFailure)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(ownershipFailure);
        try
        {
            instance.FailRuntimeMetrics();
        }
        catch (Exception faultFailure)
        {
            AttachOutputRollbackFailure(
                ownershipFailure,
                faultFailure,
                $"{instance.Kind}#{instance.Id} faulted runtime metrics");
        }
    }

    /// <summary>
    /// Accumulates rollback failures in the primary exception's Data under a fixed key. The first
    /// failure is stored as is. A second becomes AggregateException(first, second), and a third
    /// wraps that aggregate with the new failure. A payload that is not an exception is replaced by
    /// a descriptive InvalidOperationException inside the aggregate.
    /// </summary>
    private static void AttachOutputRollbackFailure(
        Exception primaryFailure,
        Exception rollbackFailure,
        string context)
    {
        ArgumentNullException.ThrowIfNull(primaryFailure);
        ArgumentNullException.ThrowIfNull(rollbackFailure);
        ArgumentException.ThrowIfNullOrWhiteSpace(context);

        var existing = primaryFailure.Data["CallaVia.OutputStartRollbackFailure"];
        primaryFailure.Data["CallaVia.OutputStartRollbackFailure"] = existing switch
        {
            null => rollbackFailure,
            AggregateException aggregate => new AggregateException(aggregate, rollbackFailure),
            Exception exception => new AggregateException(exception, rollbackFailure),
            _ => new AggregateException(
                new InvalidOperationException(
                    $"Unexpected rollback diagnostic payload: {existing}."),
                rollbackFailure),
        };
        DiagnosticsLogger.Error(
            nameof(SceneGraphCaptureEngine),
            $"{context} rollback failed without replacing primary {primaryFailure.GetType().Name}: " +
            rollbackFailure);
    }

    /// <summary>
    /// The caller holds _pipelineLock, so the snapshot and the exported counts match the registry
    /// at one moment.
    /// </summary>
    private void PublishOutputActivityMetricsLocked()
    {
        var snapshot = _registry.GetRunningActivitySnapshot();
        MetricsExporter.SetActiveOutputs(
            snapshot.RecordingCount,
            snapshot.StreamingCount,
            snapshot.SharedSurfaceRecordingCount,
            snapshot.SharedSurfaceStreamingCount);
    }

    /// <summary>
    /// True, пока активна хотя бы одна запись.
    /// </summary>
    public bool IsRecording => HasAnyRecording();

    /// <summary>
    /// True, пока идёт хотя бы один стрим (<see cref="OutputKind.Streaming"/>).
    /// </summary>
    public bool IsStreaming => HasAnyRunningStreaming();

    /// <summary>
    /// The first caller creates the completion source and starts CompleteDisposeAsync without
    /// awaiting it. Later callers get the same task. RunContinuationsAsynchronously keeps awaiters
    /// from resuming inline on the thread that completes the dispose.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        var reentrantAudioLevelDispose = ReferenceEquals(s_audioLevelCallbackEngine, this);
        TaskCompletionSource? ownedCompletion = null;
        Task currentCompletion;
        using (_disposeLock.EnterScope())
        {
            if (_disposeTask is null)
            {
                ownedCompletion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = ownedCompletion.Task;
            }
            currentCompletion = _disposeTask;
        }
        if (ownedCompletion is not null)
        {
            var callbackCompletion = reentrantAudioLevelDispose
                ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
                : null;
            // A callback reentering DisposeAsync gets a completion that is set
            // before the dispatch worker is joined.
            _ = CompleteDisposeAsync(ownedCompletion, reentrantAudioLevelDispose, callbackCompletion);
            // A first call made from an audio-level callback gets callbackCompletion instead. The
            // full completion waits for the dispatch worker, which is the thread running that
            // callback.
            return new ValueTask(callbackCompletion?.Task ?? currentCompletion);
        }
        // A reentrant call arriving while another dispose is still running stops the dispatcher
        // here. With reentrantFromCallback true that method never awaits, so GetResult does not
        // block.
        if (reentrantAudioLevelDispose && !currentCompletion.IsCompleted)
        {
            // Stop notifications synchronously; the dispatch-worker join finishes
            // in the already scheduled completion.
            StopAudioLevelNotificationDispatcherAsync(reentrantFromCallback: true).GetAwaiter().GetResult();
            return ValueTask.CompletedTask;
        }
        return new ValueTask(currentCompletion);
    }

    private async Task CompleteDisposeAsync(
        TaskCompletionSource completion,
        bool reentrantAudioLevelDispose,
        TaskCompletionSource? callbackCompletion)
    {
        // Unregister external callbacks before any await.
        if (_masterVolumeNotifier is not null)
            _masterVolumeNotifier.MasterVolumeChanged -= OnMasterVolumeChanged;
        if (_masterBus is not null)
        {
            _masterBus.ProgramLimiterEnabledChanged -= OnProgramLimiterEnabledChanged;
            _masterBus.MonitorProgramChanged -= OnMonitorProgramChanged;
            _masterBus.ProgramLoudnessResetRequested -= OnProgramLoudnessResetRequested;
        }
        // Any failure from DisposeCoreAsync, or from joining the worker, faults both completions.
        try
        {
            await DisposeCoreAsync(reentrantAudioLevelDispose).ConfigureAwait(false);
            // Release a reentrant callback's completion before joining the
            // dispatch worker.
            if (callbackCompletion is not null)
            {
                _ = callbackCompletion.TrySetResult();
                await _audioLevelNotificationWorker.ConfigureAwait(false);
            }
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            // Clearing _disposeTask only if it is still this attempt's task lets the next
            // DisposeAsync start a fresh teardown.
            using (_disposeLock.EnterScope())
            {
                // Allow a later retry instead of recording success.
                if (ReferenceEquals(_disposeTask, completion.Task))
                    _disposeTask = null;
            }
            callbackCompletion?.TrySetException(ex);
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Teardown order matters. Disposal is flagged first so new GPU recovery admissions fail, then
    /// pending starts are cancelled and awaited. Outputs, NDI, vcam and projection are then
    /// stopped, and finally the bridge and scene are released. From the NDI step onward each
    /// failure is collected so sibling steps still run. One collected failure is rethrown with its
    /// stack; several become an AggregateException.
    /// </summary>
    private async Task DisposeCoreAsync(bool reentrantAudioLevelDispose)
    {
        var deferredPrewarm = await BeginCleanupAfterCanvasAsync().ConfigureAwait(false);
        Task pendingPrewarm;
        using (_pipelineLock.EnterScope())
        {
            // Set under _pipelineLock together with reading the prewarm task, so
            // CloseGpuRecoveryAdmission cannot admit after this point.
            _engineDisposeRequested = true;
            pendingPrewarm = _initializationPrewarmTask;
        }
        deferredPrewarm?.Dispose();
        using (_ndiLifecycleLock.EnterScope())
        {
            _ndiDisposeRequested = true;
        }
        // A faulted prewarm ends DisposeCoreAsync here, before the collecting steps run.
        // CompleteDisposeAsync then resets the dispose task so a later call can retry.
        await pendingPrewarm.ConfigureAwait(false);

        if (_playbackController is not null)
            _playbackController.PlaybackChanged -= OnPlaybackChanged;
        if (_project is not null)
            _project.SceneNavigated -= OnSceneNavigated;
        // Cancelling before waiting lets pending starts run their own cleanup instead of finishing
        // normally.
        RequestStartTransactionCancellation(null);
        await WaitForStartTransactionsAsync(null).ConfigureAwait(false);
        List<Exception>? disposeErrors = null;

        try
        {
            await StopNdiOutputAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (disposeErrors ??= []).Add(ex);
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), $"DisposeAsync: NDI teardown failed (cleanup siblings продолжается): {ex.Message}");
        }

        // Остановить и освободить таймеры синка свойств и телеметрии.
        _propertySyncTimer?.Stop();
        _propertySyncTimer?.Dispose();
        _propertySyncTimer = null;
        _metricsTimer?.Stop();
        _metricsTimer?.Dispose();
        _metricsTimer = null;

        // Ids are copied under the lock and each output is stopped outside it, because
        // StopOutputByIdAsync awaits.
        List<int> ids;
        using (_pipelineLock.EnterScope())
        {
            ids = _registry.SnapshotIds();
        }
        foreach (var id in ids)
        {
            try
            {
                await StopOutputByIdAsync(id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Сбой одного выхода не прерывает остановку остальных.
                (disposeErrors ??= []).Add(ex);
                DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), $"DisposeAsync: teardown выхода id={id} failed (cleanup siblings продолжается): {ex.Message}");
            }
        }

        try
        {
            await WaitForStopTransactionsAsync(null).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (disposeErrors ??= []).Add(ex);
            DiagnosticsLogger.Error(
                nameof(SceneGraphCaptureEngine),
                "DisposeAsync: concurrent stop transaction failed; engine-wide cleanup continues: "
                + ex.Message);
        }

        try
        {
            await AwaitDeferredCleanupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (disposeErrors ??= []).Add(ex);
            DiagnosticsLogger.Error(
                nameof(SceneGraphCaptureEngine),
                "DisposeAsync: deferred start-abort cleanup failed; engine-wide cleanup continues: "
                + ex.Message);
        }

        if (Volatile.Read(ref _portableProgramDriver) is {} portableProgram)
        {
            try
            {
                await portableProgram.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (disposeErrors ??= []).Add(ex);
                DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine),
                    $"DisposeAsync: portable Program cleanup failed: {ex.Message}");
            }
        }

        if (_vcamManager != null)
        {
            // Serialises with other vcam operations. TrySealGpuRecoveryAdmission also takes this
            // semaphore, without waiting.
            await _vcamOpLock.WaitAsync().ConfigureAwait(false);  // serialize with concurrent vcam operations
            try
            {
                await _vcamManager.StopAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (disposeErrors ??= []).Add(ex);
                DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), $"DisposeAsync: vcam StopAllAsync failed (cleanup siblings продолжается): {ex.Message}");
            }
            finally { _vcamOpLock.Release(); }
        }

        // All outputs are stopped; release the audio readers of the scene items.
        ReleaseAllAudioSceneItemsForEngineDispose();
        // Zeroing projection demand first lets ReleaseSpectrumTapIfIdle find the tap idle and
        // release it.
        Interlocked.Exchange(ref _projectionSpectrumDemand, 0);
        ReleaseSpectrumTapIfIdle();
        // Runs after outputs and audio scene items are released, so their final terminal
        // notifications can still be dispatched before subscribers are cleared.
        await StopAudioLevelNotificationDispatcherAsync(reentrantAudioLevelDispose).ConfigureAwait(false);
        _projecting = false;
        try
        {
            await StopStandaloneProjectionPipelineAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (disposeErrors ??= []).Add(ex);
        }

        // The bridge is disposed only when this engine owns it; the reference is dropped either
        // way.
        if (_ownsBridge)
            _bridge?.Dispose();
        _bridge = null;
        if (_ownsBridge)
            _scene.FlushRetiredRenderResources();
        // A shared compositor service may contain other consumers' sources.
        if (_compositorService is null)
            _scene.Clear();
        _observerEvents.Close();
        // Pending errors are raised only after observer events are closed, so a failing teardown
        // still closes them.
        if (disposeErrors is { Count: 1 })
            ExceptionDispatchInfo.Capture(disposeErrors[0]).Throw();
        if (disposeErrors is { Count: > 1 })
            throw new AggregateException("SceneGraphCaptureEngine.DisposeAsync: сбои teardown нескольких выходов.", disposeErrors);
    }

    /// <summary>
    /// Always disposes the preparation, even if the operation fails or is null. The null check sits
    /// inside the try so the preparation is still released. If both the operation and the disposal
    /// fail, the result is AggregateException(operation failure, dispose failure).
    /// </summary>
    internal static async Task ExecuteNativeEncoderPreparationAsync(
        IDisposable? preparation,
        Func<Task> operation)
    {
        Exception? failure = null;
        try
        {
            ArgumentNullException.ThrowIfNull(operation);
            await operation().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            try
            {
                preparation?.Dispose();
            }
            catch (Exception ex)
            {
                failure = failure is null
                    ? ex
                    : new AggregateException(failure, ex);
            }
        }
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Waits for the registration's preparation, then runs encoder initialisation on the thread
    /// pool with the same cancellation token.
    /// </summary>
    private static async Task InitializePreparedPortableEncoderAsync(
        IPreparedProgramVideoEncoder encoder,
        EncoderConfig config,
        PortableProgramDriver.EncoderPreparationRegistration registration,
        CancellationToken cancellationToken)
    {
        var preparation = await registration.Ready.ConfigureAwait(false);
        await Task.Run(
            () => encoder.InitializePreparedAsync(
                config, preparation, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the release failure, or null when there is nothing to release or the release
    /// succeeds. The release failure is attached to primaryFailure only when that is a different
    /// exception object, so the same exception is never recorded as its own rollback.
    /// </summary>
    internal static async Task<Exception?> ReleaseFailedEncoderPreparationAsync(
        PortableProgramDriver.EncoderPreparationRegistration? registration,
        Exception? primaryFailure)
    {
        if (registration is null) return null;
        try
        {
            await registration.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch (Exception releaseFailure)
        {
            if (primaryFailure is not null && !ReferenceEquals(primaryFailure, releaseFailure))
                AttachOutputRollbackFailure(
                    primaryFailure,
                    releaseFailure,
                    "GPU encoder preparation");
            return releaseFailure;
        }
    }

    /// <summary>
    /// Repeated calls return the existing admission. A new one resets the sealed flag. While an
    /// admission is set, PublishOutputRunning refuses to publish. It cannot be taken during
    /// disposal or while canvas reconfiguration holds admission.
    /// </summary>
    internal GpuRecoveryAdmission CloseGpuRecoveryAdmission()
    {
        using (_pipelineLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            if (_canvasReconfigurationToken is not null)
            {
                throw new InvalidOperationException(
                    "Canvas reconfiguration already owns engine admission.");
            }

            if (_gpuRecoveryAdmission is { } current)
                return current;

            var admission = new GpuRecoveryAdmission(this);
            _gpuRecoveryAdmissionSealed = false;
            Volatile.Write(ref _gpuRecoveryAdmission, admission);
            return admission;
        }
    }

    /// <summary>
    /// Loops until no lifecycle work remains. Each pass gathers pending tasks under each lock
    /// separately, awaits them outside all locks, and then rechecks, since new NDI, deferred or
    /// output work may begin during the await.
    /// </summary>
    internal async Task WaitForGpuRecoveryLifecycleAsync(
        GpuRecoveryAdmission admission,
        CancellationToken cancellationToken)
    {
        using (_pipelineLock.EnterScope())
        {
            ValidateGpuRecoveryAdmissionLocked(admission);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Cancel every pending start so its cleanup runs.
        RequestStartTransactionCancellation(null);

        for (;;)
        {
            List<Task> pending;
            Task prewarm;
            using (_pipelineLock.EnterScope())
            {
                ValidateGpuRecoveryAdmissionLocked(admission);
                prewarm = _initializationPrewarmTask;
                pending = [];
                // The transient-idle task is awaited only while the counter is nonzero; otherwise
                // it might belong to an idle period that never ends.
                if (_transientLifecycleOperations != 0)
                    pending.Add(_transientLifecycleIdle.Task);
                foreach (var transaction in _outputLifecycleTransactions)
                    pending.Add(transaction.Completion);
            }

            NdiStartOperation? ndiOperation;
            Task? ndiStop;
            using (_ndiLifecycleLock.EnterScope())
            {
                ndiOperation = _ndiStartOperation;
                if (ndiOperation != null)
                    pending.Add(ndiOperation.Completion.Task);
                ndiStop = _ndiStopTask;
                if (ndiStop != null)
                    pending.Add(ndiStop);
            }
            using (_deferredCleanupLock.EnterScope())
            {
                foreach (var deferred in _deferredCleanupTasks)
                    pending.Add(deferred);
            }

            await prewarm.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Wrap each pending task so its outcome is observed before the
            // quiescence check below.
            for (var task = 0; task < pending.Count; task++)
            {
                pending[task] = WaitForGpuRecoveryOperationCompletionAsync(pending[task]);
            }
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // NDI counts as busy while a start operation exists or a stop task is still running; a
            // completed stop task does not block.
            bool ndiLifecycleObserved;
            using (_ndiLifecycleLock.EnterScope())
            {
                ndiLifecycleObserved = _ndiStartOperation != null ||
                    (_ndiStopTask is { IsCompleted: false });
            }
            bool deferredCleanupObserved;
            using (_deferredCleanupLock.EnterScope())
            {
                deferredCleanupObserved = false;
                foreach (var deferred in _deferredCleanupTasks)
                    deferredCleanupObserved |= !deferred.IsCompleted;
            }
            using (_pipelineLock.EnterScope())
            {
                ValidateGpuRecoveryAdmissionLocked(admission);
                // The admission is validated again under the final lock, so a replaced admission
                // fails instead of reporting quiescence.
                if (!ndiLifecycleObserved && !deferredCleanupObserved &&
                    _transientLifecycleOperations == 0 &&
                    _outputLifecycleTransactions.Count == 0)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns false whenever any camera, NDI state, program owner, deferred cleanup, output, audio
    /// pipeline, projection, lifecycle work, unfinished or failed prewarm, or pending projection
    /// disposal remains; the caller may retry. The flag is set only while holding the vcam
    /// semaphore, the pipeline lock and the deferred cleanup lock, which are all released before
    /// returning.
    /// </summary>
    internal bool TrySealGpuRecoveryAdmission(GpuRecoveryAdmission admission)
    {
        // Do not block on an active vcam operation; the caller may retry.
        if (!_vcamOpLock.Wait(0))
            return false;
        try
        {
            if (_vcamManager?.Cameras.Count > 0)
                return false;
            using (_ndiLifecycleLock.EnterScope())
            {
                if (_ndiOutputState != NdiOutputState.Idle ||
                    _ndiStartOperation != null ||
                    _ndiOutputSession != null ||
                    _ndiStopTask is { IsCompleted: false })
                {
                    return false;
                }
            }

            using (_pipelineLock.EnterScope())
            {
                ValidateGpuRecoveryAdmissionLocked(admission);
                if (_portableProgramDriver?.HasUnretiredOwners == true)
                    return false;
                using (_deferredCleanupLock.EnterScope())
                {
                    // Completed deferred tasks are pruned here so finished cleanups do not block
                    // sealing.
                    _deferredCleanupTasks.RemoveWhere(task => task.IsCompleted);
                    if (_deferredCleanupTasks.Count != 0)
                        return false;
                    if (_registry.Count != 0 ||
                        _audioReadPipelines.Count != 0 ||
                        _projecting ||
                        _outputLifecycleTransactions.Count != 0 ||
                        _transientLifecycleOperations != 0 ||
                        !_initializationPrewarmTask.IsCompletedSuccessfully)
                    {
                        return false;
                    }

                    if (_pendingProjectionDisposals != 0) return false;
                    _gpuRecoveryAdmissionSealed = true;
                    return true;
                }
            }
        }
        finally
        {
            _vcamOpLock.Release();
        }
    }
}
