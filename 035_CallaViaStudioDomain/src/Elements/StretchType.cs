namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// How a live video source fits its element, stored as the same 0..3 number the renderer reads
/// for images: Center letterboxes the whole frame (uniform), Zoom fills and crops (uniform to fill).
/// </summary>
public enum StretchType
{
    None = 0,
    Fill = 1,
    Center = 2,
    Zoom = 3,
}
