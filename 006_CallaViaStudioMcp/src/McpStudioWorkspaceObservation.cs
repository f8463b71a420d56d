namespace CallaVia.Studio.Mcp;

/// <summary>
/// Non-resolving workspace evidence. The active document is identified by
/// a token rather than a filesystem path.
/// </summary>
public sealed record McpStudioWorkspaceObservation(
    long WorkspaceRevision,
    int DocumentCount,
    int DirtyDocumentCount,
    string ActiveDocumentToken);
