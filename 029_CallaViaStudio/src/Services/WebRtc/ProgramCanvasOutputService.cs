/*
 * Shares one compositor video sink among any number of registered WebRTC receivers. The first
 * Register call acquires the sink lease. Each readback that reaches Publish goes to every distinct
 * receiver. When a registration's removal empties the table, that registration stops the lease.
 * The _gate lock guards the registration table, the cached receiver array, the lease and the
 * retirement set, while the blocking StopLease call runs outside it. Registrations parked in
 * _retirements block new registrations until their lease stop is confirmed, and Dispose retires
 * every live or retiring registration and collects the failures.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Services.WebRtc;

/// <summary>
/// Attaches exactly one graph program tap when the first browser registers, publishes
/// raw NV12 frames into every registered receiver, and releases the tap with its last subscriber.
/// </summary>
public sealed partial class ProgramCanvasOutputService : IDisposable
{
    private const int PreviewFps = 15;
    private const int OutputSlot = 4;
    private readonly SceneCompositorService _compositor;
    /// <summary>
    /// _gate guards the table, retirements, receiver snapshot and lease, while _disposeGate
    /// separately serialises Dispose calls so a second caller waits for the first to finish.
    /// </summary>
    private readonly object _gate = new();
    private readonly Lock _disposeGate = new();
    private readonly Dictionary<Registration, WebRtcReceiver> _registrations = [];
    private readonly HashSet<Registration> _retirements = [];
    private readonly ProgramCanvasOutputAcquireHooks? _acquireHooks;
    /// <summary>
    /// Lazily built snapshot for Publish, reset to null whenever the table changes so the next
    /// frame rebuilds it.
    /// </summary>
    private WebRtcReceiver[]? _publishedReceivers;
    private OutputSinkLease<IGpuOutputSink>? _lease;
    /// <summary>
    /// 0 while live, 1 once disposal has started or was requested during acquisition, 2 only after
    /// every registration retired without failure.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Thread currently running DisposeCore, so a nested Dispose on that thread returns instead of
    /// re-running retirement.
    /// </summary>
    private int _disposeOwnerThread;
    /// <summary>
    /// Managed thread id while inside the acquisition block and 0 otherwise, used to detect
    /// reentrant Register or Dispose from hook or sink callbacks on that thread.
    /// </summary>
    private int _acquisitionThread;

    public ProgramCanvasOutputService(SceneCompositorService compositor)
        : this(compositor, null)
    {
    }

    internal ProgramCanvasOutputService(SceneCompositorService compositor, ProgramCanvasOutputAcquireHooks? acquireHooks)
    {
        _compositor = compositor ?? throw new ArgumentNullException(nameof(compositor));
        _acquireHooks = acquireHooks;
    }

    /// <summary>Registers a browser; the returned lease must be disposed when it disconnects.</summary>
    public IDisposable Register(WebRtcReceiver receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        Registration? registration = null;
        OutputSinkLease<IGpuOutputSink>? pendingLease = null;
        bool rollbackPending = false;
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
                // A parked retirement means the old lease is still being stopped and _lease is
                // already null, so registering now would acquire a second sink while the first
                // drains.
                if (_retirements.Count != 0)
                    throw new InvalidOperationException("Program-preview retirement must complete before registration.");
                // Another thread cannot hold _gate here, so a non-zero value means this same
                // thread re-entered from a callback during acquisition.
                if (_acquisitionThread != 0)
                    throw new InvalidOperationException("Reentrant program-preview acquisition cannot create a second sink.");

                registration = new(this);
                // Recorded before the sink is created so that Dispose called from the sink or hook
                // on this thread takes the early-throw path in DisposeCore.
                Volatile.Write(ref _acquisitionThread, Environment.CurrentManagedThreadId);
                try
                {
                    OutputFpsPlan.Result plannedFps = OutputFpsPlan.Compute(60, PreviewFps);
                    // Only the first registration acquires a sink, and later ones share the
                    // existing _lease.
                    if (_lease is null)
                    {
                        pendingLease = _compositor.RegisterVideoSink(new ProgramCanvasSink(this, plannedFps), "webrtc-program-preview");
                        _acquireHooks?.AfterSinkAcquired?.Invoke(pendingLease);
                    }
                    // A reentrant callback can dispose the service. Commit only after that
                    // has had a chance to request retirement, then transfer the lease once
                    // without performing synchronous sink cleanup while holding the gate.
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
                    _registrations.Add(registration, receiver);
                    _publishedReceivers = null;
                    // pendingLease is non-null only when _lease was null, so this transfers a new
                    // lease once and otherwise keeps the shared one.
                    _lease ??= pendingLease;
                    return registration;
                }
                catch
                {
                    // An acquired but uncommitted lease is parked on the registration and in
                    // _retirements, so Register rejects others and Dispose can still find and stop
                    // it.
                    if (pendingLease is not null)
                    {
                        registration.RetiringLease = pendingLease;
                        _retirements.Add(registration);
                        rollbackPending = true;
                    }
                    throw;
                }
                finally
                {
                    // Cleared on every exit path, success or failure, before the gate is released.
                    Volatile.Write(ref _acquisitionThread, 0);
                }
            }
        }
        catch (Exception registrationFailure)
        {
            // Rollback runs after _gate is released because stopping the lease blocks.
            if (rollbackPending && registration is not null)
            {
                Exception? hookFailure = null;
                try
                {
                    _acquireHooks?.BeforeAcquireRollback?.Invoke();
                }
                catch (Exception failure)
                {
                    hookFailure = failure;
                }
                try
                {
                    // The registration was never added to the table, so Retire finds nothing to
                    // remove, but RetiringLease is already set and it goes straight to StopLease.
                    registration.Dispose();
                }
                catch (Exception rollbackFailure)
                {
                    // All failures are kept together so neither the original error nor the hook or
                    // rollback error is lost.
                    Exception[] failures = hookFailure is null
                        ? [registrationFailure, rollbackFailure]
                        : [registrationFailure, hookFailure, rollbackFailure];
                    throw new AggregateException("Program-preview acquisition and rollback failed.", failures);
                }
                if (hookFailure is not null)
                    throw new AggregateException(registrationFailure, hookFailure);
            }
            // Reached when no rollback was needed or it succeeded with no hook failure, so the
            // original exception propagates unchanged.
            throw;
        }
    }

    /// <summary>
    /// Removes the registration and, if it was the last one and a lease exists, moves the lease
    /// onto the registration so it can be stopped outside the gate. A registration parked by a
    /// failed Register already carries RetiringLease and skips straight to the stop. If StopLease
    /// throws, the registration stays in _retirements with its lease, so a later Dispose can retry.
    /// </summary>
    private void Retire(Registration registration)
    {
        OutputSinkLease<IGpuOutputSink>? lease;
        lock (_gate)
        {
            bool removed = _registrations.Remove(registration);
            if (removed)
                _publishedReceivers = null;
            if (removed && _registrations.Count == 0 && _lease is not null)
            {
                registration.RetiringLease = _lease;
                _lease = null;
                _retirements.Add(registration);
            }
        }
        lease = registration.RetiringLease;
        if (lease is null)
            return;
        // Stopped outside the gate because the stop waits up to two seconds for callbacks, and
        // Publish needs _gate.
        StopLease(lease);
        lock (_gate)
        {
            registration.RetiringLease = null;
            _retirements.Remove(registration);
        }
    }

    public void Dispose()
    {
        DisposeCore();
    }

    private void DisposeCore()
    {
        // Dispose on the acquiring thread cannot retire the pending lease itself. Setting the
        // state to 1 makes Register's commit check throw, which rolls the new sink back.
        if (Volatile.Read(ref _acquisitionThread) == Environment.CurrentManagedThreadId)
        {
            Volatile.Write(ref _disposeState, 1);
            throw new InvalidOperationException("Program-preview creation cannot acknowledge its own pending acquisition.");
        }

        using Lock.Scope scope = _disposeGate.EnterScope();
        // System.Threading.Lock is reentrant, so a nested call on the disposing thread gets here
        // and returns.
        if (Volatile.Read(ref _disposeState) == 2 || _disposeOwnerThread == Environment.CurrentManagedThreadId)
            return;
        Volatile.Write(ref _disposeState, 1);
        _disposeOwnerThread = Environment.CurrentManagedThreadId;
        try
        {
            Registration[] registrations;
            lock (_gate)
            {
                if (_acquisitionThread != 0)
                    throw new InvalidOperationException("Program-preview acquisition remains owned.");
                // Live and retiring registrations are snapshotted under the gate and disposed
                // outside it, since Retire takes the gate and blocks.
                registrations = _registrations.Keys
                    .Concat(_retirements)
                    .Distinct()
                    .ToArray();
            }
            List<Exception>? failures = null;
            foreach (Registration registration in registrations)
            {
                try
                {
                    registration.Dispose();
                }
                catch (Exception failure)
                {
                    (failures ??= []).Add(failure);
                }
            }
            // The state stays 1 on failure and the owner thread is cleared, so a later Dispose
            // retries the remaining registrations while Register stays blocked.
            if (failures is not null)
                throw new AggregateException("Program-preview retirement failed.", failures);
            Volatile.Write(ref _disposeState, 2);
        }
        finally
        {
            _disposeOwnerThread = 0;
        }
    }

    /// <summary>
    /// Readbacks that are not ready, and frames with a non-positive render size, are dropped.
    /// </summary>
    private void Publish(Nv12ReadbackResult readback)
    {
        if (!readback.IsReady)
            return;
        (int width, int height) = _compositor.RenderSize;
        if (width <= 0 || height <= 0)
            return;
        WebRtcReceiver[] receivers;
        lock (_gate)
        {
            // The snapshot is taken under the gate but the receivers are called outside it, so a
            // slow receiver does not block Register or Retire. Distinct means a receiver
            // registered twice gets each frame once.
            receivers = _publishedReceivers ??= [.. _registrations.Values.Distinct()];
        }
        foreach (WebRtcReceiver receiver in receivers)
        {
            // One graph result can serve multiple connected devices without readback fan-out.
            receiver.TryPublishProgramNv12(readback.Data.Span, width, height, readback.Metadata.TimestampNs);
        }
    }

    private void StopLease(OutputSinkLease<IGpuOutputSink> lease)
    {
        // Any result other than ConfirmedStopped throws, leaving the lease with its registration
        // for a later retry.
        if (_compositor.StopVideoSink(lease, TimeSpan.FromSeconds(2)) != OutputSinkLeaseStopResult.ConfirmedStopped)
            throw new TimeoutException("Program-preview sink remains owned until its callbacks drain.");
    }

    /// <summary>
    /// Token returned by Register, retired at most once. _retired makes repeat disposes no-ops
    /// after success. _retiring rejects a Dispose that re-enters on the same thread during its own
    /// drain, and is reset on failure so a later Dispose can retry.
    /// </summary>
    private sealed class Registration : IDisposable
    {
        private ProgramCanvasOutputService? _owner;
        private readonly Lock _gate = new();
        private bool _retiring;
        private bool _retired;

        /// <summary>
        /// Read and written by the owner service, and cleared under the owner's _gate once the stop
        /// is confirmed.
        /// </summary>
        internal OutputSinkLease<IGpuOutputSink>? RetiringLease;

        public Registration(ProgramCanvasOutputService owner) => _owner = owner;

        public void Dispose()
        {
            using Lock.Scope scope = _gate.EnterScope();
            if (_retired)
                return;
            if (_retiring)
                throw new InvalidOperationException("Reentrant preview retirement cannot acknowledge its own in-flight drain.");
            _retiring = true;
            try
            {
                _owner!.Retire(this);
                _retired = true;
            }
            finally
            {
                _retiring = false;
            }
        }
    }
}

/// <summary>
/// Optional callbacks that Register invokes right after a new sink is acquired and just before a
/// failed acquisition is rolled back, supplied only through the internal constructor.
/// </summary>
internal sealed class ProgramCanvasOutputAcquireHooks
{
    public ProgramCanvasOutputAcquireHooks(
        Action<OutputSinkLease<IGpuOutputSink>>? afterSinkAcquired = null,
        Action? beforeAcquireRollback = null)
    {
        AfterSinkAcquired = afterSinkAcquired;
        BeforeAcquireRollback = beforeAcquireRollback;
    }

    internal Action<OutputSinkLease<IGpuOutputSink>>? AfterSinkAcquired { get; }
    internal Action? BeforeAcquireRollback { get; }
}
