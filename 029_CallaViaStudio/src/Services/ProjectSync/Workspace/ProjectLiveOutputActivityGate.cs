/*
 * Controls when a live output (recording, streaming or projection) may start by going through
 * ProjectLiveOutputStateHub. A start first takes an admission from the hub. It then requires
 * quiescence, moves the provider to Starting, and finally hands back a
 * ProjectLiveOutputStartScope. Disposing that scope republishes the provider as Active or Idle
 * from the caller's isActive callback and releases the admission. The synchronous path refuses at
 * once if the hub is not quiescent, while the asynchronous path waits for quiescence.
 * Finalization, workspace close and the finalization wait are passed straight to the hub.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed class ProjectLiveOutputActivityGate
{
    /// <summary>
    /// Used only by TryBeginStartAsync as the longest wait for quiescence; the synchronous path
    /// never waits.
    /// </summary>
    private static readonly TimeSpan StartQuiescenceTimeout =
        TimeSpan.FromSeconds(2);
    private readonly ProjectLiveOutputStateHub _stateHub;

    internal ProjectLiveOutputActivityGate(
        ProjectLiveOutputStateHub stateHub)
    {
        _stateHub = stateHub ??
            throw new ArgumentNullException(nameof(stateHub));
    }

    /// <summary>
    /// Returns null when the start is refused. On success the caller owns the scope and must
    /// dispose it to end the start phase.
    /// </summary>
    internal ProjectLiveOutputStartScope? TryBeginStart(
        ProjectLiveOutputKind kind,
        Func<bool> isActive)
    {
        ArgumentNullException.ThrowIfNull(isActive);

        // Projection does not wait for quiescence; recording and
        // streaming do.
        ProjectLiveOutputStateHub.StartAdmission admission =
            _stateHub.BeginStartAdmission(
                blocksPresentationActivity: kind != ProjectLiveOutputKind.Projection);
        // Ownership of the admission passes to the scope only after the scope is constructed.
        // Until then the finally block disposes it, whether the method returned null early or
        // Describe or Transition threw.
        ProjectLiveOutputStartScope? scope = null;
        try
        {
            if (!admission.Accepted || !admission.IsQuiescent)
            {
                return null;
            }

            ProjectLiveOutputDescriptor descriptor = Describe(kind);
            // rejectWhileFinalizing makes the hub refuse the Starting state during finalization; a
            // refusal returns null and releases the admission.
            if (!_stateHub.Transition(
                    descriptor.ProviderId,
                    descriptor.DisplayName,
                    ProjectLiveOutputState.Starting,
                    rejectWhileFinalizing: true))
            {
                return null;
            }
            scope = new ProjectLiveOutputStartScope(
                this,
                kind,
                isActive,
                admission);
            return scope;
        }
        finally
        {
            if (scope is null)
            {
                admission.Dispose();
            }
        }
    }

    /// <summary>
    /// Asynchronous start path that waits for quiescence instead of
    /// blocking the caller.
    /// </summary>
    internal async Task<ProjectLiveOutputStartScope?> TryBeginStartAsync(
        ProjectLiveOutputKind kind,
        Func<bool> isActive,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isActive);
        cancellationToken.ThrowIfCancellationRequested();

        ProjectLiveOutputStateHub.StartAdmission admission =
            _stateHub.BeginStartAdmission(
                blocksPresentationActivity: kind != ProjectLiveOutputKind.Projection);
        ProjectLiveOutputStartScope? scope = null;
        try
        {
            // Unlike the synchronous path, quiescence is not checked up front, because the wait
            // below replaces that check.
            if (!admission.Accepted)
            {
                return null;
            }

            // If the wait throws, including on cancellation, the finally block still releases the
            // admission.
            await admission
                .WaitForQuiescenceAsync(StartQuiescenceTimeout, cancellationToken)
                .ConfigureAwait(false);
            // Cancellation is checked again after the wait, so a request that arrives as the wait
            // completes still stops before the provider is marked Starting.
            cancellationToken.ThrowIfCancellationRequested();

            ProjectLiveOutputDescriptor descriptor = Describe(kind);
            if (!_stateHub.Transition(
                    descriptor.ProviderId,
                    descriptor.DisplayName,
                    ProjectLiveOutputState.Starting,
                    rejectWhileFinalizing: true))
            {
                return null;
            }
            scope = new ProjectLiveOutputStartScope(
                this,
                kind,
                isActive,
                admission);
            return scope;
        }
        finally
        {
            if (scope is null)
            {
                admission.Dispose();
            }
        }
    }

    internal IDisposable BeginFinalization() => _stateHub.BeginFinalization();

    internal IDisposable BeginWorkspaceClose() => _stateHub.BeginWorkspaceClose();

    /// <summary>
    /// Uses a fixed 10-second timeout, separate from the 2-second start timeout.
    /// </summary>
    internal Task WaitForFinalizationQuiescenceAsync(
        CancellationToken cancellationToken = default) =>
        _stateHub.WaitForFinalizationQuiescenceAsync(
            timeout: TimeSpan.FromSeconds(10),
            cancellationToken);

    /// <summary>
    /// The hub observation is taken before isActive is called, and the result is then published as
    /// Active or Idle. The return value is whatever TryPublishObservation reports.
    /// </summary>
    internal bool Refresh(ProjectLiveOutputKind kind, Func<bool> isActive)
    {
        ArgumentNullException.ThrowIfNull(isActive);
        ProjectLiveOutputDescriptor descriptor = Describe(kind);
        ProjectLiveOutputStateHub.Observation observation =
            _stateHub.BeginObservation(descriptor.ProviderId);
        return _stateHub.TryPublishObservation(
            observation,
            descriptor.DisplayName,
            isActive() ? ProjectLiveOutputState.Active : ProjectLiveOutputState.Idle);
    }

    /// <summary>
    /// Maps each kind to a provider id and display name. The "projection" id is the same string
    /// that ProjectLiveOutputSnapshot.BlocksMutation exempts. Any value outside the three kinds
    /// throws.
    /// </summary>
    private static ProjectLiveOutputDescriptor Describe(
        ProjectLiveOutputKind kind) =>
        kind switch
        {
            ProjectLiveOutputKind.Recording => new(
                "recording",
                "Recording"),
            ProjectLiveOutputKind.Streaming => new(
                "streaming",
                "Streaming"),
            ProjectLiveOutputKind.Projection => new(
                "projection",
                "Projection"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };

    private sealed record ProjectLiveOutputDescriptor(
        string ProviderId,
        string DisplayName);
}

/// <summary>
/// Represents one accepted start. It holds the admission taken by the gate until it is disposed.
/// </summary>
internal sealed class ProjectLiveOutputStartScope : IDisposable
{
    private readonly ProjectLiveOutputActivityGate _owner;
    private readonly ProjectLiveOutputKind _kind;
    private readonly Func<bool> _isActive;
    private readonly ProjectLiveOutputStateHub.StartAdmission _admission;
    private int _disposed;

    internal ProjectLiveOutputStartScope(
        ProjectLiveOutputActivityGate owner,
        ProjectLiveOutputKind kind,
        Func<bool> isActive,
        ProjectLiveOutputStateHub.StartAdmission admission)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _kind = kind;
        _isActive = isActive ??
            throw new ArgumentNullException(nameof(isActive));
        _admission = admission ??
            throw new ArgumentNullException(nameof(admission));
    }

    public void Dispose()
    {
        // The atomic exchange makes Dispose run only once, even when called concurrently; later
        // calls return without refreshing again.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The finally block releases the admission even if Refresh or the isActive callback
        // throws.
        try
        {
            _owner.Refresh(_kind, _isActive);
        }
        finally
        {
            _admission.Dispose();
        }
    }
}
