/*
 * Binds a device-removed monitor to the shared GPU device as it is published right now, keeps the
 * first recoverable loss fault, and hands it to at most one subscriber. Start checks a lease
 * against the provider snapshot under _gate and records a MonitorOwner. It then registers the
 * native callback outside the lock. Faults come from the native callback or from the Report
 * methods. Both go through TryLatch, which stores _lastFault once and queues Publish on the thread
 * pool. Stop closes the subscription and joins the owner's cleanup, bounded by a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Services;

/// <summary>Owns the process-wide monitor for the single shared D3D11 render device.</summary>
/// <remarks>No capture, Teams, encoder, or source backend adapter is registered here.</remarks>
internal sealed class GpuDeviceLossDetectionService : IDisposable
{
    /// <summary>
    /// Used only by Dispose; Stop rejects zero or negative timeouts, so this must stay positive.
    /// </summary>
    private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Receives the leased device, the snapshot epoch and the notification callback; a null result
    /// means the native event is unsupported, not that registration failed.
    /// </summary>
    private readonly Func<Vortice.Direct3D11.ID3D11Device, long, Action<GpuDeviceRemovedEventNotification>, D3D11DeviceRemovedEventMonitor?> _monitorFactory;
    private readonly Lock _gate = new();
    /// <summary>
    /// Written under _gate but with Volatile.Write, so BoundSnapshot can read it without taking the
    /// lock.
    /// </summary>
    private MonitorOwner? _owner;
    private Subscription? _subscription;
    /// <summary>
    /// Set only inside TryLatch, and nothing in this class resets it, so one service instance
    /// latches at most one fault.
    /// </summary>
    private GpuDeviceLossFault? _lastFault;
    /// <summary>
    /// One-way flag: once Stop sets it, Start fails, Subscribe throws and faults are rejected.
    /// </summary>
    private bool _stopped;

    internal GpuDeviceLossDetectionService()
        : this(D3D11DeviceRemovedEventMonitor.TryCreate)
    {
    }

    internal GpuDeviceLossDetectionService(
        Func<Vortice.Direct3D11.ID3D11Device, long, Action<GpuDeviceRemovedEventNotification>, D3D11DeviceRemovedEventMonitor?> monitorFactory)
    {
        ArgumentNullException.ThrowIfNull(monitorFactory);
        _monitorFactory = monitorFactory;
    }

    /// <summary>
    /// Null before Start, and again after a start that found the native event unsupported.
    /// </summary>
    internal GpuDeviceSnapshot? BoundSnapshot => Volatile.Read(ref _owner)?.Snapshot;

    internal GpuDeviceLossFault? LastFault
    {
        get
        {
            // Read under the lock so it agrees with the latch decision TryLatch makes under the
            // same lock.
            using (_gate.EnterScope())
            {
                return _lastFault;
            }
        }
    }

    /// <summary>Attaches the detector only to the exactly published shared device and context.</summary>
    internal GpuDeviceLossDetectionStartResult Start()
    {
        MonitorOwner owner;
        using (_gate.EnterScope())
        {
            // A stopped service cannot be restarted.
            if (_stopped)
            {
                return GpuDeviceLossDetectionStartResult.Failed;
            }

            // Repeat calls report AlreadyStarted only after a successful registration; otherwise
            // they return the stored result, such as RegistrationFailed.
            if (_owner is { } existing)
            {
                return existing.StartResult == GpuDeviceLossDetectionStartResult.Started
                    ? GpuDeviceLossDetectionStartResult.AlreadyStarted
                    : existing.StartResult;
            }

            // From here the lease must either be disposed on a rejection path or handed to the
            // owner.
            if (!SharedGpuDevice.TryAcquire(out var lease))
            {
                DiagnosticsLogger.Warn(nameof(GpuDeviceLossDetectionService),
                    "GPU loss detection unavailable: no published shared device.");
                return GpuDeviceLossDetectionStartResult.GpuUnavailable;
            }

            var snapshot = GpuDeviceProvider.Current;
            // The lease and the published snapshot must name the same device, context and adapter;
            // any mismatch means the publication changed between the two reads.
            if (!snapshot.IsAvailable
                || snapshot.DevicePointer != lease.DevicePointer
                || snapshot.ContextPointer != lease.ContextPointer
                || snapshot.AdapterLuid != SharedGpuDevice.AdapterLuid)
            {
                // Never split-register across a newly published context; interop needs both immutable pointers.
                lease.Dispose();
                DiagnosticsLogger.Warn(nameof(GpuDeviceLossDetectionService),
                    "GPU loss detection rejected an incoherent device publication.");
                return GpuDeviceLossDetectionStartResult.GpuUnavailable;
            }

            // The owner takes over the lease and keeps the exact snapshot that later fault reports
            // are compared against by reference.
            owner = new MonitorOwner(
                this,
                lease,
                snapshot,
                SharedGpuDevice.GpuName,
                SharedGpuDevice.SelectedAdapterIndex,
                SharedGpuDevice.SelectedAdapterVendorId);
            // Published before registration so that a concurrent Stop finds this owner, and its
            // cleanup waits on the owner's initialization signal.
            Volatile.Write(ref _owner, owner);
        }

        // Runs outside _gate, so Subscribe, Stop and fault reports are not held up while the
        // native registration runs.
        var result = owner.Initialize(_monitorFactory);
        using (_gate.EnterScope())
        {
            // The owner is cleared only if it is still the current one, which lets a later Start
            // try again.
            if (result == GpuDeviceLossDetectionStartResult.NativeEventUnsupported
                && ReferenceEquals(_owner, owner))
            {
                // Unsupported monitors own no native resource and are safe to dispose synchronously.
                Volatile.Write(ref _owner, null);
            }

            // Stop observed while native registration was in flight; its join/detach cannot be left pending.
            return _stopped ? GpuDeviceLossDetectionStartResult.Failed : result;
        }
    }

    /// <summary>
    /// Allows a single subscriber; if a fault is already latched, it is replayed to that subscriber
    /// through the thread pool.
    /// </summary>
    internal IDisposable Subscribe(Action<GpuDeviceLossFault> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        Subscription subscription;
        GpuDeviceLossFault? replay;
        using (_gate.EnterScope())
        {
            // After Stop, Subscribe throws instead of returning a dead subscription.
            ObjectDisposedException.ThrowIf(_stopped, this);
            if (_subscription is not null)
            {
                throw new InvalidOperationException("Only one GPU loss notification UI scope can be attached at a time.");
            }

            subscription = new Subscription(this, handler);
            _subscription = subscription;
            replay = _lastFault;
        }

        // Never invoke UI/client code on the native callback or under the detector monitor.
        if (replay is not null)
        {
            QueueDelivery(subscription, replay);
        }

        return subscription;
    }

    /// <summary>
    /// Returns true only if this call latched the fault; stale devices, an existing fault or a
    /// non-recoverable classification return false.
    /// </summary>
    internal bool ReportOperationFailure(GpuDeviceSnapshot operationDevice, GpuFaultOperation operation, int? operationHResult, int? removedReason = null)
    {
        return ReportDiagnostic(operationDevice, GpuFaultClassifier.Classify(operation, operationHResult, removedReason));
    }

    internal bool ReportExceptionFailure(GpuDeviceSnapshot operationDevice, GpuFaultOperation operation, Exception exception)
    {
        return ReportDiagnostic(operationDevice, GpuFaultClassifier.Classify(operation, exception));
    }

    /// <summary>Records only a recoverable loss for the exact bound UI generation; supplied reason hints are advisory.</summary>
    private bool ReportDiagnostic(GpuDeviceSnapshot operationDevice, GpuFaultDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(operationDevice);
        MonitorOwner? owner;
        using (_gate.EnterScope())
        {
            owner = _owner;
            // A quick rejection before the diagnostic is checked; TryLatch repeats the same test
            // under the lock because state can change in between.
            if (!CanAcceptFault(owner, operationDevice) || _lastFault is not null)
            {
                return false;
            }
        }

        return diagnostic.RequiresRecovery && TryLatch(owner!, diagnostic, null);
    }

    /// <summary>
    /// Callers hold _gate. A fault counts only if the owner is still current and the snapshot is
    /// the very object the provider publishes now, so reports against an older device generation
    /// are dropped.
    /// </summary>
    private bool CanAcceptFault(MonitorOwner? owner, GpuDeviceSnapshot snapshot)
    {
        return !_stopped
            && owner is not null
            && ReferenceEquals(_owner, owner)
            && ReferenceEquals(owner.Snapshot, snapshot)
            && ReferenceEquals(GpuDeviceProvider.Current, snapshot);
    }

    private bool TryLatch(MonitorOwner owner, GpuFaultDiagnostic diagnostic, string? reasonQueryFailure)
    {
        GpuDeviceLossFault fault;
        using (_gate.EnterScope())
        {
            if (!CanAcceptFault(owner, owner.Snapshot) || _lastFault is not null)
            {
                return false;
            }

            // The first native event/device fault wins; later context symptoms are logged only.
            fault = owner.CreateFault(diagnostic, reasonQueryFailure);
            _lastFault = fault;
        }

        // Logging and delivery run on the pool, so the reporting thread, possibly the native
        // callback, never runs subscriber code.
        ThreadPool.QueueUserWorkItem(static state =>
        {
            state.Service.Publish(state.Fault);
        }, (Service: this, Fault: fault), preferLocal: false);
        return true;
    }

    private void OnNativeNotification(MonitorOwner owner, GpuDeviceRemovedEventNotification notification)
    {
        using (_gate.EnterScope())
        {
            // Notifications tagged with a generation other than this owner's epoch are ignored.
            if (notification.Generation != owner.Snapshot.Epoch || !CanAcceptFault(owner, owner.Snapshot))
            {
                return;
            }
        }

        // The latch can still fail if another fault won, or Stop ran, after the check above.
        if (!TryLatch(owner, notification.Diagnostic, notification.ReasonQueryFailure))
        {
            // A simultaneous synchronous already-latched fault still gets a bounded diagnostic record.
            var coalesced = owner.CreateFault(notification.Diagnostic, notification.ReasonQueryFailure);
            ThreadPool.QueueUserWorkItem(static fault =>
            {
                LogFault(fault, "native-event-coalesced");
            }, coalesced, preferLocal: false);
        }
    }

    /// <summary>
    /// Logs even after Stop; only delivery is suppressed once stopped.
    /// </summary>
    private void Publish(GpuDeviceLossFault fault)
    {
        LogFault(fault, "first-fault");
        Subscription? subscription;
        using (_gate.EnterScope())
        {
            subscription = _stopped ? null : _subscription;
        }

        if (subscription is not null)
        {
            QueueDelivery(subscription, fault);
        }
    }

    private static void LogFault(GpuDeviceLossFault fault, string eventName)
    {
        const string component = nameof(GpuDeviceLossDetectionService);
        DiagnosticsLogger.Error(component,
            $"event={eventName}; epoch={fault.Device.Epoch}; adapterLuid=0x{fault.Device.AdapterLuid:X16}; " +
            $"adapter={fault.AdapterName}; adapterIndex={fault.AdapterIndex}; vendor=0x{fault.AdapterVendorId:X4}; " +
            $"device=0x{fault.Device.DevicePointer.ToInt64():X}; context=0x{fault.Device.ContextPointer.ToInt64():X}; " +
            $"operation={fault.Diagnostic.Operation}; hresult={FormatHResult(fault.Diagnostic.OperationHResult)}; " +
            $"removedReason={FormatHResult(fault.Diagnostic.DeviceRemovedReasonHResult)}; kind={fault.Diagnostic.Kind}; " +
            $"evidence={fault.Diagnostic.EvidenceSource}; thread={fault.DetectionThreadId}; " +
            $"reasonQueryFailure={fault.ReasonQueryFailure ?? "unavailable"}; recovery=not-started");
    }

    /// <summary>
    /// For example, 5 formats as "0x00000005" and -1 as "0xFFFFFFFF"; null gives "unavailable".
    /// </summary>
    private static string FormatHResult(int? hresult)
        => hresult.HasValue ? $"0x{hresult.Value:X8}" : "unavailable";

    private static void QueueDelivery(Subscription subscription, GpuDeviceLossFault fault)
    {
        ThreadPool.QueueUserWorkItem(static state =>
        {
            state.Subscription.Deliver(state.Fault);
        }, (Subscription: subscription, Fault: fault), preferLocal: false);
    }

    /// <summary>Rejects future subscribes/faults, detaches the native callback, then waits up to timeout (&gt;0).</summary>
    internal bool Stop(TimeSpan timeout)
    {
        // Zero or negative timeouts are rejected because the owner's cleanup waits on this value.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        MonitorOwner? owner;
        using (_gate.EnterScope())
        {
            // Subscription and flag change together under the lock, so a Deliver already queued
            // sees the stop and returns.
            _stopped = true;
            _subscription?.Close();
            _subscription = null;
            owner = _owner;
        }

        // No owner means nothing was ever registered; a started owner returns its uniform cleanup task.
        return owner is null || owner.Stop(timeout);
    }

    /// <summary>
    /// Uses the fixed 10-second timeout and discards whether cleanup finished.
    /// </summary>
    public void Dispose()
    {
        Stop(DefaultStopTimeout);
    }

    /// <summary>
    /// Delivers at most one fault to its handler, even when a replay and a publish race.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private GpuDeviceLossDetectionService _service;
        private Action<GpuDeviceLossFault>? _handler;
        private bool _delivered;

        public Subscription(GpuDeviceLossDetectionService service, Action<GpuDeviceLossFault> handler)
        {
            _service = service;
            _handler = handler;
        }

        internal void Deliver(GpuDeviceLossFault fault)
        {
            Action<GpuDeviceLossFault>? handler;
            using (_service._gate.EnterScope())
            {
                // Skips delivery after Stop, after this subscription has been replaced or
                // disposed, or once it has already delivered.
                if (_service._stopped || !ReferenceEquals(_service._subscription, this) || _delivered || _handler is null)
                {
                    return;
                }

                // Marked under the lock before the handler runs, so two queued deliveries cannot
                // both invoke it.
                _delivered = true;
                handler = _handler;
            }

            try
            {
                // Deliberately outside all detector/device/render locks; the VM later runs disposal on its UI thread.
                handler(fault);
            }
            catch (Exception exception)
            {
                // Delivery faults must not destabilize the detector or imply an unconfirmed action completed.
                DiagnosticsLogger.Error("GpuDeviceLossSubscriber", exception);
            }
        }

        /// <summary>
        /// Callers hold the service gate; clearing the handler makes any later Deliver return
        /// early.
        /// </summary>
        internal void Close()
        {
            _handler = null;
        }

        public void Dispose()
        {
            using (_service._gate.EnterScope())
            {
                Close();
                // Clears the slot only if it still holds this subscription, so disposing a stale
                // subscription does not detach a newer one.
                if (ReferenceEquals(_service._subscription, this))
                {
                    _service._subscription = null;
                }
            }
        }
    }

    /// <summary>
    /// Holds one registration: the device lease, the native monitor and the adapter identity copied
    /// into each fault.
    /// </summary>
    private sealed class MonitorOwner
    {
        private readonly GpuDeviceLossDetectionService _service;
        private readonly string _adapterName;
        private readonly int _adapterIndex;
        private readonly uint _adapterVendorId;
        private readonly Lock _cleanupGate = new();
        /// <summary>
        /// Continuations run asynchronously, so cleanup waiting on this signal does not resume
        /// inline inside Initialize's finally block.
        /// </summary>
        private readonly TaskCompletionSource _initialized =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private SharedGpuDevice.DeviceLease? _lease;
        private D3D11DeviceRemovedEventMonitor? _monitor;
        /// <summary>
        /// Cached so repeated Stop calls join the same cleanup; it is only restarted after a run
        /// that completed and returned false.
        /// </summary>
        private Task<bool>? _cleanup;
        /// <summary>
        /// Set when registration threw; the monitor's state is then unknown, so cleanup leaves the
        /// lease and monitor in place.
        /// </summary>
        private int _uncertainCreation;
        /// <summary>
        /// Stored as an int so it can use Volatile reads and writes; it starts as Failed until
        /// Initialize records an outcome.
        /// </summary>
        private int _startResult;

        public MonitorOwner(
            GpuDeviceLossDetectionService service,
            SharedGpuDevice.DeviceLease lease,
            GpuDeviceSnapshot snapshot,
            string adapterName,
            int adapterIndex,
            uint adapterVendorId)
        {
            _service = service;
            _adapterName = adapterName;
            _adapterIndex = adapterIndex;
            _adapterVendorId = adapterVendorId;
            _lease = lease;
            _startResult = (int)GpuDeviceLossDetectionStartResult.Failed;
            Snapshot = snapshot;
        }

        internal GpuDeviceSnapshot Snapshot { get; }
        internal bool HasUncertainCreation => Volatile.Read(ref _uncertainCreation) != 0;

        internal GpuDeviceLossDetectionStartResult StartResult =>
            (GpuDeviceLossDetectionStartResult)Volatile.Read(ref _startResult);

        /// <summary>Registers once; both a synchronous native fault and cleanup use this owner's reference only.</summary>
        internal GpuDeviceLossDetectionStartResult Initialize(
            Func<Vortice.Direct3D11.ID3D11Device, long, Action<GpuDeviceRemovedEventNotification>, D3D11DeviceRemovedEventMonitor?> factory)
        {
            try
            {
                var lease = Volatile.Read(ref _lease) ?? throw new InvalidOperationException("The GPU monitor lost its device lease before registration.");
                // The callback captures this owner so OnNativeNotification can check it against
                // the current owner and epoch.
                _monitor = factory(lease.Device, Snapshot.Epoch, notification =>
                {
                    _service.OnNativeNotification(this, notification);
                });
                if (_monitor is null)
                {
                    // Unsupported at registration: no native callback, thread, or COM object survived to retain the lease.
                    Interlocked.Exchange(ref _lease, null)?.Dispose();
                    DiagnosticsLogger.Warn(nameof(GpuDeviceLossDetectionService),
                        "GPU native device-removed event unsupported; automatic loss detection is degraded.");
                    Volatile.Write(ref _startResult, (int)GpuDeviceLossDetectionStartResult.NativeEventUnsupported);
                    return GpuDeviceLossDetectionStartResult.NativeEventUnsupported;
                }

                Volatile.Write(ref _startResult, (int)GpuDeviceLossDetectionStartResult.Started);
                return GpuDeviceLossDetectionStartResult.Started;
            }
            catch (Exception exception)
            {
                // The caller gets Failed, while later Start calls see RegistrationFailed through
                // StartResult.
                Volatile.Write(ref _uncertainCreation, 1);
                Volatile.Write(ref _startResult, (int)GpuDeviceLossDetectionStartResult.RegistrationFailed);
                Retain(exception);
                return GpuDeviceLossDetectionStartResult.Failed;
            }
            finally
            {
                // Always signals completion, so CleanupAsync never waits forever, whatever
                // Initialize did.
                _initialized.TrySetResult();
            }
        }

        internal GpuDeviceLossFault CreateFault(GpuFaultDiagnostic diagnostic, string? reasonQueryFailure)
        {
            return new GpuDeviceLossFault(
                Snapshot,
                diagnostic,
                reasonQueryFailure,
                _adapterName,
                _adapterIndex,
                _adapterVendorId,
                Environment.CurrentManagedThreadId);
        }

        /// <summary>Explicit bounded stop/join. Failures retain the exact native monitor and shared-device lease.</summary>
        internal bool Stop(TimeSpan timeout)
        {
            Task<bool> cleanup;
            using (_cleanupGate.EnterScope())
            {
                // A cleanup that is still running or already succeeded is reused rather than
                // started again.
                if (_cleanup is null || _cleanup.IsCompletedSuccessfully && !_cleanup.Result)
                {
                    _cleanup = Task.Run(() => CleanupAsync(timeout));
                }

                cleanup = _cleanup;
            }

            // On timeout the cleanup task keeps running; a later Stop waits on it again rather
            // than starting a new one.
            if (!cleanup.Wait(timeout))
            {
                Retain(new TimeoutException("GPU loss monitor cleanup exceeded its deadline; its exact native owner and shared-device lease remain retained."));
                return false;
            }

            return cleanup.GetAwaiter().GetResult();
        }

        private async Task<bool> CleanupAsync(TimeSpan joinTimeout)
        {
            // Stop during registration waits here until Initialize finishes, so _monitor and
            // _lease are settled.
            await _initialized.Task.ConfigureAwait(false);
            if (HasUncertainCreation)
            {
                return false;
            }

            try
            {
                // The monitor is disposed before the lease because it was created on the leased
                // device.
                _monitor?.Dispose(joinTimeout);
                Interlocked.Exchange(ref _lease, null)?.Dispose();
                return true;
            }
            catch (Exception exception)
            {
                Retain(exception);
                return false;
            }
        }

        private void Retain(Exception error)
        {
            // The error is logged only when the quarantine reports that it retained this owner.
            if (NativeResourceQuarantine.Retain(this, error, "gpu-device-loss-monitor"))
            {
                DiagnosticsLogger.Error(nameof(GpuDeviceLossDetectionService), error);
            }
        }
    }
}
