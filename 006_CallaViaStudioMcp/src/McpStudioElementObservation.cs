namespace CallaVia.Studio.Mcp;

/// <summary>
/// One public element reference made of ids and display classifications.
/// Scene JSON, transforms, sources, and Fact DOM remain absent.
/// </summary>
public sealed record McpStudioElementObservation(
    string ElementId,
    string ElementType,
    string Scope,
    int LayerHint,
    bool AuthoredVisible);
