namespace CallaVia.Studio.Services;

/// <summary>
/// One source→target transfer; CopyBackgroundAsync reuses a mapping returned
/// by CopyElementAsync for elements of the same dependency group.
/// </summary>
public interface IProjectResourceTransfer
{
    /// <summary>
    /// Each batch is bound to one source and one target storage context; open a new batch for every
    /// other pair.
    /// </summary>
    IProjectResourceTransferBatch BeginBatch(
        ProjectStorageContext source,
        ProjectStorageContext target);
}

/// <summary>
/// A batch that is disposed without Commit leaves its copied CAS objects pending deletion.
/// </summary>
public interface IProjectResourceTransferBatch : IAsyncDisposable
{
    /// <summary>
    /// Returns the element with its resource references rewritten for the target; resources already
    /// copied in this batch are reused.
    /// </summary>
    Task<CallaVia.Studio.Domain.Serialization.SceneElementDto> CopyElementAsync(
        CallaVia.Studio.Domain.Serialization.SceneElementDto element,
        string sourceResourceBasePath,
        CancellationToken cancellationToken);

    /// <summary>
    /// A null background gives null; pass the same sourceResourceBasePath used for the elements so
    /// the mapping can be shared.
    /// </summary>
    Task<CallaVia.Studio.Domain.Resources.ResourceReference?> CopyBackgroundAsync(
        CallaVia.Studio.Domain.Resources.ResourceReference? background,
        string sourceResourceBasePath,
        CancellationToken cancellationToken);

    /// <remarks>Required: copied CAS objects stay pending deletion until it succeeds.</remarks>
    void Commit();
}
