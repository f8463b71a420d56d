/*
 * Tracks the latest live-output snapshot per provider, along with counters for start admissions,
 * finalization holds, workspace-close holds, work leases and one mutation lease, all under a
 * single lock. From those it decides whether presentation work, starts and mutations are admitted.
 * Each admission or hold is a disposable that bumps a counter when created and undoes it at most
 * once when disposed. Every counter change recomputes two completion sources, so callers can await
 * "no work or mutation lease outstanding" or "no start admission and at most one finalization
 * hold". Provider state arrives through Transition or versioned observations, and each real change
 * raises Transitioned and then ActivityChanged after the lock is released.
 */
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Authoritative durable runtime-state publication point for project work the
/// Studio can actually cancel, drain, or roll back. Physical outputs, playback,
/// recorder/stream services, and Alice execution instances remain owned by
/// their proven lifecycles; the hub stops neither telemetry nor pipelines.
/// </summary>
public sealed class ProjectLiveOutputStateHub : IProjectLiveOutputStateSource, IPresentationWriteAdmission
{
    /// <summary>
    /// Transitions of this provider into Starting, Active or Stopping are still accepted while a
    /// mutation lease is held; every other provider is refused in that case.
    /// </summary>
    internal const string ProjectionProviderId = "projection";

    /// <summary>
    /// Guards every mutable field below; both events are raised only after the scope ends, so
    /// observer code never runs while this lock is held.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Latest snapshot per ordinal provider id; a provider gets an entry once its first publication
    /// passes the guards, even when that publication is Inactive.
    /// </summary>
    private readonly Dictionary<string, ProjectLiveOutputSnapshot> _outputs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Last version stamped per provider; a versioned observation at or below this value is
    /// dropped, and plain Transition calls also stamp it, which makes older pending observations
    /// stale.
    /// </summary>
    private readonly Dictionary<string, long> _publishedObservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Outstanding work leases; WorkLease overrides no equality, so membership is by reference.
    /// </summary>
    private readonly HashSet<WorkLease> _work = [];
    /// <summary>
    /// Shared counter for observation versions and plain-transition stamps, incremented in checked
    /// context so overflow throws instead of wrapping.
    /// </summary>
    private long _nextObservationVersion;

    private long _nextMutationLeaseId;
    /// <summary>
    /// Non-null while one mutation lease is held; ids are never reused, so releasing an older id
    /// after a newer acquire changes nothing.
    /// </summary>
    private long? _activeMutationLeaseId;
    /// <summary>
    /// Counts accepted start admissions; the next field counts only the subset that block
    /// presentation activity.
    /// </summary>
    private int _startRequests;
    private int _blockingStartRequests;
    private int _finalizationHolds;
    /// <summary>
    /// Only start admissions look at this; it does not block TryEnter, mutation leases or
    /// IsPresentationActivityBlocked.
    /// </summary>
    private int _workspaceCloseHolds;
    /// <summary>
    /// Completed while there are no work leases and no mutation lease; once busy it is swapped for
    /// a fresh pending source, so waiters keep whichever task they captured.
    /// </summary>
    private TaskCompletionSource _quiesced = CompletedQuiescence();
    /// <summary>
    /// Completed while there are no start requests and at most one finalization hold.
    /// </summary>
    private TaskCompletionSource _finalizationQuiesced = CompletedQuiescence();

    /// <summary>Raised after complete transition metadata is published under the hub lock.</summary>
    public event EventHandler<ProjectLiveOutputTransitionEventArgs>? Transitioned;

    /// <summary>
    /// Raised after an admission or work-lease reservation changes immediate
    /// occupancy. This is intentionally distinct from <see cref="Transitioned"/>,
    /// which describes a provider's own live-output state.
    /// </summary>
    public event EventHandler? ActivityChanged;

    /// <summary>
    /// True while any admitted-but-not-yet-published start,
    /// finalization operation, or explicitly blocking provider-owned output
    /// prevents foreground workspace activation. Workspace switch closes and the
    /// cleanup they await inside are permitted. Intentionally does not wait for
    /// passive duration; relinquishing CPU or timers is the target provider's
    /// responsibility.
    /// </summary>
    public bool IsPresentationActivityBlocked
    {
        get
        {
            using (_sync.EnterScope())
            {
                return IsBlockedLocked();
            }
        }
    }

    /// <summary>Atomically admit one cancelable native-work continuation, if not finalizing.</summary>
    public IDisposable? TryEnter(out CancellationToken cancellationToken)
    {
        using (_sync.EnterScope())
        {
            // An already-canceled token goes with the null result, so a caller that only watches
            // the token still stops.
            if (IsBlockedLocked())
            {
                cancellationToken = new CancellationToken(canceled: true);
                return null;
            }

            // Registering the lease before updating quiescence makes _quiesced pending until this
            // lease is disposed.
            WorkLease lease = new(this);
            _work.Add(lease);
            UpdateQuiescenceLocked();
            cancellationToken = lease.Token;
            return lease;
        }
    }

    internal StartAdmission BeginStartAdmission(bool blocksPresentationActivity)
    {
        WorkLease[] workToCancel;
        using (_sync.EnterScope())
        {
            // A rejected admission changes no counter, and its Dispose returns early because it
            // was not accepted.
            if (_finalizationHolds != 0 || _workspaceCloseHolds != 0)
            {
                return new StartAdmission(this, accepted: false, blocksPresentationActivity);
            }

            _startRequests++;
            if (blocksPresentationActivity)
            {
                _blockingStartRequests++;
            }

            // Only blocking starts cancel earlier work. The leases are copied under the lock and
            // canceled after it is released, so token callbacks never run under the hub lock, and
            // TryEnter refuses new leases while _blockingStartRequests is nonzero.
            workToCancel = blocksPresentationActivity
                ? [.. _work]
                : [];
            UpdateQuiescenceLocked();
            // A nonzero start count makes any finalization wait pending until the admission is
            // disposed.
            UpdateFinalizationQuiescenceLocked();
        }

        RaiseActivityChanged();
        // Async native players may relinquish CPU and release is not a publicly
        // exposed media-session transition. Cancel work admitted before this
        // boundary; providers continue to own that cancellation and the required
        // fence before lease disposal.
        foreach (WorkLease lease in workToCancel)
        {
            lease.Cancel();
        }

        return new StartAdmission(this, accepted: true, blocksPresentationActivity);
    }

    /// <summary>
    /// Always succeeds; while a hold is open, TryEnter, mutation leases, new starts and transitions
    /// that ask to be rejected while finalizing are all refused.
    /// </summary>
    internal IDisposable BeginFinalization()
    {
        using (_sync.EnterScope())
        {
            _finalizationHolds++;
            // One hold with no starts leaves the completion finished; a second concurrent hold
            // makes it pending until the count is back to one.
            UpdateFinalizationQuiescenceLocked();
        }

        RaiseActivityChanged();
        return new FinalizationHold(this);
    }

    /// <summary>
    /// Workspace-close holds raise no ActivityChanged and touch no quiescence source, because they
    /// only gate BeginStartAdmission.
    /// </summary>
    internal IDisposable BeginWorkspaceClose()
    {
        using (_sync.EnterScope())
        {
            _workspaceCloseHolds++;
        }

        return new WorkspaceCloseHold(this);
    }

    /// <summary>
    /// Work leases and the mutation lease are not part of this test; only blocking starts,
    /// finalization and provider outputs are.
    /// </summary>
    private bool IsBlockedLocked()
    {
        return _blockingStartRequests != 0 ||
               _finalizationHolds != 0 ||
               _outputs.Values.Any(output => output.BlocksMutation);
    }

    private static TaskCompletionSource CompletedQuiescence()
    {
        TaskCompletionSource completion = NewQuiescence();
        completion.TrySetResult();
        return completion;
    }

    private static TaskCompletionSource NewQuiescence()
    {
        // With RunContinuationsAsynchronously, TrySetResult called under the lock does not run
        // awaiting continuations inline on the lock-holding thread.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void UpdateQuiescenceLocked()
    {
        // Example: one work lease and no mutation lease keeps a pending source; disposing that
        // lease drops the count to zero and completes it.
        if (_work.Count == 0 && _activeMutationLeaseId == null)
        {
            _quiesced.TrySetResult();
        }
        else if (_quiesced.Task.IsCompleted)
        {
            _quiesced = NewQuiescence();
        }
    }

    private void UpdateFinalizationQuiescenceLocked()
    {
        // The calling finalization's own hold is allowed for. With one hold and zero starts the
        // source completes; with one hold and an earlier accepted start it stays pending until
        // that admission is disposed.
        if (_startRequests == 0 && _finalizationHolds <= 1)
        {
            _finalizationQuiesced.TrySetResult();
        }
        else if (_finalizationQuiesced.Task.IsCompleted)
        {
            _finalizationQuiesced = NewQuiescence();
        }
    }

    internal Task WaitForFinalizationQuiescenceAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // WaitAsync throws TimeoutException on timeout and OperationCanceledException on
        // cancellation, so the caller sees a failed wait instead of a false result.
        Task quiescence;
        using (_sync.EnterScope())
        {
            // If another finalization begins after this snapshot, the captured
            // completion still waits conservatively for this stop attempt.
            quiescence = _finalizationQuiesced.Task;
        }

        return quiescence.WaitAsync(timeout, cancellationToken);
    }

    private void ReleaseWork(WorkLease lease)
    {
        using (_sync.EnterScope())
        {
            _work.Remove(lease);
            UpdateQuiescenceLocked();
        }
    }

    private void ReleaseStartAdmission(bool blocksPresentationActivity)
    {
        using (_sync.EnterScope())
        {
            // Only accepted admissions reach this method, so the counters are decremented exactly
            // as often as they were incremented.
            _startRequests--;
            if (blocksPresentationActivity)
            {
                _blockingStartRequests--;
            }

            UpdateFinalizationQuiescenceLocked();
        }

        RaiseActivityChanged();
    }

    private void ReleaseFinalization()
    {
        using (_sync.EnterScope())
        {
            _finalizationHolds--;
            UpdateFinalizationQuiescenceLocked();
        }

        RaiseActivityChanged();
    }

    private void ReleaseWorkspaceClose()
    {
        using (_sync.EnterScope())
        {
            _workspaceCloseHolds--;
        }
    }

    private void RaiseActivityChanged()
    {
        // Each observer runs on its own from a copy of the invocation list; a throwing observer is
        // logged by exception type only, and the rest still run.
        foreach (Delegate observer in
                 ActivityChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((EventHandler)observer).Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn(
                    nameof(ProjectLiveOutputStateHub),
                    $"Activity observer failed: {exception.GetType().Name}");
            }
        }
    }

    public IReadOnlyList<ProjectLiveOutputSnapshot> Capture()
    {
        using (_sync.EnterScope())
        {
            // Returns a copied array sorted ordinally by provider id, so callers get a stable
            // order independent of dictionary order.
            return _outputs.Values
                .OrderBy(output => output.ProviderId, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public ProjectLiveOutputMutationLease? TryAcquireMutationLease()
    {
        using (_sync.EnterScope())
        {
            // Same conditions as IsBlockedLocked, plus refusal when a lease is already held;
            // outstanding work leases and workspace-close holds do not prevent acquisition.
            if (_blockingStartRequests != 0 ||
                _finalizationHolds != 0 ||
                _activeMutationLeaseId != null ||
                _outputs.Values.Any(output => output.BlocksMutation))
            {
                return null;
            }

            // Pre-incremented, so the first lease id is 1.
            long leaseId = checked(++_nextMutationLeaseId);
            _activeMutationLeaseId = leaseId;
            // An active mutation lease keeps _quiesced pending until ReleaseMutationLease clears
            // this id.
            UpdateQuiescenceLocked();
            return new ProjectLiveOutputMutationLease(this, leaseId);
        }
    }

    public bool Transition(
        string providerId,
        string displayName,
        ProjectLiveOutputState state,
        bool rejectWhileFinalizing = false)
    {
        return TransitionCore(providerId, displayName, state, rejectWhileFinalizing, observationVersion: null);
    }

    /// <summary>
    /// The version is reserved when observation begins. Example: an observation gets version 5, a
    /// plain Transition then stamps 6, so publishing the observation compares 5 &lt;= 6 and is
    /// dropped.
    /// </summary>
    internal Observation BeginObservation(string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        using (_sync.EnterScope())
        {
            return new Observation(this, providerId, checked(++_nextObservationVersion));
        }
    }

    internal bool TryPublishObservation(
        Observation observation,
        string displayName,
        ProjectLiveOutputState state)
    {
        // A default Observation has a null owner and version 0, so this check rejects it as well.
        if (!ReferenceEquals(observation.Owner, this) || observation.Version <= 0)
        {
            throw new ArgumentException("The observation belongs to another state hub.", nameof(observation));
        }

        return TransitionCore(
            observation.ProviderId,
            displayName,
            state,
            rejectWhileFinalizing: false,
            observation.Version);
    }

    private bool TransitionCore(
        string providerId,
        string displayName,
        ProjectLiveOutputState state,
        bool rejectWhileFinalizing,
        long? observationVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        ProjectLiveOutputTransition transition;
        using (_sync.EnterScope())
        {
            if (observationVersion is long version &&
                _publishedObservations.TryGetValue(providerId, out long publishedVersion) &&
                version <= publishedVersion)
            {
                return false;
            }

            _outputs.TryGetValue(providerId, out ProjectLiveOutputSnapshot? existing);
            // The first publication for a provider compares against a synthetic Inactive snapshot
            // with transition version 0.
            ProjectLiveOutputSnapshot previous = existing ??
                new ProjectLiveOutputSnapshot(providerId, displayName, ProjectLiveOutputState.Inactive, 0);
            bool startsLiveWork = providerId != ProjectionProviderId &&
                                  state is ProjectLiveOutputState.Starting
                                      or ProjectLiveOutputState.Active
                                      or ProjectLiveOutputState.Stopping;

            // Both rejections come before the version stamp, so a refused publication does not
            // make other observations stale.
            if (rejectWhileFinalizing && _finalizationHolds != 0)
            {
                return false;
            }

            if (_activeMutationLeaseId != null && startsLiveWork)
            {
                return false;
            }

            // Stamped even when the state turns out unchanged, so a same-state publish still
            // invalidates older pending observations.
            _publishedObservations[providerId] = observationVersion ?? checked(++_nextObservationVersion);

            // Example: a provider's first publish is Inactive; it is stored with transition
            // version 0 and raises no event.
            if (previous.State == state &&
                string.Equals(previous.DisplayName, displayName, StringComparison.Ordinal))
            {
                if (existing is null)
                {
                    _outputs.Add(providerId, previous);
                }

                return true;
            }

            // The per-provider transition version goes up only on a real change, e.g. from 0 to 1
            // on the first Starting.
            ProjectLiveOutputSnapshot next = new(
                providerId,
                displayName,
                state,
                checked(previous.TransitionVersion + 1));
            _outputs[providerId] = next;
            transition = new ProjectLiveOutputTransition(previous, next);
        }

        // Both events run after the lock is released, with Transitioned first, then
        // ActivityChanged.
        RaiseTransitioned(transition);
        RaiseActivityChanged();
        return true;
    }

    internal void ReleaseMutationLease(long leaseId)
    {
        using (_sync.EnterScope())
        {
            // Stale or repeated releases do nothing, because a newer lease has a different id.
            if (_activeMutationLeaseId == leaseId)
            {
                _activeMutationLeaseId = null;
                UpdateQuiescenceLocked();
            }
        }
    }

    private void RaiseTransitioned(ProjectLiveOutputTransition transition)
    {
        ProjectLiveOutputTransitionEventArgs args = new(transition);
        foreach (Delegate observer in
                 Transitioned?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((EventHandler<ProjectLiveOutputTransitionEventArgs>)observer).Invoke(this, args);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn(
                    nameof(ProjectLiveOutputStateHub),
                    $"Live-output transition observer failed: {exception.GetType().Name}");
            }
        }
    }

    internal ProjectLiveOutputAdmissionSnapshot? TryCaptureAdmissionDiagnostics()
    {
        // Does not wait for the lock; when another holder keeps it, diagnostics are skipped and
        // null is returned.
        if (!_sync.TryEnter())
        {
            return null;
        }

        try
        {
            ProjectLiveOutputSnapshot? recording = FindOutputLocked("recording");
            ProjectLiveOutputSnapshot? streaming = FindOutputLocked("streaming");
            ProjectLiveOutputSnapshot? projection = FindOutputLocked(ProjectionProviderId);
            int knownOutputs = (recording is null ? 0 : 1) +
                               (streaming is null ? 0 : 1) +
                               (projection is null ? 0 : 1);
            int otherOutputs = _outputs.Count - knownOutputs;
            bool blocked = _blockingStartRequests != 0 ||
                           _finalizationHolds != 0 ||
                           recording?.BlocksMutation == true ||
                           streaming?.BlocksMutation == true ||
                           projection?.BlocksMutation == true;
            // "unknown" means nothing blocks but providers other than the three known ones exist,
            // whose BlocksMutation is not inspected here. Example: recording plus one unrecognized
            // provider, not blocked, gives otherOutputs 1 and "unknown".
            string admission = blocked
                ? "blocked"
                : otherOutputs == 0 ? "allowed" : "unknown";

            return new ProjectLiveOutputAdmissionSnapshot(
                admission,
                _startRequests,
                _finalizationHolds,
                _workspaceCloseHolds,
                _work.Count,
                _activeMutationLeaseId != null,
                _outputs.Count,
                otherOutputs,
                DescribeState(recording),
                DescribeState(streaming),
                DescribeState(projection));
        }
        finally
        {
            _sync.Exit();
        }
    }

    private ProjectLiveOutputSnapshot? FindOutputLocked(string provider)
    {
        return _outputs.TryGetValue(provider, out ProjectLiveOutputSnapshot? output) ? output : null;
    }

    internal static string DescribeState(ProjectLiveOutputSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return "unpublished";
        }

        // Enum values outside the listed members map to "unknown" instead of throwing.
        return snapshot.State switch
        {
            ProjectLiveOutputState.Inactive => "inactive",
            ProjectLiveOutputState.Starting => "starting",
            ProjectLiveOutputState.Active => "active",
            ProjectLiveOutputState.Stopping => "stopping",
            ProjectLiveOutputState.Faulted => "faulted",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Carries the owning hub, the provider and the reserved version from BeginObservation into
    /// TryPublishObservation.
    /// </summary>
    internal readonly record struct Observation(
        ProjectLiveOutputStateHub Owner,
        string ProviderId,
        long Version);

    /// <summary>
    /// Returned for both accepted and rejected starts; callers check Accepted, and disposing a
    /// rejected one releases nothing.
    /// </summary>
    internal sealed class StartAdmission : IDisposable
    {
        private readonly ProjectLiveOutputStateHub _owner;
        private readonly bool _accepted;
        private readonly bool _blocksPresentationActivity;
        private int _disposed;

        internal StartAdmission(
            ProjectLiveOutputStateHub owner,
            bool accepted,
            bool blocksPresentationActivity)
        {
            _owner = owner;
            _accepted = accepted;
            _blocksPresentationActivity = blocksPresentationActivity;
        }

        internal bool Accepted => _accepted;

        /// <summary>True when this cancelable native admission has no outstanding work.</summary>
        internal bool IsQuiescent
        {
            get
            {
                using (_owner._sync.EnterScope())
                {
                    // A non-blocking admission reports quiescent at once; a blocking one reflects
                    // hub-wide work and mutation-lease state, not just work it canceled itself.
                    return !_blocksPresentationActivity || _owner._quiesced.Task.IsCompleted;
                }
            }
        }

        internal async Task WaitForQuiescenceAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            if (!_blocksPresentationActivity)
            {
                return;
            }

            Task quiescence;
            using (_owner._sync.EnterScope())
            {
                // Captured under the lock, so a later swap to a new pending source does not affect
                // this wait.
                quiescence = _owner._quiesced.Task;
            }

            await quiescence.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The exchange makes the release happen at most once, even with concurrent Dispose
            // calls.
            if (Interlocked.Exchange(ref _disposed, 1) != 0 || !_accepted)
            {
                return;
            }

            _owner.ReleaseStartAdmission(_blocksPresentationActivity);
        }
    }

    /// <summary>
    /// Hands a cancellation token to one admitted piece of work; BeginStartAdmission may cancel it,
    /// and disposing it removes it from the hub.
    /// </summary>
    private sealed class WorkLease : IDisposable
    {
        private readonly ProjectLiveOutputStateHub _owner;
        private readonly CancellationTokenSource _cancellation = new();
        private int _disposed;

        internal WorkLease(ProjectLiveOutputStateHub owner)
        {
            _owner = owner;
        }

        internal CancellationToken Token => _cancellation.Token;

        internal void Cancel()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The lease was released independently; cancellation is moot.
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Removed from the hub before the source is disposed; a blocking start that copied the
            // lease just before removal may still call Cancel, which tolerates the disposed
            // source.
            _owner.ReleaseWork(this);
            _cancellation.Dispose();
        }
    }

    /// <summary>
    /// Undoes one BeginFinalization when disposed; the exchange keeps a repeated Dispose from
    /// decrementing the count twice.
    /// </summary>
    private sealed class FinalizationHold : IDisposable
    {
        private readonly ProjectLiveOutputStateHub _owner;
        private int _disposed;

        internal FinalizationHold(ProjectLiveOutputStateHub owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.ReleaseFinalization();
            }
        }
    }

    /// <summary>
    /// Undoes one BeginWorkspaceClose when disposed, at most once, and raises no activity event.
    /// </summary>
    private sealed class WorkspaceCloseHold : IDisposable
    {
        private readonly ProjectLiveOutputStateHub _owner;
        private int _disposed;

        internal WorkspaceCloseHold(ProjectLiveOutputStateHub owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.ReleaseWorkspaceClose();
            }
        }
    }
}
