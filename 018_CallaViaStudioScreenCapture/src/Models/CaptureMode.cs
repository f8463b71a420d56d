namespace CallaVia.Studio.ScreenCapture.Models;

/// <summary>Kind of source a capture engine records.</summary>
public enum CaptureMode
{
    /// <summary>
    /// Numeric values are explicit, so the codes stay fixed even if members are reordered.
    /// </summary>
    Monitor = 0,
    Window = 1
}
