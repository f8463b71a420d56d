using Avalonia;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>
/// File-drop affordance shown while OS files hover the window: a non-accepting overlay that covers
/// the whole window. During a media drag we paint the canvas drop target; any other drag only gets
/// the centred hint card.
/// </summary>
public partial class FileDropOverlay : UserControl
{
    public FileDropOverlay()
    {
        InitializeComponent();
    }

    /// <summary>A CallaVia-routed media drag: the canvas target over the canvas bounds, and the precise
    /// drop cursor centred on the pointer while actually hovering the canvas. The hint card moves to the
    /// top while a canvas target is shown and stays centred otherwise.</summary>
    internal void ShowDrop(bool mediaOnly, Rect? canvas, bool overCanvas, Point? cursor = null)
    {
        // The hint card moves to the top of the window while the canvas target is shown, so it can
        // never sit over the target rectangle. A drag that is not media-only ignores the canvas
        // target and keeps the hint centred.
        WindowHint.VerticalAlignment = mediaOnly && canvas.HasValue
            ? Avalonia.Layout.VerticalAlignment.Top
            : Avalonia.Layout.VerticalAlignment.Center;
        // The hint fades to 0.6 over the canvas so the drop target underneath reads as the active
        // area.
        WindowHint.Opacity = overCanvas ? 0.6 : 1.0;

        CanvasTarget.IsVisible = mediaOnly && canvas.HasValue;

        // Precise drop cursor at the live pointer (window coordinates). Only while dragging a media
        // item actually hovering the canvas.
        PreciseCursor.IsVisible = mediaOnly && overCanvas && cursor.HasValue;
        if (cursor is { } cursorPoint)
        {
            // Width and Height are fixed at 28 in the markup, so subtracting 14 centres the
            // crosshair on the pointer; the position is updated even while the crosshair is
            // hidden.
            Canvas.SetLeft(PreciseCursor, cursorPoint.X - PreciseCursor.Width / 2);
            Canvas.SetTop(PreciseCursor, cursorPoint.Y - PreciseCursor.Height / 2);
        }

        if (canvas is { } rect)
        {
            Canvas.SetLeft(CanvasTarget, rect.X);
            Canvas.SetTop(CanvasTarget, rect.Y);
            CanvasTarget.Width = rect.Width;
            CanvasTarget.Height = rect.Height;
            // A canvas rectangle passed while the drag is not media-only is still laid out here
            // but stays hidden.
            CanvasTarget.Opacity = overCanvas ? 1.0 : 0.65;
        }

        // Showing the overlay never makes it accept the drop, because the markup sets
        // IsHitTestVisible to false.
        IsVisible = true;
    }
}
