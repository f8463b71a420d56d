/*
 * Places one element of a fixed type with a press, drag and release gesture on the scene canvas. A
 * press creates the element through the element registry and shows its bounds as a placement
 * preview. Moves reshape it from the press point. Release adds it to the canvas, switches to the
 * select tool and selects it. Only the pointer that started the gesture is followed, and
 * deactivation or cancellation drops the unfinished element and its preview.
 */
using Avalonia;
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

internal sealed class PlacementToolState(
    SceneCanvas canvas,
    ElementType elementType,
    Action<IElementProperties>? configureProperties = null) : ToolStateBase(canvas), ICancelableCreationTool, ISinglePointerCreationTool
{
    private readonly ElementType _elementType = elementType;
    private readonly Action<IElementProperties>? _configureProperties = configureProperties;
    private SceneElement? _element;
    private Point _startPoint;
    private bool _hasDragged;
    private int? _activePointerId;

    internal ElementType PlacementElementType => _elementType;

    public int? ActivePointerId => _activePointerId;

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        // A second pointer pressed while a gesture is in progress is ignored, so only one element
        // is built at a time.
        if (_activePointerId is not null)
            return;
        _activePointerId = e.Pointer.Id;

        Canvas._selection.Clear();
        _startPoint = pos;
        _hasDragged = false;
        // The initial size is 200 by 100, or a 200 square when Shift is held; this size stays if
        // the pointer is released without moving.
        _element = ElementTypeRegistry.Instance.CreateNewElement(_elementType,
            new Rect2D(pos.X, pos.Y, 200, e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 200 : 100), _configureProperties);
        // The registry may yield no element; the pointer is then dropped from tracking so a later
        // press can try again.
        if (_element is null)
        {
            Canvas.SetPlacementPreview(null);
            _activePointerId = null;
            return;
        }
        Canvas.SetPlacementPreview(_element.Bounds);
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        if (_element is null || _activePointerId != e.Pointer.Id)
            return;

        // Once set, the flag stays set even if the pointer returns to the start point, so release
        // still recomputes the bounds.
        _hasDragged |= pos != _startPoint;
        UpdatePlacementBounds(pos, e.KeyModifiers);
        Canvas.SetPlacementPreview(_element.Bounds);
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        if (_element is null || _activePointerId != e.Pointer.Id)
            return;

        // A click without movement keeps the press-time size, except that Shift held at release
        // forces the 200 square.
        if (_hasDragged || pos != _startPoint)
            UpdatePlacementBounds(pos, e.KeyModifiers);
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            _element.Bounds = new Rect2D(_startPoint.X, _startPoint.Y, 200, 200);

        Canvas.AddElement(_element);
        var placed = _element;
        _element = null;
        _activePointerId = null;
        Canvas.SetPlacementPreview(null);
        // Switching tools clears the selection, so the placed element is selected after the switch.
        Canvas.SetTool(InkTool.Select);
        Canvas._selection.Set([placed]);
    }

    private void UpdatePlacementBounds(Point position, KeyModifiers modifiers)
    {
        // The endpoint may be adjusted by the shared geometric helper for the modifiers. The
        // rectangle then spans from the start point to that endpoint in either direction, with
        // width at least 50 and height at least 30. For example, start (100,100) and endpoint
        // (40,120) give x 40, y 100, width 60 and height 30.
        var size = GeometricToolState.ConstrainSquareEndpoint(_startPoint, position, modifiers, 50);
        _element!.Bounds = new Rect2D(
            Math.Min(_startPoint.X, size.X),
            Math.Min(_startPoint.Y, size.Y),
            Math.Max(Math.Abs(size.X - _startPoint.X), 50),
            Math.Max(Math.Abs(size.Y - _startPoint.Y), 30));
    }

    public override void OnDeactivated()
    {
        _element = null;
        _activePointerId = null;
        Canvas.SetPlacementPreview(null);
    }

    /// <summary>
    /// Returns false when no element is being placed, so callers can tell whether there was
    /// anything to cancel.
    /// </summary>
    public bool CancelCreation()
    {
        if (_element is null)
            return false;
        _element = null;
        _activePointerId = null;
        Canvas.SetPlacementPreview(null);
        return true;
    }
}
