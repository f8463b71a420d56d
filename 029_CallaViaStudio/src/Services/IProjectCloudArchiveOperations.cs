namespace CallaVia.Studio.Services;

/// <summary>
/// canonicalFilePath may be null; the cloud save can be cancelled with the token.
/// </summary>
public interface IProjectCloudArchiveOperations
{
    /// <summary>
    /// Writes a bounded self-contained cloud package while preserving the
    /// project's local paths and runtime state.
    /// </summary>
    Task SaveForCloudAsync(
        ProjectStorageContext storageContext,
        CallaVia.Studio.Domain.Project.Project project,
        string? canonicalFilePath,
        CancellationToken cancellationToken);
}
