/*
 * Reports the outcome of a project save, checks every argument on construction, and wraps the
 * result in EventArgs for a saved event. The session id must be non-empty, the path non-blank, the
 * version zero or more, and the artifact handoff non-null. The path is stored in absolute form.
 * Save kind and link disposition are stored as given.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record ProjectSavedResult
{
    public ProjectSavedResult(
        Guid sessionId,
        string canonicalPath,
        long committedContentVersion,
        ProjectSaveKind saveKind,
        ProjectSavedLinkDisposition linkDisposition,
        CommittedProjectArtifactHandoff artifact
    )
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("Session id must not be empty.", nameof(sessionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        if (committedContentVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(committedContentVersion));
        ArgumentNullException.ThrowIfNull(artifact);
        SessionId = sessionId;
        // Normalizing here lets listeners compare CanonicalPath with other absolute paths without
        // resolving it again.
        CanonicalPath = Path.GetFullPath(canonicalPath);
        CommittedContentVersion = committedContentVersion;
        SaveKind = saveKind;
        LinkDisposition = linkDisposition;
        Artifact = artifact;
    }
    public Guid SessionId { get; }
    public string CanonicalPath { get; }
    public long CommittedContentVersion { get; }
    public ProjectSaveKind SaveKind { get; }
    public ProjectSavedLinkDisposition LinkDisposition { get; }
    public CommittedProjectArtifactHandoff Artifact { get; }
}

public sealed class ProjectSavedEventArgs(ProjectSavedResult result) : EventArgs
{
    /// <summary>
    /// A null result throws at construction, so handlers can read Result without a null check.
    /// </summary>
    public ProjectSavedResult Result { get; } = result ?? throw new ArgumentNullException(nameof(result));
}
