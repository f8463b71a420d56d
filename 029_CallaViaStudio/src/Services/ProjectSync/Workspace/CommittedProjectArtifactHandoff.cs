/*
 * Describes whether a committed artifact can be handed over. The constructor is private, so the
 * only ways to build one are the three static factories. Available and DurablyOwned both carry a
 * non-null artifact with reason None. Unavailable carries no artifact and must give a reason other
 * than None. A consumer can therefore rely on Artifact being non-null whenever Status is not
 * Unavailable.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record CommittedProjectArtifactHandoff
{
    private CommittedProjectArtifactHandoff(
        CommittedProjectArtifactStatus status,
        CommittedProjectArtifact? artifact,
        CommittedProjectArtifactUnavailableReason unavailableReason
    )
    {
        Status = status;
        Artifact = artifact;
        UnavailableReason = unavailableReason;
    }
    public CommittedProjectArtifactStatus Status { get; }
    public CommittedProjectArtifact? Artifact { get; }
    public CommittedProjectArtifactUnavailableReason UnavailableReason { get; }

    public static CommittedProjectArtifactHandoff Available(CommittedProjectArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return new(CommittedProjectArtifactStatus.Available, artifact, CommittedProjectArtifactUnavailableReason.None);
    }

    public static CommittedProjectArtifactHandoff DurablyOwned(CommittedProjectArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return new(CommittedProjectArtifactStatus.DurablyOwned, artifact, CommittedProjectArtifactUnavailableReason.None);
    }
    public static CommittedProjectArtifactHandoff Unavailable(
        CommittedProjectArtifactUnavailableReason reason
    )
    {
        // None belongs to the two states that hold an artifact; rejecting it here keeps every
        // Unavailable value paired with a real reason.
        if (reason == CommittedProjectArtifactUnavailableReason.None)
            throw new ArgumentOutOfRangeException(nameof(reason));
        return new(CommittedProjectArtifactStatus.Unavailable, null, reason);
    }
}
