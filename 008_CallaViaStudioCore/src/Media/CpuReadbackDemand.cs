/*
 * Reference-counts demand for CPU readback. The first lease runs the configured activate callback
 * and releasing the last one runs deactivate, both under one lock. CpuReadbackDemandBinding owns
 * such a counter. While the counter is above zero, the binding holds one lease on a swappable
 * upstream provider, and it releases that lease when the count returns to zero or the source is
 * rebound. If releasing an upstream lease throws, the binding records the failure, keeps the
 * objects involved in a static list, and refuses later acquires. Configure must run once before
 * any Acquire.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CallaVia.Studio.Core.Media;

public sealed class CpuReadbackDemand : IDisposable
{
    private readonly Lock _gate = new();
    private Action? _activate;
    private Action? _deactivate;
    /// <summary>
    /// Count of undisposed leases; activate runs on the 0 to 1 edge and deactivate on the 1 to 0
    /// edge.
    /// </summary>
    private int _activeLeaseCount;
    private bool _configured;
    private bool _disposed;
    /// <summary>
    /// Read without the lock, so the value may be stale by the time a caller uses it.
    /// </summary>
    public int ActiveLeaseCount => Volatile.Read(in _activeLeaseCount);

    /// <summary>
    /// Configure is one-shot; a second call throws even if it passes the same callbacks.
    /// </summary>
    public void Configure(Action activate, Action deactivate)
    {
        ArgumentNullException.ThrowIfNull(activate);
        ArgumentNullException.ThrowIfNull(deactivate);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_configured)
            {
                throw new InvalidOperationException("CPU readback lifecycle is already configured.");
            }
            if (_activeLeaseCount != 0)
            {
                throw new InvalidOperationException("CPU readback lifecycle cannot change while leases are active.");
            }
            _activate = activate;
            _deactivate = deactivate;
            _configured = true;
        }
    }

    public IDisposable Acquire() => Acquire(out _);

    /// <summary>
    /// activated is true only for the lease that moved the count from zero to one, which is the
    /// call that ran activate.
    /// </summary>
    public IDisposable Acquire(out bool activated)
    {
        activated = false;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_configured || _activate is null)
            {
                throw new InvalidOperationException("CPU readback lifecycle is not configured.");
            }
            if (_activeLeaseCount == int.MaxValue)
            {
                throw new InvalidOperationException("CPU readback lease count overflow.");
            }
            // Activate runs before the increment, so if it throws the count stays at zero and no
            // lease is handed out.
            if (_activeLeaseCount == 0)
            {
                _activate();
            }
            _activeLeaseCount++;
            activated = _activeLeaseCount == 1;
            return new Lease(this);
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                // Disposal is final and already deactivated any outstanding demand.
                return;
            }
            // Keeps the counter from going negative; the error is traced as well as thrown.
            if (_activeLeaseCount <= 0)
            {
                Trace.TraceError("[CpuReadbackDemand] {0}", "CPU readback lease counter underflow.");
                throw new InvalidOperationException("CPU readback lease counter underflow.");
            }
            _activeLeaseCount--;
            if (_activeLeaseCount == 0)
            {
                _deactivate!();
            }
        }
    }

    /// <summary>
    /// Marking disposed first makes later lease releases return early. The finally clears the count
    /// and callbacks even if deactivate throws, which turns any outstanding leases into no-ops.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                if (_activeLeaseCount > 0)
                {
                    _deactivate!();
                }
            }
            finally
            {
                _activeLeaseCount = 0;
                _activate = null;
                _deactivate = null;
            }
        }
    }

    private sealed class Lease : IDisposable
    {
        private CpuReadbackDemand? _owner;

        public Lease(CpuReadbackDemand owner) => _owner = owner;

        /// <summary>
        /// Interlocked.Exchange lets only the first Dispose of a lease, from any thread, obtain the
        /// owner and call Release.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}

/// <summary>
/// A composite demand owner's stable identity and lifecycle edge. Consumers retain this
/// adapter; retargeting the private source must not retarget the consumer's own demand.
/// </summary>
public sealed class CpuReadbackDemandBinding : ICpuReadbackDemandProvider, IDisposable
{
    private readonly Lock _gate = new();
    private readonly CpuReadbackDemand _demand = new();
    /// <summary>
    /// Process-wide list that keeps objects whose cleanup failed reachable; entries are only ever
    /// added.
    /// </summary>
    private static readonly Lock QuarantineGate = new();
    private static readonly List<object> Quarantine = [];
    private ICpuReadbackDemandProvider? _source;
    private IDisposable? _upstream;
    /// <summary>
    /// _requested is true while the inner counter holds at least one lease, and it tells Bind to
    /// acquire from the new source.
    /// </summary>
    private bool _requested, _disposed;
    /// <summary>
    /// Once set, admission is closed: acquire, bind and activation all rethrow this captured
    /// failure.
    /// </summary>
    private ExceptionDispatchInfo? _failure;

    public CpuReadbackDemandBinding() => _demand.Configure(Activate, Deactivate);
    public int ActiveCpuReadbackLeaseCount => _demand.ActiveLeaseCount;
    public IDisposable AcquireCpuReadbackLease()
    {
        Volatile.Read(in _failure)?.Throw();
        var admission = _demand.Acquire();
        // Checks again after acquiring because a failure can be recorded in between. Disposing the
        // new lease can rethrow that same failure through Deactivate, so only a different rollback
        // exception is aggregated.
        var failure = Volatile.Read(in _failure);
        if (failure is not null)
        {
            try { admission.Dispose(); }
            catch (Exception rollback) when (!ReferenceEquals(rollback, failure.SourceException))
            { throw new AggregateException("CPU demand admission raced failed cleanup.", failure.SourceException, rollback); }
            failure.Throw();
        }
        return admission;
    }

    public void Bind(ICpuReadbackDemandProvider? source)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _failure?.Throw();
            if (ReferenceEquals(_source, source)) return;
            // The new lease is taken before the old one is released, so upstream demand stays held
            // across a rebind while demand is requested.
            var replacement = _requested ? source?.AcquireCpuReadbackLease() : null;
            try { _upstream?.Dispose(); }
            catch (Exception cause)
            {
                // If releasing the old lease fails, the new lease is rolled back. If that also
                // fails, the new lease goes to Quarantine and both errors close admission.
                try { replacement?.Dispose(); }
                catch (Exception rollback)
                {
                    if (replacement is not null)
                    {
                        lock (QuarantineGate)
                            Quarantine.Add(replacement);
                    }
                    var aggregate = new AggregateException("CPU demand rebind and rollback failed.", cause, rollback);
                    CloseAdmission(aggregate);
                    throw aggregate;
                }
                CloseAdmission(cause);
                throw;
            }
            // Source and lease are swapped only after the old lease was released without error.
            _source = source;
            _upstream = replacement;
        }
    }
    /// <summary>
    /// Runs from the inner counter while it holds its own lock, so the lock order is counter first,
    /// then _gate. With a null source, _requested still records demand so a later Bind can acquire.
    /// </summary>
    private void Activate()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _failure?.Throw();
            _upstream = _source?.AcquireCpuReadbackLease();
            _requested = true;
        }
    }
    private void Deactivate()
    {
        lock (_gate)
        {
            // Cleared before the failure check, so even a closed binding records that demand
            // ended.
            _requested = false;
            _failure?.Throw();
            try { _upstream?.Dispose(); }
            catch (Exception cause) { CloseAdmission(cause); throw; }
            // Cleared only on success; after a throw, _upstream still references the lease whose
            // release failed.
            _upstream = null;
        }
    }

    public void Dispose()
    {
        // Disposing the inner counter runs Deactivate if leases are outstanding, before this
        // binding is marked disposed.
        _demand.Dispose();
        lock (_gate)
        {
            _disposed = true;
            _failure?.Throw();
            _source = null;
            _upstream?.Dispose();
            _upstream = null;
        }
    }

    private void CloseAdmission(Exception failure)
    {
        // Only the first failure is kept; later ones are dropped without being recorded.
        if (_failure is not null) return;
        // Retain this exact owner so it and its cached failure stay reachable.
        Volatile.Write(ref _failure, ExceptionDispatchInfo.Capture(failure));
        lock (QuarantineGate)
            Quarantine.Add(this);
        Trace.TraceError("CPU demand cleanup failed; exact upstream owners retained and admission closed: {0}", failure);
    }
}
