/*
 * Lets at most one recovery operation be in flight: TryDispatch claims _pending, runs the optional
 * notification, then hands a wrapper around the operation to the dispatcher set by Configure. The
 * claim is released when the wrapper finishes, when the dispatcher rejects or throws, or when no
 * dispatcher is configured. A notification failure does not block dispatch. It travels inside the
 * wrapper, or is rethrown on rejection, and is joined with any later failure so neither exception
 * is lost.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Camera.Windows;

internal enum CameraRecoveryDispatchResult
{
    Accepted,
    AlreadyPending,
    Rejected,
    DispatcherUnavailable,
    // DirectShow's name for an accepted dispatch.
    None = Accepted,
    /// <summary>
    /// Because None reuses 0, numbering resumes at 1 here, so Pending, Closed and Rejoined equal
    /// AlreadyPending, Rejected and DispatcherUnavailable and compare as equal to them.
    /// </summary>
    Pending,
    Closed,
    Rejoined
}

internal sealed class CameraRecoveryDispatchGate
{
    private Func<Action, bool>? _dispatcher;
    private int _pending;

    public bool IsPending => Volatile.Read(ref _pending) != 0;

    public void Configure(Func<Action, bool> dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public CameraRecoveryDispatchResult TryDispatch(
        Action operation,
        Action? notifyUnavailable = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Only one concurrent caller can move 0 to 1; the others return AlreadyPending without
        // reaching the dispatcher.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0)
        {
            return CameraRecoveryDispatchResult.AlreadyPending;
        }

        Func<Action, bool>? dispatcher = _dispatcher;
        if (dispatcher is null)
        {
            Volatile.Write(ref _pending, 0);
            return CameraRecoveryDispatchResult.DispatcherUnavailable;
        }

        Exception? notificationFailure = null;
        bool accepted;
        try
        {
            // Its exception is held rather than thrown, so the operation still gets dispatched.
            notifyUnavailable?.Invoke();
        }
        catch (Exception ex)
        {
            notificationFailure = ex;
        }

        try
        {
            accepted = dispatcher(() =>
            {
                Exception? failure = notificationFailure;
                try
                {
                    operation();
                }
                catch (Exception ex)
                {
                    failure = failure is null ? ex : new AggregateException(failure, ex);
                }
                finally
                {
                    // Released even when the operation throws, so a failing recovery does not
                    // leave the gate pending.
                    Volatile.Write(ref _pending, 0);
                }

                if (failure is not null)
                {
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
            });
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _pending, 0);
            // Skips a second wrap when the dispatcher ran the wrapper inline and the exception it
            // threw already carries the held notification failure.
            if (notificationFailure is not null &&
                !ContainsCause(ex, notificationFailure))
            {
                throw new AggregateException(notificationFailure, ex);
            }
            throw;
        }

        if (accepted)
        {
            return CameraRecoveryDispatchResult.Accepted;
        }

        Volatile.Write(ref _pending, 0);
        if (notificationFailure is not null)
        {
            ExceptionDispatchInfo.Capture(notificationFailure).Throw();
        }

        return CameraRecoveryDispatchResult.Rejected;
    }

    private static bool ContainsCause(Exception failure, Exception expected)
    {
        // Comparing by reference identity with a visited set lets cyclic exception graphs
        // terminate.
        Stack<Exception> pending = new();
        HashSet<Exception> visited =
            new(ReferenceEqualityComparer.Instance);
        pending.Push(failure);
        while (pending.TryPop(out Exception? current))
        {
            if (ReferenceEquals(current, expected))
            {
                return true;
            }

            if (!visited.Add(current))
            {
                continue;
            }

            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }
            else if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }
        }

        return false;
    }
}
