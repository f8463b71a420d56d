/*
 * Erases elements under a pressed pointer. A press opens a removal scope on the canvas. Each press
 * or move then removes the visually topmost element that passes the erase checks, through that
 * scope. Release commits the scope, and deactivation rolls it back. Elements removed during the
 * current gesture are tracked so the hit search skips them.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Tool that removes the topmost erasable element under the pointer on every
/// pointer event while the pointer is pressed — producing a single undo entry
/// per press-drag-release gesture.
/// </summary>
internal sealed class EraserToolState : ToolStateBase
{
    /// <summary>
    /// True only between a press and the next release or deactivation, so moves without a press
    /// erase nothing.
    /// </summary>
    private bool _isErasing;
    private IElementRemovalScope? _removalScope;
    /// <summary>
    /// Elements removed in the current gesture. CanEraseElementAt excludes them, so the same
    /// element is never chosen twice in one gesture.
    /// </summary>
    private readonly HashSet<SceneElement> _erasedThisStroke = [];

    public EraserToolState(SceneCanvas canvas) : base(canvas) { }

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        _isErasing = true;
        _erasedThisStroke.Clear();
        _removalScope = Canvas.BeginElementRemoval();
        EraseAt(pos);
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        if (_isErasing) EraseAt(pos);
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        // Commit must happen before resetting state.
        _removalScope?.Commit();
        _removalScope?.Dispose();
        _removalScope = null;
        _isErasing = false;
        _erasedThisStroke.Clear();
    }

    private void EraseAt(Point pos)
    {
        var snapshot = Canvas.Elements;
        SceneElement? topCandidate = null;
        // Every element is tested, and IsVisuallyAbove picks the winner, so the result does not
        // rest on list order alone.
        for (var index = snapshot.Count - 1; index >= 0; index--)
        {
            var element = snapshot[index];
            if (CanEraseElementAt(element, new Point2D(pos.X, pos.Y), _erasedThisStroke)
                && SceneCanvas.IsVisuallyAbove(element, topCandidate))
            {
                topCandidate = element;
            }
        }

        // Nothing is recorded or redrawn when no element is hit, when no scope is open, or when
        // Remove returns anything but true.
        if (topCandidate is null || _removalScope?.Remove(topCandidate) != true) return;

        _erasedThisStroke.Add(topCandidate);
        Canvas.InvalidateVisual(); // redraw without removed element
    }

    internal static bool CanEraseElementAt(
        SceneElement element,
        Point2D point,
        IReadOnlySet<SceneElement> erasedElements)
        => ElementTypeRegistry.Instance.IsErasableByCanvasEraser(element.Type)
           && !element.IsLocked
           && element.EffectiveIsVisible
           && !erasedElements.Contains(element)
           && element.HitTest(SelectionToolState.UnrotatePoint(
               point,
               element.Bounds,
               element.Rotation,
               element.Pivot));

    public override void OnDeactivated()
    {
        // Deactivating mid-gesture rolls the scope back instead of committing it.
        _removalScope?.Rollback();
        _removalScope?.Dispose();
        _removalScope = null;
        _isErasing = false;
        _erasedThisStroke.Clear();
    }
}
