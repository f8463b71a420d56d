
/*
 * Defines three outcome records for promoting a pulled revision into the workspace (applied,
 * blocked and fenced), plus the request record that carries the paths, fingerprints, lease and
 * currency check that promotion uses.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Complete result set of pull-owned promotion.
/// </summary>
internal abstract record ProjectSyncPullWorkspaceApplyResult;
internal sealed record ProjectSyncPullWorkspaceApplied : ProjectSyncPullWorkspaceApplyResult
{
    internal ProjectSyncPullWorkspaceApplied(Guid revisionId, ProjectSyncFileFingerprint target)
    {
        // A success must name a real revision and a target fingerprint, so the empty id and a null
        // target are rejected here.
        if (revisionId == Guid.Empty) throw new ArgumentException("Revision identity cannot be empty.", nameof(revisionId));
        RevisionId = revisionId;
        Target = target ?? throw new ArgumentNullException(nameof(target));
    }

    internal Guid RevisionId { get; }
    internal ProjectSyncFileFingerprint Target { get; }
}
internal sealed record ProjectSyncPullWorkspaceBlocked : ProjectSyncPullWorkspaceApplyResult
{
    internal ProjectSyncPullWorkspaceBlocked(ProjectMutationSnapshot snapshot) { Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot)); }

    internal ProjectMutationSnapshot Snapshot { get; }
}
internal sealed record ProjectSyncPullWorkspaceFenced : ProjectSyncPullWorkspaceApplyResult
{
    /// <summary>
    /// Unlike the applied result, this constructor accepts any Guid, including the empty one.
    /// </summary>
    internal ProjectSyncPullWorkspaceFenced(Guid revisionId) { RevisionId = revisionId; }

    internal Guid RevisionId { get; }
}

/// <summary>
/// StagingFingerprint is nullable while Preimage is not; IsCurrent is a delegate, so its answer is
/// computed each time it is invoked rather than fixed when the request is built.
/// </summary>
internal sealed record ProjectSyncPullApplyRequest(
    Guid RevisionId,
    string TargetPath,
    string StagingPath,
    ProjectSyncFileFingerprint? StagingFingerprint,
    ProjectSyncFileFingerprint Preimage,
    string BackupPath,
    ProjectMutationLease Lease,
    Func<bool> IsCurrent);
