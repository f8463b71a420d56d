/*
 * Uploads the objects of a saved graph to the cloud one upload session at a time, and saves
 * progress through a persist callback supplied by the caller. UploadAsync checks each session
 * against a hash index built by Index and against the checkpointed candidate, then hands it to
 * UploadOneAsync. That method reserves a complete-operation id, skips sessions whose complete
 * command has already succeeded, sends any missing bytes and issues complete_upload. When the
 * cloud reports lease_expired or needs_retention, ResumeAsync re-admits the candidate and returns
 * fresh sessions, and the loop starts again. New operation ids are persisted before the commands
 * that use them, so a retry after a crash reuses the same ids.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>Cloud-host prepare checkpoint; it contains no local authority or store path.</summary>
internal sealed record ProjectSyncCloudUploadState(
    string PrepareKind,
    Guid PrepareOperationId,
    Guid CandidateId,
    Guid RetentionId,
    IReadOnlyDictionary<Guid, Guid> CompleteOperations,
    Guid? ResumeOperationId,
    long UploadedBytes,
    int UploadedObjects);

internal sealed partial class ProjectSyncCloudUploader
{
    /// <summary>
    /// Caps resume retries: with attempts 0, 1 and 2 caught, at most three resumes run, and the
    /// fourth matching problem propagates to the caller.
    /// </summary>
    private const int MaximumStalledMismatches = 3;
    private readonly ProjectSyncCloudGateway _cloud;

    internal ProjectSyncCloudUploader(ProjectSyncCloudGateway cloud)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
    }

    internal async Task<ProjectSyncCloudUploadState> UploadAsync(
        long authorityEpoch,
        ProjectSyncCloudUploadState state,
        IReadOnlyList<ProjectSyncCloudUploadSession> sessions,
        IReadOnlyDictionary<string, ProjectSyncCloudObjectRef> graphObjects,
        string objectDirectory,
        Func<ProjectSyncCloudUploadState, Task> persist,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(graphObjects);
        ArgumentNullException.ThrowIfNull(persist);
        // Wrapping persist keeps the local state equal to the last saved checkpoint. When
        // UploadOneAsync throws, its return value is lost, but the catch block still resumes with
        // any complete ids that were persisted inside it.
        var persistOuter = persist;
        persist = next => { state = next; return persistOuter(next); };
        var attempt = 0;
        while (true)
        {
            try
            {
                foreach (var session in sessions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The record comparison requires the same hash, length and media type. A
                    // mismatch, or a session for another candidate, raises a protocol exception
                    // that is not retried.
                    if (!graphObjects.TryGetValue(session.Object.Sha256, out var graphObject) ||
                        graphObject != session.Object || session.CandidateId != state.CandidateId)
                    {
                        throw new ProjectSyncCloudProtocolException(
                            "Cloud requested an object outside the saved graph.");
                    }

                    state = await UploadOneAsync(
                        authorityEpoch,
                        state,
                        session,
                        objectDirectory,
                        persist,
                        cancellationToken).ConfigureAwait(false);
                }

                return state;
            }
            catch (ProjectSyncCloudProblemException exception)
                when (exception.Problem.Code is "lease_expired" or "needs_retention" &&
                    attempt < MaximumStalledMismatches)
            {
                var resumed = await ResumeAsync(
                    authorityEpoch,
                    state,
                    persist,
                    cancellationToken).ConfigureAwait(false);
                state = resumed.State;
                // The foreach restarts from the first of the new sessions. Sessions whose complete
                // command already succeeded return early in UploadOneAsync.
                sessions = resumed.Prepared.UploadSessions;
            }
            attempt++;
        }
    }

    internal async Task<(ProjectSyncCloudUploadState State, ProjectSyncCloudPrepared Prepared)> ResumeAsync(
        long authorityEpoch,
        ProjectSyncCloudUploadState state,
        Func<ProjectSyncCloudUploadState, Task> persist,
        CancellationToken cancellationToken)
    {
        // Reusing a persisted id means a resume that is retried after a crash sends the same
        // operation id. A new id is saved before the request goes out.
        var operationId = state.ResumeOperationId ?? Guid.NewGuid();
        if (state.ResumeOperationId is null)
        {
            state = state with { ResumeOperationId = operationId };
            await persist(state).ConfigureAwait(false);
        }

        var payload = ProjectSyncCloudWire.ResumeAdmission(
            operationId,
            authorityEpoch,
            state.CandidateId,
            state.PrepareKind,
            state.PrepareOperationId,
            state.RetentionId);
        var body = await _cloud.ExecuteAsync(new ProjectSyncCloudCommand(
                operationId,
                "resume_admission",
                authorityEpoch,
                ProjectSyncCloudCommandRoute.ResumeAdmission,
                null,
                state.CandidateId,
                payload),
            cancellationToken).ConfigureAwait(false);
        var prepared = ProjectSyncCloudWire.ParsePrepared(body);
        // Accepting sessions for a different candidate would upload into the wrong admission, so
        // the mismatch is rejected before any state changes.
        if (prepared.CandidateId != state.CandidateId)
            throw new ProjectSyncCloudProtocolException("Cloud resumed another candidate.");
        // Clearing the id after success makes the next resume reserve a fresh operation.
        state = state with { ResumeOperationId = null };
        await persist(state).ConfigureAwait(false);
        return (state, prepared);
    }

    private async Task<ProjectSyncCloudUploadState> UploadOneAsync(
        long authorityEpoch,
        ProjectSyncCloudUploadState state,
        ProjectSyncCloudUploadSession session,
        string objectDirectory,
        Func<ProjectSyncCloudUploadState, Task> persist,
        CancellationToken cancellationToken)
    {
        // The dictionary is copied rather than mutated, so earlier state snapshots stay unchanged.
        // The new id is persisted before any bytes are sent.
        if (!state.CompleteOperations.TryGetValue(session.UploadId, out var completeId))
        {
            completeId = Guid.NewGuid();
            state = state with
            {
                CompleteOperations = new Dictionary<Guid, Guid>(state.CompleteOperations)
                {
                    [session.UploadId] = completeId
                }
            };
            await persist(state).ConfigureAwait(false);
        }

        // When the local command store already records this complete as succeeded, the counters
        // are not incremented again.
        var existing = _cloud.Commands.TryLoad(completeId);
        if (existing?.State == ProjectSyncCloudCommandState.Succeeded)
        {
            return state;
        }

        // The server's view of the session decides where sending picks up after a partial upload.
        var current = await _cloud.GetUploadSessionAsync(
            session.UploadId,
            authorityEpoch,
            state.PrepareKind,
            state.PrepareOperationId,
            cancellationToken).ConfigureAwait(false);
        var sent = 0L;
        // sent stays 0 when the session is verified or its offset already reaches the object
        // length; for example, a length of 1000 with an offset of 1000 sends nothing.
        if (current.State != "verified" && current.Offset < session.Object.Length)
        {
            sent = await SendBytesAsync(
                authorityEpoch,
                state,
                current,
                objectDirectory,
                cancellationToken).ConfigureAwait(false);
        }

        var completePayload = ProjectSyncCloudWire.CompleteUpload(
            completeId,
            authorityEpoch,
            state.CandidateId,
            session.UploadId,
            session.Object);
        // complete_upload is issued even when no bytes were sent this call, reusing the reserved
        // id.
        await _cloud.ExecuteAsync(new ProjectSyncCloudCommand(
                completeId,
                "complete_upload",
                authorityEpoch,
                ProjectSyncCloudCommandRoute.CompleteUpload,
                null,
                session.UploadId,
                completePayload),
            cancellationToken).ConfigureAwait(false);

        // Bytes count only what this call sent, while objects grow by one per completed session.
        state = state with
        {
            UploadedBytes = state.UploadedBytes + sent,
            UploadedObjects = state.UploadedObjects + 1
        };
        await persist(state).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// Keys use ordinal comparison of the hash; ToDictionary throws on duplicate hashes.
    /// </summary>
    internal static IReadOnlyDictionary<string, ProjectSyncCloudObjectRef> Index(
        IEnumerable<ProjectSyncCloudObjectRef> objects) =>
        objects.ToDictionary(item => item.Sha256, StringComparer.Ordinal);
}
