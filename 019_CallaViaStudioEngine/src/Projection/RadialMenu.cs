/*
 * Describes a radial menu as immutable records and paints it with SkiaSharp in a 512-unit design
 * space centred on (256,256). Draw first scales around that centre and lays a translucent dark
 * disc. It then paints each button: a sector highlight for outer items or a circle for the centre
 * item, then either a colour swatch or a scaled SVG icon. Last it writes the feedback text or the
 * hover tooltip. Parsed icon and sector paths are cached across calls, and the single font and two
 * paints are mutated per item, so Dispose must come after the final Draw.
 */
using System.Collections.Immutable;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection;

public sealed record RadialMenuButton(
    string IconPath,
    string ColorHex,
    bool Selected,
    bool Enabled,
    bool HasSubmenu)
{
    public string? Label { get; init; }
    /// <summary>
    /// uint.MaxValue is ARGB 0xFFFFFFFF, so icons default to opaque white.
    /// </summary>
    public uint IconColor { get; init; } = uint.MaxValue;
    /// <summary>
    /// Zero means a selected outer button gets no background fill.
    /// </summary>
    public uint ActiveBackgroundColor { get; init; }
}

/// <summary>
/// Buttons[0] is the centre item and the rest are outer sectors; HoveredIndex is checked against
/// that array before use.
/// </summary>
public sealed record RadialMenuSnapshot(
    float X,
    float Y,
    float Width,
    float Height,
    ImmutableArray<RadialMenuButton> Buttons,
    int HoveredIndex,
    string? Tooltip,
    float AppearanceScale = 1f)
{
    public const int TooltipInset = 40;
    /// <summary>
    /// Half of this (256) is the pivot for the appearance scale; the drawing code itself uses the
    /// literal 256.
    /// </summary>
    public const int DesignSize = 512;
    public string? FeedbackValue { get; init; }
}

internal sealed class RadialMenuPainter : IDisposable
{
    private readonly SKFont _font;
    private readonly Dictionary<string, SKPath> _paths = new(StringComparer.Ordinal);
    /// <summary>
    /// Sector geometry depends on both the slot and the total count, so both form the key.
    /// </summary>
    private readonly Dictionary<(int Index, int Count), SKPath> _sectors = [];
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private readonly SKPaint _stroke = new() { Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true };
    private readonly SKTypeface _typeface = SKTypeface.FromFamilyName("Segoe UI");

    public RadialMenuPainter()
    {
        _font = new SKFont(_typeface, 13f);
    }

    public void Draw(SKCanvas canvas, RadialMenuSnapshot menu)
    {
        // A NaN, infinite, zero or negative scale draws nothing.
        if (!float.IsFinite(menu.AppearanceScale) || menu.AppearanceScale <= 0f) return;
        using var _ = new SKAutoCanvasRestore(canvas);
        // Scales above 1 are clamped, so 0.5 halves the menu around the centre while 2 draws it at
        // full size.
        canvas.Scale(Math.Min(1f, menu.AppearanceScale), Math.Min(1f, menu.AppearanceScale), RadialMenuSnapshot.DesignSize / 2f, RadialMenuSnapshot.DesignSize / 2f);
        _paint.Color = new SKColor(0, 0, 0, 191);
        canvas.DrawCircle(256, 256, 210, _paint);
        var itemCount = menu.Buttons.Length;
        for (var index = 0; index < itemCount; index++)
        {
            // Feedback text takes over the centre, so the centre button is not drawn.
            if (index == 0 && menu.FeedbackValue != null) continue;
            // While an outer item is hovered, the centre slot previews it; with HoveredIndex 3 the
            // centre draws Buttons[3].
            var button = index == 0 && menu.HoveredIndex > 0 && menu.HoveredIndex < itemCount ? menu.Buttons[menu.HoveredIndex] : menu.Buttons[index];
            var bounds = RadialMenuLayout.GetItemBounds(256, 256, index, itemCount);
            var cx = (float)(bounds.X + bounds.Width / 2);
            var cy = (float)(bounds.Y + bounds.Height / 2);
            var hovered = button.Enabled && menu.HoveredIndex == index;
            if (index > 0)
            {
                // Sector path data is relative to the menu centre, hence the translate before
                // drawing it.
                if (!_sectors.TryGetValue((index, itemCount), out var sector))
                {
                    sector = SKPath.ParseSvgPathData(RadialMenuLayout.GetSectorPathData(index, itemCount));
                    _sectors.Add((index, itemCount), sector);
                }
                var save = canvas.Save();
                canvas.Translate(256, 256);
                if (button.Selected && button.ActiveBackgroundColor != 0)
                {
                    _paint.Color = new SKColor(button.ActiveBackgroundColor);
                    canvas.DrawPath(sector, _paint);
                }
                // Drawn after the selected fill, so the white hover covers it.
                if (hovered)
                {
                    _paint.Color = SKColors.White;
                    canvas.DrawPath(sector, _paint);
                }
                canvas.RestoreToCount(save);
            }
            else if (hovered)
            {
                _paint.Color = SKColors.White;
                canvas.DrawCircle(cx, cy, (float)bounds.Width / 2, _paint);
            }
            var iconColor = hovered ? SKColors.Black : new SKColor(button.IconColor);
            var iconCenterY = cy;
            // A parsable ColorHex shows a swatch instead of the icon, and IconPath is then not
            // parsed.
            if (button.ColorHex != null && SKColor.TryParse(button.ColorHex, out var parsedColor))
            {
                _paint.Color = parsedColor;
                canvas.DrawCircle(cx, iconCenterY, 16, _paint);
                if (button.Selected)
                {
                    // Luma check picks the tick colour; yellow (255,255,0) gives about 226, above
                    // 150, so the tick is black.
                    _stroke.Color = parsedColor.Red * .299 + parsedColor.Green * .587 + parsedColor.Blue * .114 > 150 ? SKColors.Black : SKColors.White;
                    _stroke.StrokeWidth = 3;
                    canvas.DrawLine(cx - 10, iconCenterY, cx - 3, iconCenterY + 8, _stroke);
                    canvas.DrawLine(cx - 3, iconCenterY + 8, cx + 12, iconCenterY - 9, _stroke);
                }
            }
            else
            {
                if (!_paths.TryGetValue(button.IconPath, out var path))
                {
                    path = SKPath.ParseSvgPathData(button.IconPath);
                    _paths.Add(button.IconPath, path);
                }
                var iconBounds = path.Bounds;
                if (iconBounds.Width > 0 && iconBounds.Height > 0)
                {
                    var save = canvas.Save();
                    // Fits the icon into a 28-unit box keeping its aspect; a 24x12 icon gets
                    // min(1.17, 2.33) = 1.17 and becomes about 28x14.
                    var scale = Math.Min(28 / iconBounds.Width, 28 / iconBounds.Height);
                    canvas.Translate(cx, iconCenterY);
                    canvas.Scale(scale);
                    // Applied in reverse: the icon's midpoint goes to the origin, is scaled, then
                    // lands at the item centre.
                    canvas.Translate(-iconBounds.MidX, -iconBounds.MidY);
                    // Dark icons get a white outline; dividing by scale keeps it 2 units wide
                    // after scaling.
                    if (iconColor.Red < 64 && iconColor.Green < 64 && iconColor.Blue < 64)
                    {
                        _stroke.Color = SKColors.White;
                        _stroke.StrokeWidth = 2 / scale;
                        canvas.DrawPath(path, _stroke);
                    }
                    _paint.Color = iconColor;
                    canvas.DrawPath(path, _paint);
                    canvas.RestoreToCount(save);
                }
                // Outer items with a submenu get a small chevron right of the icon.
                if (index > 0 && button.HasSubmenu)
                {
                    _stroke.Color = iconColor;
                    _stroke.StrokeWidth = 1.5f;
                    canvas.DrawLine(cx + 23, cy - 3, cx + 27, cy, _stroke);
                    canvas.DrawLine(cx + 27, cy, cx + 23, cy + 3, _stroke);
                }
            }
        }

        if (menu.FeedbackValue is { } feedback)
        {
            // The shared font is enlarged only for this text and set back to 13 for the tooltip
            // and later calls.
            _font.Size = 26;
            _paint.Color = SKColors.White;
            canvas.DrawText(feedback, 256 - _font.MeasureText(feedback) / 2, 256 - (_font.Metrics.Ascent + _font.Metrics.Descent) / 2, _font, _paint);
            _font.Size = 13;
        }
        else if ((uint)menu.HoveredIndex < (uint)itemCount && !string.IsNullOrWhiteSpace(menu.Tooltip))
        {
            // Text wider than 180 is cut off by the clip rather than wrapped.
            var width = Math.Min(180, _font.MeasureText(menu.Tooltip));
            var left = 256 - width / 2;
            var save = canvas.Save();
            canvas.ClipRect(SKRect.Create(left, 276, width, 26));
            // A hovered centre sits on a white circle, so its tooltip is black.
            _paint.Color = menu.HoveredIndex == 0 ? SKColors.Black : SKColors.White;
            canvas.DrawText(menu.Tooltip, left, 292, _font, _paint);
            canvas.RestoreToCount(save);
        }
    }

    public void Dispose()
    {
        foreach (var path in _paths.Values) path.Dispose();
        _paths.Clear();
        foreach (var path in _sectors.Values) path.Dispose();
        _sectors.Clear();
        _font.Dispose();
        _typeface.Dispose();
        _paint.Dispose();
        _stroke.Dispose();
    }
}
