/*
 * Holds one committed artifact, checked on construction: a non-blank id, a path stored in absolute
 * form, and a content version of zero or more.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record CommittedProjectArtifact
{
    public CommittedProjectArtifact(
        string artifactId,
        string immutablePath,
        long committedContentVersion
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        ArgumentException.ThrowIfNullOrWhiteSpace(immutablePath);
        if (committedContentVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(committedContentVersion));
        ArtifactId = artifactId;
        // GetFullPath resolves a relative path against the current directory, so two artifacts
        // naming the same file compare equal by their absolute path.
        ImmutablePath = Path.GetFullPath(immutablePath);
        CommittedContentVersion = committedContentVersion;
    }

    public string ArtifactId { get; }
    public string ImmutablePath { get; }
    public long CommittedContentVersion { get; }
}
