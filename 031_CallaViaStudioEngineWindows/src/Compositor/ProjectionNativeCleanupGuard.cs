/*
 * Records the first unresolved native cleanup failure of a projection and keeps its owner in
 * NativeResourceQuarantine until the quarantine reports it retained. RetainUnknown stores the
 * failure and resource, then calls EnsureRooted, which can also be called again later and throws
 * unless a failure was recorded.
 */
using System.Threading;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Single owner of a projection's ordered native retirement. Exactly one gated-teardown waiter
/// may run at a time; concurrent Dispose callers share its result, and ownership remains while
/// native cleanup is unresolved.
/// </summary>
internal sealed class ProjectionNativeCleanupGuard
{
    private readonly object _owner;
    private object? _retainedResource;
    private Exception? _failure;
    public ProjectionNativeCleanupGuard(object owner)
    {
        _owner = owner;
    }

    internal Exception? Failure => Volatile.Read(ref _failure);

    internal bool IsRetained => NativeResourceQuarantine.IsRetained(_owner);

    internal void RetainUnknown(
        object resource,
        Exception failure,
        List<Exception> failures)
    {
        // Only the first failure is kept; later calls change nothing.
        if (Failure is not null)
        {
            return;
        }

        _retainedResource = resource;
        Volatile.Write(ref _failure, failure);
        EnsureRooted(failures);
        // KeepAlive keeps the owner and resource reachable until rooting has finished.
        GC.KeepAlive(_owner);
        GC.KeepAlive(_retainedResource);
    }

    internal void EnsureRooted(List<Exception> failures)
    {
        var failure = Failure
            ?? throw new InvalidOperationException("No unknown native cleanup was recorded.");

        // Loops until the owner is retained: interruptions are collected and retried, and other
        // errors are rethrown only while the owner is still not retained.
        while (!IsRetained)
        {
            try
            {
                NativeResourceQuarantine.RetainDeferredNotification(
                    _owner,
                    failure,
                    "projection-native-retirement");
            }
            catch (ThreadInterruptedException interrupted)
            {
                failures.Add(interrupted);
            }
            catch (Exception error)
            {
                failures.Add(error);
                if (!IsRetained)
                {
                    throw;
                }
            }
        }
    }
}
