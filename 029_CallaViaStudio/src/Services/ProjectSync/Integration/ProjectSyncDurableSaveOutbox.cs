/*
 * Admits saves of cloud-linked files into the sync journal in two steps. CaptureAsync finds the
 * single cloud link for a path and checks the current actor and startup recovery. It then hands
 * out an operation id and a save order, built from a per-instance session id and an increasing
 * counter. After the native save is installed, RegisterAsync checks that the journal record for
 * that operation matches the capture and artifact, then marks it outboxed. ReconcileAsync retries
 * that registration only when an artifact exists.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal sealed class ProjectSyncDurableSaveOutbox : IProjectSyncDurableSaveOutbox
{
    private readonly IProjectSyncActorIdentityProvider _actorIdentityProvider;
    private readonly ProjectSyncCloudLinkStore _links;
    private readonly ProjectSyncNativeSaveJournal _nativeSaves;
    private readonly Func<Guid> _operationIdFactory;
    private readonly ProjectSyncStartupRecovery? _startupRecovery;
    /// <summary>
    /// Generated once per instance and paired with the sequence, so save orders from different
    /// outbox instances carry different sessions.
    /// </summary>
    private readonly Guid _saveOrderingSessionId = Guid.NewGuid();
    /// <summary>
    /// Advanced with Interlocked.Increment, so the first capture gets 1 and concurrent captures
    /// each get distinct values.
    /// </summary>
    private long _saveSequence;

    internal ProjectSyncDurableSaveOutbox(
        IProjectSyncActorIdentityProvider actorIdentityProvider,
        ProjectSyncCloudLinkStore links,
        ProjectSyncNativeSaveJournal nativeSaves,
        Func<Guid>? operationIdFactory = null,
        ProjectSyncStartupRecovery? startupRecovery = null)
    {
        _actorIdentityProvider = actorIdentityProvider ?? throw new ArgumentNullException(nameof(actorIdentityProvider));
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _nativeSaves = nativeSaves ?? throw new ArgumentNullException(nameof(nativeSaves));
        // Without a supplied factory, each capture gets Guid.NewGuid; a factory returning
        // Guid.Empty is rejected in CaptureAsync.
        _operationIdFactory = operationIdFactory ?? Guid.NewGuid;
        _startupRecovery = startupRecovery;
    }

    public async ValueTask<ProjectSyncDurableSaveCapture?> CaptureAsync(
        string canonicalPath,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = ProjectSyncPersistenceValidation.NormalizeLocalPath(canonicalPath);
        var links = _links.Snapshot()
            .Where(candidate => string.Equals(candidate.LocalPath, fullPath, ProjectSyncPersistenceValidation.PathComparison()))
            .ToArray();

        // A path with no matching link returns null, meaning the save is not journaled at all.
        if (links.Length == 0)
        {
            return null;
        }

        if (links.Length != 1)
        {
            throw new IOException("Файл связан с несколькими облачными учётными записями. Сохраните отдельную копию.");
        }

        var link = links[0];
        var actor = _actorIdentityProvider.CurrentActor;
        // A null current actor skips this check, so the capture proceeds on the link's own actor.
        if (actor is not null && actor != link.Actor)
        {
            throw new IOException("Файл принадлежит другой облачной учётной записи. Сохраните отдельную копию.");
        }

        // Recovery runs here on demand until mutations are admitted; any non-Ready status refuses
        // the capture before an operation id or sequence number is issued.
        if (_startupRecovery is not null && !_startupRecovery.IsMutationAdmissionAllowed)
        {
            var recovery = await _startupRecovery.RecoverAsync(cancellationToken)
                .ConfigureAwait(false);
            if (recovery.Status != ProjectSyncStartupRecoveryStatus.Ready)
            {
                ProjectSyncDiagnostics.Warn(
                    nameof(ProjectSyncDurableSaveOutbox),
                    "save_capture_refused",
                    link,
                    null,
                    null,
                    null,
                    null,
                    "capture",
                    null,
                    failureKind: "journal_unavailable",
                    exception: recovery.Failure);
                throw new IOException(
                    "Журнал облачной синхронизации недоступен, поэтому сохранение связанной презентации не выполнено: " +
                    "файл не изменён. Сохраните копию через «Сохранить как» и перезапустите Studio.",
                    recovery.Failure);
            }
        }

        var operationId = _operationIdFactory();
        if (operationId == Guid.Empty)
        {
            throw new InvalidOperationException("Operation identity factory returned an empty identity.");
        }

        // The sequence is taken only after every check passes, so refused captures use no numbers:
        // two successful captures get 1 and 2 even if a refused one came between.
        return new ProjectSyncDurableSaveCapture(
            operationId,
            fullPath,
            link,
            new ProjectSyncJournalSaveOrder(
                _saveOrderingSessionId,
                Interlocked.Increment(ref _saveSequence)));
    }

    public Task RegisterAsync(
        ProjectSyncDurableSaveCapture capture,
        CommittedProjectArtifact artifact,
        long committedContentVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentOutOfRangeException.ThrowIfNegative(committedContentVersion);
        cancellationToken.ThrowIfCancellationRequested();
        // The artifact's own version must equal the passed one; for example, an artifact at 7 with
        // committedContentVersion 8 throws.
        if (artifact.CommittedContentVersion != committedContentVersion)
        {
            throw new InvalidDataException("Native artifact version does not match the committed document generation.");
        }

        var native = _nativeSaves.Load(capture.OperationId);
        // The record's state must fall in one of two inclusive ranges, Installed..Outboxed or
        // Mutation..Completed, so a record already outboxed passes again. Its artifact, link
        // binding, save order and path must also equal the capture's.
        if (native.State is not ((>= ProjectSyncNativeSaveState.Installed and <= ProjectSyncNativeSaveState.Outboxed)
            or (>= ProjectSyncNativeSaveState.Mutation and <= ProjectSyncNativeSaveState.Completed))
            || native.Artifact != artifact
            || !native.Link.SameBinding(capture.Link)
            || native.SaveOrder?.SessionId != capture.SaveOrder?.SessionId
            || native.SaveOrder?.Sequence != capture.SaveOrder?.Sequence
            || !string.Equals(
                native.CanonicalPath,
                capture.CanonicalPath,
                ProjectSyncPersistenceValidation.PathComparison()))
        {
            throw new InvalidDataException("The installed native save does not match its captured artifact.");
        }

        // Reached only after all checks pass, so a mismatch throws without calling MarkOutboxed.
        _nativeSaves.MarkOutboxed(capture.OperationId);
        return Task.CompletedTask;
    }

    public Task ReconcileAsync(
        ProjectSyncDurableSaveCapture capture,
        CommittedProjectArtifact? artifact,
        long committedContentVersion,
        Exception registrationFailure,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(registrationFailure);

        // The registration failure is only null-checked, not inspected. With no artifact nothing
        // is done; otherwise registration reruns with the same checks, which can throw again.
        return artifact is null
            ? Task.CompletedTask
            : RegisterAsync(capture, artifact, committedContentVersion, cancellationToken);
    }
}
