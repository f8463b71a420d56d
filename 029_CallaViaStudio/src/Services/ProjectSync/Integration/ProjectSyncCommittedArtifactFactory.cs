using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// Freezes a just-saved project file as an immutable copy under the artifact root, so graph
/// building and publishing read exactly the committed bytes while the user keeps saving. The copy
/// is written beside its final name and moved into place; Release deletes it.
/// </summary>
internal sealed class ProjectSyncCommittedArtifactFactory : ICommittedProjectArtifactFactory
{
    private readonly string _root;

    internal ProjectSyncCommittedArtifactFactory(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
    }

    public CommittedProjectArtifact Create(CommittedProjectArtifactRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.CancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_root);
        var artifactId = $"{request.SessionId:N}-{request.CommittedContentVersion}-{Guid.NewGuid():N}";
        var path = Path.Combine(_root, artifactId + ".vlsp");
        var staging = Path.Combine(_root, "." + artifactId + ".tmp");
        try
        {
            File.Copy(request.CanonicalPath, staging, overwrite: false);
            request.CancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, path);
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        finally { ProjectSyncAtomicFile.TryDelete(staging); }
        return new CommittedProjectArtifact(artifactId, path, request.CommittedContentVersion);
    }

    public void Release(CommittedProjectArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var path = Path.GetFullPath(artifact.ImmutablePath);
        // Only files this factory made are deleted.
        if (!string.Equals(Path.GetDirectoryName(path), _root, ProjectSyncPersistenceValidation.PathComparison())) return;
        try
        {
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
        }
        catch (IOException) { }
        ProjectSyncAtomicFile.TryDelete(path);
    }
}
