/*
 * Keeps one process-wide publication of a D3D11 device and immediate-context pointer pair as an
 * immutable snapshot whose epoch rises with each change. Writers replace the snapshot under a
 * single lock and store it with a volatile write, so readers need no lock. After the lock is
 * released, the Changed observers are told about the new snapshot. The legacy pointer setters hold
 * whichever half of the pair arrives first until its partner is set. A snapshot grants leases only
 * if it was published with a lease source and is still the current publication when acquisition
 * finishes.
 */
using System.Collections.Generic;
namespace CallaVia.Studio.Core;

using System.Diagnostics;

/// <summary>
/// Equality and hashing cover the pointers, LUID, epoch and reason but not the lease source. For
/// this reason the provider tests currency with ReferenceEquals rather than Equals.
/// </summary>
public sealed record GpuDeviceSnapshot
{
    /// <summary>
    /// Null for snapshots built through the public constructor, Publish or a clear, which makes
    /// TryAcquire return false for them.
    /// </summary>
    private readonly IGpuDeviceLeaseSource? leaseSource;

    /// <summary>
    /// Passes no lease source, so snapshots built here can never grant leases.
    /// </summary>
    public GpuDeviceSnapshot(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        long epoch,
        GpuDeviceChangeReason reason)
        : this(devicePointer, contextPointer, adapterLuid, epoch, reason, reportCreation: true)
    {
    }

    private GpuDeviceSnapshot(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        long epoch,
        GpuDeviceChangeReason reason,
        bool reportCreation,
        IGpuDeviceLeaseSource? leaseSource = null)
    {
        // Device and context must both be zero or both be non-zero. For example, a device pointer
        // with a zero context throws.
        if ((devicePointer == nint.Zero) != (contextPointer == nint.Zero))
        {
            throw new ArgumentException("D3D11 device and immediate context must be published together.");
        }

        // An unavailable snapshot must carry LUID 0, which keeps its equality with other
        // unavailable snapshots predictable.
        if (devicePointer == nint.Zero && adapterLuid != 0)
        {
            throw new ArgumentException(
                "Unavailable D3D11 publication cannot carry an adapter LUID.",
                nameof(adapterLuid));
        }

        if (epoch < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        DevicePointer = devicePointer;
        ContextPointer = contextPointer;
        AdapterLuid = adapterLuid;
        Epoch = epoch;
        Reason = reason;
        this.leaseSource = leaseSource;
    }

    /// <summary>
    /// The provider uses this factory to attach the lease source that TryAcquire later draws owners
    /// from.
    /// </summary>
    internal static GpuDeviceSnapshot CreateForPublication(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        long epoch,
        GpuDeviceChangeReason reason,
        IGpuDeviceLeaseSource? leaseSource = null)
    {
        return new GpuDeviceSnapshot(
            devicePointer,
            contextPointer,
            adapterLuid,
            epoch,
            reason,
            reportCreation: false,
            leaseSource);
    }

    internal IGpuDeviceLeaseSource? LeaseSource
    {
        get { return leaseSource; }
    }

    public nint DevicePointer { get; }

    public nint ContextPointer { get; }

    public long AdapterLuid { get; }

    public long Epoch { get; }

    public GpuDeviceChangeReason Reason { get; }

    /// <summary>
    /// Checking only the device pointer is enough, because the constructor guarantees the context
    /// pointer is zero exactly when the device pointer is.
    /// </summary>
    public bool IsAvailable
    {
        get { return DevicePointer != nint.Zero; }
    }

    public bool Equals(GpuDeviceSnapshot? other)
    {
        return other is not null
            && DevicePointer == other.DevicePointer
            && ContextPointer == other.ContextPointer
            && AdapterLuid == other.AdapterLuid
            && Epoch == other.Epoch
            && Reason == other.Reason;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(DevicePointer, ContextPointer, AdapterLuid, Epoch, Reason);
    }

    /// <summary>
    /// Currency is checked three times: before the lease object is built, before the source is
    /// asked, and after an owner comes back. Because of this, a publication that changes at any
    /// point yields false instead of a lease for a superseded snapshot.
    /// </summary>
    public bool TryAcquire([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out GpuDeviceLease? lease)
    {
        lease = null;
        if (LeaseSource is null || !ReferenceEquals(this, GpuDeviceProvider.Current))
        {
            return false;
        }

        // Building the lease first leaves only the final currency check between obtaining the
        // owner and handing it to the lease.
        GpuDeviceLease created = new(this);
        IDisposable? owner;
        if (!ReferenceEquals(this, GpuDeviceProvider.Current) || !LeaseSource.TryAcquire(out owner))
        {
            return false;
        }
        // The source may have granted an owner just as a newer publication replaced this one, so
        // that owner is released here and not leaked.
        if (!ReferenceEquals(this, GpuDeviceProvider.Current))
        {
            owner.Dispose();
            return false;
        }

        created.Adopt(owner);
        lease = created;
        return true;
    }
}

public static class GpuDeviceProvider
{
    /// <summary>
    /// Serializes every writer of _current and the pending legacy pointers. Readers go through
    /// Volatile.Read instead.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Counts NotifyChanged calls still running on any thread, including nested ones raised from
    /// inside an observer.
    /// </summary>
    private static int _notificationDepth;
    /// <summary>
    /// Starts unavailable at epoch 0, so the first publish or recovery produces epoch 1.
    /// </summary>
    private static GpuDeviceSnapshot _current = GpuDeviceSnapshot.CreateForPublication(
        nint.Zero,
        nint.Zero,
        0,
        0,
        GpuDeviceChangeReason.Shutdown);

    /// <summary>
    /// Holds one half of a pair set through the legacy setters until the other half arrives. Every
    /// publish and every clear that reaches the pending step zeroes both.
    /// </summary>
    private static class LegacyPublication
    {
        internal static nint PendingDevicePointer;
        internal static nint PendingContextPointer;
    }

    /// <summary>
    /// Raised on the publishing thread after the new snapshot is already stored and Gate is
    /// released.
    /// </summary>
    public static event Action<GpuDeviceSnapshot>? Changed;

    public static GpuDeviceSnapshot Current
    {
        get { return Volatile.Read(in _current); }
    }

    public static bool IsNotificationInProgress => Volatile.Read(in _notificationDepth) != 0;

    public static nint DevicePointer
    {
        get { return Current.DevicePointer; }
        set { PublishLegacyDevicePointer(value); }
    }

    public static nint ContextPointer
    {
        get { return Current.ContextPointer; }
        set { PublishLegacyContextPointer(value); }
    }

    public static bool IsAvailable
    {
        get { return Current.IsAvailable; }
    }

    /// <summary>
    /// Public path that attaches no lease source, so snapshots published this way cannot grant
    /// leases.
    /// </summary>
    public static GpuDeviceSnapshot Publish(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        GpuDeviceChangeReason reason)
    {
        return PublishCore(devicePointer, contextPointer, adapterLuid, reason, leaseSource: null, out _);
    }

    internal static GpuDeviceSnapshot PublishOwned(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        GpuDeviceChangeReason reason,
        IGpuDeviceLeaseSource leaseSource,
        out GpuDeviceSnapshot publication)
    {
        return PublishCore(devicePointer, contextPointer, adapterLuid, reason, leaseSource, out publication);
    }

    /// <summary>
    /// Builds a recovery snapshot without storing it. The anchor records the unavailable
    /// publication it will replace: for example, an anchor at epoch 4 yields a prepared snapshot at
    /// epoch 5. Both values must be passed to PublishPreparedOwned.
    /// </summary>
    internal static GpuDeviceSnapshot PrepareOwnedRecoveryPublication(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        IGpuDeviceLeaseSource source,
        out GpuDeviceSnapshot anchor)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (devicePointer == nint.Zero || contextPointer == nint.Zero)
        {
            throw new ArgumentException("A recovery publication requires both native pointers.");
        }

        lock (Gate)
        {
            anchor = _current;
            if (anchor.IsAvailable)
            {
                throw new InvalidOperationException("Recovery preparation requires an unavailable publication.");
            }
            return GpuDeviceSnapshot.CreateForPublication(
                devicePointer,
                contextPointer,
                adapterLuid,
                checked(anchor.Epoch + 1),
                GpuDeviceChangeReason.Recovery,
                source);
        }
    }

    internal static GpuDeviceSnapshot PublishPreparedOwned(
        GpuDeviceSnapshot prepared,
        GpuDeviceSnapshot anchor,
        out GpuDeviceSnapshot publication)
    {
        publication = null!;
        // These checks run outside the lock because they read only immutable snapshots. They
        // reject a pair that did not come from PrepareOwnedRecoveryPublication's rules.
        if (anchor.IsAvailable ||
            !prepared.IsAvailable ||
            prepared.LeaseSource is null ||
            prepared.Reason != GpuDeviceChangeReason.Recovery ||
            prepared.Epoch != checked(anchor.Epoch + 1))
        {
            throw new InvalidOperationException("Invalid prepared recovery publication.");
        }

        lock (Gate)
        {
            // Any publish or any clear that created a new snapshot since preparation replaced the
            // anchor, so the prepared epoch would no longer follow it. A clear of an already
            // unavailable publication leaves the anchor in place.
            if (!ReferenceEquals(_current, anchor))
            {
                throw new InvalidOperationException("The recovery publication anchor has been replaced.");
            }
            // The new snapshot becomes visible before observers hear of it, and notification
            // happens after the lock is released.
            Volatile.Write(ref _current, prepared);
            publication = prepared;
            Interlocked.Exchange(ref LegacyPublication.PendingDevicePointer, nint.Zero);
            Interlocked.Exchange(ref LegacyPublication.PendingContextPointer, nint.Zero);
        }

        NotifyChanged(prepared);
        return prepared;
    }

    /// <summary>
    /// The epoch is computed from _current under Gate, so concurrent publishers get distinct,
    /// increasing epochs; checked makes the increment throw OverflowException at long.MaxValue.
    /// Publishing over an available snapshot replaces it directly, with no intermediate clear.
    /// </summary>
    private static GpuDeviceSnapshot PublishCore(
        nint devicePointer,
        nint contextPointer,
        long adapterLuid,
        GpuDeviceChangeReason reason,
        IGpuDeviceLeaseSource? leaseSource,
        out GpuDeviceSnapshot publication)
    {
        publication = null!;
        if (devicePointer == nint.Zero)
        {
            throw new ArgumentException("Published D3D11 device pointer cannot be zero.", nameof(devicePointer));
        }
        if (contextPointer == nint.Zero)
        {
            throw new ArgumentException("Published D3D11 context pointer cannot be zero.", nameof(contextPointer));
        }

        GpuDeviceSnapshot snapshot;
        lock (Gate)
        {
            long epoch = checked(_current.Epoch + 1);
            snapshot = GpuDeviceSnapshot.CreateForPublication(
                devicePointer,
                contextPointer,
                adapterLuid,
                epoch,
                reason,
                leaseSource);
            Volatile.Write(ref _current, snapshot);
            publication = snapshot;
            Interlocked.Exchange(ref LegacyPublication.PendingDevicePointer, nint.Zero);
            Interlocked.Exchange(ref LegacyPublication.PendingContextPointer, nint.Zero);
        }

        // If an observer throws, the AggregateException reaches the caller even though the
        // snapshot is already current. RetryCurrentNotification can deliver it again.
        NotifyChanged(snapshot);
        return snapshot;
    }

    public static void Clear()
    {
        Clear(GpuDeviceChangeReason.Shutdown);
    }

    public static GpuDeviceSnapshot Clear(GpuDeviceChangeReason reason)
    {
        return ClearCore(reason, expected: null);
    }

    internal static GpuDeviceSnapshot ClearIfCurrent(GpuDeviceSnapshot expected, GpuDeviceChangeReason reason)
    {
        return ClearCore(reason, expected);
    }

    /// <summary>
    /// Passing a non-null expected snapshot makes the clear conditional on that exact instance
    /// still being current. When the publication is already unavailable, no new epoch is created
    /// and no notification is sent. For example, an available snapshot at epoch 7 becomes an
    /// unavailable one at epoch 8 carrying the given reason.
    /// </summary>
    private static GpuDeviceSnapshot ClearCore(GpuDeviceChangeReason reason, GpuDeviceSnapshot? expected)
    {
        GpuDeviceSnapshot cleared;
        lock (Gate)
        {
            // When the expected snapshot was replaced, nothing changes, including any pending
            // legacy pointers.
            if (expected is not null && !ReferenceEquals(_current, expected))
            {
                return _current;
            }

            // Pending halves are dropped even when the publication is already unavailable, so a
            // stale half cannot pair with a later setter call.
            Interlocked.Exchange(ref LegacyPublication.PendingDevicePointer, nint.Zero);
            Interlocked.Exchange(ref LegacyPublication.PendingContextPointer, nint.Zero);
            if (!_current.IsAvailable)
            {
                return _current;
            }

            long epoch = checked(_current.Epoch + 1);
            cleared = GpuDeviceSnapshot.CreateForPublication(
                nint.Zero,
                nint.Zero,
                0,
                epoch,
                reason);
            Volatile.Write(ref _current, cleared);
        }

        NotifyChanged(cleared);
        return cleared;
    }

    /// <summary>
    /// Sends the current snapshot to every observer again, so observers may receive the same epoch
    /// more than once.
    /// </summary>
    public static void RetryCurrentNotification()
    {
        NotifyChanged(Current);
    }

    /// <summary>
    /// Setting zero clears the whole publication. Otherwise the device pairs with the current
    /// context, or with a pending context, or is itself stored as pending.
    /// </summary>
    private static void PublishLegacyDevicePointer(nint value)
    {
        if (value == nint.Zero)
        {
            Clear();
            return;
        }

        GpuDeviceSnapshot snapshot = Current;
        // A zero context means nothing is published, by the constructor rule, so there is no
        // context to pair with.
        if (snapshot.ContextPointer == nint.Zero)
        {
            nint pendingContext = Interlocked.Exchange(ref LegacyPublication.PendingContextPointer, nint.Zero);
            if (pendingContext != nint.Zero)
            {
                // A pairing built from pending halves carries LUID 0 because no adapter is known
                // on this path.
                Publish(value, pendingContext, 0, GpuDeviceChangeReason.Initialization);
                return;
            }

            Interlocked.Exchange(ref LegacyPublication.PendingDevicePointer, value);
            return;
        }

        // Replaces only the device, keeping the current context and LUID, and bumps the epoch with
        // reason Initialization.
        Publish(value, snapshot.ContextPointer, snapshot.AdapterLuid, GpuDeviceChangeReason.Initialization);
    }

    private static void PublishLegacyContextPointer(nint value)
    {
        if (value == nint.Zero)
        {
            Clear();
            return;
        }

        GpuDeviceSnapshot snapshot = Current;
        // Takes the current device, or else consumes a pending one. Exchange empties the pending
        // slot whichever way the following check goes.
        nint device = snapshot.DevicePointer != nint.Zero
            ? snapshot.DevicePointer
            : Interlocked.Exchange(ref LegacyPublication.PendingDevicePointer, nint.Zero);
        if (device == nint.Zero)
        {
            Interlocked.Exchange(ref LegacyPublication.PendingContextPointer, value);
            return;
        }

        // When the device came from the pending slot, the current snapshot is unavailable, so its
        // LUID, and therefore the published LUID, is 0.
        Publish(device, value, snapshot.AdapterLuid, GpuDeviceChangeReason.Initialization);
    }

    /// <summary>
    /// Copies the delegate list once and then invokes each handler in turn, so a throwing handler
    /// does not stop the later ones. Failures are traced and then thrown together as one
    /// AggregateException after all handlers have run. The finally block keeps _notificationDepth
    /// balanced when that happens.
    /// </summary>
    private static void NotifyChanged(GpuDeviceSnapshot snapshot)
    {
        Interlocked.Increment(ref _notificationDepth);
        try
        {
            Action<GpuDeviceSnapshot>? observers = Changed;
            if (observers is null)
            {
                return;
            }

            List<Exception>? failures = null;
            foreach (Delegate handler in observers.GetInvocationList())
            {
                try
                {
                    ((Action<GpuDeviceSnapshot>)handler)(snapshot);
                }
                catch (Exception exception)
                {
                    Trace.TraceError($"GpuDeviceProvider observer failed for epoch {snapshot.Epoch}: {exception}");
                    failures ??= [];
                    failures.Add(exception);
                }
            }

            if (failures is not null)
            {
                throw new AggregateException(
                    $"One or more GPU device owners failed to acknowledge epoch {snapshot.Epoch}.",
                    failures);
            }
        }
        finally
        {
            Interlocked.Decrement(ref _notificationDepth);
        }
    }
}
