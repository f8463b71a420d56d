using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Journaled commands are keyed by route and stay Pending until they succeed.
/// </summary>
internal enum ProjectSyncCloudCommandRoute
{
    Bootstrap, CreateProject, CreateReplica, Prepare, ResumeAdmission,
    CancelCandidate, CompleteUpload, Commit, Ack, ResolveConflict, UnlinkReplica,
    // The linker's names for the bootstrap, create-project and create-replica routes.
    None = Bootstrap, Head = CreateProject, Project = CreateReplica,
}

internal enum ProjectSyncCloudCommandState { Pending, Succeeded }
