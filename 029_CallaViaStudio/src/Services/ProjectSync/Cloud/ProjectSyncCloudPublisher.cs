/*
 * Moves one native save record through cloud publication, with the save journal recording each
 * step so that a repeated PublishAsync call picks up where the last one stopped. PublishAsync
 * loads the record and checks the link binding. It then either short-circuits when the graph root
 * already matches the link baseline, or runs PrepareAsync, UploadAllAsync and CommitAsync before
 * AcknowledgeAsync. Each step writes the updated publication back through the journal before the
 * next cloud call. CommitAsync falls back to ResumeAsync and a second upload when the lease or
 * retention has lapsed, and RootRef and Closure describe the graph objects sent in every step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Durable graph publish: prepare a candidate with retention, upload the missing graph
/// closure by content address, commit against the expected head, then ACK. Native save
/// has already committed; crashes resume by operation id.
/// </summary>
internal sealed class ProjectSyncCloudPublisher
{
    private readonly ProjectSyncCloudGateway _cloud;
    private readonly ProjectSyncNativeSaveJournal _saves;
    private readonly ProjectSyncCloudLinkStore _links;
    private readonly ProjectSyncCloudUploader _uploader;
    /// <summary>
    /// Optional hook that receives the acknowledged record, called only after the journal has been
    /// marked acknowledged, so a listener never sees an ACK that is not yet recorded.
    /// </summary>
    private readonly Action<ProjectSyncNativeSaveRecord>? _afterDurableAck;

    internal ProjectSyncCloudPublisher(
        ProjectSyncCloudGateway cloud,
        ProjectSyncNativeSaveJournal saves,
        ProjectSyncCloudLinkStore links,
        Action<ProjectSyncNativeSaveRecord>? afterDurableAck = null)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        // The uploader is built on the same gateway, so uploads go through the same command
        // channel as prepare, commit and ack.
        _uploader = new(cloud);
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _afterDurableAck = afterDurableAck;
    }

    internal async Task<ProjectSyncCloudPublishOutcome> PublishAsync(
        Guid saveOperationId, CancellationToken cancellationToken)
    {
        var record = _saves.Load(saveOperationId);
        // A record with no graph cannot be published even when flagged publishable, and both cases
        // return the loaded record unchanged.
        if (!record.IsPublishable || record.Graph is not { } graph)
            return new(ProjectSyncCloudPublishKind.NotPublishable, record, null, null);
        if (record.State == ProjectSyncNativeSaveState.Blocked)
            return new(ProjectSyncCloudPublishKind.Blocked, record, record.BlockedCode, null);
        // The scope stays open for the rest of the method, covering every cloud call made here and
        // in the helpers it awaits.
        using var actorScope = ProjectSyncCloudActorScope.Enter(record.Link.Actor);
        var link = _links.Find(record.Link.Actor, record.CanonicalPath);
        // A removed or rebound link would point the publish at another binding, so the record is
        // marked blocked instead, and later calls stop at the Blocked check above.
        if (link is null || !link.SameBinding(record.Link))
        {
            record = _saves.MarkBlocked(saveOperationId, "binding_changed");
            ProjectSyncDiagnostics.Warn(
                nameof(ProjectSyncCloudPublisher),
                "publish_blocked",
                null,
                record,
                null,
                null,
                null,
                "binding",
                null,
                "binding_changed");
            return new(ProjectSyncCloudPublishKind.Blocked, record, "binding_changed", null);
        }

        // A stored publication is reused as is, keeping its operation ids and upload progress;
        // only a fresh one takes its base revision and expected head token from the current link
        // baseline.
        var publication = record.Publication ?? ProjectSyncCloudPublication.Start(
            link.Baseline.RevisionId, link.Baseline.HeadToken);
        if (record.Publication is null)
        {
            // A matching root hash means the baseline already holds this content, so no candidate
            // is prepared and the save is acknowledged against the baseline revision and
            // generation.
            if (graph.RootSha256 == link.Baseline.RootSha256)
            {
                // Only the stored native fingerprint changes here; the baseline handed to
                // WithBaseline is the link's own.
                if (record.NativeFingerprint is not null)
                    await _links.TryReplaceAsync(link, link.WithBaseline(link.Baseline,
                        null, record.NativeFingerprint), cancellationToken)
                        .ConfigureAwait(false);
                record = _saves.MarkAcknowledged(
                    saveOperationId,
                    new(link.Baseline.RevisionId, link.Baseline.HeadGeneration,
                        link.Baseline.RootSha256));
                ProjectSyncDiagnostics.Log(
                    nameof(ProjectSyncCloudPublisher),
                    "publish_no_change",
                    link,
                    record,
                    null,
                    link.Baseline.RevisionId,
                    link.Baseline.HeadGeneration,
                    "start",
                    null,
                    "acknowledged");
                return new(
                    ProjectSyncCloudPublishKind.NoContentChange,
                    record,
                    null,
                    null);
            }
            // Saving the new publication before any cloud call means a retry after a failure
            // reuses the same operation ids instead of starting a second candidate.
            record = _saves.SavePublication(
                saveOperationId, publication, ProjectSyncNativeSaveState.Publishing);
            ProjectSyncDiagnostics.Log(
                nameof(ProjectSyncCloudPublisher),
                "publish_started",
                link,
                record,
                publication.CommitOperationId,
                publication.BaseRevisionId,
                null,
                "start");
        }
        else
        {
            // The stage label depends on whether a commit outcome was recorded: with one, only
            // conflict handling or the ACK remains.
            ProjectSyncDiagnostics.Log(
                nameof(ProjectSyncCloudPublisher),
                "publish_resumed",
                link,
                record,
                publication.CommitOperationId,
                publication.BaseRevisionId,
                null,
                publication.Outcome is null ? "commit_pending" : "ack_pending",
                null,
                publication.Outcome);
        }
        try
        {
            // With no outcome yet, prepare runs again even on resume. The retention id it returns
            // is saved before upload because CommitAsync reads it with a non-null assertion.
            if (publication.Outcome is null)
            {
                var prepared = await PrepareAsync(record, link, publication, cancellationToken)
                    .ConfigureAwait(false);
                publication = publication.With(retentionId: prepared.RetentionId);
                record = _saves.SavePublication(
                    saveOperationId, publication, ProjectSyncNativeSaveState.Publishing);
                (record, publication) = await UploadAllAsync(
                    record, link, publication, prepared, cancellationToken).ConfigureAwait(false);
                (record, publication) = await CommitAsync(
                    record, link, publication, cancellationToken).ConfigureAwait(false);
            }

            // CommitAsync records any outcome other than published as conflict_retained, so this
            // branch and the ACK below cover every recorded outcome.
            if (publication.Outcome == "conflict_retained")
            {
                record = _saves.SavePublication(
                    saveOperationId, publication, ProjectSyncNativeSaveState.ConflictRetained);
                return new(ProjectSyncCloudPublishKind.ConflictRetained,
                    record, null,
                    await _cloud.GetStatusAsync(link.ProjectId, link.ReplicaId, cancellationToken)
                        .ConfigureAwait(false));
            }
            // A resumed publication whose outcome is already published comes straight here without
            // preparing or uploading again.
            return await AcknowledgeAsync(record, link, publication, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ProjectSyncCloudProblemException exception) when (IsBlocking(exception.Problem))
        {
            record = _saves.MarkBlocked(saveOperationId, exception.Problem.Code);
            ProjectSyncDiagnostics.Warn(
                nameof(ProjectSyncCloudPublisher),
                "publish_blocked",
                link,
                record,
                publication.CommitOperationId,
                null,
                null,
                "cloud",
                null,
                $"{exception.Problem.Status}:{exception.Problem.Code}");
            return new(ProjectSyncCloudPublishKind.Blocked, record, exception.Problem.Code, null);
        }
    }

    /// <summary>
    /// Sends one prepare command naming the root object, its full closure and the expected head
    /// token. A reply for another candidate or operation id is rejected as a protocol error.
    /// </summary>
    private async Task<ProjectSyncCloudPrepared> PrepareAsync(
        ProjectSyncNativeSaveRecord record,
        ProjectSyncCloudLink link,
        ProjectSyncCloudPublication publication,
        CancellationToken cancellationToken)
    {
        var graph = record.Graph!;
        var root = RootRef(graph);
        var payload = ProjectSyncCloudWire.Prepare(
            publication.PrepareOperationId, link.AuthorityEpoch,
            link.ProjectId, link.ReplicaId, link.BindingEpoch,
            link.Home, publication.CandidateId, publication.ExpectedHeadToken,
            root, Closure(graph, root));
        var command = new ProjectSyncCloudCommand(
            publication.PrepareOperationId,
            "prepare", link.AuthorityEpoch,
            ProjectSyncCloudCommandRoute.Prepare,
            link.ProjectId,
            null,
            payload);
        var prepared = ProjectSyncCloudWire.ParsePrepared(
            await _cloud.ExecuteAsync(command, cancellationToken).ConfigureAwait(false));
        if (prepared.CandidateId != publication.CandidateId ||
            prepared.OperationId != publication.PrepareOperationId)
            throw new ProjectSyncCloudProtocolException(
                "Cloud prepared another candidate.");
        return prepared;
    }

    /// <summary>
    /// Uploads the objects listed by the prepare reply's sessions and writes each persisted upload
    /// state to the journal as it arrives. The captured locals let successive callbacks build on
    /// the latest record and publication.
    /// </summary>
    private async Task<(ProjectSyncNativeSaveRecord Record,
        ProjectSyncCloudPublication Publication)> UploadAllAsync(
        ProjectSyncNativeSaveRecord record,
        ProjectSyncCloudLink link,
        ProjectSyncCloudPublication publication,
        ProjectSyncCloudPrepared prepared,
        CancellationToken cancellationToken)
    {
        var graph = record.Graph!;
        var currentRecord = record;
        var currentPublication = publication;
        var state = await _uploader.UploadAsync(
            link.AuthorityEpoch,
            publication.ToUploadState(),
            prepared.UploadSessions,
            ProjectSyncCloudUploader.Index(Closure(graph, RootRef(graph))),
            graph.ObjectDirectory,
            persisted =>
            {
                currentPublication = currentPublication.WithUpload(persisted);
                currentRecord = _saves.SavePublication(
                    currentRecord.OperationId,
                    currentPublication,
                    ProjectSyncNativeSaveState.Publishing);
                return Task.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);
        // The final state is folded into the returned publication but not saved here; the
        // SavePublication in CommitAsync records it.
        currentPublication = currentPublication.WithUpload(state);
        return (currentRecord, currentPublication);
    }

    /// <summary>
    /// Asks the uploader to restart from the stored upload state, journaling progress the same way
    /// as UploadAllAsync, and returns the prepared result needed for the re-upload in CommitAsync.
    /// </summary>
    private async Task<(ProjectSyncNativeSaveRecord Record,
        ProjectSyncCloudPublication Publication,
        ProjectSyncCloudPrepared Prepared)> ResumeAsync(
        ProjectSyncNativeSaveRecord record,
        ProjectSyncCloudLink link,
        ProjectSyncCloudPublication publication,
        CancellationToken cancellationToken)
    {
        var currentRecord = record;
        var currentPublication = publication;
        var result = await _uploader.ResumeAsync(
            link.AuthorityEpoch,
            publication.ToUploadState(),
            persisted =>
            {
                currentPublication = currentPublication.WithUpload(persisted);
                currentRecord = _saves.SavePublication(
                    currentRecord.OperationId,
                    currentPublication,
                    ProjectSyncNativeSaveState.Publishing);
                return Task.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);
        return (currentRecord, currentPublication.WithUpload(result.State), result.Prepared);
    }

    private async Task<(ProjectSyncNativeSaveRecord Record,
        ProjectSyncCloudPublication Publication)> CommitAsync(
        ProjectSyncNativeSaveRecord record,
        ProjectSyncCloudLink link,
        ProjectSyncCloudPublication publication,
        CancellationToken cancellationToken)
    {
        // RetentionId must already be set by PrepareAsync, or the .Value access throws.
        var payload = ProjectSyncCloudWire.Commit(
            publication.CommitOperationId,
            link.AuthorityEpoch,
            link.ProjectId,
            link.ReplicaId,
            link.BindingEpoch,
            publication.CandidateId,
            publication.ExpectedHeadToken,
            RootRef(record.Graph!),
            publication.RetentionId!.Value);
        var command = new ProjectSyncCloudCommand(
            publication.CommitOperationId,
            "commit_or_create_conflict",
            link.AuthorityEpoch,
            ProjectSyncCloudCommandRoute.Commit,
            link.ProjectId,
            null,
            payload);
        JsonElement element;
        try
        {
            element = await _cloud.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }
        catch (ProjectSyncCloudProblemException exception)
            when (exception.Problem.Code is "lease_expired" or "needs_retention")
        {
            var resumed = await ResumeAsync(record, link, publication, cancellationToken)
                .ConfigureAwait(false);
            (record, publication) = await UploadAllAsync(
                resumed.Record, link, resumed.Publication, resumed.Prepared, cancellationToken)
                .ConfigureAwait(false);
            element = await _cloud.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }
        var commit = ProjectSyncCloudWire.ParseCommit(element);
        // A published result must report the candidate as the current head, or else the generation
        // and head token recorded next would describe another revision.
        if (commit.Outcome == "published" &&
            commit.Status.Head.RevisionId != commit.CandidateRevisionId)
            throw new ProjectSyncCloudProtocolException(
                "Published candidate is not the Cloud head.");
        // Only a published commit records the generation and head token that AcknowledgeAsync
        // requires; a conflict records just the candidate revision.
        publication = commit.Outcome == "published"
            ? publication.With(
                candidateRevisionId: commit.CandidateRevisionId,
                publishedGeneration: commit.Status.Head.Generation,
                publishedHeadToken: commit.Status.Head.HeadToken,
                outcome: "published")
            : publication.With(
                candidateRevisionId: commit.CandidateRevisionId,
                outcome: "conflict_retained");
        record = _saves.SavePublication(
            record.OperationId,
            publication,
            commit.Outcome == "published"
                ? ProjectSyncNativeSaveState.Acknowledging
                : ProjectSyncNativeSaveState.ConflictRetained);
            ProjectSyncDiagnostics.Log(
                nameof(ProjectSyncCloudPublisher),
                "commit_result",
                link,
                record,
                publication.CommitOperationId,
                commit.CandidateRevisionId,
                publication.PublishedGeneration,
                "commit",
                null,
                $"{commit.Outcome} uploadedObjects={publication.UploadedObjects} uploadedBytes={publication.UploadedBytes}");
        return (record, publication);
    }

    /// <summary>
    /// Sends the ACK for the published revision, moves the local link baseline forward, marks the
    /// save acknowledged, runs the hook and releases the cached command ids. A missing revision or
    /// generation throws InvalidDataException before any cloud call.
    /// </summary>
    internal async Task<ProjectSyncCloudPublishOutcome> AcknowledgeAsync(
        ProjectSyncNativeSaveRecord record,
        ProjectSyncCloudLink link,
        ProjectSyncCloudPublication publication,
        CancellationToken cancellationToken)
    {
        using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
        var revision = publication.CandidateRevisionId ??
            throw new InvalidDataException("ACK requires the published revision.");
        var generation = publication.PublishedGeneration ??
            throw new InvalidDataException("ACK requires the published head generation.");
        var ack = ProjectSyncCloudWire.Ack(
            publication.AckOperationId, link.AuthorityEpoch, link.ProjectId,
            link.ReplicaId, link.BindingEpoch, revision, generation);
        var ackElement = await _cloud.ExecuteAsync(
            new ProjectSyncCloudCommand(
                publication.AckOperationId, "ack_applied", link.AuthorityEpoch,
                ProjectSyncCloudCommandRoute.Ack, link.ProjectId, link.ReplicaId, ack),
            cancellationToken).ConfigureAwait(false);
        var status = ProjectSyncCloudWire.ParseStatus(ackElement);
        var graph = record.Graph!;
        var rootRef = RootRef(graph);
        var baseline = new ProjectSyncCloudBaseline(
            revision, generation, publication.PublishedHeadToken!, graph.RootSha256,
            rootRef.Length);
        // The link is looked up again, by local path, because it may have changed since publishing
        // began; a link whose binding changed is left untouched.
        var current = _links.Find(link.Actor, link.LocalPath);
        if (current is not null && current.SameBinding(link))
        {
            var acknowledgedFingerprint = record.NativeFingerprint;
            // Because && binds tighter than ||, the link moves forward when its generation is
            // older. It also moves when it already sits on this generation and revision but lacks
            // the acknowledged fingerprint or holds a different hash or length. Example: current
            // generation 4 and acknowledged 5 replaces; generation 5 with the same revision and
            // fingerprint skips; current generation 6 skips.
            if (current.Baseline.HeadGeneration < generation ||
                current.Baseline.HeadGeneration == generation &&
                current.Baseline.RevisionId == revision &&
                acknowledgedFingerprint is not null &&
                (current.NativeFingerprint is null ||
                 current.NativeFingerprint.Sha256 != acknowledgedFingerprint.Sha256 ||
                 current.NativeFingerprint.Length != acknowledgedFingerprint.Length))
            {
                await _links.TryReplaceAsync(current,
                        current.WithBaseline(baseline, null, acknowledgedFingerprint),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // The journal is marked acknowledged whether or not the link was replaced above.
        record = _saves.MarkAcknowledged(
            record.OperationId,
            new ProjectSyncCloudAckProof(revision, generation, graph.RootSha256));
        _afterDurableAck?.Invoke(record);

        ProjectSyncDiagnostics.Log(
            nameof(ProjectSyncCloudPublisher),
            "ack_result",
            link,
            record,
            publication.AckOperationId,
            revision,
            generation,
            "ack",
            null,
            "acknowledged");
        // The prepare, commit and ack ids, every id in CompleteOperations and any resume id are
        // forgotten only after the ACK is recorded in the journal.
        _cloud.Commands.Forget(
            new[]
            {
                publication.PrepareOperationId,
                publication.CommitOperationId,
                publication.AckOperationId
            }.Concat(publication.CompleteOperations.Values)
                .Concat(publication.ResumeOperationId is { } resumeId
                    ? new[] { resumeId }
                    : Array.Empty<Guid>()));
        return new(
            ProjectSyncCloudPublishKind.Published, record, null, status);
    }

    /// <summary>
    /// Measures the root object file, named by its hash, inside the object directory;
    /// FileInfo.Length throws FileNotFoundException if that file does not exist.
    /// </summary>
    internal static ProjectSyncCloudObjectRef RootRef(ProjectSyncGraphArtifact graph)
    {
        var path = Path.Combine(graph.ObjectDirectory, graph.RootSha256);
        var length = new FileInfo(path).Length;
        return new(graph.RootSha256, length,
            "application/vnd.callavia.graph+json");
    }

    internal static IReadOnlyList<ProjectSyncCloudObjectRef> Closure(
        ProjectSyncGraphArtifact graph, ProjectSyncCloudObjectRef root)
    {
        // The root always comes first, and entries follow in graph order with duplicate hashes
        // dropped by ordinal comparison, keeping the first occurrence. Example: root R with
        // entries A, B, A, R gives R, A, B.
        var values = new List<ProjectSyncCloudObjectRef> { root };
        var seen = new HashSet<string>(StringComparer.Ordinal) { root.Sha256 };
        foreach (var entry in graph.Entries)
        {
            if (!seen.Add(entry.Object.Sha256)) continue;
            values.Add(new(entry.Object.Sha256, entry.Object.Length, entry.Object.MediaType));
        }
        return values;
    }

    /// <summary>
    /// quota_full always blocks. Any other problem blocks only if it is not retryable, its status
    /// is neither 401 nor 500 or above, and its code is not operation_in_progress. Example: a
    /// non-retryable 409 blocks, while a non-retryable 503 or 401 propagates.
    /// </summary>
    private static bool IsBlocking(ProjectSyncCloudProblem problem) =>
        problem.Code == "quota_full" ||
        !problem.Retryable &&
        problem.Status is not (>= 500 or 401) &&
        problem.Code != "operation_in_progress";
}
