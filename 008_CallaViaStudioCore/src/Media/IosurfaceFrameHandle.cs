namespace CallaVia.Studio.Core.Media;

/// <summary>
/// One macOS IOSurface plane.
/// </summary>
public readonly record struct IosurfacePlane(
    int Width,
    int Height,
    ulong BytesPerRow,
    int BytesPerElement);

/// <summary>A rectangle within a macOS IOSurface.</summary>
public readonly record struct IosurfaceFrameRegion(int X, int Y, int Width, int Height);
