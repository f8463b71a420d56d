using CallaVia.Studio.Services.ProjectSync.Cloud;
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
}
