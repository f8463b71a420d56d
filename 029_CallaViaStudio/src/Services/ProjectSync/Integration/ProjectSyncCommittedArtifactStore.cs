/*
 * Declares the committed artifact store, which opens, releases and age-cleans artifacts and
 * returns a count from cleanup. It also declares a hook reached at save fault points with a path.
 */
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal interface IProjectSyncCommittedArtifactStore
{
    FileStream OpenRead(CommittedProjectArtifact artifact);
    void Release(CommittedProjectArtifact artifact);
    int CleanupArtifactsOlderThan(DateTimeOffset cutoffUtc);
}

internal interface IProjectSyncSaveFaultInjector
{
    void Reach(ProjectSyncSaveFaultPoint point, string path);
}
