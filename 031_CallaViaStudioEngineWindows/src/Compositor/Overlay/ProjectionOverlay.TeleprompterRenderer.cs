/*
 * Adapts a teleprompter widget to the direct-canvas renderer contract. Configure stores the
 * widget, whether to draw its background or its text, an offset and a height, then bumps a
 * version. The content key carries only that version alongside default content parts, so two keys
 * differ only after another Configure call. DrawOnCanvas does nothing while no widget is set, and
 * otherwise draws either the background or the text, never both.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Projection.Overlay;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Windows.Compositor.Overlay;

internal sealed partial class ProjectionOverlay : IDisposable
{
    private sealed partial class TeleprompterCanvasRenderer : IDirectCanvasRenderer, IDisposable
    {
        internal void Configure(TeleprompterWidget widget, bool background, float offset, int height)
        {
            _widget = widget;
            _background = background;
            _offset = offset;
            _height = height;
            // Incremented on every call, even when the values are unchanged, so the content key
            // changes each time.
            _version++;
        }

        public long RenderVersion => _version;

        public CanvasContentKey GetContentKey(in SceneItemRenderContext context)
            => new(
                RenderVersion,
                default(CanvasPaintContent),
                default(CanvasGeometryContent),
                default(CanvasTextContent),
                default(CanvasTextContent),
                default(CanvasTextContent),
                default(CanvasImageContent));

        /// <summary>
        /// Does nothing; the offset and height are set only through Configure.
        /// </summary>
        public void UpdateLayout(SceneItemRenderContext ctx = default)
        {
        }

        public void DrawOnCanvas(
            SKCanvas canvas,
            float opacity,
            SceneItemRenderContext ctx = default)
        {
            if (_widget is null)
            {
                return;
            }

            if (_background)
            {
                _widget.DrawBackground(canvas);
            }
            else
            {
                _widget.DrawText(canvas, _offset, _height);
            }
        }

        /// <summary>
        /// Drops the widget reference without disposing the widget, so later DrawOnCanvas calls
        /// return early.
        /// </summary>
        public void Dispose()
        {
            _widget = null;
        }
    }
}
