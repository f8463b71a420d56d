/*
 * Pairs the checked snapshot with the lease obtained for it, so a caller receives both in one
 * immutable value and can deconstruct them as (Snapshot, Lease).
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Snapshot-checked mutation entry.
/// </summary>
public sealed record ProjectMutationLeaseAttempt
{
    public ProjectMutationLeaseAttempt(ProjectMutationSnapshot Snapshot, ProjectMutationLease Lease)
    {
        this.Snapshot = Snapshot;
        this.Lease = Lease;
    }

    public ProjectMutationSnapshot Snapshot { get; init; }
    public ProjectMutationLease Lease { get; init; }

    public void Deconstruct(out ProjectMutationSnapshot Snapshot, out ProjectMutationLease Lease)
    {
        Snapshot = this.Snapshot;
        Lease = this.Lease;
    }
}
