/*
 * Describes how applying sync changes to a workspace can end, as records derived from one abstract
 * base. Completed carries nothing, Blocked carries a mutation snapshot, and Rejected and Failed
 * each carry a non-blank code. A separate class bundles the cloud services the runtime uses, with
 * four of them required and the token provider optional.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

/// <summary>
/// The base has no members, so callers tell outcomes apart by pattern matching on the derived type.
/// </summary>
internal abstract record ProjectSyncWorkspaceApplyOutcome;

internal sealed record ProjectSyncWorkspaceApplyCompleted
    : ProjectSyncWorkspaceApplyOutcome;

internal sealed record ProjectSyncWorkspaceApplyBlocked
    : ProjectSyncWorkspaceApplyOutcome
{
    /// <summary>
    /// A null snapshot throws, so a blocked outcome always has a snapshot to show.
    /// </summary>
    internal ProjectSyncWorkspaceApplyBlocked(ProjectMutationSnapshot snapshot)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    internal ProjectMutationSnapshot Snapshot { get; }
}

internal sealed record ProjectSyncWorkspaceApplyRejected
    : ProjectSyncWorkspaceApplyOutcome
{
    internal ProjectSyncWorkspaceApplyRejected(string reasonCode)
    {
        // Null throws ArgumentNullException, and empty or whitespace throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonCode);
        ReasonCode = reasonCode;
    }

    internal string ReasonCode { get; }
}

internal sealed record ProjectSyncWorkspaceApplyFailed
    : ProjectSyncWorkspaceApplyOutcome
{
    internal ProjectSyncWorkspaceApplyFailed(string problemCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(problemCode);
        ProblemCode = problemCode;
    }

    internal string ProblemCode { get; }
}

internal sealed class ProjectSyncCloudRuntime
{
    internal ProjectSyncCloudRuntime(ProjectSyncCloudGateway gateway,
        ProjectSyncCloudPublisher publisher, ProjectSyncCloudGraphReader reader,
        ProjectSyncCloudLinker linker, ProjectSyncCloudTokenProvider? tokens)
    {
        Gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        Publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        Reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Linker = linker ?? throw new ArgumentNullException(nameof(linker));
        // Tokens may stay null, unlike the other four services, which throw when null.
        Tokens = tokens;
    }

    internal ProjectSyncCloudGateway Gateway { get; }
    internal ProjectSyncCloudPublisher Publisher { get; }
    internal ProjectSyncCloudGraphReader Reader { get; }
    internal ProjectSyncCloudLinker Linker { get; }
    internal ProjectSyncCloudTokenProvider? Tokens { get; }
}
