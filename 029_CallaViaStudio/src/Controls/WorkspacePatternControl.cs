/*
 * Fills its bounds with a repeating diagonal hatch in the LineBrush color and takes no mouse
 * input. Changing LineBrush rebuilds a cached tiled brush, and rendering paints that cached brush
 * over the whole control. When no brush is set, nothing is drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Controls;

public sealed class WorkspacePatternControl : Control
{
    private const double TileSize = 8;
    private IBrush? _patternBrush;

    public static readonly StyledProperty<IBrush?> LineBrushProperty =
        AvaloniaProperty.Register<WorkspacePatternControl, IBrush?>(nameof(LineBrush));

    static WorkspacePatternControl()
    {
        AffectsRender<WorkspacePatternControl>(LineBrushProperty);
        // The cached brush is rebuilt only from this handler, so it stays null until LineBrush is
        // first set.
        LineBrushProperty.Changed.AddClassHandler<WorkspacePatternControl>((control, _) => control.RebuildPatternBrush());
    }

    public WorkspacePatternControl()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public IBrush? LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_patternBrush is null || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        context.DrawRectangle(_patternBrush, null, new Rect(Bounds.Size));
    }

    private void RebuildPatternBrush()
    {
        if (LineBrush is null)
        {
            _patternBrush = null;
            return;
        }

        // Each 8 by 8 tile holds one line from bottom-left (0,8) to top-right (8,0). With no
        // stretch and tiling, these lines join into continuous diagonals across the control.
        var tile = new RelativeRect(new Rect(0, 0, TileSize, TileSize), RelativeUnit.Absolute);
        _patternBrush = new DrawingBrush
        {
            Drawing = new GeometryDrawing
            {
                Geometry = new LineGeometry(new Point(0, TileSize), new Point(TileSize, 0)),
                Pen = new Pen(LineBrush, 1)
            },
            SourceRect = tile,
            DestinationRect = tile,
            Stretch = Stretch.None,
            TileMode = TileMode.Tile
        };
    }
}
