using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Resolves whether an SDK signal is full range and whether it is BT.709.
/// Pure; the ring stores one colour signal per slot, so both flags resolve
/// once at setup, not per frame.
/// </summary>
internal static class DeckLinkColour
{
    /// <summary>
    /// The range and matrix flags the frames are published with.
    /// </summary>
    public static (bool IsFullRange, bool IsBt709) Resolve(
        CameraCaptureOptions options,
        BMDDisplayModeFlags modeFlags,
        int height,
        BMDPixelFormat format)
    {
        // An explicit option wins; otherwise BGRA is full range, and the mode's
        // colorspace flags, then the frame height, choose BT.709 over BT.601.

        bool isFullRange = options.ColorRange switch
        {
            "full" => true,
            "partial" => false,
            _ => format == BMDPixelFormat.Format8BitBGRA,
        };

        // Without an override, an explicit Rec709 or Rec2020 mode flag picks the 709 matrix.
        // Rec2020 is folded into 709 because the result is a single flag. An explicit Rec601 flag
        // stops the fallback to height, where heights of 720 and above choose 709 and lower
        // heights such as 576 choose 601.
        bool isBt709 = options.ColorSpace switch
        {
            "709" => true,
            "601" => false,
            _ => modeFlags.HasFlag(BMDDisplayModeFlags.ColorspaceRec709)
                 || modeFlags.HasFlag(BMDDisplayModeFlags.ColorspaceRec2020)
                 || (!modeFlags.HasFlag(BMDDisplayModeFlags.ColorspaceRec601) && height >= 720),
        };

        return (isFullRange, isBt709);
    }
}
