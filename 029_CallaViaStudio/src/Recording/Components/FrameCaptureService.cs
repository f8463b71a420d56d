/*
 * Captures frames of an Avalonia visual at a fixed size through a UICapture that Initialize
 * builds. Initialize must run before CaptureFrame, which returns null until then. After Initialize
 * the renderer path is normally the one taken. Dispose releases and clears both helpers, so later
 * captures return null again.
 */
using Avalonia;
using System;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Frame Capture Service
    /// </summary>
    public class FrameCaptureService : IFrameCapture, IDisposable
    {
        private readonly Visual _captureTarget;
        private readonly int _width;
        private readonly int _height;
        private UICapture? _uiCapture;
        private VisualTreeRenderer? _visualRenderer;

        public FrameCaptureService(Visual target, int width, int height)
        {
            _captureTarget = target ?? throw new ArgumentNullException(nameof(target));

            // Non-positive sizes fall back to 1280 by 720 one side at a time; for example, width 0
            // and height 480 give 1280 by 480.
            _width = width > 0 ? width : 1280;
            _height = height > 0 ? height : 720;
        }

        public int Width => _width;
        public int Height => _height;

        public void Initialize()
        {
            // Initialize UI Capture
            _uiCapture = new UICapture(_captureTarget, _width, _height);
            _uiCapture.EnsureSurfaces();

            // Initialize Visual Tree Renderer
            _visualRenderer = new VisualTreeRenderer();
        }

        public byte[]? CaptureFrame()
        {
            if (_uiCapture == null)
            {
                return null;
            }

            // Use Visual Tree Renderer when available
            if (_visualRenderer != null)
            {
                // Initialize sets the renderer right after the capture, so this branch is reached
                // unless Initialize throws between the two assignments.
                return _uiCapture.CaptureFrameWithRenderer(_visualRenderer);
            }
            else
            {
                return _uiCapture.CaptureFrame();
            }
        }

        public void Dispose()
        {
            _uiCapture?.Dispose();
            _uiCapture = null;

            _visualRenderer?.Dispose();
            _visualRenderer = null;
        }
    }
}
