/*
 * Holds the private state of the projection overlay's teleprompter canvas renderer: widget,
 * background flag, offset, height and version.
 */
using CallaVia.Studio.Engine.Projection.Overlay;

namespace CallaVia.Studio.Engine.Windows.Compositor.Overlay;

internal sealed partial class ProjectionOverlay
{
    private sealed partial class TeleprompterCanvasRenderer
    {
        private TeleprompterWidget? _widget;
        private bool _background;
        private float _offset;
        private int _height;
        private long _version;
    }
}
