namespace CallaVia.Studio.Services;

/// <summary>
/// Persisted placement of the audience teleprompter card within a surface-space display
/// slice. The renderer and persistence validation own any screen-space resolution.
/// </summary>
public enum KioskTeleprompterPosition
{
    /// <summary>
    /// Positions within the display slice; the renderer maps them to screen coordinates.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}
