/*
 * Counts leases on a single coordinator and deactivates it once, when leases are no longer
 * accepted and none are outstanding, whichever of the two happens last. After StopAcceptingLeases,
 * Acquire throws ObjectDisposedException. A lease's Dispose releases its count at most once.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Services.Mini.Runtime;

internal sealed class MiniScenarioRuntimeLifetime
{
    private readonly Lock _gate = new();
    private int _leaseCount;
    private bool _acceptingLeases = true;
    private bool _deactivated;

    internal MiniScenarioRuntimeLifetime()
    {
        Coordinator = new MiniScenarioRuntimeCoordinator();
    }

    internal MiniScenarioRuntimeCoordinator Coordinator { get; }

    internal MiniScenarioRuntimeLease Acquire()
    {
        using var scope = _gate.EnterScope();
        if (!_acceptingLeases || _deactivated)
        {
            throw new ObjectDisposedException(nameof(MiniScenarioRuntimeLifetime));
        }

        _leaseCount = checked(_leaseCount + 1);
        return new MiniScenarioRuntimeLease(this);
    }

    internal void StopAcceptingLeases()
    {
        using var scope = _gate.EnterScope();
        _acceptingLeases = false;
        DeactivateIfUnownedUnsafeCore();
    }

    internal void Release()
    {
        using var scope = _gate.EnterScope();
        if (_leaseCount <= 0)
        {
            throw new InvalidOperationException("The Mini runtime lifetime has no lease to release.");
        }

        _leaseCount--;
        DeactivateIfUnownedUnsafeCore();
    }

    /// <summary>
    /// Must run with _gate held; the coordinator's own lock is taken inside it, and _deactivated
    /// keeps Deactivate to a single call.
    /// </summary>
    private void DeactivateIfUnownedUnsafeCore()
    {
        if (_deactivated || _acceptingLeases || _leaseCount != 0)
        {
            return;
        }

        _deactivated = true;
        Coordinator.Deactivate();
    }
}

internal sealed class MiniScenarioRuntimeLease : IDisposable
{
    private MiniScenarioRuntimeLifetime? _owner;

    internal MiniScenarioRuntimeLease(MiniScenarioRuntimeLifetime owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    public void Dispose()
    {
        // Exchange clears the owner atomically, so repeated or concurrent Dispose calls release
        // only once and never trip Release's underflow check.
        var owner = Interlocked.Exchange(ref _owner, null);
        owner?.Release();
    }
}
