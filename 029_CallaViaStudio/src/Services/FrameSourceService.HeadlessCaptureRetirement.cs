/*
 * Manages the input side and the shutdown of a headless screen-capture source. Input calls are
 * admitted as counted leases, and each lease is refused once disposal or input recovery has begun.
 * Input-target changes are queued, then published to listeners one at a time under the publish
 * lock, and only while no input call is active. Disposal releases pressed input, waits for leases
 * to drain and runs guarded cleanup stages. An engine that implements IAsyncCaptureRetirement is
 * instead retired off-thread, and a static async-local scope chain stops a publication or
 * retirement from blocking on its own retirement.
 */
using CallaVia.Studio.Ai;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Browser;
using CallaVia.Studio.CrashRecovery;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Domain;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.IO.Compression;
using Avalonia.Threading;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable,
    IActiveDocumentConsumer
{
    internal sealed partial class HeadlessCaptureSource : IScreenCaptureSource, ICaptureRouteTelemetrySource,
        IDmaBufFrameSourceProvider, IIosurfaceFrameSourceProvider,
        ICapturedWindowInputTargetSource, ICapturedWindowInputTargetSelector, ICapturedWindowInputSink,
        ICapturedWindowPointerInputSink, IDisposable
    {
        /// <summary>
        /// Static, so every source shares one async flow value; each scope records its owner so
        /// that checks can ignore scopes from other sources.
        /// </summary>
        private static readonly AsyncLocal<CaptureRetirementScope?> AsyncCaptureRetirementScope = new();

        /// <summary>
        /// The recovery epoch stored in _inputRecoveryAdmission. While one is set,
        /// TryEnterInputCall refuses leases and target changes collapse into PendingTargetSnapshot
        /// instead of the queue.
        /// </summary>
        internal sealed class CaptureInputRecoveryAdmission
        {
            internal bool Accepted;
            internal bool RequiresFinalRelease;
            internal bool Resuming;
            internal CapturedWindowInputTargetSnapshot? PendingTargetSnapshot;
            /// <summary>
            /// Continuations run asynchronously, so code awaiting recovery, such as asynchronous
            /// retirement, does not resume inline on the thread that completes the epoch.
            /// </summary>
            internal readonly TaskCompletionSource Completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            internal CaptureInputRecoveryAdmission(HeadlessCaptureSource owner)
            {
                Owner = owner;
            }

            internal HeadlessCaptureSource Owner { get; }
        }

        /// <summary>
        /// Combined result of releasing window and pointer input.
        /// </summary>
        internal readonly record struct CaptureInputReleaseOutcome(
            CapturedWindowInputDispatchResult? Window,
            CapturedWindowPointerDispatchResult? Pointer)
        {
            /// <summary>
            /// A missing part counts as success. For example, Window null and Pointer {Succeeded:
            /// true, Failure: None} gives true, while Window {Succeeded: true} with any Failure
            /// other than None gives false.
            /// </summary>
            internal bool Succeeded =>
                (Window is null or { Succeeded: true, Failure: CapturedWindowInputDispatchFailure.None }) &&
                Pointer is null or { Succeeded: true, Failure: CapturedWindowPointerDispatchFailure.None };
        }

        /// <summary>
        /// Carries the release outcome so a catcher can inspect which of the window or pointer
        /// parts failed.
        /// </summary>
        internal sealed class CaptureInputReleaseException :
            InvalidOperationException
        {
            internal CaptureInputReleaseException(CaptureInputReleaseOutcome outcome)
                : base("Pressed capture input could not be released for recovery.") => Outcome = outcome;

            internal CaptureInputReleaseOutcome Outcome { get; }
        }

        private sealed partial class CaptureRetirementScope
        {
            /// <summary>
            /// Set to 1 at construction and cleared with Volatile.Write when the scope ends. A
            /// scope that has already flowed into other async work stops counting as active once
            /// this is cleared.
            /// </summary>
            internal int Active;

            /// <summary>
            /// Parent is the scope current when this one was created, and the chain is walked by
            /// VerifyAsynchronousCaptureWaitAccess.
            /// </summary>
            public CaptureRetirementScope(HeadlessCaptureSource owner,
                CaptureRetirementScope? parent)
            {
                Owner = owner;
                Parent = parent;
                Active = 1;
            }

            internal HeadlessCaptureSource Owner { get; }
        }

        /// <summary>
        /// A refused admission returns Disposed or TargetUnavailable without touching the backend.
        /// A missing window-input backend returns TargetUnavailable.
        /// </summary>
        public CapturedWindowInputDispatchResult ReleasePressedKeys()
        {
            if (!TryEnterInputCall(out var activeInputCall))
            {
                return WindowInputClosed();
            }
            using (activeInputCall)
            {
                return _windowInput?.ReleasePressedKeys() ?? WindowInputUnavailable();
            }
        }

        /// <summary>
        /// Same admission rules as ReleasePressedKeys, but it forwards to the backend's full
        /// pressed-input release.
        /// </summary>
        public CapturedWindowInputDispatchResult ReleasePressedInput()
        {
            if (!TryEnterInputCall(out var activeInputCall))
            {
                return WindowInputClosed();
            }
            using (activeInputCall)
            {
                return _windowInput?.ReleasePressedInput() ?? WindowInputUnavailable();
            }
        }

        /// <summary>
        /// A refused admission or a missing backend yields a default snapshot instead of a failure
        /// result.
        /// </summary>
        public CapturedWindowInputTelemetrySnapshot GetInputTelemetrySnapshot()
        {
            if (!TryEnterInputCall(out var activeInputCall))
            {
                return default;
            }
            using (activeInputCall)
            {
                return _windowInput?.GetInputTelemetrySnapshot() ?? default;
            }
        }

        /// <summary>
        /// Counts one active input call. While the count is non-zero, target-change publication is
        /// held back and disposal waits on _inputCallsDrained.
        /// </summary>
        private bool TryEnterInputCall(out InputCallLease lease)
        {
            // Unlocked fast-path rejection. A thread that owns recovery control is refused, so it
            // cannot lease input during its own recovery.
            if (Volatile.Read(in _disposeState) != 0 ||
                Volatile.Read(in _inputRecoveryAdmission) is not null ||
                _inputRecoveryControlOwner?.IsOwnerThread == true)
            {
                lease = default;
                return false;
            }
            // Taking the publish lock orders admission against a running publication and against
            // Dispose, which holds this lock while it waits for leases to drain.
            lock (_inputTransitionPublishSync)
            {
                using var lifetimeLease = _inputLifetimeSync.EnterScope();
                // Rechecked under the lifetime lock because disposal or recovery may have started
                // between the fast path and lock entry.
                if (_disposeState != 0 || _inputRecoveryAdmission is not null)
                {
                    lease = default;
                    return false;
                }
                // Only the 0-to-1 transition resets the drained signal. With two overlapping
                // calls, the second only increments the count.
                if (_activeInputCallCount++ == 0)
                {
                    _inputCallsDrained.Reset();
                }

                lease = new InputCallLease(this);
                return true;
            }
        }

        /// <summary>
        /// Undoes one successful TryEnterInputCall. An unmatched call throws instead of driving the
        /// count negative.
        /// </summary>
        private void ExitInputCall()
        {
            var resumeTransitions = false;
            using (_inputLifetimeSync.EnterScope())
            {
                // For example, a count of 0 here means a lease was released twice or was never
                // admitted.
                if (_activeInputCallCount <= 0)
                {
                    throw new InvalidOperationException("Input-call lease was released without a matching admission.");
                }

                _activeInputCallCount--;
                if (_activeInputCallCount == 0)
                {
                    _inputCallsDrained.Set();
                    // The last leaver starts any transitions that queued while calls were active.
                    // Publication itself happens below, outside the lifetime lock.
                    resumeTransitions = TryStartInputTransitionPumpLocked();
                }
            }

            // A transition queued while actions were active cannot noop. Resume it
            // only when no new input action was admitted before this lease exited,
            // and after the publish/lifetime locks have been cleanly released.
            if (resumeTransitions)
            {
                DrainInputTargetTransitions();
            }
        }

        private static CapturedWindowPointerDispatchResult PointerInputUnavailable() =>
            new(false, CapturedWindowPointerDispatchFailure.TargetUnavailable, 0);

        /// <summary>
        /// Reports Disposed once disposal has begun, and otherwise TargetUnavailable, which is the
        /// case when recovery or recovery-thread ownership refused the call.
        /// </summary>
        private CapturedWindowPointerDispatchResult PointerInputClosed() =>
            new(false, Volatile.Read(in _disposeState) != 0
                    ? CapturedWindowPointerDispatchFailure.Disposed
                    : CapturedWindowPointerDispatchFailure.TargetUnavailable,
                0);

        private static CapturedWindowInputDispatchResult WindowInputUnavailable() =>
            new(false, CapturedWindowInputDispatchFailure.TargetUnavailable, 0, 0);

        /// <summary>
        /// Window-input counterpart of PointerInputClosed, with both counts zero.
        /// </summary>
        private CapturedWindowInputDispatchResult WindowInputClosed() =>
            new(false, Volatile.Read(in _disposeState) != 0
                    ? CapturedWindowInputDispatchFailure.Disposed
                    : CapturedWindowInputDispatchFailure.TargetUnavailable, 0, 0);

        /// <summary>
        /// Handler for the target source's change event. After disposal the change is dropped.
        /// </summary>
        private void OnCapturedWindowInputTargetChanged(CapturedWindowInputTargetSnapshot snapshot)
        {
            var resumeTransitions = false;
            using (_inputLifetimeSync.EnterScope())
            {
                if (_disposeState != 0)
                {
                    return;
                }
                // During recovery only the latest snapshot is kept. Two changes during one epoch
                // leave just the second, which the resuming drain publishes last.
                var admission = _inputRecoveryAdmission;
                if (admission is not null)
                {
                    admission.PendingTargetSnapshot = snapshot;
                    return;
                }

                // Queued in arrival order. If a pump is already running or calls are active, the
                // snapshot waits for that pump or for ExitInputCall.
                _pendingInputTargetTransitions.Enqueue(snapshot);
                resumeTransitions = TryStartInputTransitionPumpLocked();
            }

            if (resumeTransitions)
            {
                DrainInputTargetTransitions();
            }
        }

        /// <summary>
        /// Must be called under the lifetime lock. Returns true only when the caller is now
        /// responsible for calling DrainInputTargetTransitions.
        /// </summary>
        private bool TryStartInputTransitionPumpLocked()
        {
            if (_disposeState != 0 ||
                _inputRecoveryAdmission is not null || _activeInputCallCount != 0 ||
                _inputTransitionPumpRunning ||
                _pendingInputTargetTransitions.Count == 0)
            {
                return false;
            }

            // Records a publication admission that the drain's finally block must balance by
            // decrementing _inputPublicationCount.
            AdmitInputPublicationLocked();
            return true;
        }

        /// <summary>
        /// Publishes queued snapshots to listeners one at a time until the queue empties, calls
        /// become active, disposal starts or a different recovery epoch appears. With
        /// resumingAdmission it also publishes that epoch's pending snapshot and then closes the
        /// epoch.
        /// </summary>
        private void DrainInputTargetTransitions(
            CaptureInputRecoveryAdmission? resumingAdmission = null,
            CancellationToken resumeCancellationToken = default)
        {
            // Pushes a scope for this source so that a listener which disposes the source is
            // rejected by VerifyAsynchronousCaptureWaitAccess instead of waiting for itself.
            var priorScope = AsyncCaptureRetirementScope.Value;
            var publicationScope = new CaptureRetirementScope(this, priorScope);
            AsyncCaptureRetirementScope.Value = publicationScope;
            var publicationFinalizesDisposal = false;
            try
            {
                lock (_inputTransitionPublishSync)
                {
                    while (true)
                    {
                        // Only a recovery resume can be cancelled, and the check runs before each
                        // snapshot is taken.
                        if (resumingAdmission is not null)
                        {
                            resumeCancellationToken.ThrowIfCancellationRequested();
                        }
                        CapturedWindowInputTargetSnapshot snapshot;
                        Action<CapturedWindowInputTargetSnapshot>? listeners;
                        using (var transitionLease = _inputLifetimeSync.EnterScope())
                        {
                            // Disposal discards the whole backlog, so no listener sees a target
                            // after disposal began.
                            if (_disposeState != 0)
                            {
                                _pendingInputTargetTransitions.Clear();
                                _inputTransitionPumpRunning = false;
                                publicationFinalizesDisposal = true;
                                return;
                            }
                            // A new recovery epoch owns the pending state now, so this pump stops
                            // and leaves the queue for that epoch.
                            if (_inputRecoveryAdmission is not null &&
                                !ReferenceEquals(_inputRecoveryAdmission, resumingAdmission))
                            {
                                _inputTransitionPumpRunning = false;
                                publicationFinalizesDisposal = true;
                                return;
                            }
                            // Stops when calls are active, or when both the queue and the resuming
                            // snapshot are empty. When resuming, stopping here also validates and
                            // clears the epoch, which reopens input admission.
                            if (_activeInputCallCount != 0 ||
                                _pendingInputTargetTransitions.Count == 0 &&
                                resumingAdmission?.PendingTargetSnapshot is null)
                            {
                                // A preserved backlog got new input actions. They
                                // remain quiescence-gated, and disposal can now
                                // observe input-teardown exact.
                                _inputTransitionPumpRunning = false;
                                publicationFinalizesDisposal = true;
                                if (resumingAdmission is not null)
                                {
                                    ValidateInputRecoveryAdmissionLocked(
                                        resumingAdmission, requireCurrent: true);
                                    if (_activeInputCallCount != 0)
                                    {
                                        throw new InvalidOperationException(
                                            "Input leases reentered a closed recovery epoch.");
                                    }
                                    Volatile.Write(ref _inputRecoveryAdmission, null);
                                }
                                return;
                            }
                            // Queued snapshots go before the recovery snapshot, so the latest
                            // target recorded during recovery is published last.
                            if (_pendingInputTargetTransitions.Count > 0)
                            {
                                snapshot = _pendingInputTargetTransitions.Dequeue();
                            }
                            else
                            {
                                snapshot = resumingAdmission!.PendingTargetSnapshot!.Value;
                                resumingAdmission.PendingTargetSnapshot = null;
                            }
                            // The delegate is read under the lock, and listeners added after this
                            // point do not see this snapshot.
                            listeners = _capturedWindowInputTargetChanged;
                        }

                        // With no listeners the snapshot is consumed without being delivered.
                        if (listeners is null)
                        {
                            continue;
                        }
                        // Each listener is invoked separately, so one failure does not stop the
                        // rest.
                        foreach (var listener in listeners.GetInvocationList().Cast<Action<CapturedWindowInputTargetSnapshot>>())
                        {
                            // Disposal is rechecked between listeners, and once it starts the
                            // remaining listeners are skipped for this snapshot.
                            using (_inputLifetimeSync.EnterScope())
                            {
                                if (_disposeState != 0)
                                {
                                    break;
                                }
                            }
                            // Listener exceptions are logged and swallowed, so publication
                            // continues with the next listener and snapshot.
                            try
                            {
                                listener(snapshot);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticsLogger.Error("ScreenCaptureInputTarget", ex);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Cleared before the scope is popped, so copies of this scope in other async flows
                // stop blocking retirement waits.
                Volatile.Write(ref publicationScope.Active, 0);
                AsyncCaptureRetirementScope.Value = priorScope;
                TaskCompletionSource? drained = null;
                Exception? drainFailure;
                using (_inputLifetimeSync.EnterScope())
                {
                    if (!publicationFinalizesDisposal)
                    {
                        _inputTransitionPumpRunning = false;
                    }
                    // An unmatched decrement stores a failure that stays set, so this and every
                    // later drained signal completes with that exception.
                    if (_inputPublicationCount <= 0)
                    {
                        _inputPublicationFailure =
                            new InvalidOperationException(
                                "Input publication returned without matching admission.");
                        drained = _inputPublicationsDrained;
                    }
                    else if (--_inputPublicationCount == 0)
                    {
                        drained = _inputPublicationsDrained;
                        _inputPublicationsDrained = null;
                    }

                    drainFailure = _inputPublicationFailure;
                }
                // The signal is completed outside the lock, and its continuations run
                // asynchronously if the signal was created that way.
                if (drainFailure is { } failure)
                {
                    drained?.TrySetException(failure);
                }
                else
                {
                    drained?.TrySetResult();
                }
            }
        }

        /// <summary>
        /// Releases held input once during shutdown and never throws. Window input is preferred,
        /// and pointer buttons are released only when no window-input backend exists.
        /// </summary>
        private void ReleaseInputForDispose()
        {
            try
            {
                // The headless wrapper exposes the exact input contact instead of
                // the pointer-only backend, so retiring this selected target must
                // bind the same release scope that accepted the pressed keys.
                if (_windowInput is not null)
                {
                    // Retirement persists accounting and metadata, so a stale
                    // native key handle must not block lifecycle-only release.
                    var release = _windowInput.ReleasePressedInput();
                    // TargetUnavailable is expected when the target is already gone, so only other
                    // failures are logged.
                    if (!release.Succeeded &&
                        release.Failure != CapturedWindowInputDispatchFailure.TargetUnavailable)
                    {
                        DiagnosticsLogger.Warn("ScreenCaptureInput",
                            $"Release on capture-proxy disposal failed: {release.Failure}, " +
                            $"native={release.NativeError}");
                    }
                }
                else if (_pointerInput is not null)
                {
                    // Retirement persists accounting and metadata, so a stale
                    // native handle must not block lifecycle-only release.
                    var release = _pointerInput.ReleasePressedButtons();
                    if (!release.Succeeded &&
                        release.Failure != CapturedWindowPointerDispatchFailure.TargetUnavailable)
                    {
                        DiagnosticsLogger.Warn("ScreenCaptureInput",
                            $"Pointer release on capture-proxy disposal " +
                            $"failed: {release.Failure}, " +
                            $"native={release.NativeError}");
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("ScreenCaptureInput", ex);
            }
        }

        /// <summary>
        /// Clears listeners and the queue under the lock, then removes the event handler without
        /// holding the lifetime lock.
        /// </summary>
        private void UnwireInputTargetForDispose()
        {
            bool wasWired;
            using (_inputLifetimeSync.EnterScope())
            {
                // Once disposal has started, queued retargets must not overwrite
                // the rollback after callers resume against the surviving graph.
                _capturedWindowInputTargetChanged = null;
                _pendingInputTargetTransitions.Clear();
                _inputTransitionPumpRunning = false;
                wasWired = _inputTargetWired;
            }
            // Unsubscribes only if the handler was wired, so a retry after a partial failure does
            // not detach twice.
            if (wasWired && _inputTargetSource is not null)
            {
                _inputTargetSource.CapturedWindowInputTargetChanged -=
                    OnCapturedWindowInputTargetChanged;
            }
            // The flag is cleared only after the unsubscribe succeeded. If it throws, the stage
            // stays incomplete and a later Dispose retries it.
            using (_inputLifetimeSync.EnterScope())
            {
                _inputTargetWired = false;
            }
        }

        /// <summary>
        /// Synchronous disposal. _disposeState is 0 while live, 1 once disposal has begun and 2
        /// after every cleanup stage has completed.
        /// </summary>
        public void Dispose()
        {
            // Engines that support asynchronous retirement take a separate path, and none of the
            // steps below run for them.
            if (_engine is IAsyncCaptureRetirement retiringEngine)
            {
                DisposeAsynchronousCapture(retiringEngine);
                return;
            }

            // Recorded before any state changes. Monitor is reentrant, so a Dispose from inside a
            // publication already holds this lock.
            var publicationAlreadyHeld =
                System.Threading.Monitor.IsEntered(_inputTransitionPublishSync);
            bool engineCleanupAlreadyComplete;
            List<Exception>? failures;
            using (_inputLifetimeSync.EnterScope())
            {
                // A stage failure leaves the state at 1, so a later Dispose repeats only the
                // stages whose completion flags are still false.
                engineCleanupAlreadyComplete = _disposeState == 2;
                if (!engineCleanupAlreadyComplete)
                {
                    _disposeState = 1;
                }
            }
            if (engineCleanupAlreadyComplete)
            {
                // Entering and leaving the publish lock makes a completed Dispose still wait for a
                // publication running on another thread to finish.
                if (!publicationAlreadyHeld)
                {
                    try
                    {
                        // The barrier predates Dispose admission and its owner may
                        // resume only after publication exits. Blocking here is the
                        // source-lifetime contract, distinct from retryable
                        // Dispose-time external UI leases.
                        System.Threading.Monitor.Enter(_inputTransitionPublishSync);
                    }
                    finally
                    {
                        if (System.Threading.Monitor.IsEntered(_inputTransitionPublishSync))
                        {
                            System.Threading.Monitor.Exit(_inputTransitionPublishSync);
                        }
                    }
                }
                return;
            }
            failures = [];
            // This publisher may wait for its own seal to clear; every other
            // thread remains excluded from pump admission.
            try
            {
                // While held, no lease can be admitted and no pump can start on another thread.
                // The state is rechecked in case a concurrent Dispose finished first.
                System.Threading.Monitor.Enter(_inputTransitionPublishSync);
                using (var lifetimeLease = _inputLifetimeSync.EnterScope())
                {
                    if (_disposeState == 2)
                    {
                        return;
                    }
                }
                // The input drain runs once, because the drained signal is disposed at its end and
                // cannot be waited on again.
                if (!_inputDrainFinalized)
                {
                    bool preActionRecoveryCallMayLease;
                    using (_inputLifetimeSync.EnterScope())
                    {
                        preActionRecoveryCallMayLease = _activeInputCallCount != 0;
                    }
                    // Publish closure is now ordered before this bounded release.
                    // Later actions cannot enter, while a call already past the
                    // admission check can still use this full input floor.
                    ReleaseInputForDispose();
                    // Blocks until every admitted lease has exited. Disposal already refuses new
                    // leases, so the count can only fall.
                    _inputCallsDrained.Wait();
                    // Decided before the first release. A call that was active then may have
                    // pressed input after that release, so a second release runs once the call has
                    // exited.
                    if (preActionRecoveryCallMayLease)
                    {
                        // This terminal floor is safe only before action exclusion;
                        // afterward a recovery snapshot could miss a fresh press.
                        ReleaseInputForDispose();
                    }
                    using (var lifetimeLease = _inputLifetimeSync.EnterScope())
                    {
                        // External controller leases have no bounded owner and
                        // cannot stretch the source-internal admission barrier.
                    }
                    _inputCallsDrained.Dispose();
                    _inputDrainFinalized = true;
                }

                // Each stage runs at most once successfully. A failed stage is recorded and the
                // remaining stages still run.
                TryHeadlessDisposeStage(UnwireInputTargetForDispose,
                    ref _inputTargetCleanupCompleted, failures,
                    "input-target unsubscribe");
                TryHeadlessDisposeStage(() =>
                    _engine.StatusMessage -= OnEngineStatus,
                    ref _engineStatusCleanupCompleted, failures,
                    "status unsubscribe");
                TryHeadlessDisposeStage(() =>
                {
                    if (_routeTelemetry is not null)
                    {
                        _routeTelemetry.CaptureRouteChanged -= OnCaptureRouteChanged;
                    }
                    _captureRouteChanged = null;
                }, ref _routeCleanupCompleted, failures,
                    "route unsubscribe");
                TryHeadlessDisposeStage(UnwireRawFramesForDispose,
                    ref _rawFrameCleanupCompleted, failures,
                    "CPU-frame unsubscribe");
                TryHeadlessDisposeStage(_engine.Dispose,
                    ref _engineCleanupCompleted, failures,
                    "engine dispose");
                // The state becomes 2 only when all five stages have completed, so any failure
                // leaves the source retryable.
                if (_inputTargetCleanupCompleted && _engineStatusCleanupCompleted &&
                    _routeCleanupCompleted && _rawFrameCleanupCompleted &&
                    _engineCleanupCompleted)
                {
                    using var lifetimeLease = _inputLifetimeSync.EnterScope();
                    _disposeState = 2;
                }
            }
            finally
            {
                // Exits once for the Enter above. An outer hold taken before Dispose keeps its own
                // recursion count.
                if (System.Threading.Monitor.IsEntered(_inputTransitionPublishSync))
                {
                    System.Threading.Monitor.Exit(_inputTransitionPublishSync);
                }
            }
            // Passes the stage failures collected by this call to ThrowLifecycleFailures after the
            // publish lock has been released.
            ThrowLifecycleFailures(null, failures,
                "Dispose headless screen-capture source");
        }

        /// <summary>
        /// Starts retirement once and then blocks the caller on that same attempt. Repeated calls
        /// share the first attempt's completion, including a fault.
        /// </summary>
        private void DisposeAsynchronousCapture(IAsyncCaptureRetirement engine)
        {
            TaskCompletionSource attempt;
            using (_inputLifetimeSync.EnterScope())
            {
                // A faulted attempt is reused too, so a failed retirement is rethrown by later
                // calls and is not restarted.
                if (_asyncCaptureRetirement is { } existing)
                {
                    attempt = existing;
                }
                else
                {
                    _disposeState = 1;
                    attempt = _asyncCaptureRetirement = new(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // Called under the lifetime lock but not awaited. Its first await forces a
                    // yield, so none of its body runs while this lock is held.
                    RetireAsynchronousCaptureAsync(engine, attempt);
                }
            }
            // Runs after retirement has been started, so a rejected caller still leaves retirement
            // in progress, as the exception messages say.
            VerifyAsynchronousCaptureWaitAccess(engine);
            // The new source cannot observe an already-consumed mailbox before
            // this manual dispose returns. Retirement then proceeds off-thread, so
            // the per-invocation publication barrier keeps no Dispose thread held.
            attempt.Task.WaitAsync(TimeSpan.FromSeconds(10))
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Rejects waits that could never finish: a caller inside this source's publication, or
        /// inside one of this source's active publication or retirement scopes, such as a listener.
        /// </summary>
        private void VerifyAsynchronousCaptureWaitAccess(
            IAsyncCaptureRetirement engine)
        {
            if (System.Threading.Monitor.IsEntered(_inputTransitionPublishSync))
            {
                throw new InvalidOperationException(
                    "A capture input publication cannot wait for its own retirement; retirement has been accepted.");
            }
            // Only scopes that are still active and belong to this source count. A nested scope of
            // another source on the same flow is skipped.
            for (var scope = AsyncCaptureRetirementScope.Value; scope is not null; scope = scope.Parent)
            {
                if (Volatile.Read(in scope.Active) != 0 && ReferenceEquals(scope.Owner, this))
                {
                    throw new InvalidOperationException(
                        "A capture lifecycle boundary cannot wait for its own retirement; retirement has been accepted.");
                }
            }
            // The engine then applies its own rules for who may wait on its retirement.
            engine.VerifyRetirementWaitAccess();
        }

        /// <summary>
        /// Runs the asynchronous shutdown in order: wait for any recovery epoch, drain input, wait
        /// for publications, run the cleanup stages, then dispose the engine. The outcome goes to
        /// completion and is not thrown.
        /// </summary>
        private async Task RetireAsynchronousCaptureAsync(IAsyncCaptureRetirement engine,
            TaskCompletionSource completion)
        {
            // Forces a yield to the thread pool, so the caller returns while this method still
            // holds nothing.
            await Task.CompletedTask.ConfigureAwait(
                ConfigureAwaitOptions.ForceYielding);
            var failures = new List<Exception>();
            var priorScope = AsyncCaptureRetirementScope.Value;
            var scope = new CaptureRetirementScope(this, priorScope);
            AsyncCaptureRetirementScope.Value = scope;
            Exception? outcome = null;
            try
            {
                // Recovery excludes any recoverable predecessor before the new
                // source's eligibility epoch; retirement has no such epoch.
                CaptureInputRecoveryAdmission? recoveryAdmission;
                // Only the recovery epoch current at this point is awaited, and a failure of that
                // epoch is collected while retirement continues.
                using (_inputLifetimeSync.EnterScope())
                {
                    recoveryAdmission = _inputRecoveryAdmission;
                }
                if (recoveryAdmission is not null)
                {
                    try
                    {
                        await recoveryAdmission.Completion.Task.ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        failures.Add(exception);
                    }
                }

                // Same two-pass release and lease drain as synchronous Dispose. _disposeState is
                // already 1, so the lease count can only fall.
                bool preActionRecoveryCallMayLease;
                using (_inputLifetimeSync.EnterScope())
                {
                    preActionRecoveryCallMayLease = _activeInputCallCount != 0;
                }
                ReleaseInputForDispose();
                _inputCallsDrained.Wait();
                if (preActionRecoveryCallMayLease)
                {
                    ReleaseInputForDispose();
                }
                // Disposing the signal and setting the flag together under the lock lets a later
                // synchronous path see that the drain is finished.
                using (_inputLifetimeSync.EnterScope())
                {
                    _inputCallsDrained.Dispose();
                    _inputDrainFinalized = true;
                }
                Task inputPublicationsDrained;
                // The task snapshot is taken under the lock, then awaited outside it, so a
                // publication in progress can finish and decrement its count.
                using (_inputLifetimeSync.EnterScope())
                {
                    inputPublicationsDrained =
                        SnapshotInputPublicationsDrainedLocked();
                }
                // Awaited before any handler is removed, so a running publication completes
                // against a still-wired source.
                await inputPublicationsDrained.ConfigureAwait(false);

                TryHeadlessDisposeStage(UnwireInputTargetForDispose,
                    ref _inputTargetCleanupCompleted, failures,
                    "input-target unsubscribe");
                TryHeadlessDisposeStage(() =>
                    _engine.StatusMessage -= OnEngineStatus,
                    ref _engineStatusCleanupCompleted, failures,
                    "status unsubscribe");
                TryHeadlessDisposeStage(() =>
                {
                    if (_routeTelemetry is not null)
                    {
                        _routeTelemetry.CaptureRouteChanged -= OnCaptureRouteChanged;
                    }
                    _captureRouteChanged = null;
                }, ref _routeCleanupCompleted, failures,
                    "route unsubscribe");
                TryHeadlessDisposeStage(UnwireRawFramesForDispose,
                    ref _rawFrameCleanupCompleted, failures,
                    "CPU-frame unsubscribe");
                // The engine is disposed directly instead of through TryHeadlessDisposeStage,
                // because its disposal is awaited.
                try
                {
                    await engine.DisposeAsync().ConfigureAwait(false);
                    _engineCleanupCompleted = true;
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
                // Collected stage failures surface here and skip the move to state 2, so any
                // failure reaches the catch below.
                ThrowLifecycleFailures(null, failures,
                    "Retire asynchronous headless screen-capture source");
                // Reached only when every step succeeded.
                using (_inputLifetimeSync.EnterScope())
                {
                    _disposeState = 2;
                }
            }
            catch (Exception exception)
            {
                // A retirement failure is handed to NativeResourceQuarantine. If that hand-off
                // also throws, both exceptions are kept together.
                try
                {
                    NativeResourceQuarantine.RetainDeferredNotification(this,
                        exception, "headless-capture-retirement", 0);
                }
                catch (Exception quarantineFailure)
                {
                    exception = new AggregateException(exception, quarantineFailure);
                }
                // Stored and not rethrown, because nothing awaits this task and the failure is
                // reported through completion.
                outcome = exception;
            }
            finally
            {
                // The scope is deactivated and popped before completion is signalled, so code
                // resumed by the signal is not rejected by a stale scope.
                Volatile.Write(ref scope.Active, 0);
                AsyncCaptureRetirementScope.Value = priorScope;
            }
            // Completion is signalled after the finally block, with this flow's async-local value
            // already restored.
            if (outcome is null)
            {
                completion.TrySetResult();
            }
            else
            {
                completion.TrySetException(outcome);
                // Reading Exception marks the fault as observed, so a faulted attempt nobody waits
                // on does not raise an unobserved-task exception.
                _ = completion.Task.Exception;
            }
        }

        /// <summary>
        /// Runs one cleanup stage at most once successfully. A failure is logged, added to failures
        /// and leaves completed false for a later retry.
        /// </summary>
        private static void TryHeadlessDisposeStage(Action cleanup, ref bool completed,
            List<Exception> failures, string stage)
        {
            if (completed)
            {
                return;
            }

            try
            {
                cleanup();
                completed = true;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error("ScreenCaptureLifecycle", exception);
                failures.Add(exception);
            }
        }
    }
}
