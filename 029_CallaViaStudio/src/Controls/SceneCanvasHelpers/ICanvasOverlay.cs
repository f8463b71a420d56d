/*
 * Canvas overlay that can be switched on and off, is ordered by ZOrder, renders with the canvas
 * size, and receives pointer press, move and release, each returning a bool.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public interface ICanvasOverlay
{
    bool IsActive { get; set; }

    int ZOrder { get; }

    void Render(
        DrawingContext ctx,
        Size canvasSize);

    bool OnPointerPressed(
        PointerPressedEventArgs e,
        Point position);

    bool OnPointerMoved(
        PointerEventArgs e,
        Point position);

    bool OnPointerReleased(
        PointerReleasedEventArgs e,
        Point position);
}
