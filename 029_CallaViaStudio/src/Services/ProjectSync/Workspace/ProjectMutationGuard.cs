/*
 * Coordinates exclusive project mutations by merging the document's mutation state and every
 * live-output source's state into snapshots, and by recording at most one active lease id at a
 * time. TryAcquire captures a snapshot, takes a lease from each live-output source, captures
 * again, and grants a ProjectMutationLease only when the second snapshot can mutate and its
 * observation token equals the first. The lease later rechecks or commits through the guard, which
 * compares the token stored at grant time with a fresh capture under the same lock. Releasing the
 * lease or disposing the guard disposes the held output leases outside the lock.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed class ProjectMutationGuard : IProjectMutationGuard, IDisposable
{
    private readonly IProjectDocumentMutationStateSource _document;
    private readonly IProjectDocumentMutationCommitter? _documentCommitter;
    private readonly IProjectLiveOutputStateSource[] _liveOutputSources;
    /// <summary>
    /// Guards the lease id counter, the active lease, its output leases and the disposed flag.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Incremented before each grant, so the first lease id is 1 and ids are not reused within one
    /// guard.
    /// </summary>
    private long _nextLeaseId;
    /// <summary>
    /// Null while no lease is held. Recheck, TryCommit and Release compare against it, so a lease
    /// that was already released is rejected.
    /// </summary>
    private long? _activeLeaseId;
    /// <summary>
    /// Output leases owned on behalf of the active lease and disposed together when it is released
    /// or the guard is disposed.
    /// </summary>
    private ProjectLiveOutputMutationLease[] _activeOutputLeases = [];
    private bool _isDisposed;

    /// <summary>
    /// Without a committer, TryCommit on any lease from this guard throws
    /// InvalidOperationException.
    /// </summary>
    public ProjectMutationGuard(
        IProjectDocumentMutationStateSource document,
        IEnumerable<IProjectLiveOutputStateSource> liveOutputSources)
        : this(document, documentCommitter: null, liveOutputSources)
    {
    }

    internal ProjectMutationGuard(
        IProjectDocumentMutationStateSource document,
        IProjectDocumentMutationCommitter? documentCommitter,
        IEnumerable<IProjectLiveOutputStateSource> liveOutputSources)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _documentCommitter = documentCommitter;
        ArgumentNullException.ThrowIfNull(liveOutputSources);
        // The sources are copied once, so later captures always enumerate the same fixed set.
        _liveOutputSources = liveOutputSources.ToArray();
        if (_liveOutputSources.Any(static source => source is null))
        {
            throw new ArgumentException("Live-output sources must not contain null.", nameof(liveOutputSources));
        }
    }

    public ProjectMutationSnapshot Capture()
    {
        using var scope = _sync.EnterScope();
        ThrowIfDisposed();
        return CaptureCore(includeLeaseHeld: true);
    }

    public ProjectMutationLeaseAttempt TryAcquire()
    {
        using var scope = _sync.EnterScope();
        ThrowIfDisposed();

        // Only this first capture counts an active lease as a MutationLeaseHeld block; the
        // captures after it leave that block out.
        var initialSnapshot = CaptureCore(includeLeaseHeld: true);
        if (!initialSnapshot.CanMutate)
        {
            return new ProjectMutationLeaseAttempt(initialSnapshot, Lease: null);
        }

        var acquiredOutputLeases = new List<ProjectLiveOutputMutationLease>(_liveOutputSources.Length);
        try
        {
            foreach (var source in _liveOutputSources)
            {
                // A null from any source aborts the attempt. Output leases already taken are
                // disposed, and a fresh snapshot is returned with no lease.
                var outputLease = source.TryAcquireMutationLease();
                if (outputLease is null)
                {
                    ReleasePendingOutputLeases(acquiredOutputLeases);
                    return new ProjectMutationLeaseAttempt(CaptureCore(includeLeaseHeld: false), Lease: null);
                }

                acquiredOutputLeases.Add(outputLease);
            }

            var snapshot = CaptureCore(includeLeaseHeld: false);
            // The recapture after taking output leases catches changes made in between. For
            // example, an output whose TransitionVersion moves from 3 to 4 makes the tokens
            // differ, so the attempt fails. Changes to the projection provider are left out of the
            // token and never cause this failure.
            if (!snapshot.CanMutate || !CreateToken(initialSnapshot).Equals(CreateToken(snapshot)))
            {
                ReleasePendingOutputLeases(acquiredOutputLeases);
                return new ProjectMutationLeaseAttempt(snapshot, Lease: null);
            }

            // checked makes an overflow throw; the catch below then disposes the pending output
            // leases.
            _nextLeaseId = checked(_nextLeaseId + 1);
            var leaseId = _nextLeaseId;
            var observationToken = CreateToken(snapshot);
            var outputLeases = acquiredOutputLeases.ToArray();
            var lease = new ProjectMutationLease(this, leaseId, observationToken);
            _activeLeaseId = leaseId;
            _activeOutputLeases = outputLeases;
            // Clearing the list hands ownership of the output leases to the guard's fields.
            acquiredOutputLeases.Clear();
            return new ProjectMutationLeaseAttempt(snapshot, lease);
        }
        catch (Exception exception)
        {
            try
            {
                ReleasePendingOutputLeases(acquiredOutputLeases);
            }
            catch (Exception cleanupException)
            {
                throw new AggregateException(
                    "Mutation lease acquisition and cleanup both failed.",
                    exception,
                    cleanupException);
            }

            throw;
        }
    }

    public void Dispose()
    {
        ProjectLiveOutputMutationLease[] outputLeases;
        using (_sync.EnterScope())
        {
            // After this, Capture, TryAcquire, Recheck and TryCommit throw
            // ObjectDisposedException. Release does not check the flag, so disposing a lease
            // afterwards does nothing.
            _isDisposed = true;
            _activeLeaseId = null;
            outputLeases = _activeOutputLeases;
            _activeOutputLeases = [];
        }

        // A second Dispose finds the array empty and disposes nothing.
        DisposeOutputLeases(outputLeases);
    }

    internal ProjectMutationLeaseRecheck Recheck(long leaseId, ProjectMutationObservationToken expected)
    {
        using var scope = _sync.EnterScope();
        ThrowIfDisposed();
        var snapshot = CaptureCore(includeLeaseHeld: false);
        var validLease = _activeLeaseId == leaseId;
        var tokenMatches = expected.Equals(CreateToken(snapshot));
        // Valid only when this lease is still the active one, the fresh token equals the stored
        // one, and the snapshot can mutate.
        return new ProjectMutationLeaseRecheck(validLease && tokenMatches && snapshot.CanMutate, snapshot);
    }

    internal ProjectMutationLeaseCommit TryCommit(long leaseId, ProjectMutationObservationToken expected, Action apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        using var scope = _sync.EnterScope();
        ThrowIfDisposed();
        var committer = _documentCommitter
            ?? throw new InvalidOperationException("This mutation guard has no document commit boundary.");

        var snapshot = CaptureCore(includeLeaseHeld: false);
        var validLease = _activeLeaseId == leaseId;
        var tokenMatches = expected.Equals(CreateToken(snapshot));
        if (!validLease || !tokenMatches || !snapshot.CanMutate)
        {
            return new ProjectMutationLeaseCommit(Applied: false, snapshot);
        }

        // The commit runs while _sync is held. The committer receives the document state seen at
        // grant time, and the snapshot returned reflects state after the attempt.
        var applied = committer.TryCommit(expected.Document, apply);
        return new ProjectMutationLeaseCommit(applied, CaptureCore(includeLeaseHeld: false));
    }

    internal void Release(long leaseId)
    {
        var outputLeases = Array.Empty<ProjectLiveOutputMutationLease>();
        using (_sync.EnterScope())
        {
            // A stale or already released id leaves the current lease untouched.
            if (_activeLeaseId == leaseId)
            {
                _activeLeaseId = null;
                outputLeases = _activeOutputLeases;
                _activeOutputLeases = [];
            }
        }

        // The output leases are disposed after _sync is released, so their disposal code runs
        // without the guard's lock held.
        DisposeOutputLeases(outputLeases);
    }

    /// <summary>
    /// Every lease is disposed even when earlier ones throw. All failures are then reported
    /// together in one AggregateException.
    /// </summary>
    private static void DisposeOutputLeases(IEnumerable<ProjectLiveOutputMutationLease> leases)
    {
        List<Exception>? exceptions = null;
        foreach (var outputLease in leases)
        {
            try
            {
                outputLease.Dispose();
            }
            catch (Exception exception)
            {
                (exceptions ??= []).Add(exception);
            }
        }

        if (exceptions is not null)
        {
            throw new AggregateException("Failed to release mutation leases.", exceptions);
        }
    }

    private static void ReleasePendingOutputLeases(List<ProjectLiveOutputMutationLease> leases)
    {
        // The list is copied and cleared before disposal. If disposal throws inside TryAcquire,
        // the catch block's second call finds an empty list and does not dispose the leases twice.
        var outputLeases = leases.ToArray();
        leases.Clear();
        DisposeOutputLeases(outputLeases);
    }

    private ProjectMutationSnapshot CaptureCore(bool includeLeaseHeld)
    {
        var document = _document.CaptureProjectMutationState();
        var liveOutputs = _liveOutputSources
            .SelectMany(source => source.Capture())
            .OrderBy(output => output.ProviderId, StringComparer.Ordinal)
            .ToArray();

        var duplicate = liveOutputs
            .GroupBy(output => output.ProviderId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1)
            ?.Key;
        // Two outputs with the same provider id, from one source or from several, make every
        // capturing call throw.
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Duplicate live-output provider id: {duplicate}");
        }

        // Blocks are listed in this order: document flags, then blocking outputs in provider-id
        // order, then a held lease.
        var blocks = new List<ProjectMutationBlock>();
        if (document.IsDirty)
        {
            blocks.Add(new ProjectMutationBlock(ProjectMutationBlockKind.Dirty));
        }

        if (document.IsSaving)
        {
            blocks.Add(new ProjectMutationBlock(ProjectMutationBlockKind.Saving));
        }

        if (document.IsLoading)
        {
            blocks.Add(new ProjectMutationBlock(ProjectMutationBlockKind.Loading));
        }

        if (document.IsClosing)
        {
            blocks.Add(new ProjectMutationBlock(ProjectMutationBlockKind.Closing));
        }

        foreach (var output in liveOutputs)
        {
            if (output.BlocksMutation)
            {
                blocks.Add(new ProjectMutationBlock(
                    ProjectMutationBlockKind.LiveOutput,
                    output.ProviderId,
                    output.DisplayName));
            }
        }

        if (includeLeaseHeld && _activeLeaseId is not null)
        {
            blocks.Add(new ProjectMutationBlock(ProjectMutationBlockKind.MutationLeaseHeld));
        }

        return new ProjectMutationSnapshot(document, liveOutputs, blocks);
    }

    /// <summary>
    /// The token keeps the document snapshot plus each output's provider id, state and transition
    /// version. It skips the provider named projection, so changes to that output, or to any
    /// display name or blocking flag alone, leave the token unchanged.
    /// </summary>
    private static ProjectMutationObservationToken CreateToken(ProjectMutationSnapshot snapshot)
    {
        var liveOutputs = snapshot.LiveOutputs
            .Where(static output => !string.Equals(output.ProviderId, "projection", StringComparison.Ordinal))
            .Select(static output => new ProjectLiveOutputObservation(
                output.ProviderId,
                output.State,
                output.TransitionVersion))
            .ToArray();

        return new ProjectMutationObservationToken(
            snapshot.Document,
            liveOutputs);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}

internal sealed record ProjectLiveOutputObservation(
    string ProviderId,
    ProjectLiveOutputState State,
    long TransitionVersion);

/// <summary>
/// Compares the document snapshot with Equals and the outputs element by element in order.
/// GetHashCode combines the same values in the same order.
/// </summary>
internal sealed class ProjectMutationObservationToken : IEquatable<ProjectMutationObservationToken>
{
    private readonly ProjectLiveOutputObservation[] _liveOutputs;

    public ProjectMutationObservationToken(
        ProjectDocumentMutationSnapshot document,
        ProjectLiveOutputObservation[] liveOutputs)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _liveOutputs = liveOutputs ?? throw new ArgumentNullException(nameof(liveOutputs));
    }

    public ProjectDocumentMutationSnapshot Document { get; }

    public bool Equals(ProjectMutationObservationToken? other)
    {
        return other is not null
            && Equals(Document, other.Document)
            && _liveOutputs.AsSpan().SequenceEqual(other._liveOutputs);
    }

    public override bool Equals(object? obj)
    {
        return obj is ProjectMutationObservationToken other && Equals(other);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Document);
        foreach (var output in _liveOutputs)
        {
            hash.Add(output);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// Handle to one granted lease, through which the caller rechecks or commits against the state seen
/// at grant time.
/// </summary>
public sealed class ProjectMutationLease : IDisposable
{
    private readonly ProjectMutationGuard _owner;
    private readonly long _leaseId;
    private readonly ProjectMutationObservationToken _expected;
    /// <summary>
    /// Stored as an int so Dispose can use Interlocked.Exchange; 1 means disposed.
    /// </summary>
    private int _isDisposed;

    internal ProjectMutationLease(
        ProjectMutationGuard owner,
        long leaseId,
        ProjectMutationObservationToken expected)
    {
        _owner = owner;
        _leaseId = leaseId;
        _expected = expected;
    }

    public ProjectMutationLeaseRecheck Recheck()
    {
        // If Dispose runs after this check, the guard's lease-id comparison reports the lease as
        // no longer valid.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
        return _owner.Recheck(_leaseId, _expected);
    }

    public ProjectMutationLeaseCommit TryCommit(Action apply)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
        return _owner.TryCommit(_leaseId, _expected, apply);
    }

    public void Dispose()
    {
        // Only the first Dispose releases the lease in the guard; later calls do nothing.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _owner.Release(_leaseId);
        }
    }
}
