
/*
 * Lists sync retry kinds, with None first and so the default. Each operation activity has a
 * matching non-idle state, for example Push and Pushing.
 */
namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public enum ProjectSyncRetryKind
{
    None,
    AutomaticBackoff,
    ResumeUpload,
    RefreshStatus,
    WaitForConflictResolution,
    WaitForQuotaChange,
    RebuildSnapshot,
    CorrectNativeContent,
    CorrectClientState,
    PublishAsNew,
}

internal enum ProjectSyncOperationActivity { Push, Pull, Mutation, Refresh }
internal enum ProjectSyncOperationState { Idle, Pushing, Pulling, Mutating, Refreshing }
