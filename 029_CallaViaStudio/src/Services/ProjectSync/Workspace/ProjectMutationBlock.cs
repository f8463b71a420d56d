namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Explains one cause that makes current editor content unsafe to persist or mutate.
/// The identifier is opaque and allows multiple simultaneous recorders or streams to be counted.
/// </summary>
public sealed record ProjectMutationBlock
{
    /// <summary>
    /// SourceId and DisplayName default to null. Record equality compares all three values, so two
    /// blocks of the same Kind with different SourceId values stay distinct and can be counted
    /// separately.
    /// </summary>
    public ProjectMutationBlock(
        ProjectMutationBlockKind Kind,
        string SourceId = null,
        string DisplayName = null)
    {
        this.Kind = Kind;
        this.SourceId = SourceId;
        this.DisplayName = DisplayName;
    }

    public ProjectMutationBlockKind Kind { get; init; }
    public string SourceId { get; init; }
    public string DisplayName { get; init; }

    public void Deconstruct(out ProjectMutationBlockKind Kind, out string SourceId, out string DisplayName)
    {
        Kind = this.Kind;
        SourceId = this.SourceId;
        DisplayName = this.DisplayName;
    }
}
