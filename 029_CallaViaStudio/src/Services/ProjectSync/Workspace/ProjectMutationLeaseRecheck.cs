/*
 * Result records that pair a recheck or commit outcome with the snapshot observed.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record ProjectMutationLeaseRecheck(bool IsValid, ProjectMutationSnapshot Snapshot);
public sealed record ProjectMutationLeaseCommit(bool Applied, ProjectMutationSnapshot Snapshot);
