/*
 * Releases a lifecycle's dependents, then an optional context finalizer, then an owner lease, over
 * as many TryDispose calls as it takes. Each step that succeeds is recorded: its slot is set to
 * null, the finalized flag is set, or the lease is cleared. A retry therefore resumes at the first
 * unfinished step. Failures go into the caller's list and to a ProjectionNativeCleanupGuard, and
 * while the guard reports a failure a call adds it and stops. Retirement completes once the lease
 * is gone, and each call's new failures are logged after the lock is released.
 */
namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Tracks a completed lifecycle until every finite cleanup operation confirms
/// success.
/// </summary>
internal sealed class RetryableDisposalEscrow
{
    private readonly object _gate = new();
    private readonly List<IDisposable> _dependents;
    /// <summary>
    /// Continuations run asynchronously, so completing Retirement inside the lock does not run
    /// awaiting code on this thread while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource _retirement = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Action? _finalizeContext;
    private readonly ProjectionNativeCleanupGuard _nativeCleanup;
    private bool _contextFinalized;
    private IDisposable? _ownerLease;
    private Exception? _creationDiagnosticFailure;

    internal Task Retirement => _retirement.Task;
    internal bool HasUnknownNativeCleanup => _nativeCleanup.Failure is not null && _nativeCleanup.IsRetained;

    internal RetryableDisposalEscrow(
        IEnumerable<IDisposable> dependents,
        IDisposable ownerLease,
        Action? finalizeContext = null)
    {
        ArgumentNullException.ThrowIfNull(dependents);
        ArgumentNullException.ThrowIfNull(ownerLease);
        // A private copy whose slots are set to null in place as each dependent is disposed.
        _dependents = dependents.ToList();
        _nativeCleanup = new ProjectionNativeCleanupGuard(this);
        _ownerLease = ownerLease;
        _finalizeContext = finalizeContext;
        // With no finalizer the context counts as finalized, so the lease can be released as soon
        // as every dependent is.
        _contextFinalized = finalizeContext is null;
    }

    internal bool TryDispose(List<Exception> failures)
    {
        ArgumentNullException.ThrowIfNull(failures);
        // Marks where this call's entries begin, so only those entries are logged at the end.
        var failureStart = failures.Count;
        var diagnosticFailure = Interlocked.Exchange(ref _creationDiagnosticFailure, null);
        if (diagnosticFailure is not null) failures.Add(diagnosticFailure);
        var escrowRetainsActiveOwnerReference = false;

        lock (_gate)
        {
            if (_nativeCleanup.Failure is { } nativeFailure)
            {
                failures.Add(nativeFailure);
                _nativeCleanup.EnsureRooted(failures);
                return false;
            }

            for (var i = 0; i < _dependents.Count; i++)
            {
                var dependent = _dependents[i];
                if (dependent is null) continue;
                try
                {
                    dependent.Dispose();
                    _dependents[i] = null!;
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                    _nativeCleanup.RetainUnknown(dependent, ex, failures);
                    // Stopping at the first failure leaves that dependent and every later one in
                    // place, which also holds back the finalizer and the lease.
                    break;
                }
            }

            if (!_dependents.Any(dependent => dependent is not null))
            {
                if (_finalizeContext is not null && !_contextFinalized)
                {
                    try
                    {
                        _finalizeContext();
                        _contextFinalized = true;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(ex);
                        _nativeCleanup.RetainUnknown(_finalizeContext, ex, failures);
                    }
                }

                // Owner/generation validation must outlive every native
                // operation that can still write through the projected slot.
                // Releasing it after the context boundary avoids a use-after-
                // reclaim window while all finite publish work is running.
                if (_contextFinalized)
                {
                    var retainedOwner = _ownerLease;
                    if (retainedOwner is not null)
                    {
                        try
                        {
                            retainedOwner.Dispose();
                            _ownerLease = null;
                        }
                        catch (Exception ex)
                        {
                            failures.Add(ex);
                            _nativeCleanup.RetainUnknown(retainedOwner, ex, failures);
                        }
                    }
                    if (_ownerLease is null)
                    {
                        // TrySetResult makes completion harmless when later calls reach this point
                        // again.
                        _retirement.TrySetResult();
                        escrowRetainsActiveOwnerReference = true;
                    }
                }
            }
        }

        var failureEnd = failures.Count;
        // The bound is fixed before logging starts, so exceptions thrown by the logger are
        // appended but not logged in turn.
        for (var i = failureStart; i < failureEnd; i++)
        {
            try { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error(nameof(RetryableDisposalEscrow), failures[i]); }
            catch (Exception ex) { failures.Add(ex); }
        }
        // True only once the dependents, the context and the lease have all been released and
        // Retirement is complete.
        return escrowRetainsActiveOwnerReference;
    }
}
