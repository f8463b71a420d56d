namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Everything a recorded canvas drawing depends on; two keys are equal only when every part is,
/// so a cached picture is reused exactly while its key stays the same.
/// </summary>
public readonly record struct CanvasContentKey(
    long RenderVersion,
    CanvasPaintContent PaintContent = default,
    CanvasGeometryContent GeometryContent = default,
    CanvasTextContent Text = default,
    CanvasTextContent SecondaryText = default,
    CanvasTextContent TertiaryText = default,
    CanvasImageContent Image = default);
