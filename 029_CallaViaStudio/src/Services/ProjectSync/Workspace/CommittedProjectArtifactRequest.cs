/*
 * Validates and holds the inputs that describe one committed project artifact: a non-empty session
 * id, a non-blank path, a non-negative content version, a save kind and a cancellation token.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

public sealed record CommittedProjectArtifactRequest
{
    public CommittedProjectArtifactRequest(
        Guid sessionId,
        string canonicalPath,
        long committedContentVersion,
        ProjectSaveKind saveKind,
        CancellationToken cancellationToken = default)
    {
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("Session id must not be empty.", nameof(sessionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        if (committedContentVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(committedContentVersion));
        }

        SessionId = sessionId;
        // GetFullPath turns a relative path into an absolute one, resolved against the process's
        // current directory at construction time, so the stored path is always absolute.
        CanonicalPath = Path.GetFullPath(canonicalPath);
        CommittedContentVersion = committedContentVersion;
        SaveKind = saveKind;
        CancellationToken = cancellationToken;
    }

    public Guid SessionId { get; }
    public string CanonicalPath { get; }
    public long CommittedContentVersion { get; }
    public ProjectSaveKind SaveKind { get; }
    public CancellationToken CancellationToken { get; }
}
