/*
 * Limits the bytes that concurrent transient decodes hold by granting reservations under one
 * monitor lock. A caller that does not fit blocks until a lease is released or its token is
 * cancelled. Each granted reservation returns a Lease, and disposing the lease gives the bytes
 * back and wakes the waiters. The peak, wait, cancellation and oversized counters share the same
 * lock, and Snapshot reads them together.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Caps the bytes reserved by concurrent transient decodes. A reservation larger than the
/// budget is still admitted once nothing else is reserved.
/// </summary>
internal sealed class TransientDecodeBudget
{
    private readonly object _gate = new();
    private long _reservedBytes;
    private long _peakReservedBytes;
    private int _waiting;
    private long _waits;
    private long _cancelledWaits;
    private long _oversizedReservations;

    public TransientDecodeBudget(long budgetBytes) => BudgetBytes = budgetBytes;

    /// <summary>
    /// 134,217,728 bytes is 128 MiB.
    /// </summary>
    internal static TransientDecodeBudget Shared { get; } = new(134_217_728L);

    internal long BudgetBytes { get; }

    internal long PeakReservedBytes
    {
        get { lock (_gate) return _peakReservedBytes; }
    }

    internal long Waits
    {
        get { lock (_gate) return _waits; }
    }

    internal TransientDecodeDiagnostics Snapshot()
    {
        lock (_gate)
            return new TransientDecodeDiagnostics(BudgetBytes, _reservedBytes, _peakReservedBytes, _waiting,
                _waits, _cancelledWaits, _oversizedReservations);
    }

    internal Lease Acquire(long bytes, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!MustWait(bytes))
                return Reserve(bytes);
        }
        // The cancellation callback pulses the monitor so that a blocked waiter wakes and throws.
        // It is registered outside the lock and disposed after the wait.
        using var registration = cancellationToken.UnsafeRegister(
            static state => ((TransientDecodeBudget)state!).WakeWaiters(), this);
        lock (_gate)
        {
            // Bytes may have been released between the two lock sections, so the fit is checked
            // again before the caller is counted as a waiter.
            if (!MustWait(bytes))
                return Reserve(bytes);
            _waits++;
            _waiting++;
            try
            {
                while (MustWait(bytes))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _cancelledWaits++;
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    // Wait gives up the lock until Release or a cancellation pulse arrives. The
                    // loop then checks the fit again.
                    Monitor.Wait(_gate);
                }
            }
            finally
            {
                _waiting--;
            }
            return Reserve(bytes);
        }
    }

    /// <summary>
    /// An empty budget admits any size. For example, with a budget of 100, holding 60 and asking
    /// for 50 waits, because 110 is over 100, while asking for 500 with 0 reserved is granted at
    /// once.
    /// </summary>
    private bool MustWait(long bytes) => _reservedBytes > 0 && _reservedBytes + bytes > BudgetBytes;

    private Lease Reserve(long bytes)
    {
        if (bytes > BudgetBytes)
            _oversizedReservations++;
        _reservedBytes += bytes;
        _peakReservedBytes = Math.Max(_peakReservedBytes, _reservedBytes);
        return new Lease(this, bytes);
    }

    private void WakeWaiters()
    {
        lock (_gate)
            Monitor.PulseAll(_gate);
    }

    private void Release(long bytes)
    {
        lock (_gate)
        {
            _reservedBytes -= bytes;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Returns its reserved bytes to the budget when disposed.</summary>
    internal readonly struct Lease : IDisposable
    {
        private readonly TransientDecodeBudget _owner;
        private readonly long _bytes;

        public Lease(TransientDecodeBudget owner, long bytes)
        {
            _owner = owner;
            _bytes = bytes;
        }

        /// <summary>
        /// A default Lease has a null owner, so disposing it releases nothing.
        /// </summary>
        public void Dispose() => _owner?.Release(_bytes);
    }
}
