/*
 * Immutable value records describing a canvas node's image, stroke paint, line geometry and styled
 * text; as record structs, each compares and hashes by all its fields, init-only properties
 * included.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public readonly record struct CanvasImageContent(
    string Path,
    long ResourceVersion,
    int Stretch,
    bool NearestNeighbor,
    bool ImageMap,
    double Zoom,
    double OffsetX,
    double OffsetY,
    bool Decoded)
{
    public bool SourceScale { get; init; }

    public double SourceInsetLeft { get; init; }

    public double SourceInsetRight { get; init; }

    public double FrameWidth { get; init; }

    public double FrameHeight { get; init; }
}

public readonly record struct CanvasPaintContent(uint Color, float Thickness, bool EnableSmoothing = false)
{
    /// <summary>
    /// Nullable so that having no fill stays distinct from every color value, including zero.
    /// </summary>
    public uint? FillColor { get; init; }
}

public readonly record struct CanvasGeometryContent(double StartX, double StartY, double EndX, double EndY, float OriginX, float OriginY);

public readonly record struct CanvasTextContent(
    string Text,
    int ListType,
    string FontFamily,
    float FontSize,
    int FontWeight,
    bool IsItalic,
    bool IsUnderline,
    int HAlign,
    int VAlign,
    float LineSpacing,
    uint Color)
{
    public bool HasColorOverride { get; init; }

    public float FontScale { get; init; }

    /// <summary>
    /// Internal, so only this assembly can set it, yet it still takes part in equality.
    /// </summary>
    internal int FormattingOverrides { get; init; }
}
