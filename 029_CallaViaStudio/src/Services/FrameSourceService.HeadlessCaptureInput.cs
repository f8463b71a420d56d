/*
 * Wraps one screen-capture engine as a headless capture source: settings, monitor/window switching
 * and GPU frames pass straight to the engine, CPU frames are fanned out to local subscribers, and
 * window and pointer input is routed through per-call leases. Input recovery is a three-step
 * protocol driven from the control-owner thread. CloseInputRecoveryAdmission acknowledges a pause
 * epoch and starts a background task that releases pressed input and waits for in-flight calls and
 * publications. WaitForInputRecoveryQuiescenceAsync awaits that task's receipt.
 * ReopenInputRecoveryAdmission reopens publication and drains pending target transitions.
 * _inputLifetimeSync guards the shared epoch, dispose and call-count state, and
 * _inputTransitionPublishSync is always taken outside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.ScreenCapture;
using ScreenCaptureDevice = CallaVia.Studio.ScreenCapture.Models.ScreenCaptureDevice;
using CaptureWindow = CallaVia.Studio.ScreenCapture.Models.CaptureWindow;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    internal sealed partial class HeadlessCaptureSource : IScreenCaptureSource, ICaptureRouteTelemetrySource,
        IDmaBufFrameSourceProvider, IIosurfaceFrameSourceProvider,
        ICapturedWindowInputTargetSource, ICapturedWindowInputTargetSelector,
        ICapturedWindowInputSink, ICapturedWindowPointerInputSink, IDisposable
    {
        /// <summary>
        /// Guards the dispose state, the current recovery admission, the active input-call count
        /// and the publication counters; every check and update of these in this class happens
        /// under it.
        /// </summary>
        private readonly Lock _inputLifetimeSync = new();
        /// <summary>
        /// Serialises add and remove of the target-changed event, so the handler is wired to the
        /// inner target source by at most one subscriber at a time; it is always acquired before
        /// _inputLifetimeSync.
        /// </summary>
        private readonly object _inputTransitionPublishSync = new();
        /// <summary>
        /// Starts signalled, meaning no input call is in flight; recovery quiescence blocks on it
        /// between the first and the optional second release of pressed input.
        /// </summary>
        private readonly ManualResetEventSlim _inputCallsDrained = new(initialState: true);
        private readonly Queue<CapturedWindowInputTargetSnapshot> _pendingInputTargetTransitions = new();
        /// <summary>
        /// Serialises raw-frame subscriber changes together with the engine FrameReady wiring and
        /// the CPU readback lease, so that the subscriber list and the wiring change together.
        /// </summary>
        private readonly Lock _rawFrameSync = new();

        /// <summary>
        /// Written with Volatile.Write only under _rawFrameSync and read without the lock by
        /// OnFrameReady, so frame delivery never contends with subscription changes.
        /// </summary>
        private event Action<CallaVia.Studio.ScreenCapture.MappedBgraFrame>? _rawFrameAvailable;
        private event Action<CaptureRouteSnapshot>? _captureRouteChanged;
        private event Action<CapturedWindowInputTargetSnapshot>? _capturedWindowInputTargetChanged;

        /// <summary>
        /// Acknowledges a pause epoch and returns its admission. A repeated call while an epoch is
        /// recorded returns the existing admission instead of starting a new one, but an epoch
        /// already resuming rejects the request.
        /// </summary>
        internal CaptureInputRecoveryAdmission CloseInputRecoveryAdmission()
        {
            // The later casts to IAsyncCaptureRetirement in the wait and reopen paths rely on this
            // check.
            if (_engine is not IAsyncCaptureRetirement)
                throw new NotSupportedException("Input recovery requires an asynchronous capture retirement owner.");
            VerifyInputRecoveryControlEntry();

            // Built before the lock is taken. When an epoch already exists, this instance is
            // dropped with Accepted still false, so validation would reject it if it ever escaped.
            var admission = new CaptureInputRecoveryAdmission(this);
            lock (_inputLifetimeSync)
            {
                ObjectDisposedException.ThrowIf(_disposeState != 0, this);
                if (_inputRecoveryAdmission is { } acknowledgedAdmission)
                {
                    if (acknowledgedAdmission.Resuming)
                        throw new InvalidOperationException("A resuming input epoch cannot acknowledge a new pause.");
                    return acknowledgedAdmission;
                }
                // Input calls already inside a lease could press input again after the first
                // release, so a second release is required once they drain. With zero calls in
                // flight, a single release is enough.
                admission.RequiresFinalRelease = _activeInputCallCount != 0;
                admission.Accepted = true;
                // Other paths read the current epoch as a volatile field, so the write publishes
                // the fully initialised admission.
                Volatile.Write(ref _inputRecoveryAdmission, admission);
            }
            try
            {
                // The quiescence task runs detached and reports through admission.Completion. The
                // catch below handles only a synchronous failure to start it.
                _ = CompleteInputRecoveryQuiescenceAsync(admission);
            }
            catch (Exception launchFailure)
            {
                // A coordinator can fail before it establishes the acknowledged
                // epoch. Do not leave an unobserved detached admission containing
                // that external cause behind; the exact epoch retains it instead.
                try
                {
                    // The launch failure is kept with this source so it stays reachable after the
                    // detached task is abandoned. If retention fails too, both causes are
                    // aggregated.
                    NativeResourceQuarantine.RetainDeferredNotification(
                        this,
                        launchFailure,
                        "capture-input-recovery-launch",
                        0);
                }
                catch (Exception retentionFailure)
                {
                    launchFailure = new AggregateException(launchFailure, retentionFailure);
                }
                // Faults the receipt. Reading Exception marks it observed, so an unawaited receipt
                // does not raise an unobserved-task exception.
                admission.Completion.TrySetException(launchFailure);
                _ = admission.Completion.Task.Exception;
            }
            return admission;
        }

        /// <summary>
        /// requireCurrent is false, so a caller can still await the receipt of an epoch that is no
        /// longer the recorded one. The owner and accepted checks still apply.
        /// </summary>
        internal Task WaitForInputRecoveryQuiescenceAsync(
            CaptureInputRecoveryAdmission admission,
            CancellationToken cancellationToken)
        {
            lock (_inputLifetimeSync) ValidateInputRecoveryAdmissionLocked(admission, requireCurrent: false);
            VerifyInputRecoveryControlEntry();
            // The engine's wait-access rule is checked only when the wait could actually suspend;
            // a receipt that has already completed is returned without it.
            if (!admission.Completion.Task.IsCompleted)
                VerifyAsynchronousCaptureWaitAccess((IAsyncCaptureRetirement)_engine);
            // Cancellation stops only this wait; the quiescence task keeps running and still
            // completes the receipt.
            return admission.Completion.Task.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Resumes input for an acknowledged epoch. Validation runs twice because the thread, token
        /// and wait-access checks happen outside the lock. Disposal or a different epoch can take
        /// over in between, so the second locked check is authoritative.
        /// </summary>
        internal void ReopenInputRecoveryAdmission(
            CaptureInputRecoveryAdmission admission,
            CancellationToken cancellationToken)
        {
            lock (_inputLifetimeSync)
            {
                ValidateInputRecoveryAdmissionLocked(admission, requireCurrent: true);
                ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            }
            VerifyInputRecoveryControlEntry();
            // A token that can never be cancelled, such as default, is rejected; the resume must
            // be tied to a cancellable recovery phase.
            if (!cancellationToken.CanBeCanceled)
                throw new ArgumentException("Input resume requires the recovery phase's cancellation token.", nameof(cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            VerifyAsynchronousCaptureWaitAccess((IAsyncCaptureRetirement)_engine);

            lock (_inputLifetimeSync)
            {
                ValidateInputRecoveryAdmissionLocked(admission, requireCurrent: true);
                ObjectDisposedException.ThrowIf(_disposeState != 0, this);
                // Reopening needs a receipt that completed successfully, an epoch not already
                // resuming, no transition pump running and no input call in flight. A faulted or
                // still-pending receipt therefore blocks resume.
                if (!admission.Completion.Task.IsCompletedSuccessfully ||
                    admission.Resuming ||
                    _inputTransitionPumpRunning ||
                    _activeInputCallCount != 0)
                {
                    throw new InvalidOperationException("Input admission requires its successful, idle quiescence receipt.");
                }

                // Counting the publication and marking the pump running inside the same lock makes
                // a concurrent reopen fail the _inputTransitionPumpRunning check. A later
                // quiescence snapshot also waits on this publication.
                AdmitInputPublicationLocked();
                admission.Resuming = true;
            }

            // Draining runs outside the lock. Afterwards the recorded epoch must no longer be this
            // admission; if it still is, the check below reports that publication never reopened.
            DrainInputTargetTransitions(admission, cancellationToken);
            lock (_inputLifetimeSync)
            {
                ObjectDisposedException.ThrowIf(_disposeState != 0, this);
                if (ReferenceEquals(_inputRecoveryAdmission, admission))
                    throw new InvalidOperationException("Input publication did not reopen the admitted recovery epoch.");
            }
        }

        /// <summary>
        /// An admission passes only if it was created by this source and accepted under the lock.
        /// With requireCurrent set, it must also be the recorded epoch.
        /// </summary>
        private void ValidateInputRecoveryAdmissionLocked(
            CaptureInputRecoveryAdmission admission,
            bool requireCurrent)
        {
            ArgumentNullException.ThrowIfNull(admission);
            // A caller identity is not a provenance credential. Keep the source
            // checks authoritative even if the token type is exposed through an
            // accidentally broad capability on a future internal carrier.
            if (!ReferenceEquals(admission.Owner, this) || !admission.Accepted ||
                (requireCurrent && !ReferenceEquals(_inputRecoveryAdmission, admission)))
            {
                throw new InvalidOperationException("Input recovery admission belongs to another source or epoch.");
            }
        }

        /// <summary>
        /// The comparison with true also rejects a null control owner, so a source built without
        /// one refuses every recovery request.
        /// </summary>
        private void VerifyInputRecoveryControlEntry()
        {
            if (_inputRecoveryControlOwner?.IsOwnerThread is not true)
                throw new InvalidOperationException(
                    "Input recovery requests require the declared physical control owner, not an input callback or its descendant.");
        }

        /// <summary>
        /// Releases pressed input, waits for in-flight input calls, releases again if Close saw
        /// active calls, then awaits outstanding publications. All failures are combined into a
        /// single fault on the receipt instead of stopping the sequence early.
        /// </summary>
        private async Task CompleteInputRecoveryQuiescenceAsync(CaptureInputRecoveryAdmission admission)
        {
            // Forces the body onto a later continuation, so CloseInputRecoveryAdmission returns
            // its admission before any release or blocking wait begins.
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            // Installs an ambient retirement scope for this source, chained to any prior scope,
            // for the duration of the release and drain. The finally block restores it.
            CaptureRetirementScope? priorScope = AsyncCaptureRetirementScope.Value;
            var scope = new CaptureRetirementScope(this, priorScope);
            AsyncCaptureRetirementScope.Value = scope;
            Exception? failure = null;
            try
            {
                // A failed first release is recorded but does not skip the drain, so in-flight
                // calls are still awaited.
                try { ReleaseInputForRecovery(); }
                catch (Exception releaseFailure) { failure = releaseFailure; }
                // This is a blocking wait on the continuation's thread and lasts until the
                // input-call drain event is set.
                _inputCallsDrained.Wait();
                if (admission.RequiresFinalRelease)
                {
                    try { ReleaseInputForRecovery(); }
                    catch (Exception releaseFailure) { failure = CombineInputRecoveryFailure(failure, releaseFailure); }
                }
                Task publicationsDrained;
                // Taken under the lock so that the failure, the count and the completion source
                // are read consistently. A recorded publication failure makes the await below
                // throw, and the catch combines it with the other failures.
                lock (_inputLifetimeSync)
                    publicationsDrained = SnapshotInputPublicationsDrainedLocked();
                await publicationsDrained.ConfigureAwait(false);
            }
            catch (Exception releaseOrdering)
            {
                failure = CombineInputRecoveryFailure(failure, releaseOrdering);
            }
            finally
            {
                // Marks the scope inactive before restoring the prior one, so any code still
                // holding this scope sees that it has ended.
                Volatile.Write(ref scope.Active, 0);
                AsyncCaptureRetirementScope.Value = priorScope;
            }
            // The receipt completes only after the scope has been restored. It succeeds only if
            // every release and drain step succeeded.
            if (failure is null)
                admission.Completion.TrySetResult();
            else
            {
                admission.Completion.TrySetException(failure);
                _ = admission.Completion.Task.Exception;
            }
        }

        /// <summary>
        /// The window sink is preferred and releases all pressed input. Pointer buttons are
        /// released only when the engine has no window sink. Either outcome that is not successful
        /// is thrown.
        /// </summary>
        private void ReleaseInputForRecovery()
        {
            var releaseOutcome = _windowInput is not null
                ? new CaptureInputReleaseOutcome(_windowInput.ReleasePressedInput(), null)
                : new CaptureInputReleaseOutcome(null, _pointerInput?.ReleasePressedButtons());
            if (!releaseOutcome.Succeeded)
                throw new CaptureInputReleaseException(releaseOutcome);
        }

        /// <summary>
        /// The first publication after the count reaches zero creates a fresh completion source;
        /// later ones share it. Example: count 0 becomes 1 with a new source, then 1 becomes 2
        /// reusing it. Continuations run asynchronously, so completing it never runs awaiters
        /// inline.
        /// </summary>
        private void AdmitInputPublicationLocked()
        {
            if (_inputPublicationCount == 0)
                _inputPublicationsDrained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            _inputPublicationCount++;
            _inputTransitionPumpRunning = true;
        }

        /// <summary>
        /// A recorded publication failure takes precedence over the count. With zero publications
        /// outstanding, an already-completed task is returned.
        /// </summary>
        private Task SnapshotInputPublicationsDrainedLocked()
        {
            if (_inputPublicationFailure is { } failure)
                return Task.FromException(failure);
            return _inputPublicationCount == 0 ? Task.CompletedTask : _inputPublicationsDrained.Task;
        }

        /// <summary>
        /// Example: first null and second X returns X itself; first A and second B returns
        /// AggregateException(A, B).
        /// </summary>
        private static Exception CombineInputRecoveryFailure(Exception? first, Exception second)
            => first is null ? second : new AggregateException(first, second);

        public event Action<CallaVia.Studio.ScreenCapture.MappedBgraFrame>? RawFrameAvailable
        {
            add
            {
                // A null handler is ignored instead of being combined.
                if (value is null) return;
                lock (_rawFrameSync)
                {
                    ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeState) != 0, this);
                    // Once raw-frame cleanup has failed, every new subscription rethrows that
                    // failure and does not retry.
                    _rawFrameCleanupFailure?.Throw();
                    bool wasEmpty = _rawFrameAvailable is null;
                    Volatile.Write(ref _rawFrameAvailable, (Action<CallaVia.Studio.ScreenCapture.MappedBgraFrame>?)
                        Delegate.Combine(_rawFrameAvailable, value));
                    // Only the subscriber that turns the list from empty to non-empty wires the
                    // engine and takes the lease.
                    if (!wasEmpty) return;
                    // One processed-frame delivery owns every local/broadcast
                    // consumer. First subscription wires the engine callback
                    // and owns its CPU demand; last unsubscription revokes both.
                    try
                    {
                        if (!_rawFrameWired)
                        {
                            _rawFrameWired = true;
                            _engine.FrameReady += OnFrameReady;
                        }

                        // ??= keeps a lease that survived an earlier pass. Engines without CPU
                        // readback demand leave the lease null.
                        _engineCpuDemand ??= (_engine as ICpuReadbackDemandProvider)?
                            .AcquireCpuReadbackLease();
                    }
                    catch (Exception activationEx)
                    {
                        // Rolls back the new subscriber, then releases whatever part of the
                        // activation succeeded, for example a wired FrameReady when taking the
                        // lease threw.
                        Volatile.Write(ref _rawFrameAvailable, (Action<CallaVia.Studio.ScreenCapture.MappedBgraFrame>?)
                            Delegate.Remove(_rawFrameAvailable, value));
                        try { StopRawFrameDeliveryLocked(); }
                        catch (Exception rollbackEx)
                        {
                            TerminalTeardownQuarantine.Retain(this, rollbackEx);
                            throw new AggregateException(
                                "CPU frame activation and rollback failed.", activationEx, rollbackEx);
                        }
                        throw;
                    }
                }
            }
            // Removing the last subscriber stops delivery. Removing an unknown handler leaves the
            // list unchanged, and if the list is then empty the stop runs again harmlessly,
            // because the flag and the null lease guard it.
            remove
            {
                lock (_rawFrameSync)
                {
                    Volatile.Write(ref _rawFrameAvailable, (Action<CallaVia.Studio.ScreenCapture.MappedBgraFrame>?)
                        Delegate.Remove(_rawFrameAvailable, value));
                    if (_rawFrameAvailable is null) StopRawFrameDeliveryLocked();
                }
            }
        }

        /// <summary>
        /// Unhooks FrameReady and disposes the CPU readback lease. Any failure is captured and
        /// rethrown on every later call, leaving ownership with the quarantine instead of retrying.
        /// </summary>
        private void StopRawFrameDeliveryLocked()
        {
            _rawFrameCleanupFailure?.Throw();
            try
            {
                if (_rawFrameWired)
                {
                    _engine.FrameReady -= OnFrameReady;
                    // The flag is cleared only after the unsubscribe succeeds, so a failure leaves
                    // it showing the handler as still wired.
                    _rawFrameWired = false;
                }
                _engineCpuDemand?.Dispose();
                _engineCpuDemand = null;
            }
            catch (Exception ex)
            {
                var failure = new TerminalTeardownException(
                    "CPU readback cleanup failed; exact ownership is retained without retry.", ex);
                _rawFrameCleanupFailure = ExceptionDispatchInfo.Capture(failure);
                TerminalTeardownQuarantine.Retain(this, failure);
                throw failure;
            }
        }

        private void UnwireRawFramesForDispose()
        {
            lock (_rawFrameSync)
            {
                // Disposal drops all subscribers at once rather than removing them one by one,
                // then stops delivery.
                Volatile.Write(ref _rawFrameAvailable, null);
                StopRawFrameDeliveryLocked();
            }
        }

        /// <summary>
        /// Forwards directly to the engine with no disposal check or fan-out.
        /// </summary>
        public event Action<nint, int, int>? GpuFrameReady
        {
            add => _engine.GpuFrameReady += value;
            remove => _engine.GpuFrameReady -= value;
        }

        public bool IsCapturing => _engine.IsCapturing;

        public nint CaptureTexturePointer => _engine.CaptureTexturePointer;

        public event Action<CaptureRouteSnapshot>? CaptureRouteChanged
        {
            // A plain field event that is not locked. It starts with the handler passed to the
            // constructor.
            add => _captureRouteChanged += value;
            remove => _captureRouteChanged -= value;
        }

        public event Action<CapturedWindowInputTargetSnapshot>? CapturedWindowInputTargetChanged
        {
            add
            {
                // Once disposal has started, a subscription is dropped silently instead of
                // throwing.
                if (value is null) return;
                lock (_inputTransitionPublishSync)
                {
                    bool wireEngine;
                    lock (_inputLifetimeSync)
                    {
                        if (_disposeState != 0) return;
                        _capturedWindowInputTargetChanged += value;
                        // Wires the inner target source only once, for the first subscriber, and
                        // only when the engine exposes one. The flag is set under the lock before
                        // wiring, so a concurrent subscriber cannot wire it a second time.
                        wireEngine = !_inputTargetWired && _inputTargetSource is not null;
                        if (wireEngine) _inputTargetWired = true;
                    }
                    if (!wireEngine) return;
                    try
                    {
                        _inputTargetSource!.CapturedWindowInputTargetChanged += OnCapturedWindowInputTargetChanged;
                    }
                    catch
                    {
                        // If wiring throws, the subscriber and the flag are both rolled back, so
                        // the next subscriber retries the wiring.
                        lock (_inputLifetimeSync)
                        {
                            _capturedWindowInputTargetChanged -= value;
                            _inputTargetWired = false;
                        }
                        throw;
                    }
                }
            }
            remove
            {
                if (value is null) return;
                lock (_inputTransitionPublishSync)
                {
                    bool unwireEngine;
                    lock (_inputLifetimeSync)
                    {
                        _capturedWindowInputTargetChanged -= value;
                        // Unwires only when the last subscriber leaves and the wiring is present.
                        unwireEngine = _capturedWindowInputTargetChanged is null
                            && _inputTargetWired
                            && _inputTargetSource is not null;
                    }
                    if (!unwireEngine) return;
                    try
                    {
                        _inputTargetSource!.CapturedWindowInputTargetChanged -= OnCapturedWindowInputTargetChanged;
                        lock (_inputLifetimeSync) _inputTargetWired = false;
                    }
                    catch (Exception ex)
                    {
                        // A failed unwire is logged, not thrown. The wired flag stays true, so a
                        // later subscriber does not wire the handler again.
                        DiagnosticsLogger.Error("ScreenCaptureInputTarget", ex);
                    }
                }
            }
        }

        public HeadlessCaptureSource(
            IScreenCaptureEngine engine,
            Action<CaptureRouteSnapshot>? captureRouteChanged = null,
            SceneGraphicsOwner? inputRecoveryControlOwner = null)
        {
            // Capabilities are found by type tests. The pointer sink is taken from the window sink
            // first, then from the engine. The target source is taken from the pointer sink first,
            // then from the engine.
            _engine = engine;
            _inputRecoveryControlOwner = inputRecoveryControlOwner;
            _routeTelemetry = engine as ICaptureRouteTelemetrySource;
            _captureRouteChanged = captureRouteChanged;
            _windowInput = engine as ICapturedWindowInputSink;
            _pointerInput = _windowInput as ICapturedWindowPointerInputSink ??
                engine as ICapturedWindowPointerInputSink;
            _inputTargetSource = _pointerInput as ICapturedWindowInputTargetSource ??
                engine as ICapturedWindowInputTargetSource;
            try
            {
                _engine.StatusMessage += OnEngineStatus;
                if (_routeTelemetry is not null)
                {
                    _routeTelemetry.CaptureRouteChanged += OnCaptureRouteChanged;
                    // Pushes the current route snapshot to subscribers immediately, including the
                    // handler supplied to the constructor.
                    OnCaptureRouteChanged(_routeTelemetry.GetCaptureRouteSnapshot());
                }
            }
            catch (Exception constructionEx)
            {
                // A failure after partial wiring disposes the object. If disposal also fails,
                // cleanup is kept with the quarantine and both causes are reported together.
                try { Dispose(); }
                catch (Exception disposeEx)
                {
                    var retained = TerminalTeardownQuarantine.Retain(this, disposeEx);
                    // Preserve both causes where construction cannot otherwise
                    // return an object; the retained owner still owns cleanup.
                    throw new SourceConstructionCleanupException(
                        constructionEx, disposeEx, retained.Completion);
                }
                throw;
            }
        }

        /// <summary>
        /// Starts capture. Engines that support cancellable start receive the
        /// caller's cancellation token; others use their plain start.
        /// </summary>
        public void Start(CancellationToken cancellationToken = default)
        {
            // Disposal is checked before the engine starts, and cancellation is checked on both
            // sides of the start.
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeState) != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            if (_engine is ICancellableScreenCaptureStart asyncEngine)
                asyncEngine.Start(cancellationToken);
            else
                _engine.Start();
            // An engine with a plain start never sees the token, so a cancellation that arrived
            // during the start surfaces here.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private static void OnEngineStatus(string msg) =>
            DiagnosticsLogger.Warn("ScreenCapture", msg);

        private void OnCaptureRouteChanged(CaptureRouteSnapshot snapshot)
        {
            FrameSourceService.LogCaptureRoute("ScreenCaptureRoute", snapshot);
            RaiseCaptureRouteChanged(snapshot);
        }

        private void RaiseCaptureRouteChanged(CaptureRouteSnapshot snapshot)
        {
            // Each subscriber runs in isolation; an exception from one is swallowed so that the
            // rest still receive the snapshot.
            Action<CaptureRouteSnapshot>? handler = _captureRouteChanged;
            if (handler is null)
                return;
            foreach (Action<CaptureRouteSnapshot> subscriber in handler.GetInvocationList())
            {
                try { subscriber(snapshot); }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs on the engine's frame callback and reads the latest subscriber list without
        /// locking. A null list drops the frame.
        /// </summary>
        private void OnFrameReady(CallaVia.Studio.ScreenCapture.MappedBgraFrame frame) =>
            Volatile.Read(ref _rawFrameAvailable)?.Invoke(frame);

        /// <summary>
        /// Returns a default snapshot when the engine has no route telemetry.
        /// </summary>
        public CaptureRouteSnapshot GetCaptureRouteSnapshot() =>
            _routeTelemetry?.GetCaptureRouteSnapshot() ?? default;

        public CapturedWindowInputTargetSnapshot GetCapturedWindowInputTargetSnapshot()
        {
            // Each input entry point runs inside a lease from TryEnterInputCall, disposed when the
            // call returns. When no lease is granted, it returns a default or "closed" result
            // instead of reaching the engine.
            if (!TryEnterInputCall(out var lease))
                return default;
            using (lease)
                return _inputTargetSource?.GetCapturedWindowInputTargetSnapshot() ?? default;
        }

        public bool TryMapCapturedPointToClient(
            CapturedWindowInputTargetSnapshot target,
            double normalizedX,
            double normalizedY,
            out int clientX,
            out int clientY)
        {
            // Without a lease or a window sink, both coordinates are zero and the mapping reports
            // failure.
            if (!TryEnterInputCall(out var lease))
            {
                clientX = 0;
                clientY = 0;
                return false;
            }

            using (lease)
            {
                if (_windowInput is not null)
                    return _windowInput.TryMapCapturedPointToClient(
                        target,
                        normalizedX,
                        normalizedY,
                        out clientX,
                        out clientY);
                clientX = 0;
                clientY = 0;
                return false;
            }
        }

        public CapturedWindowPointerDispatchResult TryMove(
            CapturedWindowInputTargetSnapshot target,
            int clientX,
            int clientY,
            CapturedWindowPointerModifiers modifiers)
        {
            // PointerInputClosed is returned when the lease is refused. PointerInputUnavailable is
            // returned when the engine has no pointer sink.
            if (!TryEnterInputCall(out var lease))
                return PointerInputClosed();
            using (lease)
                return _pointerInput?.TryMove(target, clientX, clientY, modifiers)
                    ?? PointerInputUnavailable();
        }

        public CapturedWindowPointerDispatchResult TryPress(
            CapturedWindowInputTargetSnapshot target,
            int clientX,
            int clientY,
            CapturedWindowPointerButton button,
            int clickCount,
            CapturedWindowPointerModifiers modifiers)
        {
            if (!TryEnterInputCall(out var lease))
                return PointerInputClosed();
            using (lease)
                return _pointerInput?.TryPress(target, clientX, clientY, button, clickCount, modifiers)
                    ?? PointerInputUnavailable();
        }

        public CapturedWindowPointerDispatchResult TryRelease(
            CapturedWindowInputTargetSnapshot target,
            int clientX,
            int clientY,
            CapturedWindowPointerButton button,
            CapturedWindowPointerModifiers modifiers)
        {
            if (!TryEnterInputCall(out var lease))
                return PointerInputClosed();
            using (lease)
                return _pointerInput?.TryRelease(target, clientX, clientY, button, modifiers)
                    ?? PointerInputUnavailable();
        }

        /// <summary>
        /// Unlike ReleaseInputForRecovery, this public release goes through an input-call lease and
        /// uses only the pointer sink.
        /// </summary>
        public CapturedWindowPointerDispatchResult ReleasePressedButtons()
        {
            if (!TryEnterInputCall(out var lease))
                return PointerInputClosed();
            using (lease)
                return _pointerInput?.ReleasePressedButtons() ?? PointerInputUnavailable();
        }

        public CapturedWindowPointerTelemetrySnapshot GetTelemetrySnapshot()
        {
            if (!TryEnterInputCall(out var lease))
                return default;
            using (lease)
                return _pointerInput?.GetTelemetrySnapshot() ?? default;
        }

        /// <summary>
        /// Delivers a client-coordinate wheel event to the captured window
        /// while an input-call lease is held.
        /// </summary>
        public CapturedWindowInputDispatchResult TryWheel(
            CapturedWindowInputTargetSnapshot target,
            int clientX,
            int clientY,
            CapturedWindowWheelAxis axis,
            int delta,
            CapturedWindowPointerModifiers modifiers)
        {
            // WindowInputClosed is returned when the lease is refused. WindowInputUnavailable is
            // returned when the engine has no window sink.
            if (!TryEnterInputCall(out var lease))
                return WindowInputClosed();
            using (lease)
                return _windowInput?.TryWheel(target, clientX, clientY, axis, delta, modifiers)
                    ?? WindowInputUnavailable();
        }

        public CapturedWindowInputDispatchResult TryNavigationKeyDown(
            CapturedWindowInputTargetSnapshot target,
            CapturedWindowNavigationKey key,
            bool isRepeat)
        {
            if (!TryEnterInputCall(out var lease))
                return WindowInputClosed();
            using (lease)
                return _windowInput?.TryNavigationKeyDown(target, key, isRepeat)
                    ?? WindowInputUnavailable();
        }

        public CapturedWindowInputDispatchResult TryNavigationKeyUp(
            CapturedWindowInputTargetSnapshot target,
            CapturedWindowNavigationKey key)
        {
            if (!TryEnterInputCall(out var lease))
                return WindowInputClosed();
            using (lease)
                return _windowInput?.TryNavigationKeyUp(target, key) ?? WindowInputUnavailable();
        }

        public CapturedWindowInputDispatchResult TryPrintableText(
            CapturedWindowInputTargetSnapshot target,
            string text)
        {
            // The text is passed to the window sink unchanged.
            if (!TryEnterInputCall(out var lease))
                return WindowInputClosed();
            using (lease)
                return _windowInput?.TryPrintableText(target, text) ?? WindowInputUnavailable();
        }

        public bool CaptureCursor
        {
            get => _engine.CaptureCursor;
            set => _engine.CaptureCursor = value;
        }

        public int TargetFps
        {
            get => _engine.TargetFps;
            set => _engine.TargetFps = value;
        }

        /// <summary>
        /// A provider's source is preferred over the engine itself. Unlike the IOSurface property,
        /// this getter does not check disposal.
        /// </summary>
        public IDmaBufFrameSource? DmaBufFrameSource =>
            (_engine as IDmaBufFrameSourceProvider)?.DmaBufFrameSource ??
            _engine as IDmaBufFrameSource;

        public IIosurfaceFrameSource? IosurfaceFrameSource
        {
            get
            {
                // Returns null once disposal has started, so no new consumer picks up the engine's
                // surface source.
                if (Volatile.Read(in _disposeState) != 0)
                    return null;
                return (_engine as IIosurfaceFrameSourceProvider)?.IosurfaceFrameSource ??
                    _engine as IIosurfaceFrameSource;
            }
        }

        public bool SwitchToMonitor(ScreenCaptureDevice monitor) => _engine.SwitchToMonitor(monitor);

        public bool SwitchToWindow(CaptureWindow window) => _engine.SwitchToWindow(window);

        public bool SwitchToWindow(CaptureWindowResolution resolution) => _engine.SwitchToWindow(resolution);

        /// <summary>
        /// Returns false when the engine cannot select an input target.
        /// </summary>
        public bool SetCapturedWindowInputTarget(CaptureWindowResolution resolution) =>
            (_engine as ICapturedWindowInputTargetSelector)?.SetCapturedWindowInputTarget(resolution) ?? false;

        /// <summary>
        /// Does nothing when the engine cannot select an input target.
        /// </summary>
        public void ClearCapturedWindowInputTarget() =>
            (_engine as ICapturedWindowInputTargetSelector)?.ClearCapturedWindowInputTarget();
    }
}
