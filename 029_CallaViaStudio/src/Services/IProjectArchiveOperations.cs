namespace CallaVia.Studio.Services;

/// <summary>
/// Each project session gets its own storage context, created through CreateStorageContext.
/// </summary>
public interface IProjectArchiveOperations
{
    /// <summary>
    /// Creates an isolated durable storage tree for a project identity/session.
    /// The returned context is intentionally non-static dependency-container
    /// state, not application-global media-source state.
    /// </summary>
    ProjectStorageContext CreateStorageContext(
        Guid sessionId,
        string? presentationId = null);

    /// <summary>
    /// A new project is created inside the given storage context.
    /// </summary>
    Domain.Project.Project CreateNew(ProjectStorageContext storageContext);

    /// <summary>
    /// Returns null when no autosave can be loaded.
    /// </summary>
    Task<Domain.Project.Project?> LoadAutoSaveAsync(
        ProjectStorageContext storageContext,
        CancellationToken cancellationToken);

    Task<Domain.Project.Project> LoadAsync(
        ProjectStorageContext storageContext,
        string canonicalFilePath,
        CancellationToken cancellationToken);

    /// <summary>
    /// canonicalFilePath is required here; the save returns a long.
    /// </summary>
    Task<long> SaveAsync(
        ProjectStorageContext storageContext,
        Domain.Project.Project project,
        string canonicalFilePath,
        CancellationToken cancellationToken);
}
