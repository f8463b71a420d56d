using System.Collections.Immutable;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// Bounded descriptive evidence for the active document, its slides, and
/// a small public element set. Callers receive a descriptive snapshot,
/// not a mutation handle.
/// </summary>
public sealed record McpStudioDocumentObservation(
    string DocumentToken,
    long Revision,
    string Title,
    bool TitleTruncated,
    int SlideCount,
    Guid? ActiveSlideId,
    double? CanvasWidth,
    double? CanvasHeight,
    int SceneElementCount,
    int PinnedElementCount,
    ImmutableArray<McpStudioElementObservation> Elements,
    bool ElementsTruncated);
