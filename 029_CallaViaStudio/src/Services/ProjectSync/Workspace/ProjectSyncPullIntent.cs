/*
 * Describes a pending pull: the link identity it applies to and the file content the local path
 * should end up with. Deserialization is strict. It throws on any JSON property the record does
 * not declare, and it runs through the validating constructor. Matches checks a cloud link against
 * the stored identity fields. MatchesFile checks a file fingerprint against the target length and
 * hash.
 */
using System.Text.Json.Serialization;
using CallaVia.Studio.Services.ProjectSync.Cloud;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProjectSyncPullIntent
{
    [JsonConstructor]
    public ProjectSyncPullIntent(
        ProjectSyncActorIdentity actor,
        Guid projectId,
        Guid replicaId,
        long bindingEpoch,
        long authorityEpoch,
        string localPath,
        ProjectSyncCloudBaseline target,
        string targetSha256,
        long targetLength,
        Guid ackOperationId,
        IReadOnlyList<Guid>? resolvedSaveOperations = null)
    {
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        // If any one of the three ids is empty, construction throws. The exception names projectId
        // even when replicaId or ackOperationId is the empty one.
        if (projectId == Guid.Empty || replicaId == Guid.Empty || ackOperationId == Guid.Empty)
            throw new ArgumentException("Pull intent identities cannot be empty.", nameof(projectId));
        // Binding epoch must be at least 1, but authority epoch may be 0: bindingEpoch 0 throws,
        // while authorityEpoch 0 is accepted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bindingEpoch);
        ArgumentOutOfRangeException.ThrowIfNegative(authorityEpoch);
        ProjectSyncPersistenceValidation.ValidateSha256(targetSha256, nameof(targetSha256));
        ArgumentOutOfRangeException.ThrowIfNegative(targetLength);
        ProjectId = projectId;
        ReplicaId = replicaId;
        BindingEpoch = bindingEpoch;
        AuthorityEpoch = authorityEpoch;
        LocalPath = ProjectSyncPersistenceValidation.NormalizeLocalPath(localPath);
        Target = target ?? throw new ArgumentNullException(nameof(target));
        TargetSha256 = targetSha256;
        TargetLength = targetLength;
        AckOperationId = ackOperationId;
        // The list is copied into an array, so later changes to the caller's list are not seen;
        // null becomes an empty list.
        ResolvedSaveOperations = resolvedSaveOperations?.ToArray() ?? [];
    }

    public ProjectSyncActorIdentity Actor { get; }
    public Guid ProjectId { get; }
    public Guid ReplicaId { get; }
    public long BindingEpoch { get; }
    public long AuthorityEpoch { get; }
    public string LocalPath { get; }
    public ProjectSyncCloudBaseline Target { get; }
    public string TargetSha256 { get; }
    public long TargetLength { get; }
    public Guid AckOperationId { get; }
    public IReadOnlyList<Guid> ResolvedSaveOperations { get; }
    internal bool Matches(ProjectSyncCloudLink? link)
        => link is not null && link.Actor == Actor && link.ProjectId == ProjectId
           && link.ReplicaId == ReplicaId && link.BindingEpoch == BindingEpoch
           && link.AuthorityEpoch == AuthorityEpoch && string.Equals(link.LocalPath, LocalPath,
               ProjectSyncPersistenceValidation.PathComparison());
    /// <summary>
    /// A null fingerprint gives false. The hash is compared ordinally, so letter case must match
    /// exactly.
    /// </summary>
    internal bool MatchesFile(ProjectSyncFileFingerprint fingerprint)
        => fingerprint is not null && fingerprint.Length == TargetLength
           && string.Equals(fingerprint.Sha256, TargetSha256, StringComparison.Ordinal);
}
