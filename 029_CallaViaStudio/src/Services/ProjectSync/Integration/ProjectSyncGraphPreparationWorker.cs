/*
 * Moves native saves in the journal from installed toward a Cloud-ready graph. Queue starts a
 * background pass, and PreparePendingAsync runs it under write admission and a single-flight
 * semaphore. A pass outboxes installed saves, supersedes format-rejected saves that a later save
 * replaces, and releases artifacts of records past preparation. SelectNext then picks at most one
 * outboxed save for each binding group, and that save's graph is built and marked ready with a
 * delta against the newest completed push. Per-operation failure reasons live in _failures for
 * FailureFor, and the two events fire only after the semaphore is released.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal sealed class ProjectSyncGraphPreparationWorker : IDisposable
{
    /// <summary>
    /// SelectNext clears only this reason once a scope resolves, so isolation marks are lifted
    /// while storage or build failure reasons stay.
    /// </summary>
    private const string LocalStateInvalid = "local_state_invalid";
    /// <summary>
    /// One permit, so overlapping Queue calls wait for the running pass instead of preparing the
    /// same records in parallel.
    /// </summary>
    private readonly SemaphoreSlim _singleFlight = new(1, 1);
    /// <summary>
    /// Keyed by operation id. An entry is removed when its record is outboxed, its graph builds, or
    /// its format is rejected.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _failures = new();
    private readonly ProjectSyncNativeSaveJournal _saves;
    private readonly ProjectSyncGraphArtifactBuilder _builder;
    private readonly ICommittedProjectArtifactFactory _artifacts;
    private readonly IPresentationWriteAdmission _admission;
    /// <summary>
    /// 0 while live and 1 after Dispose. It is written with Interlocked and read with Volatile, and
    /// it only stops new passes; a running pass still finishes.
    /// </summary>
    private int _disposed;

    internal ProjectSyncGraphPreparationWorker(
        ProjectSyncNativeSaveJournal saves,
        ProjectSyncGraphArtifactBuilder builder,
        ICommittedProjectArtifactFactory artifacts,
        IPresentationWriteAdmission admission)
    {
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
    }

    internal event EventHandler? GraphPrepared;

    internal event EventHandler? GraphFailed;

    /// <summary>
    /// Returns null when no reason is recorded for the operation, including after a later pass has
    /// cleared it.
    /// </summary>
    internal string? FailureFor(Guid operationId)
    {
        return _failures.TryGetValue(operationId, out var reason) ? reason : null;
    }

    internal void Queue()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Fire-and-forget with no caller token, so only application stopping through admission
        // cancels it. Cancellation is swallowed, and any other exception is logged by type name
        // only.
        _ = Task.Run(async () =>
        {
            try
            {
                await PreparePendingAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn("ProjectSyncGraphPreparationWorker", $"Graph preparation failed: {ex.GetType().Name}");
            }
        });
    }

    internal async Task PreparePendingAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // A null activity means writes are not admitted. The pass is then skipped with no events,
        // and the out token is the one that cancels on application stop.
        var activity = _admission.TryEnter(out var applicationStopping);
        if (activity is null)
        {
            return;
        }

        // Disposed at method exit, after the events have fired, so the admitted activity covers
        // the whole pass.
        using var activityScope = activity;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, applicationStopping);
        // If cancellation happens while waiting, the throw occurs before the try, so an unacquired
        // permit is never released.
        await _singleFlight.WaitAsync(linked.Token).ConfigureAwait(false);
        var prepared = false;
        var failed = false;
        try
        {
            // The journal is re-read after each step because QueueInstalled and
            // SweepFormatRejected change states. For example, an Installed record becomes Outboxed
            // here, and SelectNext must see that.
            failed |= QueueInstalled(_saves.Snapshot());
            var records = _saves.Snapshot();
            // A superseded rejected save counts as progress, so GraphPrepared can fire even when
            // no graph is built in this pass.
            prepared |= SweepFormatRejected(records);
            records = _saves.Snapshot();
            linked.Token.ThrowIfCancellationRequested();
            // Releases the immutable artifacts of records already past graph preparation. The
            // existence check skips records whose immutable file is already gone.
            foreach (var stale in records.Where(static record =>
                         record.State is ProjectSyncNativeSaveState.Superseded
                         or ProjectSyncNativeSaveState.Acknowledging
                         or ProjectSyncNativeSaveState.Acknowledged
                         or ProjectSyncNativeSaveState.Published))
            {
                linked.Token.ThrowIfCancellationRequested();
                if (File.Exists(stale.Artifact.ImmutablePath))
                {
                    _artifacts.Release(stale.Artifact);
                }
            }
            var candidates = SelectNext(records, ref failed);
            foreach (var candidate in candidates)
            {
                linked.Token.ThrowIfCancellationRequested();
                ProjectSyncGraphArtifact artifact;
                try
                {
                    // Built against the baseline root hash in the candidate's link, so the graph
                    // is tied to the committed baseline the save started from.
                    artifact = await _builder
                        .BuildAsync(
                            candidate.Artifact,
                            candidate.OpaqueMediaTypes,
                            linked.Token,
                            candidate.Link.Baseline.RootSha256)
                        .ConfigureAwait(false);
                }
                catch (ProjectSyncGraphCanonicalizationException ex)
                {
                    // Only the deterministic canonicalization contract can reject this installed
                    // version. Filesystem, reflection and service defects must not consume the
                    // irreplaceable immutable artifact as if its format were unsupported.
                    _saves.MarkFormatRejected(candidate.OperationId, ex.Code);
                    // The rejection is now carried by the journal state, so the transient reason
                    // entry is dropped.
                    _failures.TryRemove(candidate.OperationId, out _);
                    ProjectSyncDiagnostics.Warn(
                        nameof(ProjectSyncGraphPreparationWorker),
                        "format_rejected",
                        record: candidate,
                        stage: "graph",
                        reason: ex.Code);
                    failed = true;
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    DiagnosticsLogger.Warn("ProjectSyncGraphPreparationWorker", $"Saved version cannot be prepared for Cloud: {ex.GetType().Name}");
                    // The journal state is left unchanged, so the record stays Outboxed and the
                    // next pass retries it; only the reason is recorded.
                    _failures[candidate.OperationId] = "save_not_publishable";
                    failed = true;
                    continue;
                }
                _failures.TryRemove(candidate.OperationId, out _);
                linked.Token.ThrowIfCancellationRequested();
                // Picks the Completed record of the same binding with a graph and the highest
                // acknowledged head generation as the delta base. When none exists, the planner
                // receives null. This uses the snapshot taken before the loop.
                var basePush = records
                    .Where(record => record.State == ProjectSyncNativeSaveState.Completed
                        && record.Link.SameBinding(candidate.Link)
                        && record.Graph is not null)
                    .OrderByDescending(static record => record.Ack.HeadGeneration)
                    .FirstOrDefault();
                _saves.MarkGraphReady(
                    candidate.OperationId,
                    artifact,
                    ProjectSyncGraphDeltaPlanner.Create(artifact, basePush?.Graph));
                prepared = true;
            }
        }
        finally
        {
            // Released before the events are raised, so a handler that starts another pass does
            // not wait on this one.
            _singleFlight.Release();
        }

        // Both events can fire in the same pass when some candidates were prepared and others
        // failed.
        if (prepared)
        {
            GraphPrepared?.Invoke(this, EventArgs.Empty);
        }
        if (failed)
        {
            GraphFailed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// LocalPublished records are confirmed installed only while the canonical file still matches
    /// their staging identity; otherwise they are left for a later pass. Installed records go
    /// straight to Outboxed. IO, access and invalid-data errors isolate just that record under a
    /// reason, and the method returns true if any record failed.
    /// </summary>
    private bool QueueInstalled(IReadOnlyList<ProjectSyncNativeSaveRecord> records)
    {
        var isolated = false;
        foreach (var record in records.Where(static record => record.State is
                     ProjectSyncNativeSaveState.LocalPublished or ProjectSyncNativeSaveState.Installed))
        {
            try
            {
                if (record.State == ProjectSyncNativeSaveState.LocalPublished)
                {
                    if (!ProjectSyncNativeFileIdentity.Matches(record.CanonicalPath, record.StagingIdentity))
                    {
                        continue;
                    }
                    _saves.ConfirmInstalled(record.OperationId);
                }
                _saves.MarkOutboxed(record.OperationId);
                _failures.TryRemove(record.OperationId, out _);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _failures[record.OperationId] = ex is InvalidDataException ? LocalStateInvalid : "local_storage_error";
                isolated = true;
                ProjectSyncDiagnostics.Warn(
                    nameof(ProjectSyncGraphPreparationWorker),
                    "save_queue_failed",
                    record: record,
                    stage: "outbox",
                    reason: _failures[record.OperationId],
                    exception: ex);
            }
        }
        return isolated;
    }

    /// <summary>
    /// Groups Outboxed and in-flight records by actor, project, replica and binding epoch. For
    /// example, a group with one Preparing and two Outboxed saves whose files both match but cannot
    /// be coalesced is isolated. If only one file matches, the other save is superseded, but
    /// nothing is selected while the Preparing save is in flight.
    /// </summary>
    private List<ProjectSyncNativeSaveRecord> SelectNext(
        IReadOnlyList<ProjectSyncNativeSaveRecord> records,
        ref bool failed)
    {
        var selected = new List<ProjectSyncNativeSaveRecord>();
        foreach (var bindingRecords in records
                     .Where(static record => record.State == ProjectSyncNativeSaveState.Outboxed
                         || IsInFlight(record.State))
                     .GroupBy(static record => (
                         record.Link.Actor.Issuer,
                         record.Link.Actor.Subject,
                         record.Link.ProjectId,
                         record.Link.ReplicaId,
                         record.Link.BindingEpoch)))
        {
            var pending = bindingRecords
                .Where(static record => record.State == ProjectSyncNativeSaveState.Outboxed)
                .ToArray();
            // Two in-flight saves in one group break the serial rule, so every pending save there
            // is isolated and nothing is superseded.
            if (bindingRecords.Count(static record => IsInFlight(record.State)) > 1)
            {
                failed |= Isolate(pending, bindingRecords.First(), "more_than_one_in_flight");
                continue;
            }
            if (pending.Length == 0)
            {
                continue;
            }
            // Keeps only pending saves whose canonical file is still the one captured at staging.
            var current = pending.Where(record => ProjectSyncNativeFileIdentity.Matches(record.CanonicalPath, record.StagingIdentity)).ToArray();
            if (current.Length == 0
                && records.Any(record => record.State is ProjectSyncNativeSaveState.LocalPublished or ProjectSyncNativeSaveState.Installed
                    && record.Link.SameBinding(pending[0].Link)
                    && ProjectSyncNativeFileIdentity.Matches(record.CanonicalPath, record.StagingIdentity)))
            {
                // Another process promoted one of the ambiguous saves. Preserve every immutably
                // captured save until that winner is queued or acknowledged, then supersede only
                // snapshots proven identical. Never release facts for an unverified native file.
                continue;
            }
            // Keeping another same-scope local file is weak. Without a committed supersession receipt or
            // an identical native fingerprint, the older save cannot be marked superseded — that would
            // let acknowledgement of a later save delete its only locator while the older local snapshot
            // still exists. Isolate the scope rather than inventing a causal relationship.
            if (current.Length == 0
                || (current.Length > 1 && !CanCoalesceIdenticalSaves(current)))
            {
                // Reached when no pending save matches the file on disk, or when several do but
                // CanCoalesceIdenticalSaves cannot prove they are equal.
                failed |= Isolate(pending, pending[0], "installed_version_unknown");
                continue;
            }
            // The scope now resolves, so any earlier isolation mark on its pending saves is
            // lifted. Storage and build reasons are kept.
            foreach (var stale in pending)
            {
                if (_failures.TryGetValue(stale.OperationId, out var reason)
                    && reason == LocalStateInvalid)
                {
                    _failures.TryRemove(stale.OperationId, out _);
                }
            }

            // A single matching save wins directly; several equal ones go to SelectEquivalentSave.
            var selectedRecord = current.Length == 1
                ? current[0]
                : SelectEquivalentSave(current);
            foreach (var stale in pending.Where(record => record.OperationId != selectedRecord.OperationId))
            {
                // Every other pending save of the group, matching or not, is superseded by the
                // winner and its artifact is released.
                _saves.MarkSuperseded(stale.OperationId, selectedRecord.OperationId);
                if (File.Exists(stale.Artifact.ImmutablePath))
                {
                    _artifacts.Release(stale.Artifact);
                }
            }
            // Supersession above still happens, but selection waits while another save of the
            // group is in flight, which keeps one save per binding in flight.
            if (!bindingRecords.Any(static record => IsInFlight(record.State)))
            {
                selected.Add(selectedRecord);
            }
        }
        // No bounded lane or global batch. Same-binding saves stay serial and can depend on the exact
        // previous Cloud generation; different bindings may proceed independently. The Cloud client can
        // opportunistically coalesce contiguous optimistic jobs without crossing a server-generation edge.
        return selected;
    }

    /// <summary>
    /// Returns true if any rejected save was superseded. The replacement must be another Outboxed
    /// or GraphReady save of the same binding, at the same canonical path, whose file still matches
    /// its staging identity. The first such record found is used.
    /// </summary>
    private bool SweepFormatRejected(IReadOnlyList<ProjectSyncNativeSaveRecord> records)
    {
        bool changed = false;
        foreach (var rejected in records.Where(static record => record.State == ProjectSyncNativeSaveState.FormatRejected))
        {
            // A rejected local snapshot depends on opaque state the current client cannot prove,
            // and can never advance the one-in-flight invariant. Once a later save reaches the
            // same content identity for the same committed baseline, this old locator is no
            // longer a committed fact and must release without ever entering acknowledgement.
            var replacement = records.FirstOrDefault(record =>
                record.OperationId != rejected.OperationId
                && record.State is ProjectSyncNativeSaveState.Outboxed
                    or ProjectSyncNativeSaveState.GraphReady
                && record.Link.SameBinding(rejected.Link)
                && string.Equals(
                    record.CanonicalPath,
                    rejected.CanonicalPath,
                    ProjectSyncPersistenceValidation.PathComparison())
                && ProjectSyncNativeFileIdentity.Matches(record.CanonicalPath, record.StagingIdentity));
            if (replacement is null)
            {
                continue;
            }

            _saves.MarkSuperseded(rejected.OperationId, replacement.OperationId);
            if (File.Exists(rejected.Artifact.ImmutablePath))
            {
                _artifacts.Release(rejected.Artifact);
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Every save is compared with the first on binding, home, replica key, baseline, pending
    /// acknowledgement, path, staging identity, fingerprint and opaque media types. A null
    /// fingerprint on any of them returns false. Even a full match only passes if the live file
    /// rehashes to the same fingerprint.
    /// </summary>
    private static bool CanCoalesceIdenticalSaves(IReadOnlyList<ProjectSyncNativeSaveRecord> current)
    {
        var first = current[0];
        if (first.NativeFingerprint is null)
        {
            return false;
        }
        foreach (var other in current.Skip(1))
        {
            if (!first.Link.SameBinding(other.Link)
                || first.Link.HomeKind != other.Link.HomeKind
                || first.Link.HomeOwnerId != other.Link.HomeOwnerId
                || first.Link.ClientReplicaKey != other.Link.ClientReplicaKey
                || first.Link.Baseline != other.Link.Baseline
                || first.Link.PendingAckOperationId != other.Link.PendingAckOperationId
                || !string.Equals(
                    first.CanonicalPath,
                    other.CanonicalPath,
                    ProjectSyncPersistenceValidation.PathComparison())
                || first.StagingIdentity != other.StagingIdentity
                || other.NativeFingerprint is null
                || first.NativeFingerprint.Sha256 != other.NativeFingerprint.Sha256
                || first.NativeFingerprint.Length != other.NativeFingerprint.Length
                || first.OpaqueMediaTypes.Count != other.OpaqueMediaTypes.Count
                || first.OpaqueMediaTypes.Any(pair =>
                    !other.OpaqueMediaTypes.TryGetValue(pair.Key, out var mediaType)
                    || mediaType != pair.Value))
            {
                return false;
            }
        }

        // Hashing already-read immutable bytes would prove nothing if a process rewrote the same
        // canonical path and restored the old content. Require the very inode we selected now.
        try
        {
            // FileShare.Read allows other readers but keeps writers out while the file is hashed.
            using var file = new FileStream(first.CanonicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The lowercase hex result is compared to the stored hash by ordinal string equality,
            // so the stored hash has to be lowercase hex to match.
            var currentSha256 = Convert.ToHexStringLower(SHA256.HashData(file));
            return file.Length == first.NativeFingerprint.Length
                && currentSha256 == first.NativeFingerprint.Sha256
                && ProjectSyncNativeFileIdentity.Matches(first.CanonicalPath, first.StagingIdentity);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file means identity cannot be proven, so the caller isolates the
            // scope.
            return false;
        }
    }

    /// <summary>
    /// When every save shares the first save's non-empty session, the highest Sequence wins, and
    /// ties go to the lowest OperationId. For example, sequences 3 and 5 in one session select 5. A
    /// missing SaveOrder on any record fails the All check, so the null-forgiving access only runs
    /// on records that have one.
    /// </summary>
    private static ProjectSyncNativeSaveRecord SelectEquivalentSave(
        IReadOnlyList<ProjectSyncNativeSaveRecord> current)
    {
        var session = current[0].SaveOrder?.SessionId ?? Guid.Empty;
        if (session != Guid.Empty && current.All(record =>
                record.SaveOrder?.SessionId == session))
        {
            return current
                .OrderByDescending(static record => record.SaveOrder!.Sequence)
                .ThenBy(static record => record.OperationId)
                .First();
        }

        // Equal content from different save sessions is not an ordering proof. Use a
        // deterministic operation id (never wall-clock time or BCL string comparison).
        return current.OrderBy(static record => record.OperationId).First();
    }

    /// <summary>
    /// Marks every pending save LocalStateInvalid and logs once for the scope's link. It returns
    /// true only if there was something pending, so an empty scope does not raise GraphFailed.
    /// </summary>
    private bool Isolate(
        IReadOnlyList<ProjectSyncNativeSaveRecord> pending,
        ProjectSyncNativeSaveRecord scope,
        string reason)
    {
        foreach (var record in pending)
        {
            _failures[record.OperationId] = LocalStateInvalid;
        }
        ProjectSyncDiagnostics.Warn(
            nameof(ProjectSyncGraphPreparationWorker),
            "binding_isolated",
            scope.Link,
            stage: "graph",
            reason: reason);
        return pending.Count > 0;
    }

    /// <summary>
    /// These states count toward the one-in-flight limit per group. Outboxed, GraphReady and
    /// Superseded are not counted.
    /// </summary>
    internal static bool IsInFlight(ProjectSyncNativeSaveState state) => state is
        ProjectSyncNativeSaveState.Preparing or
        ProjectSyncNativeSaveState.Acknowledging or
        ProjectSyncNativeSaveState.Acknowledged or
        ProjectSyncNativeSaveState.Published;

    /// <summary>
    /// Only sets the flag, so later Queue and PreparePendingAsync calls return at once.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _disposed, 1);
    }
}
