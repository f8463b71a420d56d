using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Secrets;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Journaled commands are keyed by route and stay Pending until they succeed.
/// </summary>
internal enum ProjectSyncCloudCommandRoute
{
    Bootstrap, CreateProject, CreateReplica, Prepare, ResumeAdmission,
    CancelCandidate, CompleteUpload, Commit, Ack, ResolveConflict, UnlinkReplica,
}

internal enum ProjectSyncCloudCommandState { Pending, Succeeded }
