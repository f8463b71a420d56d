using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

internal sealed partial class ProjectSyncWorkspaceController
{
    /// <summary>
    /// Binds the active document's saved file to the cloud as the user chose: a new cloud project
    /// built from the saved graph, or a replica of an existing project at its current head.
    /// </summary>
    private async Task<bool> LinkSelectionAsync(DocumentRuntime runtime, ProjectSyncUnboundSelection selection, CancellationToken cancellationToken)
    {
        var cloud = _cloud;
        var actor = _actors.CurrentActor;
        string? path = runtime.Document.FilePath;
        if (cloud is null || actor is null || path is null) return false;
        var epoch = await AuthorityEpochAsync(cancellationToken).ConfigureAwait(false);
        ProjectSyncCloudLinkOperation operation;
        switch (selection)
        {
            case ProjectSyncPublishSelection publish:
                var (graph, candidate) = await BuildSavedGraphAsync(runtime.Document, cancellationToken).ConfigureAwait(false);
                operation = cloud.Linker.BeginPublish(actor, path, publish.Home, publish.Title, epoch, graph, candidate);
                break;
            case ProjectSyncLinkExistingSelection existing:
                var status = await cloud.Gateway.GetStatusAsync(existing.ProjectId, cancellationToken: cancellationToken).ConfigureAwait(false);
                var fingerprint = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(path, cancellationToken).ConfigureAwait(false);
                operation = cloud.Linker.BeginReplica(actor, path, existing.Home, existing.ProjectId, status.Head.RevisionId, epoch, fingerprint);
                break;
            default:
                return false;
        }
        return await CompleteLinkAsync(runtime, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One background publishing pass for a binding. A transient failure schedules a backoff retry
    /// and shows the binding offline; a refusal shows the server's problem; success clears the
    /// retry state.
    /// </summary>
    private async Task PublishInBackgroundAsync(ProjectSyncCloudLink link, CancellationToken cancellationToken)
    {
        try
        {
            await PublishBindingAsync(link, cancellationToken).ConfigureAwait(false);
            lock (_sync) _retries.Remove(link.ReplicaId);
        }
        catch (ProjectSyncCloudProblemException exception) when (exception.Problem.Retryable)
        {
            ScheduleRetry(link, exception.Problem.RetryAfter);
            RefreshRuntimesFor(link, "offline");
        }
        catch (ProjectSyncCloudTransportException)
        {
            ScheduleRetry(link, null);
            RefreshRuntimesFor(link, "offline");
        }
        catch (ProjectSyncCloudProblemException exception)
        {
            ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "publish_refused", link,
                kind: "publish", failureClass: exception.Problem.Code);
            RefreshRuntimesFor(link, exception.Problem.Code);
        }
    }

    /// <summary>
    /// Brings the cloud head into the workspace: the head graph is composed into a staged archive
    /// that must load, an intent is recorded, the file is switched under the mutation lease (the
    /// replaced file kept as a backup until the switch holds), the document is reopened from the
    /// new file, and the applied revision is acknowledged before the intent advances the baseline.
    /// Resolving and reviewing keep the replaced local file as a copy beside the project.
    /// </summary>
    private async Task<ProjectSyncWorkspaceApplyOutcome> PullAsync(DocumentRuntime runtime, PresentationWorkspace workspace,
                                                                    IProjectArchiveOperations archiveOperations,
                                                                    IProjectLiveOutputStateSource liveOutputSource,
                                                                    bool resolving, bool reviewing, CancellationToken token)
    {
        var cloud = _cloud!;
        var document = runtime.Document;
        var link = CurrentLink(runtime);
        if (link is null || document.FilePath is null || _actors.CurrentActor != link.Actor)
            return new ProjectSyncWorkspaceApplyRejected("identity_changed");
        if (document.IsDirty) return new ProjectSyncWorkspaceApplyRejected("local_changed");
        // Plain pulls never overwrite saves that have not reached the cloud yet.
        var superseded = RecordsFor(link).Where(record => IsUnpublishedLocal(record)
            || resolving && record.State == ProjectSyncNativeSaveState.ConflictRetained).ToArray();
        if (!resolving && !reviewing && superseded.Length > 0)
        {
            Wake();
            return new ProjectSyncWorkspaceApplyRejected("local_pending");
        }
        using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
        var status = await cloud.Gateway.GetStatusAsync(link.ProjectId, link.ReplicaId, token).ConfigureAwait(true);
        runtime.Status = status;
        if (status.Conflict is not null && !resolving) return new ProjectSyncWorkspaceApplyRejected("conflict_open");
        var head = status.Head;
        if (head.Generation <= link.Baseline.HeadGeneration && head.RevisionId == link.Baseline.RevisionId && !resolving && !reviewing)
        {
            Publish(runtime);
            return new ProjectSyncWorkspaceApplyCompleted();
        }

        var target = document.FilePath;
        var directory = Path.GetDirectoryName(Path.GetFullPath(target))!;
        var stem = Path.GetFileNameWithoutExtension(target);
        var staging = Path.Combine(directory, $".{stem}.pull-{Guid.NewGuid():N}.vlsp");
        var backup = Path.Combine(directory, $".{stem}.pull-backup-{Guid.NewGuid():N}.vlsp");
        try
        {
            var graph = await cloud.Reader.ReadAsync(link.ProjectId, head, token).ConfigureAwait(true);
            await ProjectSyncCloudGraphReader.ComposeArchiveAsync(graph, staging, _workRoot, token, restoreMetadataFrom: target).ConfigureAwait(true);
            var staged = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(staging, token).ConfigureAwait(true);
            // The staged archive must open before the saved file is touched.
            var probe = archiveOperations.CreateStorageContext(Guid.NewGuid());
            try { await archiveOperations.LoadAsync(probe, staging, token).ConfigureAwait(true); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "pull_archive_invalid", link,
                    revisionId: head.RevisionId, headGeneration: head.Generation, kind: "pull", exception: exception);
                return new ProjectSyncWorkspaceApplyFailed("graph_invalid");
            }
            finally { await probe.DisposeAsync().ConfigureAwait(true); }

            var preimage = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(target, token).ConfigureAwait(true);
            var guard = new ProjectMutationGuard(document, [liveOutputSource]);
            var (snapshot, lease) = guard.TryAcquire();
            if (lease is null)
            {
                guard.Dispose();
                return new ProjectSyncWorkspaceApplyBlocked(snapshot);
            }
            var ackOperation = Guid.NewGuid();
            var intent = new ProjectSyncPullIntent(link.Actor, link.ProjectId, link.ReplicaId, link.BindingEpoch, link.AuthorityEpoch,
                link.LocalPath, new ProjectSyncCloudBaseline(head.RevisionId, head.Generation, head.HeadToken, head.Root.Sha256, head.Root.Length),
                staged.Sha256, staged.Length, ackOperation, superseded.Select(record => record.OperationId).ToArray());
            var request = new ProjectSyncPullApplyRequest(head.RevisionId, target, staging, staged, preimage, backup, lease,
                () => CurrentLink(runtime) == link && !document.IsDirty);
            ProjectSyncPullWorkspaceApplyResult applied;
            try { applied = await SwitchFileAsync(request, intent, resolving || reviewing, token).ConfigureAwait(true); }
            finally
            {
                lease.Dispose();
                guard.Dispose();
            }
            switch (applied)
            {
                case ProjectSyncPullWorkspaceBlocked blocked:
                    return new ProjectSyncWorkspaceApplyBlocked(blocked.Snapshot);
                case ProjectSyncPullWorkspaceFenced:
                    return new ProjectSyncWorkspaceApplyRejected("binding_fenced");
            }

            // The document is reopened from the switched file; the old session closes clean, as
            // its content is the file's former saved state.
            if (await workspace.CloseAsync(document, token).ConfigureAwait(true))
                await workspace.OpenAsync(target, token).ConfigureAwait(true);

            var ackBody = ProjectSyncCloudWire.Ack(ackOperation, link.AuthorityEpoch, link.ProjectId, link.ReplicaId, link.BindingEpoch,
                head.RevisionId, head.Generation);
            var ack = await cloud.Gateway.ExecuteAsync(new(ackOperation, "ack_applied", link.AuthorityEpoch, ProjectSyncCloudCommandRoute.Ack,
                link.ProjectId, link.ReplicaId, ackBody), token).ConfigureAwait(true);
            cloud.Gateway.Commands.Forget(ackOperation);
            runtime.Status = ProjectSyncCloudWire.ParseStatus(ack);
            await CompletePullIntentAsync(intent, token).ConfigureAwait(true);
            DiagnosticsLogger.Log(nameof(ProjectSyncWorkspaceController),
                $"Cloud pull applied objects={graph.DownloadedObjects} bytes={graph.DownloadedBytes}");
            Publish(runtime);
            Wake();
            return new ProjectSyncWorkspaceApplyCompleted();
        }
        finally
        {
            ProjectSyncAtomicFile.TryDelete(staging);
            ProjectSyncAtomicFile.TryDelete(backup);
        }
    }

    /// <summary>
    /// Switches the saved file to the staged archive while the lease holds. The file must still be
    /// the one fingerprinted before the switch; the intent is stored first so a crash after the
    /// move still advances the baseline on the next start.
    /// </summary>
    private async Task<ProjectSyncPullWorkspaceApplyResult> SwitchFileAsync(ProjectSyncPullApplyRequest request, ProjectSyncPullIntent intent,
                                                                           bool preserveLocal, CancellationToken token)
    {
        if (!request.IsCurrent()) return new ProjectSyncPullWorkspaceFenced(request.RevisionId);
        var current = await ProjectSyncPullWorkspaceTransaction.CaptureOptionalFingerprintAsync(request.TargetPath, token).ConfigureAwait(true);
        if (!ProjectSyncPullWorkspaceTransaction.NullableFingerprintsEqual(current, request.Preimage))
            return new ProjectSyncPullWorkspaceFenced(request.RevisionId);
        if (preserveLocal) PreserveLocalCopy(request.TargetPath, request.TargetPath);
        token.ThrowIfCancellationRequested();
        _pullIntents.Save(intent);
        var commit = request.Lease.TryCommit(() => File.Replace(request.StagingPath, request.TargetPath, request.BackupPath));
        if (!commit.Applied)
        {
            _pullIntents.Delete(intent.ReplicaId);
            return new ProjectSyncPullWorkspaceBlocked(commit.Snapshot);
        }
        var written = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(request.TargetPath, token).ConfigureAwait(true);
        return new ProjectSyncPullWorkspaceApplied(request.RevisionId, written);
    }

    /// <summary>
    /// The user's "sync now": an interactive refresh (signing in if needed), then a worker pass
    /// for pending publishing.
    /// </summary>
    internal async Task SyncNowAsync(CancellationToken cancellationToken)
    {
        var runtime = Active;
        if (runtime is null || _cloud is null || IsBlocked) return;
        lock (_sync) _retries.Clear();
        await runtime.SingleFlight.TryRunAsync(ProjectSyncOperationActivity.Refresh, async token =>
        {
            await RefreshCoreAsync(runtime, interactive: true, token).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        Wake();
    }

    /// <summary>
    /// Detaches the active file from its cloud project: the replica is unlinked on the server,
    /// then the local link is removed. Saves still waiting to publish keep the file linked.
    /// </summary>
    internal async Task UnlinkAsync(CancellationToken cancellationToken)
    {
        var runtime = Active;
        if (runtime is null || _cloud is null) return;
        await runtime.SingleFlight.TryRunAsync(ProjectSyncOperationActivity.Mutation, async token =>
        {
            if (CurrentLink(runtime) is not { } link || _actors.CurrentActor != link.Actor) return false;
            if (RecordsFor(link).Any(IsUnpublishedLocal)) return Reject(runtime, "local_pending");
            if (!await EnsureSignedInAsync(runtime, interactive: true, token).ConfigureAwait(false)) return false;
            await _publishGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
                byte[] UnlinkBody(Guid id) => ProjectSyncCloudWire.Unlink(id, link.AuthorityEpoch, link.ProjectId, link.ReplicaId, link.BindingEpoch);
                var operation = await ReusableCommandIdAsync("unlink_replica", link.ProjectId, link.ReplicaId, UnlinkBody, token).ConfigureAwait(false);
                if (operation is null) return Reject(runtime, "commit_unknown");
                await _cloud.Gateway.ExecuteAsync(new(operation.Value, "unlink_replica", link.AuthorityEpoch, ProjectSyncCloudCommandRoute.UnlinkReplica,
                    link.ProjectId, link.ReplicaId, UnlinkBody(operation.Value)), token).ConfigureAwait(false);
                _cloud.Gateway.Commands.Forget(operation.Value);
                _pullIntents.Delete(link.ReplicaId);
                if (!await _links.TryRemoveAsync(link, token).ConfigureAwait(false)) return Reject(runtime, "binding_fenced");
                lock (_sync) _retries.Remove(link.ReplicaId);
            }
            finally { _publishGate.Release(); }
            runtime.Reset();
            Publish(runtime);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }
}
