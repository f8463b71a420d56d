/*
 * Defines the values the live-output state hub publishes. A snapshot records one provider's state
 * together with a transition version, and its BlocksMutation rule depends on both the provider id
 * and the state. A transition pairs the previous and current snapshots and is carried by the event
 * args. A mutation lease is a disposable handle that returns its id to the hub exactly once.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record ProjectLiveOutputSnapshot(
    string ProviderId,
    string DisplayName,
    ProjectLiveOutputState State,
    long TransitionVersion)
{
    /// <summary>
    /// Projection never blocks mutation. Other providers block it while
    /// starting, active or stopping.
    /// </summary>
    public bool BlocksMutation =>
        ProviderId != "projection" &&
        State is ProjectLiveOutputState.Starting
            or ProjectLiveOutputState.Active
            or ProjectLiveOutputState.Stopping;
}

public sealed record ProjectLiveOutputTransition(
    ProjectLiveOutputSnapshot Previous,
    ProjectLiveOutputSnapshot Current);

public sealed class ProjectLiveOutputTransitionEventArgs : EventArgs
{
    public ProjectLiveOutputTransitionEventArgs(
        ProjectLiveOutputTransition transition)
    {
        // A null transition is rejected, so handlers can read Transition without a null check.
        Transition = transition ?? throw new ArgumentNullException(nameof(transition));
    }

    public ProjectLiveOutputTransition Transition { get; }
}

/// <summary>
/// Holds a lease id issued by the hub. The lease is released only through Dispose.
/// </summary>
public sealed class ProjectLiveOutputMutationLease : IDisposable
{
    private readonly ProjectLiveOutputStateHub _owner;
    private readonly long _leaseId;
    private int _isDisposed;

    internal ProjectLiveOutputMutationLease(
        ProjectLiveOutputStateHub owner,
        long leaseId)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _leaseId = leaseId;
    }

    public void Dispose()
    {
        // The atomic exchange makes ReleaseMutationLease run only for the first Dispose call, even
        // if several threads dispose the lease at once.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _owner.ReleaseMutationLease(_leaseId);
        }
    }
}
