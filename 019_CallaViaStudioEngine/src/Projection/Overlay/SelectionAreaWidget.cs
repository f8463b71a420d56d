/*
 * Marks four points around a selection area in the center band with 2x2 tiles of one fixed color.
 * It reports four positions only while the snapshot has a selection area, and
 * TryGetNormalizedCenter converts each index to a normalized point on that area. Draw only clears
 * the tile to the color.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Projection.Overlay;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class SelectionAreaWidget : IPositionedOverlayWidget
{
    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => 2;
    public int Height => 2;
    internal static SKColor Color { get; } = new(139, 123, 247);
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => snapshot.SelectionArea.HasValue;
    /// <summary>
    /// The drawn pixels never change, so a constant version is enough; only the reported positions
    /// move.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot snapshot) => 1;
    public int GetPositionCount(ProjectionOverlaySnapshot snapshot) => snapshot.SelectionArea.HasValue ? 4 : 0;
    public bool TryGetNormalizedCenter(ProjectionOverlaySnapshot snapshot, int positionIndex, out float normalizedX, out float normalizedY)
    {
        normalizedX = normalizedY = 0;
        // The unsigned cast rejects negative indexes along with indexes of 4 and above.
        if (!snapshot.SelectionArea.HasValue || (uint)positionIndex >= 4) return false;
        var area = snapshot.SelectionArea.Value;
        // Index 0 gives the top middle (X+W/2, Y), 1 the right middle (X+W, Y+H/2), 2 the bottom
        // middle (X+W/2, Y+H) and 3 the left middle (X, Y+H/2).
        float width = positionIndex switch { 1 => area.Width, 3 => 0, _ => area.Width / 2f };
        normalizedX = area.X + width;
        normalizedY = area.Y + (positionIndex == 2 ? area.Height : positionIndex == 0 ? 0 : area.Height / 2f);
        return true;
    }
    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot) => canvas.Clear(Color);
    public void Dispose() { }
}
