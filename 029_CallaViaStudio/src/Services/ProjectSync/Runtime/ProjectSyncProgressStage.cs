/*
 * Lists sync progress stages, from snapshot ready to commit pending.
 */
namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public enum ProjectSyncProgressStage
{
    SnapshotReady,
    TicketRequired,
    Uploading,
    CandidateReady,
    CommitPending,
}
