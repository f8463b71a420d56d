/*
 * Owns one process-wide Direct3D 11 device and immediate context: it creates them on a preferred
 * hardware adapter or on WARP, publishes them through GpuDeviceProvider, hands out counted
 * DeviceLease objects, and tears everything down. Every lifecycle transition takes the static Sync
 * lock, marks _transitioning with the owning thread id, does native and provider work outside the
 * lock, and ends in a step that clears the flag and wakes waiters. Shutdown closes lease
 * admission, removes provider visibility, waits for leases to drain, then clears state, flushes,
 * and releases the context and then the device. A device can also be built unpublished as a
 * recovery candidate and later exposed by PublishRecoveryCandidate. An undrained or failed
 * shutdown restores the owner with a pending drain, and a failed native release is kept in a
 * retirement slot whose failure later Initialize and Shutdown calls rethrow.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Thread-safe process D3D11 owner. Every visible success snapshot retains a native
/// lease, and teardown waits for those leases before releasing the device owner.
/// The synchronous cleanup callback cannot re-enter provider state, so shutdown is
/// intentionally performed outside an active publication notification.
/// </summary>
public static class SharedGpuDevice
{
    /// <summary>
    /// Records a device and context whose native release threw, together with the combined failure,
    /// so the pair stays reachable through OwnedPair and the failure can be rethrown by
    /// ThrowIfNativeRetirementFailed.
    /// </summary>
    private sealed class FailedNativeRetirement
    {
        internal readonly OwnedDevicePair Pair;
        internal readonly ID3D11Device Device;
        internal readonly ID3D11DeviceContext Context;
        /// <summary>
        /// Not readonly because ReleaseNativeOwner replaces it with a larger combined failure when
        /// quarantine registration also throws; readers use Volatile.Read.
        /// </summary>
        internal Exception Failure;

        public FailedNativeRetirement(
            OwnedDevicePair pair, ID3D11Device device, ID3D11DeviceContext context,
            Exception failure)
        {
            Pair = pair;
            Device = device;
            Context = context;
            Failure = failure;
        }
    }

    /// <summary>
    /// Captures the device and context wrappers together with their native pointers, read once at
    /// construction, so leases and provider publication all report the same pointer values.
    /// </summary>
    internal sealed class OwnedDevicePair
    {
        internal OwnedDevicePair(ID3D11Device device, ID3D11DeviceContext context)
        {
            Device = device;
            Context = context;
            DevicePointer = device.NativePointer;
            ContextPointer = context.NativePointer;
        }

        internal ID3D11Device Device { get; }
        internal ID3D11DeviceContext Context { get; }
        internal nint DevicePointer { get; }
        internal nint ContextPointer { get; }
    }

    /// <summary>
    /// Per-owner lease counter: _leaseCount and _admissionClosed change only under _leaseGate.
    /// Admission is never reopened anywhere in this type, so each successful InitializeCore
    /// allocates a fresh owner.
    /// </summary>
    internal sealed class PublishedDeviceAccess : IGpuDeviceLeaseSource
    {
        private readonly OwnedDevicePair _pair;
        /// <summary>
        /// Number of outstanding leases; WaitForDrain treats zero as drained, and the increment is
        /// checked so an overflow throws inside the lock instead of wrapping negative.
        /// </summary>
        private int _leaseCount;
        private bool _admissionClosed;
        /// <summary>
        /// Guards the count and admission flag, and is also the monitor that WaitForDrain waits on
        /// and that Release and CloseAdmission pulse.
        /// </summary>
        private readonly object _leaseGate = new();

        internal PublishedDeviceAccess(OwnedDevicePair pair)
        {
            _pair = pair;
        }

        internal nint DevicePointer => _pair.DevicePointer;
        internal nint ContextPointer => _pair.ContextPointer;
        /// <summary>
        /// Read without the gate, so the answer can be stale by the time a caller acts on it;
        /// TryAcquireCore repeats the check under the lock before counting a lease.
        /// </summary>
        internal bool IsAdmissionOpen => !Volatile.Read(in _admissionClosed);

        // Native resources are prepared while this owner is still unpublished, but the
        // prepared group is neither application-visible nor the native-resource generation
        // boundary until its frame-boundary handoff later publishes the same immutable
        // snapshot. Retaining it on the private owner lets every mutation path reuse the
        // exact witness instead of issuing another pointer copy. The owner's own DXGI
        // reference keeps that anchor's recorded native pointers reusable while the lease
        // remains unpublished; a successful restored publication deliberately becomes the
        // next anchor. Both fields are cleared or replaced only under the owner lease gate.
        internal GpuDeviceSnapshot? PreparedPublication { get; set; }
        internal GpuDeviceSnapshot? PreparationAnchor { get; set; }

        /// <summary>
        /// Top-level acquisition with no parent; succeeds whenever admission is still open.
        /// </summary>
        internal bool TryAcquire([NotNullWhen(true)] out DeviceLease? lease)
        {
            return TryAcquireCore(parent: null, out lease);
        }

        /// <summary>
        /// Adapts the typed lease to the IDisposable shape the provider's lease-source interface
        /// expects.
        /// </summary>
        bool IGpuDeviceLeaseSource.TryAcquire([NotNullWhen(true)] out IDisposable? lease)
        {
            var acquired = TryAcquire(out var typed);
            lease = typed;
            return acquired;
        }

        /// <summary>
        /// A sibling is granted only while the parent lease is still bound to this owner; a
        /// disposed parent has a null owner and is refused.
        /// </summary>
        internal bool TryAcquireSibling(DeviceLease parent, [NotNullWhen(true)] out DeviceLease? lease)
        {
            ArgumentNullException.ThrowIfNull(parent);
            return TryAcquireCore(parent, out lease);
        }

        /// <summary>
        /// The candidate is built before entering the lock to keep the critical section short. A
        /// rejected candidate is dropped without Dispose, which matters because disposing it would
        /// call Release on a count it never incremented and report an underflow.
        /// </summary>
        private bool TryAcquireCore(DeviceLease? parent, [NotNullWhen(true)] out DeviceLease? lease)
        {
            // A lease's durable owner binding is fixed at allocation time and is not
            // consulted by Dispose. Retaining this already-accepted owner outside the
            // admission lock is therefore sufficient; no second CAS or post-admission
            // parent-liveness recheck participates in the result.
            var candidate = new DeviceLease(this, _pair);
            lock (_leaseGate)
            {
                // Both rejection reasons are decided in the same lock as the increment, so once
                // CloseAdmission has set the flag no later lease can be counted.
                if (_admissionClosed || parent is not null && !parent.IsOwnedBy(this))
                {
                    lease = null;
                    return false;
                }

                _leaseCount = checked(_leaseCount + 1);
                lease = candidate;
                return true;
            }
        }

        /// <summary>
        /// Returns any failure instead of throwing it, so callers can fold it into their own
        /// failure chain and still finish their bookkeeping.
        /// </summary>
        internal Exception? CloseAdmission()
        {
            Exception? failure = null;
            try
            {
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            // EnterBookkeeping keeps retrying after thread interrupts, so the admission flag is
            // always set even when the calling thread is interrupted.
            EnterBookkeeping(_leaseGate, ref failure);
            try
            {
                // Empty retirement still rendezvous with every mutable read that may have
                // crossed the admission decision. Non-empty retirement pulses on the
                // final decrement instead; no quantum can pose as the drain boundary.
                Volatile.Write(ref _admissionClosed, true);
                // With no outstanding leases no Release will ever pulse, so the pulse here is the
                // only wake-up for a drain waiter in that case.
                if (_leaseCount == 0)
                    Monitor.PulseAll(_leaseGate);
            }
            finally
            {
                Monitor.Exit(_leaseGate);
            }

            return failure;
        }

        /// <summary>
        /// Waits on _leaseGate until the count reaches zero or the timeout is spent, and reports
        /// whether it drained.
        /// </summary>
        internal bool WaitForDrain(TimeSpan timeout)
        {
            var elapsed = Stopwatch.StartNew();
            lock (_leaseGate)
            {
                while (_leaseCount != 0)
                {
                    // Remaining time is recomputed from one stopwatch, so repeated wake-ups cannot
                    // stretch the total wait; for example, a 10 s timeout with a wake-up at 4 s
                    // and one lease left waits at most 6 s more.
                    var remaining = timeout - elapsed.Elapsed;
                    if (remaining <= TimeSpan.Zero ||
                        !Monitor.Wait(_leaseGate, remaining))
                    {
                        // On timeout the count is checked once more, so a release that lands
                        // exactly at the deadline still counts as drained.
                        return _leaseCount == 0;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Decrements the count for one disposed lease; called only from DeviceLease.Dispose, which
        /// guarantees at most one call per lease.
        /// </summary>
        internal void Release()
        {
            Exception? failure = null;
            EnterBookkeeping(_leaseGate, ref failure);
            try
            {
                // A zero count here means more releases than acquisitions; this is reported as an
                // exception after the gate is left instead of letting the count go negative.
                if (_leaseCount <= 0)
                {
                    failure = CombineLifecycleFailures(
                        new InvalidOperationException("Shared D3D11 device lease count underflow."),
                        failure);
                }
                else
                {
                    _leaseCount--;
                    // Pulses only in the state WaitForDrain is waiting for, closed admission with
                    // no leases; releases while admission is open wake nobody.
                    if (_admissionClosed && _leaseCount == 0)
                        Monitor.PulseAll(_leaseGate);
                }
            }
            finally
            {
                Monitor.Exit(_leaseGate);
            }

            try
            {
            }
            catch (Exception exception)
            {
                failure = CombineLifecycleFailures(failure, exception);
            }

            // Rethrown after the gate has been exited, so a throwing Release never leaves
            // _leaseGate held.
            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Lease source bound to one owner and one parent lease; every acquisition is a sibling of that
    /// parent, so it stops working once the owner closes admission or the parent is disposed.
    /// </summary>
    private sealed class RecoveryBindingLeaseSource :
        IGpuDeviceRebuildLeaseSource,
        IGpuDeviceLeaseSource
    {
        /// <summary>
        /// Neither field is reassigned after construction, so the source stays tied to the owner
        /// and parent it was created with.
        /// </summary>
        private PublishedDeviceAccess _ownedAccess;
        private DeviceLease _ownedParent;

        public RecoveryBindingLeaseSource(
            PublishedDeviceAccess access,
            DeviceLease parent)
        {
            _ownedAccess = access;
            _ownedParent = parent;
        }

        /// <summary>
        /// Advisory only: both conditions can change right after this returns, and TryAcquire
        /// repeats them under the owner's gate.
        /// </summary>
        public bool IsAvailable => _ownedAccess.IsAdmissionOpen &&
                                    _ownedParent.IsOwnedBy(_ownedAccess);

        /// <summary>
        /// Exposes typed sibling leases as IDisposable for the lease-source interfaces.
        /// </summary>
        public bool TryAcquire([NotNullWhen(true)] out IDisposable? lease)
        {
            var acquired = _ownedAccess.TryAcquireSibling(_ownedParent, out var typed);
            lease = typed;
            return acquired;
        }
    }

    // One visible success snapshot owns exactly one lease. Releasing it changes no device
    // authority by itself; only shutdown/termination closes admission and disposes the owner.
    public sealed class DeviceLease : IDisposable
    {
        /// <summary>
        /// Cleared exactly once by Dispose through Interlocked.Exchange, so a second Dispose sees
        /// null and cannot call Release twice.
        /// </summary>
        private PublishedDeviceAccess? _owner;

        internal DeviceLease(PublishedDeviceAccess owner, OwnedDevicePair pair)
        {
            _owner = owner;
            Device = pair.Device;
            Context = pair.Context;
            DevicePointer = pair.DevicePointer;
            ContextPointer = pair.ContextPointer;
        }

        public ID3D11Device Device { get; }
        public ID3D11DeviceContext Context { get; }
        public nint DevicePointer { get; }
        public nint ContextPointer { get; }

        /// <summary>
        /// Becomes false as soon as this lease is disposed, which is how siblings, bindings and
        /// recovery checks detect a dead parent.
        /// </summary>
        internal bool IsOwnedBy(PublishedDeviceAccess owner)
        {
            return ReferenceEquals(Volatile.Read(ref _owner), owner);
        }

        // Same-owner acquisition mechanically proves sibling identity: atomic lease-side
        // preparation cannot miss its paired Dispose, and the owner is the sole writer of
        // direct-cached immutable pointers. CurrentNativeLeaseSource still rereads the
        // provider snapshot after acquisition and exactly revalidates it before exposure.
        internal bool TryAcquireSibling([NotNullWhen(true)] out DeviceLease? lease)
        {
            // The owner is read once, so a concurrent Dispose either happens before this read and
            // fails the call, or after it and is caught by the owner's IsOwnedBy check under the
            // gate.
            var owner = Volatile.Read(ref _owner);
            if (owner is null)
            {
                lease = null;
                return false;
            }

            return owner.TryAcquireSibling(this, out lease);
        }

        /// <summary>
        /// Idempotent; only the first call returns the count to the owner, and any failure from
        /// Release, such as an underflow, is rethrown after the owner reference is already cleared.
        /// </summary>
        public void Dispose()
        {
            Exception? failure = null;
            try
            {
                // Exchange both takes the owner and clears it atomically, so concurrent Dispose
                // calls cannot both release.
                Interlocked.Exchange(ref _owner, null)?.Release();
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            try
            {
            }
            catch (Exception exception)
            {
                failure = CombineLifecycleFailures(failure, exception);
            }

            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Written directly by the D3D11CreateDevice out parameters in CreateHardwareDevice and
    /// CreateWarpDevice, and cleared once ownership moves into a pair or is released.
    /// </summary>
    private static ID3D11Device? _device;
    /// <summary>
    /// Immediate context created alongside _device; EnableMultithreadProtection turns on its
    /// internal locking before any owner is published.
    /// </summary>
    private static ID3D11DeviceContext? _context;
    /// <summary>
    /// Set after successful creation; null whenever no live owner exists, in which case OwnedPair
    /// falls back to a retained failed retirement.
    /// </summary>
    private static OwnedDevicePair? _ownedPair;
    /// <summary>
    /// Current owner object whether published or still an unpublished recovery candidate.
    /// </summary>
    private static PublishedDeviceAccess? _ownedAccess;
    /// <summary>
    /// Owner that has actually been published through the provider; null while a candidate is
    /// unpublished or after teardown.
    /// </summary>
    private static PublishedDeviceAccess? _publishedAccess;
    /// <summary>
    /// Closed owner whose lease drain is still outstanding; Shutdown prefers it over the other
    /// access fields when choosing what to drain.
    /// </summary>
    private static PublishedDeviceAccess? _drainingAccess;
    /// <summary>
    /// Set only by ReleaseNativeOwner and never cleared, so once a native release fails every later
    /// Initialize and Shutdown rethrows that failure.
    /// </summary>
    private static FailedNativeRetirement? _failedNativeRetirement;
    private static string _gpuName = "Unknown";
    private static bool _initialized;
    private static bool _published;
    /// <summary>
    /// True while a created device exists but has not been published; mutually exclusive with
    /// _published after each completed transition.
    /// </summary>
    private static bool _recoveryCandidatePending;
    /// <summary>
    /// True while a lifecycle transaction runs outside the Sync lock; other lifecycle calls wait
    /// for it to clear in WaitForTransitionLocked.
    /// </summary>
    private static bool _transitioning;
    /// <summary>
    /// Thread that owns the current transition, used to detect re-entry from that same thread and
    /// refuse it instead of deadlocking.
    /// </summary>
    private static int _transitionOwnerThreadId;
    /// <summary>
    /// Set when publication rollback, a provider notification or the lease drain failed; Initialize
    /// returns false and PublishRecoveryCandidate throws until a later Shutdown completes.
    /// </summary>
    private static bool _shutdownDrainPending;
    private static int _activeAdapterKind;
    /// <summary>
    /// Holds the SharedGpuDeviceCreationMode value as an int, or -1 when no device is owned;
    /// Initialize compares it to refuse a second request that asks for a different mode.
    /// </summary>
    private static int _activeCreationMode = -1;
    /// <summary>
    /// Index from adapter enumeration, or -1 for WARP, for the default adapter, or when enumeration
    /// failed.
    /// </summary>
    private static int _selectedAdapterIndex = -1;
    private static long _adapterLuid;
    private static uint _selectedAdapterVendorId;
    /// <summary>
    /// The single lifecycle lock for all static state changes; transitions hold it only for short
    /// bookkeeping sections.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Plain reads without locking; these values are rewritten by CreateDevice and adapter
    /// selection during a transition.
    /// </summary>
    public static int SelectedAdapterIndex => _selectedAdapterIndex;
    public static uint SelectedAdapterVendorId => _selectedAdapterVendorId;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit value from tearing on 32-bit processes.
    /// </summary>
    public static long AdapterLuid => Interlocked.Read(ref _adapterLuid);
    /// <summary>
    /// Comes from the provider's current snapshot, not from the owned pair, so an unpublished
    /// recovery candidate's device is not reflected here.
    /// </summary>
    public static nint DevicePointer => GpuDeviceProvider.Current.DevicePointer;
    public static string GpuName => _gpuName;

    // Success means admission is open. A drained owner clears transient flags without
    // pretending UI availability, and ordinary surface disposal never clears this state.
    public static bool IsInitialized => GetPublishedAccess() is not null;
    /// <summary>
    /// Also true when a native release failed and the device is retained for retirement, even
    /// though no usable owner exists.
    /// </summary>
    internal static bool HasOwnedDevice =>
        Volatile.Read(ref _initialized) || Volatile.Read(ref _failedNativeRetirement) is not null;
    internal static bool HasUnpublishedRecoveryCandidate =>
        Volatile.Read(ref _recoveryCandidatePending);
    internal static SharedGpuDeviceAdapterKind ActiveAdapterKind =>
        (SharedGpuDeviceAdapterKind)Volatile.Read(ref _activeAdapterKind);

    /// <summary>
    /// Falls back to the retirement pair so callers can still see the native pointers of a device
    /// whose release failed.
    /// </summary>
    internal static OwnedDevicePair? OwnedPair
    {
        get
        {
            var pair = Volatile.Read(ref _ownedPair);
            if (pair is not null)
                return pair;

            return Volatile.Read(ref _failedNativeRetirement)?.Pair;
        }
    }

    /// <summary>
    /// Acquires from whichever PublishedDeviceAccess the provider currently exposes, then confirms
    /// that the snapshot has not changed while acquiring.
    /// </summary>
    public static bool TryAcquire([NotNullWhen(true)] out DeviceLease? lease)
    {
        lease = null;
        var snapshot = GpuDeviceProvider.Current;
        // A provider snapshot whose lease source is not an owner from this class yields no lease.
        if (snapshot.LeaseSource is not PublishedDeviceAccess access ||
            !access.TryAcquire(out var candidate))
            return false;

        // Even though each owner serializes its own close race, this current-snapshot
        // reread prevents a late lease from outliving the visible owner it describes.
        if (!ReferenceEquals(snapshot, GpuDeviceProvider.Current))
        {
            // For example, if Shutdown clears the provider between the acquisition and this check,
            // the lease is disposed at once so its count does not hold up the drain.
            candidate!.Dispose();
            return false;
        }

        lease = candidate;
        return true;
    }

    /// <summary>
    /// Hands out a top-level lease on the unpublished candidate owner; it waits for any running
    /// transition, so it must not be called from inside one.
    /// </summary>
    internal static bool TryAcquireUnpublishedRecoveryCandidate(
        [NotNullWhen(true)] out DeviceLease? lease)
    {
        lock (Sync)
        {
            WaitForTransitionLocked(nameof(TryAcquireUnpublishedRecoveryCandidate));
            // Only an initialized, still-unpublished candidate qualifies; a published owner or an
            // absent owner returns false.
            if (!_initialized || !_recoveryCandidatePending || _published || _ownedAccess is null)
            {
                lease = null;
                return false;
            }

            return _ownedAccess.TryAcquire(out lease);
        }
    }

    /// <summary>
    /// Sibling acquisition for a caller that already holds a candidate lease; it fails immediately
    /// during a transition instead of waiting.
    /// </summary>
    internal static bool TryAcquireUnpublishedRecoveryCandidate(
        DeviceLease expectedCandidate,
        [NotNullWhen(true)] out DeviceLease? lease)
    {
        ArgumentNullException.ThrowIfNull(expectedCandidate);
        // Acquire only the internal owner's sibling candidate while the one authoritative
        // lifecycle lock is held. Acquisition fulfills retirement's first drain quantum,
        // whose publish write is therefore excluded until the candidate exists.
        //
        // Never wait for a lifecycle transition from inside this method: a synchronous
        // retirement callback may still own its native frame resources while it waits.
        lock (Sync)
        {
            // The expected lease must belong to the current owned access, so a lease left over
            // from an earlier, replaced owner is refused.
            if (_transitioning || !_initialized || !_recoveryCandidatePending ||
                _published || _ownedAccess is null ||
                !expectedCandidate.IsOwnedBy(_ownedAccess))
            {
                lease = null;
                return false;
            }

            return _ownedAccess.TryAcquireSibling(expectedCandidate, out lease);
        }
    }

    /// <summary>
    /// Builds a rebuild binding for the unpublished candidate from a cached prepared publication
    /// snapshot, a sibling parent lease, and a probe source tied to that parent. The snapshot is
    /// prepared under Sync; lease acquisition and binding construction happen outside it.
    /// </summary>
    internal static bool TryCreateRecoveryBinding(
        DeviceLease expectedCandidate,
        [NotNullWhen(true)] out GpuDeviceRebuildBinding? binding)
    {
        ArgumentNullException.ThrowIfNull(expectedCandidate);

        binding = null;
        PublishedDeviceAccess? access;
        GpuDeviceSnapshot candidate;
        GpuDeviceSnapshot? anchor;
        lock (Sync)
        {
            if (_transitioning || !_initialized || !_recoveryCandidatePending ||
                _published || _ownedAccess is null ||
                !expectedCandidate.IsOwnedBy(_ownedAccess))
            {
                return false;
            }

            access = _ownedAccess;
            // The cached preparation is reused only while its anchor is still the provider's
            // current snapshot; any other publication since then forces a new preparation.
            if (access.PreparedPublication is null ||
                !ReferenceEquals(access.PreparationAnchor, GpuDeviceProvider.Current))
            {
                // This unpublished owner has not yet entered the visible provider.
                // Its previous anchor, when one exists, is a retired recovery owner
                // whose DXGI reference keeps the exact pointer witness reusable.
                access.PreparedPublication = GpuDeviceProvider.PrepareOwnedRecoveryPublication(
                    access.DevicePointer,
                    access.ContextPointer,
                    AdapterLuid,
                    access,
                    out var preparationAnchor);
                access.PreparationAnchor = preparationAnchor;
            }

            // Copied under the lock so the work after it uses one consistent pair of snapshot and
            // anchor even if another thread replaces them.
            candidate = access.PreparedPublication;
            anchor = access.PreparationAnchor;
        }

        DeviceLease? parent = null;
        Exception? failure = null;
        try
        {
            // This sibling becomes the binding's parent; failure here means the expected candidate
            // was disposed or admission closed after the lock was released.
            if (!access.TryAcquireSibling(expectedCandidate, out parent))
                return false;

            // The provider owns the outer dependency chain. This source gives only the
            // commit-time reliability probe an independent sibling and is never provider
            // visibility permission or an unpublished candidate's lifetime owner.
            var probeSource = new RecoveryBindingLeaseSource(access, parent);
            // The binding receives the parent lease, and the probe source can take further
            // siblings of that same parent.
            var createdBinding = new GpuDeviceRebuildBinding(
                candidate, anchor!, probeSource, parent);
            // Once the constructor has returned the binding owns the parent, so the local is
            // cleared and the finally block does not dispose it a second time.
            parent = null;
            // A binding that is already stale is disposed, which releases the parent it now owns,
            // and the call reports failure.
            if (!createdBinding.IsCurrent)
            {
                createdBinding.Dispose();
                return false;
            }

            binding = createdBinding;
            return true;
        }
        catch (Exception exception)
        {
            failure = exception;
            throw;
        }
        finally
        {
            // Runs only when ownership never moved into a binding; a disposal failure during
            // another exception surfaces both in an AggregateException.
            try
            {
                parent?.Dispose();
            }
            catch (Exception exception)
            {
                if (failure is not null)
                    throw new AggregateException(failure, exception);

                throw;
            }
        }
    }

    /// <summary>
    /// Returns the provider's current owner only while its admission is open, so a shutdown that
    /// has closed admission already makes IsInitialized false.
    /// </summary>
    private static PublishedDeviceAccess? GetPublishedAccess()
    {
        if (GpuDeviceProvider.Current.LeaseSource is not PublishedDeviceAccess access ||
            !access.IsAdmissionOpen)
            return null;

        return access;
    }

    /// <summary>
    /// Public entry point: prefers hardware, may fall back to WARP, and publishes immediately.
    /// </summary>
    public static bool Initialize()
    {
        return InitializeCore(
            publishImmediately: true,
            SharedGpuDeviceCreationMode.PreferHardware);
    }

    /// <summary>
    /// Creates the device without publishing it, leaving it as a recovery candidate for
    /// PublishRecoveryCandidate.
    /// </summary>
    internal static bool InitializeUnpublishedRecoveryCandidate()
    {
        return InitializeCore(
            publishImmediately: false,
            SharedGpuDeviceCreationMode.PreferHardware);
    }

    /// <summary>
    /// Same as Initialize with an explicit creation mode; invalid enum values throw in
    /// InitializeCore.
    /// </summary>
    internal static bool Initialize(SharedGpuDeviceCreationMode creationMode)
    {
        return InitializeCore(publishImmediately: true, creationMode);
    }

    /// <summary>
    /// The callback is passed on only to the rejected-creation release path and is called before
    /// each native teardown stage there.
    /// </summary>
    internal static bool Initialize(
        SharedGpuDeviceCreationMode creationMode,
        Action<SharedGpuDeviceTeardownStage> beforeRejectedCreationRelease)
    {
        ArgumentNullException.ThrowIfNull(beforeRejectedCreationRelease);
        return InitializeCore(
            publishImmediately: true,
            creationMode,
            beforeRejectedCreationRelease);
    }

    internal static bool InitializeUnpublishedRecoveryCandidate(
        SharedGpuDeviceCreationMode creationMode)
    {
        return InitializeCore(publishImmediately: false, creationMode);
    }

    /// <summary>
    /// Runs in three phases: a locked check that may answer at once, native creation and optional
    /// publication outside the lock, and a finally that releases a failed creation and always ends
    /// the transition.
    /// </summary>
    private static bool InitializeCore(
        bool publishImmediately,
        SharedGpuDeviceCreationMode creationMode,
        Action<SharedGpuDeviceTeardownStage>? beforeRejectedCreationRelease = null)
    {
        // Rejects numeric values that are not named members, since the mode is later compared as
        // an int.
        if (!Enum.IsDefined(creationMode))
            throw new ArgumentOutOfRangeException(nameof(creationMode));

        lock (Sync)
        {
            // Waits for another transition to end; throws instead when called from the
            // transition's own thread or from within a provider notification.
            WaitForTransitionLocked(nameof(InitializeCore));
            ThrowIfNativeRetirementFailed();

            // A retained drain means an earlier shutdown or publication did not finish releasing
            // the old device, so no new device is created on top of it.
            if (_shutdownDrainPending)
                return false;

            // Idempotent answer for an existing owner. With a matching mode, Initialize returns
            // true only for a published owner and the unpublished variant returns true only for a
            // pending candidate; for example, a published owner makes
            // InitializeUnpublishedRecoveryCandidate return false.
            if (_initialized)
            {
                // Request identity is part of host capability. Two clients that wish to share a
                // process must deliberately agree on it instead of racing for an accidental first
                // publication result.
                if (Volatile.Read(ref _activeCreationMode) !=
                    (int)creationMode)
                {
                    return false;
                }

                // Only the successful publication path marks an edge-handler readiness probe
                // as the visible process owner. A restore-only constructor must still find a
                // subsequent PublishRecoveryCandidate transition.
                return publishImmediately ? _published && !_recoveryCandidatePending : _recoveryCandidatePending && !_published;
            }

            // From here until FinishLifecycleTransition other lifecycle calls block, and the lock
            // is released for the slow native work.
            _transitioning = true;
            _transitionOwnerThreadId = Environment.CurrentManagedThreadId;
        }

        var timestamp = Stopwatch.StartNew();
        // A provider epoch of zero means nothing has been published yet, so this is the first
        // publication; any later creation is reported as a restore.
        var changeReason = GpuDeviceProvider.Current.Epoch == 0
            ? GpuDeviceChangeReason.InitialPublication
            : GpuDeviceChangeReason.HandleRestored;

        var completed = false;
        Exception? thrown = null;
        try
        {
            // Creation failure leaves completed false, so the finally block releases whatever the
            // out parameters produced.
            if (!CreateDevice(creationMode))
                return false;

            // Any exception from here until completed is set, including from multithread
            // protection, also goes through the failed-creation release.
            var ownedPair = new OwnedDevicePair(_device!, _context!);
            Volatile.Write(ref _ownedPair, ownedPair);
            // Enabled before any owner object exists, so no lease can ever reach an unprotected
            // immediate context.
            EnableMultithreadProtection();
            var access = new PublishedDeviceAccess(ownedPair);
            Volatile.Write(ref _ownedAccess, access);

            // Recorded before _initialized so an InitializeCore call that sees the owner also sees
            // the mode it was created with.
            Volatile.Write(ref _activeCreationMode, (int)creationMode);
            Volatile.Write(ref _initialized, true);
            // From this point a failure no longer releases the device in the finally; publication
            // failures instead retain the owner for a later Shutdown drain.
            completed = true;

            if (publishImmediately)
            {
                GpuDeviceSnapshot? publishedSnapshot = null;
                try
                {
                    // The provider can report a snapshot through the out parameter even when
                    // publication throws, which is what the rollback below checks.
                    GpuDeviceProvider.PublishOwned(
                        access.DevicePointer,
                        access.ContextPointer,
                        AdapterLuid,
                        changeReason,
                        access,
                        out publishedSnapshot);
                }
                catch (Exception publicationFailure)
                {
                    // Rolls back a failed publication: removes the snapshot if it is still
                    // current, closes admission, and records a pending drain so the next Shutdown
                    // releases the device.
                    Exception? cleanupFailure = null;
                    try
                    {
                        // Only a snapshot that the provider actually produced is removed, and only
                        // while it is still current.
                        if (publishedSnapshot is not null)
                        {
                            GpuDeviceProvider.ClearIfCurrent(
                                publishedSnapshot,
                                GpuDeviceChangeReason.InitialTeardown);
                        }
                    }
                    catch (Exception exception)
                    {
                        cleanupFailure = exception;
                    }

                    // Even when CAS cleanup fails, this exact visible snapshot must stay
                    // unavailable. Enter the already-owned drain transaction and retain the
                    // native quantum for an explicit repair attempt.
                    cleanupFailure = CombineLifecycleFailures(
                        cleanupFailure,
                        access.CloseAdmission());
                    // Publication state is cleared in every rollback case, so IsInitialized and
                    // recovery queries do not report this owner.
                    Volatile.Write(ref _publishedAccess, null);
                    Volatile.Write(ref _published, false);
                    Volatile.Write(ref _recoveryCandidatePending, false);
                    _drainingAccess = access;
                    // Makes Initialize return false and PublishRecoveryCandidate throw until
                    // Shutdown drains and releases this owner.
                    _shutdownDrainPending = true;
                    if (cleanupFailure is not null)
                    {
                        throw new AggregateException(
                            "GPU publication and rollback notification failed; the native owner was retained.",
                            publicationFailure,
                            cleanupFailure);
                    }

                    // Without a cleanup failure the original publication exception is rethrown
                    // unchanged.
                    throw;
                }

                // Recorded only after the provider accepted the publication, so _publishedAccess
                // never names an owner that the provider refused.
                Volatile.Write(ref _publishedAccess, access);
                Volatile.Write(ref _published, true);
                Volatile.Write(ref _recoveryCandidatePending, false);
            }
            else
            {
                // Candidate path: the device exists and is leasable through the recovery APIs but
                // is not visible through the provider.
                Volatile.Write(ref _publishedAccess, null);
                Volatile.Write(ref _published, false);
                Volatile.Write(ref _recoveryCandidatePending, true);
            }

            return true;
        }
        catch (Exception exception)
        {
            thrown = exception;
            throw;
        }
        finally
        {
            // Starts from the in-flight exception so release failures are combined with it instead
            // of replacing it.
            var initializationFailure = thrown;
            try
            {
                // Reached only before the owner was fully installed; completed owners are never
                // torn down here.
                if (!completed)
                {
                    try
                    {
                        // Releases the wrappers without ClearState or Flush, because no rendering
                        // could have used them yet.
                        initializationFailure = DisposeFailedDeviceCreation(
                            beforeRejectedCreationRelease,
                            thrown);
                    }
                    finally
                    {
                        // Runs even if the release throws, so no field keeps pointing at a device
                        // that was being released.
                        Volatile.Write(ref _initialized, false);
                        Volatile.Write(ref _published, false);
                        Volatile.Write(ref _recoveryCandidatePending, false);
                        Volatile.Write(ref _ownedAccess, null);
                        Volatile.Write(ref _publishedAccess, null);
                        Volatile.Write(ref _ownedPair, null);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure from the inner cleanup joins the chain instead of skipping the
                // transition end.
                initializationFailure = CombineLifecycleFailures(initializationFailure, exception);
            }
            finally
            {
                // Always clears _transitioning and wakes waiters, then throws the combined failure
                // if there is one.
                var cleanupFailure = FinishLifecycleTransition(initializationFailure);
                if (cleanupFailure is not null)
                    ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            }
        }
    }

    /// <summary>
    /// Publishes without a finalization callback.
    /// </summary>
    internal static GpuDeviceSnapshot PublishRecoveryCandidate() =>
        PublishRecoveryCandidate(beforeFinalization: null);

    /// <summary>
    /// The sole bounded recovery finalization transaction. The alternate owner's event
    /// processor keeps its fresh knowledge until the disjoint mutable mode commits. A
    /// successful publication installs the publication side effect first, then the
    /// provider-independent mutable result; a rejected publication installs no side effect.
    /// </summary>
    internal static GpuDeviceSnapshot PublishRecoveryCandidate(Action? beforeFinalization)
    {
        // Validates under Sync, publishes outside it, and commits the flags under Sync again in
        // the finally block, where the transition is also ended.
        PublishedDeviceAccess? access;
        long luid;
        GpuDeviceSnapshot? preparedPublication;
        GpuDeviceSnapshot? preparationAnchor;
        lock (Sync)
        {
            // Waits for any running transition; throws if called from the transition's thread or
            // from within a provider notification.
            WaitForTransitionLocked(nameof(PublishRecoveryCandidate));
            if (_shutdownDrainPending)
                throw new InvalidOperationException("A retained shutdown drain prevents recovery publication.");

            // Requires an initialized, unpublished candidate; any other state is a caller error.
            if (!_initialized || !_recoveryCandidatePending || _published ||
                _ownedPair is null || _ownedAccess is null)
            {
                throw new InvalidOperationException(
                    "No unpublished D3D11 recovery candidate is ready for publication.");
            }

            _transitioning = true;
            _transitionOwnerThreadId = Environment.CurrentManagedThreadId;
            access = _ownedAccess;
            luid = AdapterLuid;
            // The prepared snapshot and anchor come from an earlier TryCreateRecoveryBinding; when
            // absent, a direct publication is used instead.
            preparedPublication = access.PreparedPublication;
            preparationAnchor = access.PreparationAnchor;
        }

        GpuDeviceSnapshot? publishedSnapshot = null;
        GpuDeviceSnapshot? candidateSnapshot = null;
        var closeAdmissionOnRejection = false;
        Exception? thrown = null;
        try
        {
            // The prepared path publishes the exact snapshot that the binding already validated;
            // the direct path builds a new restored publication from the owner's pointers.
            publishedSnapshot = preparedPublication is not null
                ? GpuDeviceProvider.PublishPreparedOwned(
                    preparedPublication,
                    preparationAnchor,
                    out candidateSnapshot)
                : GpuDeviceProvider.PublishOwned(
                    access.DevicePointer,
                    access.ContextPointer,
                    luid,
                    GpuDeviceChangeReason.HandleRestored,
                    access,
                    out candidateSnapshot);
            // Set before the finally block commits the flags, so a reader that sees _published
            // true also sees the access.
            Volatile.Write(ref _publishedAccess, access);
            return publishedSnapshot;
        }
        catch (Exception exception)
        {
            thrown = exception;
            Exception? cleanupFailure = null;
            try
            {
                // Removes the candidate snapshot only if it became current; when it never did,
                // nothing needs removing.
                if (candidateSnapshot is not null)
                {
                    GpuDeviceProvider.ClearIfCurrent(
                        candidateSnapshot,
                        GpuDeviceChangeReason.InitialTeardown);
                }
            }
            catch (Exception cleanupException)
            {
                cleanupFailure = cleanupException;
                // Only a failed removal closes admission and retains the drain, because a
                // candidate that may still be visible must not hand out new leases.
                closeAdmissionOnRejection = true;
                cleanupFailure = CombineLifecycleFailures(
                    cleanupFailure,
                    access.CloseAdmission());
            }

            // Both failures are reported together; the candidate owner stays retained.
            if (cleanupFailure is not null)
            {
                thrown = new AggregateException(
                    "GPU recovery publication and rollback notification failed; the unpublished candidate was retained.",
                    exception,
                    cleanupFailure);
                ExceptionDispatchInfo.Capture(thrown).Throw();
            }

            // With a clean rollback the candidate is left intact and still pending, so a later
            // call can try publishing it again.
            throw;
        }
        finally
        {
            // Runs on success and on failure: the callback first, then the flag commit under Sync,
            // then the transition end.
            Exception? bookkeepingFailure = null;
            try
            {
                // Commit first and finalize second. If the projection side effect crashes
                // after an accepted transaction, callers observe the accepted result rather
                // than mistaking the committed mode for a failed candidate request.
                if (beforeFinalization is not null)
                    beforeFinalization();
            }
            catch (Exception exception)
            {
                // A callback failure does not skip the flag commit; it is thrown afterwards,
                // combined with any publication failure.
                bookkeepingFailure = exception;
            }

            // Retries through thread interrupts so the flags are always committed.
            EnterBookkeeping(Sync, ref bookkeepingFailure);
            try
            {
                // A non-null published snapshot means the provider accepted it, so the candidate
                // becomes the published owner.
                if (publishedSnapshot is not null)
                {
                    Volatile.Write(ref _published, true);
                    Volatile.Write(ref _recoveryCandidatePending, false);
                }
                else
                {
                    // On rejection _publishedAccess is cleared again; the candidate stays pending
                    // unless admission had to be closed.
                    Volatile.Write(ref _publishedAccess, null);
                    if (closeAdmissionOnRejection)
                    {
                        // A failed rollback notification can leave the still-published
                        // host generation observable through the provider, while the
                        // rejected candidate owner retains a drained native quantum.
                        // Flip both mutable flags as one lock-owned transaction; the
                        // explicit close-admission call above then becomes idempotent.
                        Volatile.Write(ref _published, false);
                        Volatile.Write(ref _recoveryCandidatePending, false);
                        _drainingAccess = access;
                        _shutdownDrainPending = true;
                    }
                }

                // Ends the transition inline under the same lock as the flag commit instead of
                // calling FinishLifecycleTransition.
                _transitioning = false;
                _transitionOwnerThreadId = 0;
                Monitor.PulseAll(Sync);
            }
            finally
            {
                Monitor.Exit(Sync);
            }

            // A rejection and a callback failure are reported together; on success only a callback
            // failure is thrown.
            var lifecycleFailure = CombineLifecycleFailures(thrown, bookkeepingFailure);
            if (lifecycleFailure is not null)
                ExceptionDispatchInfo.Capture(lifecycleFailure).Throw();
        }
    }

    /// <summary>
    /// Creates the device for the given mode, falling back from hardware to WARP only in
    /// PreferHardware mode, then records its identity. Returns false on failure and may leave
    /// partly created wrappers in _device and _context for the caller to release.
    /// </summary>
    private static bool CreateDevice(SharedGpuDeviceCreationMode creationMode)
    {
        // Feature level 11_1 is requested first and 11_0 is accepted as the lowest; BgraSupport is
        // needed for BGRA surfaces used in interop.
        var featureLevels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        var flags = DeviceCreationFlags.BgraSupport;

        // Identity is reset first so a failed attempt never leaves the previous device's name,
        // adapter index or LUID behind.
        _gpuName = "Unknown";
        _selectedAdapterIndex = -1;
        _selectedAdapterVendorId = 0;
        Interlocked.Exchange(ref _adapterLuid, 0L);

        // WarpOnly never enumerates adapters; other modes pick a preferred adapter, or null to use
        // the default hardware adapter.
        var hardwareAdapter = creationMode is SharedGpuDeviceCreationMode.WarpOnly
            ? null
            : TrySelectPreferredAdapter();
        var result = creationMode is SharedGpuDeviceCreationMode.WarpOnly
            ? CreateWarpDevice(flags, featureLevels, out var level)
            : CreateHardwareDevice(hardwareAdapter, flags, featureLevels, out level);

        var createdWarp = creationMode is SharedGpuDeviceCreationMode.WarpOnly;
        // Only PreferHardware falls back; the WARP attempt overwrites _device and _context through
        // its out parameters.
        if ((result.Failure ||
             _device is null) &&
            creationMode is SharedGpuDeviceCreationMode.PreferHardware)
        {
            result = CreateWarpDevice(flags, featureLevels, out level);
            createdWarp = true;
        }

        // Any failing result or missing wrapper means failure; the adapter wrapper is released
        // here and the device wrappers by the caller's cleanup.
        if (result.Failure || _device is null || _context is null)
        {
            DiagnosticsLogger.Error(
                nameof(SharedGpuDevice),
                $"D3D11CreateDevice failed for mode {creationMode}; last result={result}.");
            hardwareAdapter?.Dispose();
            return false;
        }

        // Refuses a device whose adapter kind contradicts the path that created it.
        if (!TrySetCreatedDeviceIdentity(createdWarp, level))
        {
            hardwareAdapter?.Dispose();
            return false;
        }

        // The enumerated adapter wrapper belongs to this method and is released on every return
        // path.
        hardwareAdapter?.Dispose();
        return true;
    }

    /// <summary>
    /// With no chosen adapter the default hardware adapter is used; a specific adapter has to be
    /// paired with DriverType.Unknown, which D3D11CreateDevice requires when an adapter is passed.
    /// </summary>
    private static Result CreateHardwareDevice(
        IDXGIAdapter1? selectedAdapter,
        DeviceCreationFlags flags,
        FeatureLevel[] featureLevels,
        out FeatureLevel level)
    {
        return selectedAdapter is null
            ? D3D11.D3D11CreateDevice(
                (IDXGIAdapter?)null,
                DriverType.Hardware,
                flags,
                featureLevels,
                out _device,
                out level,
                out _context)
            : D3D11.D3D11CreateDevice(
                selectedAdapter,
                DriverType.Unknown,
                flags,
                featureLevels,
                out _device,
                out level,
                out _context);
    }

    /// <summary>
    /// WARP is the software rasterizer, so no adapter is passed.
    /// </summary>
    private static Result CreateWarpDevice(
        DeviceCreationFlags flags,
        FeatureLevel[] featureLevels,
        out FeatureLevel level)
    {
        return D3D11.D3D11CreateDevice(
            IntPtr.Zero,
            DriverType.Warp,
            flags,
            featureLevels,
            out _device,
            out level,
            out _context);
    }

    /// <summary>
    /// Reads the adapter description through DXGI to set name, LUID and adapter kind, and rejects a
    /// mismatch between the requested and the actual kind. Query failures do not reject the device:
    /// a fallback name is used, the LUID is zeroed and the kind is Unknown.
    /// </summary>
    private static bool TrySetCreatedDeviceIdentity(bool createdWarp, FeatureLevel level)
    {
        if (createdWarp)
        {
            _selectedAdapterIndex = -1;
            _selectedAdapterVendorId = 0;
        }

        try
        {
            // Walks from the device to its DXGI adapter; each wrapper is released at the end of
            // the block.
            using var dxgiDevice = _device!.QueryInterface<IDXGIDevice>();
            using var dxgiAdapter = dxgiDevice.GetAdapter();
            using var adapter = dxgiAdapter.QueryInterface<IDXGIAdapter1>();
            var description = adapter.Description1;
            var isWarp = (description.Flags & AdapterFlags.Software) != 0;
            var activeKind = isWarp
                ? SharedGpuDeviceAdapterKind.Software
                : SharedGpuDeviceAdapterKind.Hardware;
            // For example, a hardware-path device whose adapter reports the Software flag makes
            // isWarp true while createdWarp is false, so creation is rejected.
            if (createdWarp != isWarp)
                return false;

            _gpuName = createdWarp
                ? $"WARP (software): {description.Description}"
                : description.Description;
            // The LUID identifies the adapter for the provider's publications and for AdapterLuid.
            Interlocked.Exchange(ref _adapterLuid, (long)description.Luid);
            Volatile.Write(ref _activeAdapterKind, (int)activeKind);
            // Called only on the fully identified path, not on the fallback path below.
            DxgiProcessVideoMemory.Register();
            return true;
        }
        catch (Exception)
        {
            // The fallback name uses the created feature level when no adapter description could
            // be read.
            _gpuName = createdWarp ? "WARP (software)" : $"D3D11 FL{level}";
            Interlocked.Exchange(ref _adapterLuid, 0L);
            Volatile.Write(
                ref _activeAdapterKind,
                (int)SharedGpuDeviceAdapterKind.Unknown);
            return true;
        }
    }

    /// <summary>
    /// Releases wrappers from a creation that did not complete, without ClearState or Flush, then
    /// clears the fields. The adapter identity is reset only when the release did not leave a
    /// retained retirement.
    /// </summary>
    private static Exception? DisposeFailedDeviceCreation(
        Action<SharedGpuDeviceTeardownStage>? beforeNativeTeardown,
        Exception? initializationFailure)
    {
        Exception? diagnosticFailure = null;
        try
        {
        }
        catch (Exception exception)
        {
            diagnosticFailure = exception;
        }

        // The pair is passed as read from _ownedPair and is used only if the release throws and
        // the device has to be retained.
        var releaseFailure = ReleaseNativeOwner(
            _ownedPair!,
            _device,
            _context,
            clearState: false,
            beforeNativeTeardown,
            initializationFailure,
            diagnosticFailure);
        // Cleared after the release attempt so these fields no longer reference the released
        // wrappers.
        _context = null;
        _device = null;
        // A retained failed native retirement keeps its recorded adapter identity.
        if (Volatile.Read(ref _failedNativeRetirement) is null)
            releaseFailure = CombineLifecycleFailures(releaseFailure, ResetReleasedDeviceIdentity());
        return releaseFailure;
    }

    /// <summary>
    /// Restores the default identity and unset creation mode after a device is fully released; it
    /// returns a failure instead of throwing.
    /// </summary>
    private static Exception? ResetReleasedDeviceIdentity()
    {
        _gpuName = "Unknown";
        _selectedAdapterIndex = -1;
        _selectedAdapterVendorId = 0;
        Volatile.Write(
            ref _activeAdapterKind,
            (int)SharedGpuDeviceAdapterKind.Unknown);
        // -1 matches no valid mode, so the next InitializeCore starts fresh instead of comparing
        // against a released device.
        Volatile.Write(ref _activeCreationMode, -1);
        Interlocked.Exchange(ref _adapterLuid, 0L);
        try
        {
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// Enumerates adapters until EnumAdapters1 stops succeeding, skips software adapters, returns
    /// the first adapter with vendor id 0x10DE at once, and otherwise returns the first other
    /// hardware adapter. For example, with adapters [software, vendor A, vendor 0x10DE] it returns
    /// index 2 and disposes A's wrapper.
    /// </summary>
    private static IDXGIAdapter1? TrySelectPreferredAdapter()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            // Prefer an NVIDIA hardware adapter.
            IDXGIAdapter1? intelFallback = null;
            // -1 and 0 remain when no hardware adapter exists, which callers treat as the default
            // adapter.
            var intelFallbackIndex = -1;
            uint intelFallbackVendorId = 0;
            var adapterIndex = 0;
            // The loop ends at the first index that does not succeed, normally the end of the
            // adapter list.
            while (factory.EnumAdapters1((uint)adapterIndex, out var candidate).Success)
            {
                var desc = candidate.Description1;
                // Software adapters are never chosen here; WARP is created separately when needed.
                if ((desc.Flags & AdapterFlags.Software) != 0)
                {
                    candidate.Dispose();
                    adapterIndex++;
                    continue;
                }

                if (desc.VendorId == 0x10DE)
                {
                    // The held fallback is released because the matching adapter replaces it.
                    intelFallback?.Dispose();
                    _selectedAdapterIndex = adapterIndex;
                    _selectedAdapterVendorId = desc.VendorId;
                    return candidate;
                }

                // Only the first non-matching hardware adapter is kept; later ones are released at
                // once.
                if (intelFallback is null)
                {
                    // Remember the first other hardware adapter as a fallback.
                    intelFallback = candidate;
                    intelFallbackIndex = adapterIndex;
                    intelFallbackVendorId = desc.VendorId;
                }
                else
                {
                    candidate.Dispose();
                }

                adapterIndex++;
            }

            // With no 0x10DE adapter the first other hardware adapter wins, or null when none was
            // found.
            _selectedAdapterIndex = intelFallbackIndex;
            _selectedAdapterVendorId = intelFallbackVendorId;
            return intelFallback; // Caller owns this adapter.
        }
        catch (Exception)
        {
            // Any enumeration failure returns null, so creation falls back to the default hardware
            // adapter.
            return null;
        }
    }

    /// <summary>
    /// Returns the distinct vendor ids of hardware adapters; on failure it returns whatever was
    /// collected before the failure and logs a warning.
    /// </summary>
    public static IReadOnlySet<uint> GetAvailableVendorIds()
    {
        var vendorIds = new HashSet<uint>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var i = 0;
            while (factory.EnumAdapters1((uint)i, out var adapter).Success)
            {
                var desc = adapter.Description1;
                // Software adapters are excluded, so a machine with only WARP gives an empty set.
                if ((desc.Flags & AdapterFlags.Software) == 0)
                    vendorIds.Add(desc.VendorId);
                adapter.Dispose();
                i++;
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn(nameof(SharedGpuDevice),
                $"GetAvailableVendorIds enum failed (vendor filter disabled): {ex.Message}");
        }
        return vendorIds;
    }

    /// <summary>
    /// Turns on the immediate context's internal lock so leases held on different threads can use
    /// the context without corrupting it, then reads the setting back and throws if it did not take
    /// effect.
    /// </summary>
    private static void EnableMultithreadProtection()
    {
        using var multithread = _context!.QueryInterface<ID3D11Multithread>();
        multithread.SetMultithreadProtected(true);
        if (!(bool)multithread.GetMultithreadProtected())
        {
            throw new InvalidOperationException(
                "The shared D3D11 immediate context did not enable multithread protection.");
        }
    }

    /// <summary>
    /// Uses a 10 second lease drain timeout.
    /// </summary>
    public static void Shutdown()
    {
        Shutdown(TimeSpan.FromSeconds(10));
    }

    internal static void Shutdown(TimeSpan leaseDrainTimeout)
    {
        Shutdown(leaseDrainTimeout, beforeNativeTeardown: null);
    }

    /// <summary>
    /// Retires the owner in stages: closes admission and clears all fields under Sync, clears
    /// provider visibility, waits for leases, then releases native objects. A failed notification
    /// or an undrained lease restores the owner with a pending drain and logs instead of throwing.
    /// </summary>
    internal static void Shutdown(
        TimeSpan leaseDrainTimeout,
        Action<SharedGpuDeviceTeardownStage>? beforeNativeTeardown)
    {
        // A zero or negative timeout is rejected because WaitForDrain would give up at once.
        if (leaseDrainTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(leaseDrainTimeout));

        OwnedDevicePair? pair;
        PublishedDeviceAccess? retiredAccess;
        bool ownerWasAllocated;
        bool visibilityOrRepairWasPending;
        Exception? admissionClosureFailure = null;
        // Holds the lifecycle lock only long enough to take the owner out of the shared fields and
        // close admission.
        lock (Sync)
        {
            WaitForTransitionLocked(nameof(Shutdown));
            ThrowIfNativeRetirementFailed();
            // Also true when only raw wrappers or a restored pair remain, such as after an earlier
            // undrained shutdown.
            ownerWasAllocated = _initialized || _ownedPair is not null ||
                                _device is not null || _context is not null;
            // A pending drain counts as visible so its notification is retried instead of skipped.
            visibilityOrRepairWasPending = _published || _shutdownDrainPending;
            _transitioning = true;
            _transitionOwnerThreadId = Environment.CurrentManagedThreadId;
            try
            {
                if (!ownerWasAllocated)
                {
                    pair = null;
                    retiredAccess = null;
                }
                else
                {
                    // Builds a pair from raw wrappers when no pair was recorded, and throws if
                    // either wrapper is missing.
                    pair = _ownedPair ?? new OwnedDevicePair(
                        _device ?? throw new InvalidOperationException("Shared D3D11 owner lost its device wrapper."),
                        _context ?? throw new InvalidOperationException("Shared D3D11 owner lost its context wrapper."));
                    // A retained draining owner is preferred, then the current owner, then the
                    // published one.
                    retiredAccess = _drainingAccess ?? Volatile.Read(ref _ownedAccess)
                        ?? Volatile.Read(ref _publishedAccess);

                    // Reject A/B transfers and lease B/C after C. Initialization cannot
                    // resurrect a request while this owner remains ambiguous; retained
                    // native work is retried only by an explicit recovery attempt.
                    admissionClosureFailure = retiredAccess?.CloseAdmission();

                    // Fields are cleared before the lock is released, so no other call can lease
                    // or publish this owner while it drains.
                    Volatile.Write(ref _initialized, false);
                    Volatile.Write(ref _published, false);
                    Volatile.Write(ref _recoveryCandidatePending, false);
                    Volatile.Write(ref _ownedAccess, null);
                    Volatile.Write(ref _publishedAccess, null);
                    Volatile.Write(ref _ownedPair, null);
                    _context = null;
                    _device = null;
                }
            }
            catch
            {
                // Ends the transition if the locked section throws, since the outer finally does
                // not cover this section.
                _transitioning = false;
                _transitionOwnerThreadId = 0;
                Monitor.PulseAll(Sync);
                throw;
            }
        }

        // With no owner there is nothing to drain or release; only a provider that still reports
        // availability is cleared.
        if (!ownerWasAllocated)
        {
            Exception? firstFailure = null;
            try
            {
                // A provider can legitimately exist without an owner on non-Windows targets
                // or after external adoption. Clear only concrete visibility; never fabricate
                // D3D availability for an owner that was never allocated.
                if (GpuDeviceProvider.Current.IsAvailable)
                    GpuDeviceProvider.Clear();
            }
            catch (Exception exception)
            {
                firstFailure = exception;
                throw;
            }
            finally
            {
                // Ends the transition and rethrows a clear failure together with any bookkeeping
                // failure.
                var lifecycleFailure = FinishLifecycleTransition(firstFailure);
                if (lifecycleFailure is not null)
                    ExceptionDispatchInfo.Capture(lifecycleFailure).Throw();
            }
            return;
        }

        // Collects the failure that the finally block passes to FinishLifecycleTransition.
        Exception? shutdownFailure = null;
        try
        {
            try
            {
                // Visibility is removed before waiting for leases, so no new provider acquisition
                // can start during the drain.
                if (visibilityOrRepairWasPending)
                {
                    if (_shutdownDrainPending)
                    {
                        // An earlier clear already transferred provider visibility and may
                        // have retained its native owner. Retry that exact diagnostic
                        // notification once; do not suppress it by treating the already
                        // absent _publishedAccess as non-visible.
                        GpuDeviceProvider.RetryCurrentNotification();
                    }
                    else
                    {
                        // Normal case: the provider drops the published snapshot with a Shutdown
                        // reason.
                        GpuDeviceProvider.Clear(GpuDeviceChangeReason.Shutdown);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed notification puts the owner back with a pending drain and logs; the
                // call returns without throwing.
                var restoreFailure = RestoreDrainingOwner(
                    pair!,
                    retiredAccess!,
                    visibilityOrRepairWasPending,
                    CombineLifecycleFailures(exception, admissionClosureFailure));
                DiagnosticsLogger.Error(nameof(SharedGpuDevice) + ".Shutdown", restoreFailure);
                return;
            }

            bool drained;
            try
            {
                // Without an access object there are no leases to wait for.
                drained = retiredAccess?.WaitForDrain(leaseDrainTimeout) ?? true;
            }
            catch (Exception exception)
            {
                // A failing wait also restores the owner and then rethrows.
                shutdownFailure = RestoreDrainingOwner(
                    pair!,
                    retiredAccess!,
                    visibilityOrRepairWasPending,
                    CombineLifecycleFailures(exception, admissionClosureFailure));
                ExceptionDispatchInfo.Capture(shutdownFailure!).Throw();
                throw;
            }

            // For example, with a 10 s timeout and a lease still held, the owner is restored with
            // a pending drain, and Initialize returns false until a later Shutdown drains it.
            if (!drained)
            {
                var retainFailure = RestoreDrainingOwner(
                    pair!,
                    retiredAccess!,
                    visibilityOrRepairWasPending,
                    admissionClosureFailure);
                DiagnosticsLogger.Error(
                    nameof(SharedGpuDevice) + ".Shutdown",
                    "SharedGpuDevice shutdown retained the retired device because native leases " +
                    $"did not drain within {leaseDrainTimeout}.");
                if (retainFailure is not null)
                    DiagnosticsLogger.Error(nameof(SharedGpuDevice) + ".Shutdown", retainFailure);
                return;
            }

            // Full teardown: ClearState and Flush, then the context, then the device; an
            // admission-closure failure is carried along as a diagnostic.
            shutdownFailure = ReleaseNativeOwner(
                pair!,
                pair!.Device,
                pair.Context,
                clearState: true,
                beforeNativeTeardown: beforeNativeTeardown,
                initialFailure: null,
                diagnosticFailure: admissionClosureFailure);

            // The drain has been handled, whether the release succeeded or its failure was
            // retained.
            _shutdownDrainPending = false;
            // The closed owner object must not masquerade as a future retained quantum.
            // A failed owner remains in the bounded retirement slot only when the
            // registry can retry it; retain only its private transition object.
            Volatile.Write(ref _ownedAccess, null);
            // Without a retained retirement the identity is reset; otherwise the closed access
            // stays in _drainingAccess with the retirement.
            if (Volatile.Read(ref _failedNativeRetirement) is null)
            {
                _drainingAccess = null;
                shutdownFailure = CombineLifecycleFailures(
                    shutdownFailure,
                    ResetReleasedDeviceIdentity());
            }
            else
            {
                _drainingAccess = retiredAccess;
            }
            if (shutdownFailure is not null)
                ExceptionDispatchInfo.Capture(shutdownFailure).Throw();

            return;
        }
        catch (Exception exception)
        {
            shutdownFailure = exception;
            throw;
        }
        finally
        {
            // Always ends the transition, even when the success path throws a release failure.
            var lifecycleFailure = FinishLifecycleTransition(shutdownFailure);
            if (lifecycleFailure is not null)
                ExceptionDispatchInfo.Capture(lifecycleFailure).Throw();
        }
    }

    /// <summary>
    /// Puts a retired owner back after an incomplete shutdown, with admission still closed and a
    /// pending drain, so the next Shutdown picks this access first and retries.
    /// </summary>
    private static Exception? RestoreDrainingOwner(
        OwnedDevicePair pair,
        PublishedDeviceAccess access,
        bool wasPublished,
        Exception? failure)
    {
        // Retries through thread interrupts so the restore always completes.
        EnterBookkeeping(Sync, ref failure);
        try
        {
            _context = pair.Context;
            _device = pair.Device;
            Volatile.Write(ref _ownedPair, pair);
            Volatile.Write(ref _initialized, true);
            // wasPublished decides whether the owner reads as published or as a pending candidate,
            // so the next Shutdown knows whether to retry a provider notification.
            Volatile.Write(ref _published, wasPublished);
            Volatile.Write(ref _recoveryCandidatePending, !wasPublished);
            Volatile.Write(ref _ownedAccess, access);
            Volatile.Write(ref _publishedAccess, null);
            // _publishedAccess stays null while _drainingAccess marks the access that Shutdown
            // must drain.
            _drainingAccess = access;
            _shutdownDrainPending = true;
        }
        finally
        {
            Monitor.Exit(Sync);
        }

        try
        {
        }
        catch (Exception exception)
        {
            failure = CombineLifecycleFailures(failure, exception);
        }

        return failure;
    }

    /// <summary>
    /// Tears down in a fixed order, optionally ClearState and Flush, then the context, then the
    /// device, calling the callback with each stage first. The first exception skips the remaining
    /// steps and retains the pair in the retirement slot; all failures are returned combined.
    /// </summary>
    private static Exception? ReleaseNativeOwner(
        OwnedDevicePair pair,
        ID3D11Device? device,
        ID3D11DeviceContext? context,
        bool clearState,
        Action<SharedGpuDeviceTeardownStage>? beforeNativeTeardown,
        Exception? initialFailure,
        Exception? diagnosticFailure)
    {
        try
        {
        }
        catch (Exception exception)
        {
            diagnosticFailure = CombineLifecycleFailures(diagnosticFailure, exception);
        }

        // Only failures from the native steps or from the stage callback land here; earlier
        // failures arrive as parameters.
        Exception? nativeReleaseFailure = null;
        try
        {
            // Only full teardown resets bindings and flushes queued commands before the release.
            if (clearState && context is not null)
            {
                beforeNativeTeardown?.Invoke(SharedGpuDeviceTeardownStage.ClearState);
                context.ClearState();
                beforeNativeTeardown?.Invoke(SharedGpuDeviceTeardownStage.Flush);
                context.Flush();
            }
            // The context is released before the device it belongs to.
            if (context is not null)
            {
                beforeNativeTeardown?.Invoke(SharedGpuDeviceTeardownStage.ReleaseContext);
                context.Dispose();
            }
            if (device is not null)
            {
                beforeNativeTeardown?.Invoke(SharedGpuDeviceTeardownStage.ReleaseDevice);
                device.Dispose();
            }
        }
        catch (Exception exception)
        {
            nativeReleaseFailure = exception;
        }

        // Combines the caller's failure, the native failure and the diagnostic failure; null when
        // all are null.
        var retiredWork = CombineLifecycleFailures(
            initialFailure,
            nativeReleaseFailure,
            diagnosticFailure);
        // Only a native release failure retains the device; caller-supplied failures alone just
        // return.
        if (nativeReleaseFailure is not null)
        {
            var retirement = new FailedNativeRetirement(
                pair,
                device!,
                context!,
                retiredWork!);
            // Published before quarantine registration so HasOwnedDevice and OwnedPair see the
            // retained pair even if registration throws.
            Volatile.Write(ref _failedNativeRetirement, retirement);
            try
            {
                NativeResourceQuarantine.RetainDeferredNotification(
                    retirement, retiredWork, "shared-gpu-native-retirement");
            }
            catch (Exception exception)
            {
                retiredWork = CombineLifecycleFailures(
                    initialFailure, nativeReleaseFailure, diagnosticFailure, exception);
                // The stored failure then also covers the registration failure, so
                // ThrowIfNativeRetirementFailed reports both.
                Volatile.Write(ref retirement.Failure, retiredWork!);
            }
        }

        // Returned to the caller, which usually throws it after ending the transition.
        return retiredWork;
    }

    /// <summary>
    /// Clears the transition marker and wakes every waiter, then combines previousFailure with any
    /// bookkeeping failure.
    /// </summary>
    private static Exception? FinishLifecycleTransition(Exception? previousFailure)
    {
        Exception? bookkeepingFailure = null;
        try
        {
        }
        catch (Exception exception)
        {
            bookkeepingFailure = exception;
        }

        // Retries through thread interrupts so the marker is always cleared.
        EnterBookkeeping(Sync, ref bookkeepingFailure);
        try
        {
            // Without this pulse, callers blocked in WaitForTransitionLocked would see the change
            // only at their next 50 ms poll.
            _transitioning = false;
            _transitionOwnerThreadId = 0;
            Monitor.PulseAll(Sync);
        }
        finally
        {
            Monitor.Exit(Sync);
        }

        return CombineLifecycleFailures(previousFailure, bookkeepingFailure);
    }

    // Acquires the gate even when the wait is interrupted, folding every interruption
    // into the caller's failure instead of abandoning the bookkeeping.
    private static void EnterBookkeeping(object gate, ref Exception? failure)
    {
        var acquired = false;
        // Monitor.Enter sets acquired only once the lock is taken; an interrupt before that leaves
        // it false and the loop tries again. The caller must always exit the gate.
        while (!acquired)
        {
            try
            {
                Monitor.Enter(gate, ref acquired);
            }
            catch (ThreadInterruptedException exception)
            {
                // Each interrupt joins the caller's failure, so an interrupt is reported instead
                // of lost.
                failure = CombineLifecycleFailures(failure, exception);
            }
        }
    }

    /// <summary>
    /// Rethrows the retained release failure so no new lifecycle transition starts while a failed
    /// device is still held.
    /// </summary>
    private static void ThrowIfNativeRetirementFailed()
    {
        var retirement = Volatile.Read(ref _failedNativeRetirement);
        if (retirement is not null)
        {
            ExceptionDispatchInfo.Capture(Volatile.Read(ref retirement.Failure)).Throw();
        }
    }

    /// <summary>
    /// Merges up to four optional failures: null when all are null, the single exception when one
    /// is present, otherwise an AggregateException of the non-null ones in order. For example,
    /// (null, X) gives X, and (A, null, B) gives an aggregate of A and B.
    /// </summary>
    private static Exception? CombineLifecycleFailures(
        Exception? first,
        Exception? second,
        Exception? third = null,
        Exception? fourth = null)
    {
        // Fast paths keep a lone failure as its original type instead of wrapping it.
        if (second is null && third is null && fourth is null)
            return first;
        if (first is null && third is null && fourth is null)
            return second;

        var failures = new List<Exception>(4);
        if (first is not null)
            failures.Add(first);
        if (second is not null)
            failures.Add(second);
        if (third is not null)
            failures.Add(third);
        if (fourth is not null)
            failures.Add(fourth);
        // After the fast paths, a single failure can remain only when it arrived as the third or
        // fourth argument.
        return failures.Count == 1 ? failures[0] : new AggregateException(
            "Shared GPU lifecycle and cleanup failed.",
            failures);
    }

    /// <summary>
    /// Called with Sync held. Monitor.Wait releases the lock while waiting, so the transition owner
    /// can take it in FinishLifecycleTransition.
    /// </summary>
    private static void WaitForTransitionLocked(string operation)
    {
        // Loops because a wake-up can come from a timeout or from a pulse followed by a new
        // transition starting.
        while (_transitioning)
        {
            // A synchronous diagnostic callback can try to inspect or reenter this public
            // lifecycle API while its own transaction owns the lock. Blocking there would
            // self-deadlock the callback and prevent the owner from waking the waiter.
            if (_transitionOwnerThreadId == Environment.CurrentManagedThreadId ||
                GpuDeviceProvider.IsNotificationInProgress)
            {
                // Re-entry from the transition's own thread or from within a provider notification
                // would never be woken, so it fails instead.
                throw new InvalidOperationException(
                    "SharedGpuDevice lifecycle operation '" + operation +
                    "' cannot re-enter a synchronous device-publication callback.");
            }

            // The 50 ms timeout makes the loop re-check regularly even if a pulse is missed.
            Monitor.Wait(Sync, TimeSpan.FromMilliseconds(50));
        }
    }
}
