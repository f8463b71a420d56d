/*
 * Checks that GPU resources are touched on their render owner thread, and retains render owners
 * that a failure left in an unknown state. CompositorRenderAccess is bound at creation either to
 * the creating thread's managed id or to a check supplied by an external owner. CloseRenderScope
 * runs after a render operation. If disposing the scope throws, it wraps the failures, records
 * them as the terminal failure, retains the owner and rethrows. If disposal succeeds but the
 * operation failure is of a quarantine kind, directly or nested in an AggregateException, it
 * retains the owner without throwing. Merely constructing a
 * CompositorBackendInitializationException also retains its owner.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>Thrown when GPU backend initialization and its rollback both fail; the owner is retained as nonrecoverable.</summary>
internal sealed class CompositorBackendInitializationException : AggregateException
{
    /// <summary>
    /// Construction itself quarantines the owner, so creating this exception is never side-effect
    /// free, even if it is not thrown.
    /// </summary>
    internal CompositorBackendInitializationException(object quarantinedOwner, Exception initializationFailure, Exception cleanupFailure)
        : base("GPU backend initialization and rollback failed; native ownership must be retained.", initializationFailure, cleanupFailure)
    {
        ArgumentNullException.ThrowIfNull(quarantinedOwner);
        QuarantinedOwner = quarantinedOwner;
        // The owner is retained with the cleanup failure alone, not with this aggregate of both
        // failures.
        CompositorResourceQuarantine.Retain(quarantinedOwner, cleanupFailure);
    }

    internal object QuarantinedOwner { get; }
}

/// <summary>
/// Verifies that GPU resources are used and released on their render owner thread,
/// or through the check supplied by an external owner.
/// </summary>
public sealed class CompositorRenderAccess
{
    /// <summary>
    /// Holds the managed thread id captured at creation; it is 0 for an external owner, whose check
    /// always takes precedence, so it is never compared in that case.
    /// </summary>
    private readonly int _ownerThread;
    private readonly Action? _verifyExternalOwner;

    private CompositorRenderAccess(int ownerThread, Action? verifyExternalOwner)
    {
        _ownerThread = ownerThread;
        _verifyExternalOwner = verifyExternalOwner;
    }

    public static CompositorRenderAccess ForCurrentThread()
        => new(Environment.CurrentManagedThreadId, null);

    public static CompositorRenderAccess ForExternalOwner(Action verifyAccess)
    {
        ArgumentNullException.ThrowIfNull(verifyAccess);
        return new(0, verifyAccess);
    }

    public void VerifyAccess()
    {
        if (_verifyExternalOwner is not null)
        {
            // The external check fully replaces the thread comparison; whatever it throws reaches
            // the caller unchanged.
            _verifyExternalOwner();
            return;
        }
        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            throw new InvalidOperationException("GPU resources must be used and released on their render owner thread.");
        }
    }
}

/// <summary>
/// Retains a render owner that a terminal operation or rollback failure left in an
/// unknown state; retention makes the owner nonrecoverable until process exit.
/// </summary>
internal static class CompositorResourceQuarantine
{
    internal static void CloseRenderScope(IDisposable scope, Exception? operationFailure, object owner,
        ref System.Runtime.ExceptionServices.ExceptionDispatchInfo? terminalFailure)
    {
        try { scope?.Dispose(); }
        catch (Exception cleanupFailure)
        {
            // When the operation also failed, both are kept, with the operation failure first and
            // then the cleanup failure.
            var cleanup = operationFailure is null
                ? new CompositorRenderCleanupException(cleanupFailure)
                : new CompositorRenderCleanupException(operationFailure, cleanupFailure);
            // The cleanup failure overwrites any earlier terminal failure, so the caller's later
            // rethrow reports the cleanup.
            terminalFailure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanup);
            Retain(owner, cleanup);
            throw cleanup;
        }
        // Reached only when disposal succeeded.
        if (operationFailure is not null && RequiresQuarantine(operationFailure))
        {
            // The ??= keeps an earlier terminal failure, and the owner is then retained with that
            // failure rather than with this operation's.
            terminalFailure ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(operationFailure);
            Retain(owner, terminalFailure.SourceException);
        }
    }

    internal static bool RequiresQuarantine(Exception failure)
    {
        if (failure is DmaBufGpuCompletionException or IosurfaceGpuCompletionException or CudaGpuCompletionException
            or CompositorBackendInitializationException or SkiaCompositorInitializationException or CompositorRenderCleanupException)
            return true;
        // Searches recursively, so an aggregate holding another aggregate that contains a
        // CudaGpuCompletionException yields true; the two aggregate types named above match the
        // first test before this one.
        if (failure is AggregateException aggregate)
            foreach (var inner in aggregate.InnerExceptions)
                if (RequiresQuarantine(inner))
                    return true;
        return false;
    }

    internal static void Retain(object resource, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(failure);
        // Logs only when NativeResourceQuarantine.Retain returns true; otherwise it returns
        // silently.
        if (!NativeResourceQuarantine.Retain(resource, failure, "Compositor"))
        {
            return;
        }

        DiagnosticsLogger.Error("Compositor", $"FATAL: native cleanup failed; {resource.GetType().Name} quarantined until process exit. " +
            $"Retained owners={NativeResourceQuarantine.RetainedOwnerCount}. This output cannot recover: {failure}");
    }
}

/// <summary>Carries the cleanup failure and, when present, the operation failure that preceded it.</summary>
internal sealed class CompositorRenderCleanupException : AggregateException
{
    internal CompositorRenderCleanupException(Exception cleanup) : base("Render cleanup failed; the shared graphics owner must remain retained.", cleanup) { }
    internal CompositorRenderCleanupException(Exception operation, Exception cleanup)
        : base("Render rollback failed; the shared graphics owner must remain retained.", operation, cleanup) { }
}
