using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Maintains a z-ordered collection of canvas overlays and dispatches
/// pointer events to them. Overlays are sorted by <see cref="ICanvasOverlay.ZOrder"/>
/// when rendering (ascending) and input dispatch (descending).
/// </summary>
public sealed class OverlayManager
{
    private readonly List<ICanvasOverlay> _overlays = [];
    private readonly List<ICanvasOverlay> _sortedByZDesc = [];
    private bool _sortDirty = true;
    private PointerCapture? _captured;

    /// <summary>Adds an overlay and marks the sort order as dirty.</summary>
    public void Add(ICanvasOverlay overlay)
    {
        _overlays.Add(overlay);
        // The list is kept in ascending ZOrder so Render draws low to high with no sort of its
        // own.
        _overlays.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
        _sortDirty = true;
    }

    /// <summary>Removes an overlay.</summary>
    public void Remove(ICanvasOverlay overlay)
    {
        _overlays.Remove(overlay);
        // Removing the captured overlay drops the capture, or all pointer input would keep going
        // to a removed overlay.
        if (ReferenceEquals(_captured?.Overlay, overlay))
            ReleaseCapture();
        _sortDirty = true;
    }

    /// <summary>Explicitly captures one overlay and pointer id.</summary>
    public void Capture(ICanvasOverlay overlay, int pointerId)
    {
        // Capturing again with the same overlay and pointer id is allowed; any other pair while
        // captured throws.
        if (_captured is not null
            && (!ReferenceEquals(_captured.Overlay, overlay) || _captured.PointerId != pointerId))
        {
            throw new InvalidOperationException(
                "Another pointer already owns the overlay interaction.");
        }

        _captured = new PointerCapture(overlay, pointerId);
    }

    public void ReleaseCapture() => _captured = null;

    public bool HasCapture => _captured is not null;

    /// <summary>
    /// Renders all active overlays in ascending Z-order.
    /// Called from <see cref="Avalonia.Controls.Control.Render"/>.
    /// </summary>
    public void Render(DrawingContext ctx, Size canvasSize)
    {
        for (var i = 0; i < _overlays.Count; i++)
        {
            var overlay = _overlays[i];
            if (overlay.IsActive)
                overlay.Render(ctx, canvasSize);
        }
    }

    /// <summary>
    /// Dispatches a pointer-pressed event to overlays in descending
    /// Z-order. Returns <c>true</c> if any overlay consumed the event.
    /// </summary>
    public bool OnPointerPressed(PointerPressedEventArgs e, Point position)
    {
        // While any capture is held every press is consumed, so no overlay and no canvas gesture
        // can start.
        if (_captured is not null)
            return true;

        EnsureSorted();
        for (var i = 0; i < _sortedByZDesc.Count; i++)
        {
            var overlay = _sortedByZDesc[i];
            if (!overlay.IsActive) continue;
            if (overlay.OnPointerPressed(e, position))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Dispatches a pointer-moved event to overlays in descending
    /// Z-order. Returns <c>true</c> if any overlay consumed the event.
    /// </summary>
    public bool OnPointerMoved(PointerEventArgs e, Point position)
    {
        // Moves from other pointers are reported as consumed but reach no overlay.
        if (_captured is not null)
            return _captured.PointerId != e.Pointer.Id ||
                _captured.Overlay.OnPointerMoved(e, position);

        EnsureSorted();
        for (var i = 0; i < _sortedByZDesc.Count; i++)
        {
            var overlay = _sortedByZDesc[i];
            if (!overlay.IsActive) continue;
            if (overlay.OnPointerMoved(e, position))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Dispatches a pointer-released event to overlays in descending
    /// Z-order. Returns <c>true</c> if any overlay consumed the event.
    /// </summary>
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position)
    {
        var captured = _captured;
        if (captured is not null)
        {
            if (captured.PointerId != e.Pointer.Id)
                return true;
            // Capture ends after the captured pointer's release even if the overlay throws, unless
            // the handler has already set a new capture.
            try { return captured.Overlay.OnPointerReleased(e, position); }
            finally { if (ReferenceEquals(_captured, captured)) ReleaseCapture(); }
        }

        EnsureSorted();
        for (var i = 0; i < _sortedByZDesc.Count; i++)
        {
            var overlay = _sortedByZDesc[i];
            if (!overlay.IsActive) continue;
            if (overlay.OnPointerReleased(e, position))
                return true;
        }

        return false;
    }

    /// <summary>
    /// ZOrder is read only when sorting, so a change to an overlay's ZOrder after Add is not seen
    /// until the next Add or Remove.
    /// </summary>
    private void EnsureSorted()
    {
        if (!_sortDirty) return;
        _sortedByZDesc.Clear();
        _sortedByZDesc.AddRange(_overlays);
        _sortedByZDesc.Sort((a, b) => b.ZOrder.CompareTo(a.ZOrder));
        _sortDirty = false;
    }

    private sealed class PointerCapture(ICanvasOverlay overlay, int pointerId)
    {
        internal ICanvasOverlay Overlay { get; } = overlay;
        internal int PointerId { get; } = pointerId;
    }
}
