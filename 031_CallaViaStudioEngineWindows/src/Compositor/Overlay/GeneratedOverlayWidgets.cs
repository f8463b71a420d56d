/*
 * Defines three overlay widgets for band two that each draw one fixed-size transparent sprite and
 * report where its copies go, in normalized coordinates taken from a ProjectionOverlaySnapshot.
 * IsVisible and GetPositionCount decide whether the sprite is placed and how many times.
 * GetVersion returns a value that differs when the drawn image would differ. Draw clears the
 * canvas first, so no earlier pixels remain. Each widget owns its painter or paints and releases
 * them in Dispose.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;

namespace CallaVia.Studio.Engine.Windows.Compositor.Overlay;

internal sealed class RadialDrawingMenuWidget : IPositionedOverlayWidget
{
    private readonly RadialMenuPainter _painter = new();

    public OverlayBandRegion Region => OverlayBandRegion.BandTwo;
    public int Width => 512;
    public int Height => 512;
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => snapshot.ShowRadialDrawingMenu && snapshot.RadialMenu != null;
    /// <summary>
    /// Uses the menu snapshot's hash code as the version, and 0 when there is no menu.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot snapshot) => snapshot.RadialMenu?.GetHashCode() ?? 0;
    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        canvas.Clear(SKColors.Transparent);
        // Draw may run even when the menu flag is off, so it draws only when a menu snapshot
        // exists.
        if (snapshot.RadialMenu is not null)
        {
            _painter.Draw(canvas, snapshot.RadialMenu);
        }
    }
    public int GetPositionCount(ProjectionOverlaySnapshot snapshot) => IsVisible(snapshot) ? 1 : 0;
    public bool TryGetNormalizedCenter(ProjectionOverlaySnapshot snapshot, int positionIndex, out float normalizedX, out float normalizedY)
    {
        RadialMenuSnapshot? radialMenu = snapshot.RadialMenu;
        // The center is the box origin plus half its size: X 0.2, Width 0.1 gives 0.25. Outputs
        // are filled even when the method returns false.
        normalizedX = radialMenu is null ? 0 : radialMenu.X + (radialMenu.Width / 2f);
        normalizedY = radialMenu is null ? 0 : radialMenu.Y + (radialMenu.Height / 2f);
        // Only index 0 is valid, and only while the menu is visible.
        return positionIndex == 0 && IsVisible(snapshot);
    }
    public void Dispose() => _painter.Dispose();
}

internal sealed class ToolAreaWidget : IPositionedOverlayWidget
{
    private readonly ToolAreaIndicator _painter = new();

    public OverlayBandRegion Region => OverlayBandRegion.BandTwo;
    public int Width => 128;
    public int Height => 128;
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => snapshot.ToolArea.HasValue;
    /// <summary>
    /// Deletion state is the only input to the image, so versions 2 and 1 separate its two looks.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot snapshot) => snapshot.ToolArea?.IsDeletion == true ? 2 : 1;
    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        canvas.Clear(SKColors.Transparent);
        _painter.Draw(canvas, SKRect.Create(Width, Height), snapshot.ToolArea?.IsDeletion == true);
    }
    public int GetPositionCount(ProjectionOverlaySnapshot snapshot) => snapshot.ToolArea.HasValue ? 1 : 0;
    public bool TryGetNormalizedCenter(ProjectionOverlaySnapshot snapshot, int positionIndex, out float normalizedX, out float normalizedY)
    {
        // The tool area's X and Y serve directly as the sprite center.
        normalizedX = snapshot.ToolArea?.X ?? 0;
        normalizedY = snapshot.ToolArea?.Y ?? 0;
        return positionIndex == 0 && snapshot.ToolArea.HasValue;
    }
    public void Dispose() => _painter.Dispose();
}

internal sealed class TouchContactWidget : IPositionedOverlayWidget
{
    private readonly SKPaint _fill = new() { Color = new SKColor(33, 150, 243, 64), IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _outline = new() { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3 };

    public OverlayBandRegion Region => OverlayBandRegion.BandTwo;
    public int Width => 44;
    public int Height => 44;
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => snapshot.TouchContacts.Count > 0;
    /// <summary>
    /// The image is the same circle for any number of contacts, so the version tracks only whether
    /// any exist; contact positions come from TryGetNormalizedCenter.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot snapshot) => snapshot.TouchContacts.Count > 0 ? 1 : 0;
    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        canvas.Clear(SKColors.Transparent);
        // Radius 18 plus half the 3-pixel stroke reaches 19.5, inside the 22-pixel half-size of
        // the 44-pixel sprite.
        canvas.DrawCircle(Width / 2f, Height / 2f, 18, _fill);
        canvas.DrawCircle(Width / 2f, Height / 2f, 18, _outline);
    }
    public int GetPositionCount(ProjectionOverlaySnapshot snapshot) => snapshot.TouchContacts.Count;
    public bool TryGetNormalizedCenter(ProjectionOverlaySnapshot snapshot, int positionIndex, out float normalizedX, out float normalizedY)
    {
        // The unsigned cast makes negative indices fail the same bounds test as indices past the
        // end.
        if ((uint)positionIndex >= (uint)snapshot.TouchContacts.Count)
        {
            normalizedX = 0;
            normalizedY = 0;
            return false;
        }

        ProjectionTouchContact contact = snapshot.TouchContacts[positionIndex];
        normalizedX = contact.X;
        normalizedY = contact.Y;
        return true;
    }
    public void Dispose()
    {
        _fill.Dispose();
        _outline.Dispose();
    }
}
