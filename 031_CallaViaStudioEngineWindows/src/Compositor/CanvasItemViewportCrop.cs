/*
 * Clips a destination rectangle, given in viewport fractions, to the unit square and maps the part
 * that remains back into content units. Non-finite input, non-positive sizes, or a rectangle
 * wholly outside the square give false and a default result.
 */
namespace CallaVia.Studio.Engine.Windows.Compositor;

internal static class CanvasItemViewportCrop
{
    public static bool TryCompute(
        float dx,
        float dy,
        float dw,
        float dh,
        float contentWidth,
        float contentHeight,
        out Result result)
    {
        result = default;
        if (dw <= 0f || dh <= 0f || contentWidth <= 0f || contentHeight <= 0f
            || !float.IsFinite(dx) || !float.IsFinite(dy)
            || !float.IsFinite(dw) || !float.IsFinite(dh)
            || !float.IsFinite(contentWidth) || !float.IsFinite(contentHeight))
            return false;

        float left = Math.Max(0f, dx), top = Math.Max(0f, dy);
        float right = Math.Min(1f, dx + dw), bottom = Math.Min(1f, dy + dh);
        if (right <= left || bottom <= top)
            return false;

        float scaleX = contentWidth / dw;
        float scaleY = contentHeight / dh;

        // Example: dx = -0.5, dw = 1 and contentWidth = 200 give left 0, right 0.5 and scaleX 200,
        // so ContentOffsetX is 100 and ContentWidth is 100, which cuts off the left half of the
        // content.
        result = new Result(
            Dx: left,
            Dy: top,
            Dw: right - left,
            Dh: bottom - top,
            ContentOffsetX: (left - dx) * scaleX,
            ContentOffsetY: (top - dy) * scaleY,
            ContentWidth: (right - left) * scaleX,
            ContentHeight: (bottom - top) * scaleY);
        return true;
    }

    public readonly record struct Result(
        float Dx,
        float Dy,
        float Dw,
        float Dh,
        float ContentOffsetX,
        float ContentOffsetY,
        float ContentWidth,
        float ContentHeight);
}
