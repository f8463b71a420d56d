/*
 * Maps an InkTool value to a new tool state bound to the given canvas. Drawing tools get their own
 * state classes, while most content tools share PlacementToolState with an ElementType, sometimes
 * adding a lambda that adjusts the properties object it is handed. Several tool values share one
 * state: Line, Arrow, Rectangle and Circle go to GeometricToolState with the tool passed along,
 * and Video/Media, Emoji/EmojiFlyer and Counter/Storyteller each share an element type. Any value
 * not listed falls back to a selection state.
 */
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Single entry that creates the right
/// <see cref="IToolState"/> for a tool constant.
/// </summary>
public static class SceneToolRegistry
{
    /// <summary>
    /// Adds no members to ToolStateBase, so choosing Silhouette gives only the base class
    /// behaviour.
    /// </summary>
    private sealed class SilhouetteToolState(SceneCanvas canvas) : ToolStateBase(canvas)
    {
    }

    /// <summary>
    /// Like the Silhouette state, this adds nothing to ToolStateBase.
    /// </summary>
    private sealed class TeleprompterToolState(SceneCanvas canvas) : ToolStateBase(canvas)
    {
    }

    /// <summary>
    /// Each call builds a fresh instance, so no state carries over from a previously active tool.
    /// </summary>
    public static IToolState Create(InkTool tool, SceneCanvas canvas)
    {
        // Order of arms matters only for the discard pattern at the end, which must stay last to
        // catch unmapped values.
        return tool switch
        {
            InkTool.Selection          => new SelectionToolState(canvas),
            InkTool.Interact           => new InteractToolState(canvas),
            InkTool.Stroke             => new StrokeToolState(canvas),
            InkTool.Line
                or InkTool.Arrow
                or InkTool.Rectangle
                or InkTool.Circle      => new GeometricToolState(canvas, tool),
            InkTool.Eraser             => new EraserToolState(canvas),
            InkTool.VectorEraser       => new VectorEraserToolState(canvas),
            InkTool.Silhouette         => new SilhouetteToolState(canvas),
            InkTool.Teleprompter       => new SceneToolRegistry.TeleprompterToolState(canvas),
            InkTool.Text               => new PlacementToolState(canvas, ElementType.Text),
            InkTool.Image              => new PlacementToolState(canvas, ElementType.Image),
            InkTool.Gif                => new PlacementToolState(canvas, ElementType.Gif),
            InkTool.Video
                or InkTool.Media       => new PlacementToolState(canvas, ElementType.Video),
            InkTool.Audio              => new PlacementToolState(canvas, ElementType.Audio),
            InkTool.Camera             => new PlacementToolState(canvas, ElementType.Camera),
            InkTool.NdiSource          => new PlacementToolState(canvas, ElementType.NdiSource),
            InkTool.WebRTC             => new PlacementToolState(canvas, ElementType.WebRtcSource),
            InkTool.Model3D            => new PlacementToolState(canvas, ElementType.Model3D),
            InkTool.NativeModel3D      => new PlacementToolState(canvas, ElementType.NativeModel3D),
            InkTool.Bubble             => new PlacementToolState(canvas, ElementType.Bubble),
            InkTool.Emoji
                or InkTool.EmojiFlyer  => new PlacementToolState(canvas, ElementType.Emoji),
            InkTool.Browser            => new PlacementToolState(canvas, ElementType.Browser),
            InkTool.Counter
                or InkTool.Storyteller => new PlacementToolState(canvas, ElementType.Counter),
            InkTool.Attendance         => new PlacementToolState(canvas, ElementType.Attendance),
            InkTool.Screen             => new PlacementToolState(canvas, ElementType.Screen),
            InkTool.Desktop            => new PlacementToolState(canvas, ElementType.Screen, p =>
            {
                // Desktop reuses the Screen element type and differs only here, setting
                // CaptureMode to 1 when the argument is ScreenCaptureProperties and leaving any
                // other type unchanged.
                if (p is ScreenCaptureProperties cap)
                    cap.CaptureMode = 1;
            }),
            InkTool.Qr                 => new PlacementToolState(canvas, ElementType.Qrcode),
            InkTool.Ocr                => new PlacementToolState(canvas, ElementType.Ocr),
            InkTool.Translate          => new PlacementToolState(canvas, ElementType.Translate),
            InkTool.Barcode            => new PlacementToolState(canvas, ElementType.Barcode),
            InkTool.AsciiArt           => new PlacementToolState(canvas, ElementType.AsciiArt),
            InkTool.Map                => new PlacementToolState(canvas, ElementType.Browser, p =>
            {
                // Map reuses the Browser element type, and the lambda does nothing unless its
                // argument is BrowserProperties.
                if (p is not BrowserProperties bp) return;
                bp.IsMap    = true;
                // The starting address comes from MapUrlBuilder rather than a literal here.
                bp.Address  = MapUrlBuilder.DefaultUrl();
            }),
            _                          => new SelectionToolState(canvas),
        };
    }
}
