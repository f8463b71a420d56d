/*
 * Handles stopping and failure for an NDI output session, and starting one virtual-camera output
 * per channel on the shared renderer. The NDI lifecycle fields (_ndiOutputState,
 * _ndiStartOperation, _ndiOutputSession, _ndiStopTask) are changed only under _ndiLifecycleLock.
 * Each writer first checks by reference that it still owns the current operation or session. A
 * stop moves the state to Stopping, publishes one stop task and runs CleanupNdiSessionAsync
 * outside the lock; the session ends Stopped only when every owner field is null, and is otherwise
 * kept as Faulted so a later stop can retry. Each virtual-camera channel gets its own
 * OutputPipeline and synchronous sink, whose callback builds monotonic timestamps and publishes
 * frames, and a failed registration is rolled back.
 */
using System.Collections.Concurrent;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Hands out NDI output IDs with a lock-free compare-and-swap loop, so concurrent callers never
    /// get the same value. The counter is read, checked against int.MaxValue, incremented, and
    /// written only if no other thread changed it in between; otherwise the loop retries with the
    /// fresh value. For example, a counter at 5 returns 6, and the stored value becomes 6.
    /// </summary>
    private int AllocateNdiOutputId()
    {
        while (true)
        {
            // A volatile read on every pass, so a retry sees the value another thread just stored.
            var oldValue = Volatile.Read(in _nextNdiOutputId);
            const int max = int.MaxValue;
            // Checking before the increment keeps oldValue + 1 from wrapping to int.MinValue; once
            // the space is used up, every later call throws.
            if (oldValue == max)
            {
                throw new Diagnostics.OutputRuntimeMetricsContractException(
                    "NDI output identity space is exhausted; output IDs cannot wrap or be reused.");
            }
            var newValue = oldValue + 1;
            // The swap succeeds only if the counter still holds oldValue; if another thread won
            // the race, the loop reads again.
            if (Interlocked.CompareExchange(
                    ref _nextNdiOutputId, newValue, oldValue) == oldValue)
            {
                return newValue;
            }
        }
    }

    /// <summary>
    /// Ends a start operation that failed before it produced a session. Lifecycle state is reset to
    /// Stopped only if this operation is still the current one. The start caller's Completion is
    /// faulted with the failure, while any stop caller waiting on StopCompletion is completed
    /// successfully. The operation is released last. All signalling happens after the lock is left.
    /// </summary>
    private void FailNdiBootstrap(NdiStartOperation operation, Exception failure)
    {
        TaskCompletionSource stopCompletion;
        lock (_ndiLifecycleLock)
        {
            // Read under the same lock that StopNdiOutputCoreAsync uses to create StopCompletion,
            // so a stop that arrived first is always seen here.
            stopCompletion = operation.StopCompletion;
            // A stop request may already have cancelled and detached this operation from
            // an older ready session. Only rewrite lifecycle state if the operation is
            // still authoritative; the original stop task remains the terminal authority.
            if (ReferenceEquals(_ndiStartOperation, operation))
            {
                _ndiStartOperation = null;
                _ndiStopTask = null;
                _ndiOutputState = NdiOutputState.Stopped;
            }
        }
        operation.Completion.TrySetException(failure);
        // StopCompletion is null when no stop was requested during the start.
        stopCompletion?.TrySetResult();
        // Released only after both completion sources are set, so waiters are signalled before the
        // operation's resources go away.
        operation.Release();
    }

    /// <summary>
    /// Handles a media-pipeline failure reported for a running NDI session. It logs the failure,
    /// wraps it in an aggregate, and records it as the session's terminal failure. It then notifies
    /// the terminal sink and starts a detached stop that runs away from the reporting thread.
    /// </summary>
    private void ScheduleNdiPipelineFailure(
        NdiStartOperation operation,
        NdiOutputSession session,
        Output.Nv12PipelineFailure failure)
    {
        Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
            $"NDI output media pipeline failed ({failure.Kind}); scheduling terminal A/V stop.");
        var aggregate = CreateNv12PipelineException("NDI output", failure);

        // Only the first failure recorded on a session gets past this point. Later failures return
        // here, so the sink is notified and the stop is scheduled at most once per session.
        if (Interlocked.CompareExchange(
            ref session.TerminalFailure, aggregate, null) is not null)
        {
            return;
        }

        _ndiTerminalSink.Notify(session.OutputId, aggregate);

        // A normal render-thread callback cannot join its own pump/encoder. Run the
        // complete sink cancellation, drains, encoder disposal and NDI release on an
        // independent ThreadPool worker with ExecutionContext flow suppressed. No task
        // handle is stored on the producer that triggered the failure.
        using (ExecutionContext.IsFlowSuppressed()
            ? default(AsyncFlowControl?)
            : ExecutionContext.SuppressFlow())
        {
            // SuppressFlow is called only when flow is not already suppressed, because calling it
            // again would throw; in that case the nullable default gives the using block nothing
            // to dispose. The task handle is discarded on purpose, and
            // StopNdiAfterPipelineFailureAsync logs its own failures.
            _ = Task.Run(() => StopNdiAfterPipelineFailureAsync(
                operation, session));
        }
    }

    /// <summary>
    /// Runs the stop that follows a pipeline failure. It uses the ownership check, so it does
    /// nothing if a newer start or session has already replaced this one. Nobody awaits the
    /// detached task, so any failure is only logged.
    /// </summary>
    private async Task StopNdiAfterPipelineFailureAsync(
        NdiStartOperation operation, NdiOutputSession session)
    {
        try
        {
            // true turns on the ownership check by reference against the operation and session
            // that failed.
            await StopNdiOutputCoreAsync(operation, session, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Diagnostics.DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                $"NDI terminal pipeline stop completed with attributed failure: {ex}");
        }
    }

    /// <summary>
    /// Cleans up a session that was created during a start which then failed or was cancelled. If
    /// this operation is still the current one, the state becomes Stopped when every owner field is
    /// released, and Faulted with the session kept when some remain. When cleanup succeeds, the
    /// start caller gets false and any stop caller gets success. When cleanup throws, both get the
    /// cleanup exception.
    /// </summary>
    private async Task FailNdiStartAsync(
        NdiStartOperation operation, NdiOutputSession session)
    {
        Exception? cleanupFailure = null;
        try
        {
            await CleanupNdiSessionAsync(session).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            cleanupFailure = ex;
            // A sticky flag: CompleteNdiRuntimeMetrics reads it and then publishes the faulted
            // terminal instead of the normal one.
            session.CleanupFaulted = true;
            Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                $"NDI failed-start cleanup threw: {ex}");
        }

        // Worked out after cleanup and outside the lock. It only reads this session's owner
        // fields, which no other path releases while this method runs.
        var released = IsNdiSessionReleased(session);
        TaskCompletionSource stopCompletion;
        lock (_ndiLifecycleLock)
        {
            stopCompletion = operation.StopCompletion;
            // A stop request may already have cancelled and detached this operation
            // from the started session. Only this generation's owner record is
            // authorized to release/reinsert its own native resources.
            if (ReferenceEquals(_ndiStartOperation, operation))
            {
                _ndiStartOperation = null;
                _ndiStopTask = null;
                // A session that is not fully released stays published with state Faulted. The
                // Faulted case of StopNdiOutputCoreAsync then runs cleanup again on it.
                _ndiOutputSession = released ? null : session;
                _ndiOutputState = released ? NdiOutputState.Stopped : NdiOutputState.Faulted;
            }
        }

        if (cleanupFailure is null)
        {
            // false reports that the start did not produce a running output, without turning that
            // outcome into an exception.
            operation.Completion.TrySetResult(false);
            stopCompletion?.TrySetResult();
        }
        else
        {
            operation.Completion.TrySetException(cleanupFailure);
            stopCompletion?.TrySetException(cleanupFailure);
        }

        operation.Release();
    }

    /// <summary>
    /// The public stop skips the ownership check and stops whichever NDI operation or session is
    /// current.
    /// </summary>
    public Task StopNdiOutputAsync() => StopNdiOutputCoreAsync(null, null, false);

    /// <summary>
    /// A state machine for stopping NDI. From Starting it cancels the start operation and returns a
    /// shared StopCompletion, which the start path completes. From Running it moves to Stopping,
    /// raises the state-changed event, and runs cleanup in the background. Faulted retries cleanup
    /// without raising the event. Stopping returns the stop task already in progress. Any other
    /// state returns a completed task.
    /// </summary>
    private Task StopNdiOutputCoreAsync(
        NdiStartOperation? expectedOperation,
        NdiOutputSession? expectedSession,
        bool requireExpectedOwner)
    {
        NdiOutputSession? session = null;
        TaskCompletionSource? stopCompletion = null;
        var transitioned = false;

        lock (_ndiLifecycleLock)
        {
            if (requireExpectedOwner)
            {
                // With the check on, a caller stops only the generation it knows. For example, a
                // late pipeline failure from an old session while a newer session is Running
                // compares unequal, returns a completed task, and leaves the new session alone.
                var ownedOperation = _ndiOutputState switch
                {
                    NdiOutputState.Starting =>
                        ReferenceEquals(_ndiStartOperation, expectedOperation),
                    NdiOutputState.Running or NdiOutputState.Faulted =>
                        ReferenceEquals(_ndiOutputSession, expectedSession),
                    NdiOutputState.Stopping =>
                        ReferenceEquals(_ndiStartOperation, expectedOperation)
                        || ReferenceEquals(_ndiOutputSession, expectedSession),
                    _ => false,
                };
                // Returning inside the lock statement still releases the lock before the caller
                // continues.
                if (!ownedOperation)
                {
                    return Task.CompletedTask;
                }
            }

            switch (_ndiOutputState)
            {
                case NdiOutputState.Starting:
                    var operation = _ndiStartOperation!;
                    operation.Cancel();
                    _ndiOutputState = NdiOutputState.Stopping;
                    // The ??= reuses a StopCompletion created earlier.
                    // RunContinuationsAsynchronously keeps awaiters from running inline on the
                    // thread that completes it, and that thread may be holding the lifecycle lock.
                    stopCompletion = operation.StopCompletion ??= new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _ndiStopTask = operation.StopCompletion.Task;
                    return _ndiStopTask;
                case NdiOutputState.Running:
                    transitioned = true;
                    break;
                case NdiOutputState.Faulted:
                    break;
                case NdiOutputState.Stopping:
                    // Repeated stop calls made during a stop all share the same task instead of
                    // starting a second cleanup.
                    return _ndiStopTask ?? Task.CompletedTask;
                default:
                    return Task.CompletedTask;
            }

            session = _ndiOutputSession;
            // Running or Faulted with no session has nothing to clean up, so it goes straight to
            // Stopped.
            if (session is null)
            {
                _ndiOutputState = NdiOutputState.Stopped;
                return Task.CompletedTask;
            }

            _ndiOutputState = NdiOutputState.Stopping;
            stopCompletion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _ndiStopTask = stopCompletion.Task;
        }

        // The event is raised outside the lock and only for Running to Stopping; a Faulted retry
        // raises none.
        if (transitioned)
        {
            RaiseNdiOutputStateChanged();
        }

        // The task is discarded because StopPublishedNdiSessionAsync completes stopCompletion
        // itself, with success or a fault. The returned task is therefore the real result of the
        // stop.
        _ = StopPublishedNdiSessionAsync(session!, stopCompletion!);
        return stopCompletion!.Task;
    }

    /// <summary>
    /// Stops a published session. It runs cleanup inside the scope from
    /// BeginCleanupAfterCanvasAsync, then combines the pipeline failure and cleanup failure into
    /// one result. The lifecycle state is updated only if this session is still current. The stop
    /// task is completed in every case.
    /// </summary>
    private async Task StopPublishedNdiSessionAsync(
        NdiOutputSession session, TaskCompletionSource stopCompletion)
    {
        Exception? cleanupFailure = null;
        try
        {
            using (await BeginCleanupAfterCanvasAsync().ConfigureAwait(false))
            {
                await CleanupNdiSessionAsync(session).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            cleanupFailure = ex;
            session.CleanupFaulted = true;
            Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                $"NDI session cleanup failed: {ex}");
        }

        var released = IsNdiSessionReleased(session);
        var pipelineFailure = Volatile.Read(in session.TerminalFailure);
        // A pipeline failure alone faults the stop even when cleanup succeeded. A cleanup failure
        // alone is used as it is. When both happen, an AggregateException holds the pipeline
        // failure first and the cleanup failure second.
        var stopException = cleanupFailure is null
            ? pipelineFailure
            : pipelineFailure is null
                ? cleanupFailure
                : new AggregateException(
                    "NDI output pipeline and terminal cleanup both failed.",
                    pipelineFailure,
                    cleanupFailure);
        lock (_ndiLifecycleLock)
        {
            // If another path has already replaced or cleared the session, the state is left
            // alone, but this stop's task is still completed below.
            if (ReferenceEquals(_ndiOutputSession, session))
            {
                if (released)
                {
                    if (session.TerminalPumpDiagnostics is { } diagnostics)
                    {
                        // Final pump diagnostics are kept only when the session was fully
                        // released, which is when the pump has been disposed and
                        // TerminalPumpDiagnostics was set.
                        _lastNdiOutputPumpDiagnostics = diagnostics;
                    }
                }
                _ndiOutputSession = released ? null : session;
                _ndiOutputState = released ? NdiOutputState.Stopped : NdiOutputState.Faulted;
                _ndiStopTask = null;
            }

            // Completing under the lock does not run awaiters here, because this source was
            // created with RunContinuationsAsynchronously.
            if (stopException is null)
                stopCompletion.TrySetResult();
            else
                stopCompletion.TrySetException(stopException);
        }
    }

    /// <summary>
    /// Releases one NDI session's resources in a fixed order. It closes callback admission for the
    /// video and audio sinks, waits for their drains, stops and disposes the pump, disposes the
    /// sender and the readback lease, then completes the runtime metrics. Each owner field is set
    /// to null only after its release succeeds, so a retry touches only what is left. Cleanup
    /// throws before reaching the pump if either sink is still registered. Any admission failure
    /// makes the whole call throw, even after everything has been released.
    /// </summary>
    private async Task CleanupNdiSessionAsync(NdiOutputSession session)
    {
        session.RuntimeMetrics?.MarkStopping();
        // Close video/audio admission before waiting for either worker. A cooperative
        // pump or compositor pass may be blocked in the opposite sink's backpressure;
        // per-sink RTs protect adjacent sinks, but cleanup must still be symmetric.
        session.MediaAdmission.StopAcceptingAt(Diagnostics.MonotonicClock.NowNs);
        // Holds at most one drain per sink, so the capacity is 2.
        var drains = new List<Task>(capacity: 2);
        List<Exception>? admissionFailures = null;
        // A sink that was never registered counts as already closed.
        var videoAdmissionClosed = session.VideoLease is null;
        var audioAdmissionClosed = session.AudioLease is null;
        if (session.VideoLease is { } closingVideoLease)
        {
            try
            {
                // The video sink gets a 2-second stop timeout and the audio sink a zero timeout. A
                // Draining result means its shutdown continues after the call, so its
                // DrainCompletion must be awaited before the lease is dropped.
                if (_compositorService.StopVideoSink(
                        closingVideoLease, TimeSpan.FromSeconds(2))
                    == Output.OutputSinkLeaseStopResult.Draining)
                {
                    drains.Add(closingVideoLease.DrainCompletion);
                }
                videoAdmissionClosed = true;
            }
            catch (Exception ex)
            {
                (admissionFailures ??= []).Add(ex);
                Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                    $"NDI video admission close failed: {ex}");
                // Only the runtime-created closed lease has proven that no compositor
                // callback can still observe the sink. Detach that never-activated
                // registration. An explicit lease stop fault may race the compositor's
                // success-only commit, so it cannot be closed-detached here. The outer
                // cleanup attempt remains faulted and sticky even if the detach retry
                // later succeeds.
                if (!closingVideoLease.IsCallbackAdmissionOpen)
                {
                    try
                    {
                        // The second attempt uses a zero timeout and counts as closed only if it
                        // does not throw; its drain is then awaited like a normal one.
                        _compositorService.StopVideoSink(
                            closingVideoLease, TimeSpan.Zero);
                        drains.Add(closingVideoLease.DrainCompletion);
                        videoAdmissionClosed = true;
                    }
                    catch (Exception detachEx)
                    {
                        admissionFailures.Add(detachEx);
                        Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                            $"NDI closed video registration detach failed: {detachEx}");
                    }
                }
            }
        }
        if (session.AudioLease is { } closingAudioLease)
        {
            try
            {
                // The audio lease is stopped with a zero timeout, unlike the 2-second video stop.
                if (_compositorService.AudioMixDriver.StopAudioSink(
                        closingAudioLease, TimeSpan.Zero)
                    == Output.OutputSinkLeaseStopResult.Draining)
                {
                    drains.Add(closingAudioLease.DrainCompletion);
                }
                audioAdmissionClosed = true;
            }
            catch (Exception ex)
            {
                (admissionFailures ??= []).Add(ex);
                Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                    $"NDI audio admission close failed: {ex}");
                // Mirrors the video branch above; an explicitly faulted lease is
                // deliberately left registered instead of being closed-detached.
                if (!closingAudioLease.IsCallbackAdmissionOpen)
                {
                    try
                    {
                        _compositorService.AudioMixDriver.StopAudioSink(
                            closingAudioLease, TimeSpan.Zero);
                        drains.Add(closingAudioLease.DrainCompletion);
                        audioAdmissionClosed = true;
                    }
                    catch (Exception detachEx)
                    {
                        admissionFailures.Add(detachEx);
                        Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                            $"NDI closed audio registration detach failed: {detachEx}");
                    }
                }
            }
        }
        if (admissionFailures is not null)
        {
            // Set before the drains are awaited, so the metrics completion later publishes a fault
            // even if every release after this succeeds.
            session.CleanupFaulted = true;
        }
        if (drains.Count > 0)
        {
            try
            {
                // The filter lets a drain failure pass through unchanged when admission closed
                // cleanly; otherwise the drain failure joins the admission failures.
                await Task.WhenAll(drains).ConfigureAwait(false);
            }
            catch (Exception ex) when (admissionFailures is not null)
            {
                admissionFailures.Add(ex);
                throw new AggregateException(
                    "NDI admission and physical drain both failed.",
                    admissionFailures);
            }
        }

        // Only a fully closed registration is detached. A faulted unregister is
        // retained (not forged closed) for the cleanup retry.
        if (videoAdmissionClosed)
        {
            // Leases are dropped only after their drains finish, so a lease that is still draining
            // is never forgotten.
            session.VideoLease = null;
        }
        if (audioAdmissionClosed)
        {
            session.AudioLease = null;
        }
        // Throwing here leaves the pump, sender and readback lease attached for a retry. The
        // admissionFailures list is non-null here, because a lease can only stay open after its
        // catch branch has run.
        if (!videoAdmissionClosed || !audioAdmissionClosed)
        {
            throw new AggregateException(
                "NDI callback admission close failed.", admissionFailures!);
        }

        try
        {
            if (session.Pump is { } pump)
            {
                // Observe the returned stop payload before disposing. A guarded task
                // wait would drop it if the synchronous wait timed out at 2s and the
                // cleanup path consulted it only from the successful branch.
                var cooperativeStop = await Task.Run(
                    () => pump.Stop(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                // A timed-out stop then waits with no time limit for the pump worker to exit. If
                // the worker still reports no terminal state, cleanup throws and leaves Pump set,
                // so the session is not counted as released.
                if (cooperativeStop == Output.OutputFramePumpStopResult.TimedOut)
                {
                    Diagnostics.DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                        "NDI pump не завершился за 2с; session сохраняет sender и ждёт terminal worker exit.");
                    var terminated = await Task.Run(
                        () => pump.WaitForTermination(Timeout.InfiniteTimeSpan))
                        .ConfigureAwait(false);
                    if (!terminated)
                    {
                        throw new InvalidOperationException(
                            "NDI pump worker did not reach terminal state.");
                    }
                }

                // Diagnostics are read after Dispose, so they hold the pump's final counts.
                pump.Dispose();
                var diagnostics = pump.Diagnostics;
                var committed = diagnostics.Committed;
                // The count is exact when every committed frame was either consumed, dropped or
                // errored. For example, committed 100 with consumed 95, dropped 4 and errors 1
                // gives exact = true.
                var exact = committed
                    == diagnostics.Consumed + diagnostics.Dropped + diagnostics.ConsumeErrors;
                session.TerminalPumpDiagnostics = new NdiOutputPumpDiagnostics(
                    committed, diagnostics, exact);
                Diagnostics.DiagnosticsLogger.Log("SceneGraphCaptureEngine",
                    $"NDI pump terminal: committed={committed}, " +
                    $"consumed={diagnostics.Consumed}, dropped={diagnostics.Dropped}, " +
                    $"errors={diagnostics.ConsumeErrors}, state={diagnostics.State}, " +
                    $"exact={exact}.");
                // Cleared only after Dispose succeeds; an exception above keeps the pump attached
                // for the next attempt.
                session.Pump = null;
            }
            if (session.Sender is { } sender)
            {
                // Native send may block up to NdiLib's synchronous timeout; dispose it
                // outside the render/pump path without blocking the calling thread.
                await Task.Run(sender.Dispose).ConfigureAwait(false);
                session.Sender = null;
            }
            if (session.ReadbackLease is { } blockedPool)
            {
                blockedPool.Dispose();
                session.ReadbackLease = null;
            }
            // Metrics are completed last, once the other native owners are gone; it reads
            // CleanupFaulted and TerminalFailure to pick the terminal or the faulted result.
            CompleteNdiRuntimeMetrics(session);
        }
        catch (Exception ex) when (admissionFailures is not null)
        {
            admissionFailures.Add(ex);
            throw new AggregateException(
                "NDI media delivery and native cleanup both failed.",
                admissionFailures);
        }

        // Once every native owner has been released there is no stack provenance to
        // preserve. Start will insert a replacement separately. Missing ownership or
        // a failed resource release is not Stopped: Start/Dispose retry cleanup and
        // an awaiting StopAsync must report that faulted terminal state.
        if (admissionFailures is not null)
        {
            // At this point IsNdiSessionReleased is true, so the stop path marks the state
            // Stopped, but the thrown aggregate still faults the awaited stop task.
            throw new AggregateException(
                "NDI media delivery failed; callback and native owners were fully released.",
                admissionFailures);
        }
    }

    /// <summary>
    /// True only when all six owner fields are null. This decides whether a session ends Stopped
    /// and is dropped, or ends Faulted and is kept.
    /// </summary>
    private static bool IsNdiSessionReleased(NdiOutputSession session) =>
        session.VideoLease is null
        && session.AudioLease is null
        && session.Pump is null
        && session.Sender is null
        && session.RuntimeMetrics is null
        && session.ReadbackLease is null;

    /// <summary>
    /// Publishes the final metrics state once. It uses the normal terminal result only when cleanup
    /// never faulted and no pipeline failure was recorded, and the faulted result otherwise. If
    /// publishing fails, it tries the faulted result as a fallback. When that works, the original
    /// exception is rethrown with its stack; when both fail, the two exceptions are combined.
    /// RuntimeMetrics is cleared only after one of the calls succeeds.
    /// </summary>
    private static void CompleteNdiRuntimeMetrics(NdiOutputSession session)
    {
        var runtimeMetrics = session.RuntimeMetrics;
        if (runtimeMetrics is null)
        {
            return;
        }

        try
        {
            if (!session.CleanupFaulted
                && Volatile.Read(in session.TerminalFailure) is null)
            {
                runtimeMetrics.CompleteTerminal();
            }
            else
            {
                runtimeMetrics.CompleteFaulted();
            }
            session.RuntimeMetrics = null;
        }
        catch (Exception primaryEx)
        {
            try
            {
                runtimeMetrics.CompleteFaulted();
                session.RuntimeMetrics = null;
            }
            catch (Exception faultEx)
            {
                throw new AggregateException(
                    "NDI runtime metrics terminal and fault publication both failed.",
                    primaryEx, faultEx);
            }

            // Rethrows the first failure with its original stack trace after RuntimeMetrics has
            // already been cleared by the fallback.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(primaryEx).Throw();
            throw;
        }
    }

    /// <summary>
    /// Calls each state-changed subscriber on its own, taken from a snapshot of the delegate. A
    /// subscriber that throws is logged and does not stop the later subscribers or the stop path
    /// that raised the event.
    /// </summary>
    private void RaiseNdiOutputStateChanged()
    {
        var subscribers = Volatile.Read(in NdiOutputStateChanged);
        if (subscribers is null)
            return;

        foreach (Delegate subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action)subscriber)();
            }
            catch (Exception ex)
            {
                Diagnostics.DiagnosticsLogger.Error("SceneGraphCaptureEngine",
                    $"NDI state subscriber failed: {ex}");
            }
        }
    }

    // ============================================================
    //  Virtual camera start / stop
    //  Each camera has an independent published-frame timeline and reports its
    //  own requested/effective FPS while sharing the one compositor/GPU render.
    // ============================================================

    public IReadOnlyList<Engine.VirtualCamera.VCamCameraInfo> VirtualCameras =>
        _vcamManager?.Cameras ?? Array.Empty<Engine.VirtualCamera.VCamCameraInfo>();

    /// <summary>Compatibility wrapper for the old one-camera command flow.</summary>
    public async Task<bool> StartVirtualCameraAsync(int requestedFps = 0,
        string displayName = "CallaVia Virtual Camera")
        => await AddVirtualCameraAsync(displayName, requestedFps).ConfigureAwait(false) is not null;

    /// <summary>
    /// Returns null without touching any camera when TryBeginTransientLifecycleOperation gives no
    /// operation. Otherwise the call runs under _vcamOpLock, so camera additions and terminal
    /// cleanups never overlap. The operation object is disposed when the method returns.
    /// </summary>
    public async Task<string?> AddVirtualCameraAsync(
        string displayName,
        int requestedFps = 0,
        Engine.VirtualCamera.VCamContentSpec? content = null)
    {
        using var operation = TryBeginTransientLifecycleOperation(false);
        if (operation is null)
            return null;

        await _vcamOpLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await AddVirtualCameraCoreAsync(displayName, requestedFps, content).ConfigureAwait(false);
        }
        finally
        {
            _vcamOpLock.Release();
        }
    }

    /// <summary>
    /// Makes sure every listed camera has a running output sink. It records only the outputs
    /// created by this call, and an already-running channel adds nothing. If any step fails, just
    /// those new outputs are stopped again, and all failures are reported together.
    /// </summary>
    private async Task EnsureVcamSinksRunningAsync()
    {
        var started = new List<int>();
        try
        {
            foreach (var camera in _vcamManager.Cameras)
            {
                if (await EnsureVcamChannelSinkRunningAsync(camera.ChannelId).ConfigureAwait(false) is { } created)
                    started.Add(created.Id);
            }
            EnsurePropertySyncTimerRunning();
            if (_projecting)
            {
                await StopStandaloneProjectionPipelineAsync().ConfigureAwait(false);
            }
        }
        catch (Exception startEx)
        {
            var failures = new List<System.Runtime.ExceptionServices.ExceptionDispatchInfo>
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(startEx),
            };
            foreach (var outputId in started)
            {
                try
                {
                    await StopOutputByIdAsync(outputId).ConfigureAwait(false);
                }
                catch (Exception rollbackEx)
                {
                    CaptureDistinctStopAllFailure(
                        failures, rollbackEx, $"vcam#{outputId} start rollback");
                }
            }
            ThrowStopAllFailures(failures, "Virtual-camera output start");
            // If ThrowStopAllFailures returns instead of throwing, the original start exception is
            // rethrown here.
            throw;
        }
    }

    /// <summary>
    /// Creates and registers one virtual-camera output for a channel. It returns null when the
    /// registry already holds a VCam output for that channel. Otherwise it sizes the pipeline from
    /// the channel's publisher, with Backpressure dropping. It builds a synchronous sink whose
    /// callback publishes each compositor frame with a monotonic timestamp, then registers the
    /// pipeline, instance, metrics and video sink. Any failure rolls the steps back.
    /// </summary>
    private async Task<OutputInstance?> EnsureVcamChannelSinkRunningAsync(string channelId)
    {
        lock (_pipelineLock)
        {
            foreach (var existing in _registry.Values)
            {
                if (existing.Kind == OutputKind.VCam &&
                    existing.VirtualCameraChannelId == channelId)
                    return null;
            }
        }

        if (_gpuRenderer is null || _compositorService is null
            || _vcamManager is not Engine.Windows.VCam.WindowsVirtualCameraManager windowsVcam)
        {
            throw new InvalidOperationException(
                "Virtual cameras require the shared Windows render driver.");
        }

        // A channel with no publisher fails the start, because there would be no backend to
        // deliver frames to.
        var publisher = windowsVcam.CreateFramePublisher(channelId)
            ?? throw new InvalidOperationException($"Virtual camera '{channelId}' has no active backend.");
        var outputCfg = new Output.CompositorConfig
        {
            Width               = publisher.Width,
            Height              = publisher.Height,
            Fps                 = publisher.Fps,
            DropPolicy          = Output.DropPolicy.Backpressure,
            CompositorThreadPriority = ThreadPriority.Normal
        };

        var pipeline = new Output.OutputPipeline(_scene, outputCfg, _gpuRenderer);
        var instance = new OutputInstance(OutputKind.VCam, pipeline, null, channelId);
        var fixedRenderer = _gpuRenderer!;
        // Created lazily by the first frame that needs a canvas readback, then reused for every
        // later frame.
        Func<Interfaces.Nv12FrameMetadata, Interfaces.Nv12ReadbackResult>? fixedReadback = null;
        // A negative base means no frame has been published yet; the first successful frame sets
        // it to 0.
        long timestampBaseNs = -1L;
        long currentTimestampNs = 0L;
        var readbackFailures = 0;
        var surfaceWidth = publisher.Width;
        var surfaceHeight = publisher.Height;
        var readbackFailureTracker = new Output.ConsumerEpochNv12ReadbackFailureTracker(
            $"VCam '{channelId}' CPU readback");
        // Reports a consume failure only while the publisher is active and only when
        // TryOpenFailureEpoch, called under _pipelineLock, returns true. Otherwise the report is
        // dropped.
        Action<string> reportConsumeFailure = message =>
        {
            if (!publisher.IsActive) return;
            bool opened;
            lock (_pipelineLock)
            {
                opened = _compositorService.VideoMixDriver.SamplingAdmission.TryOpenFailureEpoch();
            }
            if (!opened) return;
            publisher.ReportFailure(new InvalidOperationException(message), false);
        };
        // The frame callback returns true for a published frame or a tolerated skip. A skip is a
        // closed consumer or a stale surface. It returns false after it has reported a failure
        // through reportConsumeFailure.
        var readbackSink = new Output.SynchronousProgramFrameGpuOutputSink(
            2,
            publisher.Fps,
            (metadata, span) =>
            {
                // All cameras share one renderer; locking it serializes device use and the lazily
                // created shared readback.
                lock (fixedRenderer)
                {
                    // A cheap check before the pipeline lock is taken; it is repeated below under
                    // the lock because the publisher can stop in between.
                    if (!publisher.IsActive) return false;
                    var lockWon = false;
                    Nv12PublicationOutcome outcome = Nv12PublicationOutcome.Success;
                    long timestamp = 0L;
                    try
                    {
                        // lockWon records whether the lock was actually taken, so the finally
                        // block exits it only in that case.
                        lockWon = _pipelineLock.TryEnter(Timeout.Infinite);
                        if (!publisher.IsActive)
                        {
                            outcome = Nv12PublicationOutcome.Inactive;
                        }
                        else
                        {
                            // First published frame anchors the timeline at the running timestamp;
                            // later frames derive from the output slot, e.g. slot 90 at 30 fps gives
                            // 3_000_000_000 ns minus the base. checked() turns a multiply overflow
                            // into OverflowException, reported as SizeOverflow below.
                            timestamp = timestampBaseNs < 0
                                ? currentTimestampNs
                                : checked(((span.FirstSlot * 1_000_000_000L)
                                    / publisher.Fps) - timestampBaseNs);
                            // At 30 fps the first frame gets timestamp 0 and sets
                            // currentTimestampNs to 33_333_333. Slot 1 then gives 33_333_333 and
                            // is accepted. A repeated slot 0 gives 0 and is rejected as
                            // InvalidTimestamp.
                            if (timestamp < currentTimestampNs)
                            {
                                outcome = Nv12PublicationOutcome.InvalidTimestamp;
                            }
                            else if (!publisher.RequiresCanvasReadback)
                            {
                                // GPU channels copy the shared texture and filtered CPU channels
                                // fill from the renderer; the manager reports consume failures.
                                outcome = publisher.PublishCurrent(timestamp, metadata,
                                        channel => reportConsumeFailure($"VCam '{channel}' frame consume failed."))
                                    ? Nv12PublicationOutcome.Success
                                    : Nv12PublicationOutcome.ConsumerClosed;
                            }
                            else
                            {
                                // Virtual-camera consumers do not receive DX11 texture ownership.
                                // The readback is created once at the first canvas frame, at the
                                // publisher's fixed size, reads the exact NV12 image of this
                                // metadata and is reused for every later frame; the output owns
                                // its lease.
                                if (fixedReadback is null)
                                {
                                    // The lease is stored on the instance so that both normal stop
                                    // and DisposeSharedOutputLease in the rollback below can
                                    // release it.
                                    fixedReadback = EnableCaptureOutput(
                                        fixedRenderer, surfaceWidth, surfaceHeight, out var readbackLease);
                                    instance.SharedOutputLease = readbackLease;
                                }
                                var mapped = fixedReadback(metadata);
                                // A failure the tracker reports for the current consumer epoch
                                // ends this frame at once with false and skips publication.
                                if (readbackFailureTracker.Observe(
                                        windowsVcam.ConsumerEpoch, true, mapped.Status) is { } trackerFailure)
                                {
                                    reportConsumeFailure(trackerFailure.Message);
                                    return false;
                                }
                                // A readback that is not ready becomes StaleSurface, a tolerated
                                // skip. A canvas that PublishCanvas rejects becomes
                                // IncompatibleFormat.
                                outcome = !mapped.IsReady
                                    ? Nv12PublicationOutcome.StaleSurface
                                    : publisher.PublishCanvas(VirtualCamera.VCamCpuCanvasFrame.Ready(
                                        mapped.Data, surfaceWidth, surfaceHeight, timestamp, metadata))
                                        ? Nv12PublicationOutcome.Success
                                        : Nv12PublicationOutcome.IncompatibleFormat;
                            }
                        }
                    }
                    catch (OverflowException ex)
                    {
                        // Returns from inside the catch; the finally block below still releases
                        // _pipelineLock first.
                        outcome = Nv12PublicationOutcome.SizeOverflow;
                        var oversize = new InvalidOperationException(
                            $"VCam '{channelId}' NV12 publication size overflow: {ex.Message}",
                            ex);
                        reportConsumeFailure(oversize.Message);
                        return false;
                    }
                    finally
                    {
                        if (lockWon)
                        {
                            _pipelineLock.Exit();
                        }
                    }

                    if (outcome == Nv12PublicationOutcome.Success)
                    {
                        // Only a published frame advances the timeline: the next timestamp must be
                        // at least this one plus one frame interval, which is 1_000_000_000 / Fps
                        // nanoseconds.
                        timestampBaseNs = 0L;
                        currentTimestampNs = timestamp + 1_000_000_000L / publisher.Fps;
                        return true;
                    }

                    // Skips leave the timeline unchanged and return true, so the sink does not
                    // treat them as failures.
                    if (outcome == Nv12PublicationOutcome.ConsumerClosed
                        || outcome == Nv12PublicationOutcome.StaleSurface)
                    {
                        return true;
                    }

                    // SizeOverflow never reaches this switch, because its catch branch has already
                    // returned, so it would fall to the default message.
                    var readbackFailure = outcome switch
                    {
                        Nv12PublicationOutcome.Inactive =>
                            new InvalidOperationException(
                                $"VCam '{channelId}' readback was committed but publication is inactive."),
                        Nv12PublicationOutcome.IncompatibleFormat =>
                            new InvalidOperationException(
                                $"VCam '{channelId}' requires native CPU NV12 layout at {surfaceWidth}x{surfaceHeight}."),
                        Nv12PublicationOutcome.InvalidTimestamp =>
                            new InvalidOperationException(
                                $"VCam '{channelId}' generated a non-monotonic publication timestamp."),
                        _ => new InvalidOperationException(
                            $"VCam '{channelId}' readback failed with {outcome}."),
                    };
                    reportConsumeFailure(readbackFailure.Message);
                    return false;
                }
            },
            () => true,
            failure => publisher.ReportFailure(
                CreateNv12PipelineException($"VCam '{channelId}'", failure), false),
            null,
            dropped => instance.RuntimeMetricsSession?.AddSinkQueueDropped(dropped),
            () => publisher.IsActive);
        var cpuSink = readbackSink;
        var registered = false;
        var pipelineStarted = false;
        try
        {
            // The compositor registration comes before the pipeline starts, and before the
            // instance enters the registry.
            Services.ExternalRendererRegistration.Execute(
                _compositorService.RegisterOutputPipeline(),
                static () => { },
                true);

            WireAnimationStore(pipeline);
            pipeline.MarkVideoDriverDriven();
            pipeline.Start();
            pipelineStarted = true;
            lock (_pipelineLock)
            {
                // Checked under the same lock as the registry insert, so no instance is added once
                // disposal or GPU recovery has begun.
                if (_engineDisposeRequested || _gpuRecoveryAdmission is not null)
                {
                    throw new InvalidOperationException(
                        "Virtual-camera output publication is closed during engine disposal.");
                }
                AddOutputInstanceLocked(instance);
                registered = true;
            }
            AttachOutputRuntimeMetrics(instance, null);
            // Frame rate is published as the whole-number Fps over a denominator of 1.
            instance.RuntimeMetricsSession!.PublishVideoFormat(
                publisher.Width,
                publisher.Height,
                publisher.Fps,
                frameRateDenominator: 1);
            instance.VideoSinkLease = _compositorService.RegisterVideoSink(
                cpuSink,
                $"vcam#{instance.Id}:{channelId}",
                instance.MediaAdmission,
                instance.RuntimeMetricsSession);
            // If the publisher stopped during registration, this throws, and the rollback below
            // removes the half-registered output.
            if (!publisher.IsActive)
                throw new InvalidOperationException($"Virtual camera '{channelId}' stopped during output registration.");
            instance.CommitRunning(static publish => publish());
            return instance;
        }
        catch (Exception startEx)
        {
            try
            {
                // Once the instance is in the registry, rollback removes it and uses the normal
                // instance stop. Before that, rollback stops the pipeline if it started, disposes
                // it, and then releases any shared readback lease. The cleanup error is raised
                // even when pipeline disposal also throws.
                if (registered)
                {
                    lock (_pipelineLock)
                    {
                        OutputInstance? removedOnFailure;
                        RemoveOutputInstanceLocked(instance.Id, out removedOnFailure);
                        BeginStopTransactionLocked(instance);
                    }
                    await StopInstanceAsync(instance).ConfigureAwait(false);
                }
                else
                {
                    try
                    {
                        if (pipelineStarted)
                        {
                            await pipeline.StopAsync().ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        try
                        {
                            DisposeOutputPipelineForRecovery(pipeline);
                        }
                        finally
                        {
                            if (DisposeSharedOutputLease(
                                    instance, out var preservedProvenance) is { } cleanupEx)
                            {
                                throw cleanupEx;
                            }
                        }
                    }
                }
            }
            catch (Exception rollbackEx)
            {
                // When both the start and the rollback fail, the caller gets both exceptions
                // together; otherwise the original start exception is rethrown unchanged.
                throw new AggregateException(
                    $"Virtual camera '{channelId}' start and rollback failed.",
                    startEx, rollbackEx);
            }
            throw;
        }
        finally
        {
            // Set on every path, so anything waiting on StartCompletion is released whether the
            // start succeeded or failed.
            instance.StartCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// Acts on the first terminal failure of an active virtual-camera output. It is ignored when
    /// the publisher is inactive, when a CPU-only failure hits a channel that needs no canvas
    /// readback, or when the instance already holds a terminal failure. Otherwise it closes media
    /// admission and schedules a detached cleanup, which is tracked in _deferredCleanupTasks and
    /// observed for failures.
    /// </summary>
    private void ReportVcamTerminal(OutputInstance instance,
        Engine.Windows.VCam.VCamChannelFramePublisher publisher,
        Exception failure, bool cpuOnly)
    {
        if (!publisher.IsActive
            || (cpuOnly && !publisher.RequiresCanvasReadback)
            || !instance.TryMarkTerminalFailure(failure))
            return;

        // Admission is closed before anything else, so the producer delivers no further frames or
        // failures after this call.
        instance.StopMediaAdmission();
        Diagnostics.DiagnosticsLogger.Error("VCam",
            $"Output #{instance.Id} terminal failure: {failure}");
        // Freeze the producer first. No Frame/failure can be delivered after
        // this returns, while the API still reports Running until cleanup ends.
        Task cleanupTask;
        lock (_pipelineLock)
        {
            if (_engineDisposeRequested)
            {
                // The Dispose stop-all task owns this instance. A second detached
                // terminal cleanup/retry would race its native-resource release;
                // the preserved terminal state remains visible for inspection.
                return;
            }
            lock (_deferredCleanupLock)
            {
                using (ExecutionContext.IsFlowSuppressed() ? default(AsyncFlowControl?) : ExecutionContext.SuppressFlow())
                {
                    // The cleanup runs on a thread-pool worker without the caller's
                    // ExecutionContext, using the same conditional SuppressFlow as the NDI failure
                    // path.
                    cleanupTask = Task.Run(
                        () => StopVcamAfterTerminalAsync(instance, publisher, failure));
                }
                // The task is added under both locks, so the dispose check above and this
                // registration cannot be split by a concurrent disposal.
                _deferredCleanupTasks.Add(cleanupTask);
            }
        }
        ObserveDeferredCleanupAsync(cleanupTask, instance.Id, "virtual-camera-terminal");
    }

    /// <summary>
    /// Runs terminal cleanup under _vcamOpLock, which keeps it from overlapping camera additions.
    /// It stops the output, and if the publisher is still active, reports the failure before
    /// removing the camera from discovery. If cleanup fails, the original failure is still reported
    /// to the publisher.
    /// </summary>
    private async Task StopVcamAfterTerminalAsync(
        OutputInstance instance,
        Engine.Windows.VCam.VCamChannelFramePublisher publisher,
        Exception failure)
    {
        await _vcamOpLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopOutputByIdAsync(instance.Id).ConfigureAwait(false);
            // An inactive publisher means the channel is already gone, so there is nothing to
            // report or remove.
            if (publisher.IsActive)
            {
                // Report first so no running app sees a disappeared device with a
                // bare Running state; then remove the device from discovery.
                publisher.ReportFailure(failure, false);
                await RemoveVirtualCameraCoreAsync(publisher.ChannelId)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception cleanupEx)
        {
            Diagnostics.DiagnosticsLogger.Error("VCam",
                $"Terminal cleanup of output #{instance.Id} failed; original failure retained: {cleanupEx}");
            publisher.ReportFailure(failure, false);
        }
        finally
        {
            _vcamOpLock.Release();
        }
    }

    /// <summary>Result of one virtual-camera frame publication.</summary>
    private enum Nv12PublicationOutcome
    {
        /// <summary>
        /// The only outcome that advances the timestamp timeline.
        /// </summary>
        Success,
        /// <summary>
        /// The publisher stopped after the pipeline lock was taken.
        /// </summary>
        Inactive,
        IncompatibleFormat,
        /// <summary>
        /// The computed timestamp fell below the next allowed timestamp.
        /// </summary>
        InvalidTimestamp,
        /// <summary>
        /// Set when the checked timestamp arithmetic overflows; reported directly from the catch
        /// branch.
        /// </summary>
        SizeOverflow,
        /// <summary>
        /// Tolerated: the frame callback returns true without advancing the timeline.
        /// </summary>
        ConsumerClosed,
        /// <summary>
        /// A readback that was not ready; also tolerated without advancing the timeline.
        /// </summary>
        StaleSurface,
    }
}
