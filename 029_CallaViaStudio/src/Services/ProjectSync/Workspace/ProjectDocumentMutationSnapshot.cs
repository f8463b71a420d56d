/*
 * Holds a fixed set of document-state values: two content version numbers and four flags. The
 * constructor copies each argument into an init-only property, and Deconstruct hands them back in
 * the same order, so positional deconstruction lines up with the constructor's parameters.
 */
namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Immutable workspace evidence about the state of the project document.
/// </summary>
public sealed record ProjectDocumentMutationSnapshot
{
    public ProjectDocumentMutationSnapshot(
        long ContentVersion,
        long SavedContentVersion,
        bool IsDirty,
        bool IsSaving,
        bool IsLoading,
        bool IsClosing)
    {
        this.ContentVersion = ContentVersion;
        this.SavedContentVersion = SavedContentVersion;
        this.IsDirty = IsDirty;
        this.IsSaving = IsSaving;
        this.IsLoading = IsLoading;
        this.IsClosing = IsClosing;
    }

    public long ContentVersion { get; init; }
    public long SavedContentVersion { get; init; }
    /// <summary>
    /// IsDirty is stored as passed in; nothing here compares ContentVersion with
    /// SavedContentVersion to derive it.
    /// </summary>
    public bool IsDirty { get; init; }
    public bool IsSaving { get; init; }
    public bool IsLoading { get; init; }
    public bool IsClosing { get; init; }

    public void Deconstruct(
        out long ContentVersion,
        out long SavedContentVersion,
        out bool IsDirty,
        out bool IsSaving,
        out bool IsLoading,
        out bool IsClosing)
    {
        ContentVersion = this.ContentVersion;
        SavedContentVersion = this.SavedContentVersion;
        IsDirty = this.IsDirty;
        IsSaving = this.IsSaving;
        IsLoading = this.IsLoading;
        IsClosing = this.IsClosing;
    }
}
