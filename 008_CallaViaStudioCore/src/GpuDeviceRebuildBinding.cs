/*
 * Grants leases on one prepared snapshot while the provider's current publication is either the
 * anchor it was prepared from or that snapshot itself, and the source reports itself available.
 * TryAcquire repeats this check before and after asking the source, releasing an owner that
 * arrived too late. The binding also holds its own owner handle, which only the first Dispose
 * releases.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Core;

/// <summary>A validated startup/recovery acquisition authority for exactly one snapshot target.</summary>
public sealed class GpuDeviceRebuildBinding : IDisposable
{
    private readonly GpuDeviceSnapshot _anchor;
    private readonly IGpuDeviceRebuildLeaseSource _source;
    private readonly IDisposable _owner;
    private int _disposed;
    private Exception? _failure;

    internal GpuDeviceRebuildBinding(
        GpuDeviceSnapshot snapshot,
        GpuDeviceSnapshot anchor,
        IGpuDeviceRebuildLeaseSource source,
        IDisposable owner)
    {
        Snapshot = snapshot;
        _anchor = anchor;
        _source = source;
        _owner = owner;
    }

    public GpuDeviceSnapshot Snapshot { get; }

    public bool IsCurrent
    {
        get
        {
            GpuDeviceSnapshot current = GpuDeviceProvider.Current;
            // Either reference is accepted so that the binding keeps working both before and after
            // the prepared snapshot is published.
            return Volatile.Read(ref _disposed) == 0
                && _source.IsAvailable
                && (ReferenceEquals(current, _anchor) || ReferenceEquals(current, Snapshot));
        }
    }

    public bool TryAcquire([NotNullWhen(true)] out GpuDeviceLease? lease)
    {
        lease = null;
        if (!IsCurrent)
        {
            return false;
        }

        GpuDeviceLease created = new(Snapshot);
        // The out owner is only read on the success path, once the source has reported acquiring
        // it.
        if (!IsCurrent || !_source.TryAcquire(out IDisposable? owner))
        {
            return false;
        }
        if (!IsCurrent)
        {
            owner.Dispose();
            return false;
        }

        created.Adopt(owner);
        lease = created;
        return true;
    }

    public void Dispose()
    {
        // Later calls do not dispose again. Instead they rethrow the first call's failure, if the
        // first call has already recorded one.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            Exception? completedFailure = Volatile.Read(ref _failure);
            if (completedFailure is not null)
            {
                ExceptionDispatchInfo.Capture(completedFailure).Throw();
            }
            return;
        }

        Exception? failure = null;
        try
        {
            _owner.Dispose();
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        // The outcome is recorded before rethrowing, so subsequent Dispose calls report the same
        // failure.
        Volatile.Write(ref _failure, failure);
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
