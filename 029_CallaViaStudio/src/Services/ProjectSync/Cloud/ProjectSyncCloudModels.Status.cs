/*
 * Immutable records for a project's cloud sync status: the status nests a head, a replica binding
 * and a conflict, and each conflict slot names a revision root and replica.
 */
namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal sealed record ProjectSyncCloudHead(
    Guid RevisionId,
    ProjectSyncCloudObjectRef Root,
    long Generation,
    string HeadToken);

internal sealed record ProjectSyncCloudBinding(
    Guid ReplicaId,
    Guid ClientReplicaKey,
    long BindingEpoch,
    string State,
    Guid? LastAppliedRevisionId,
    long LastAcknowledgedGeneration);

internal sealed record ProjectSyncCloudConflictSlot(
    Guid SlotId,
    Guid RevisionId,
    ProjectSyncCloudObjectRef Root,
    Guid ReplicaId,
    bool IsHead);

/// <summary>
/// Record equality compares Slots by list reference, so two conflicts holding equal slots in
/// separate lists are unequal.
/// </summary>
internal sealed record ProjectSyncCloudConflict(
    Guid ConflictId,
    long ConflictEpoch,
    Guid BaseRevisionId,
    IReadOnlyList<ProjectSyncCloudConflictSlot> Slots);

internal sealed record ProjectSyncCloudStatus(
    Guid ProjectId,
    long AuthorityEpoch,
    ProjectSyncCloudHome Home,
    string State,
    ProjectSyncCloudHead Head,
    long AccessVersion,
    ProjectSyncCloudBinding Replica,
    ProjectSyncCloudConflict Conflict);
