using System;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Lets the owner choose where recovery work runs; the dispatcher returns false when the work
/// cannot be dispatched now.
/// </summary>
public interface ICameraRecoveryDispatcherConfigurable
{
    /// <remarks>
    /// Implementations must apply dispatcher and driver construction/replacement in the same
    /// capture-session transition; a manager-only dispatcher replacement is not allowed.
    /// Exhaustion callbacks can arrive on the dispatcher although the intended session has
    /// already changed, and the callback must carry enough context for the owner to compare an
    /// explicit token before tearing down.
    /// A false return means the work cannot dispatch now; it must not mask genuine apply failures
    /// behind the same boolean. Implementations should call this once per lifecycle operation to
    /// build bounded replacement driver state on the calling thread, then capture that snapshot in
    /// a single dispatcher delegate rather than dispatching each replacement-state write or field
    /// assignment separately. Implementations must not dispatch unbounded or caller-influenced work.
    /// </remarks>
    void SetRecoveryDispatcher(Func<Action, bool> dispatcher);
}
