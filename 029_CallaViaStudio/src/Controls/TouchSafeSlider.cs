using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CallaVia.Studio.Controls;

/// <summary>
/// A Slider that respects gesture direction. Touch: horizontal drags move
/// the value, vertical drags scroll the containing ScrollViewer — so
/// two-finger scroll over the dense inspector panel still works on a
/// pure-touch build, where no mouse wheel ever exists.
/// </summary>
internal sealed class TouchSafeSlider : Slider
{
    /// <summary>
    /// Reuses the stock Slider theme, which would otherwise not apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Slider);

    private const double TouchDeadZone = 14.0;
    // Horizontal wins over vertical only when the drag is clearly horizontal;
    // diagonal/ambiguous gestures scroll, never silently move the value.
    private const double DirectionBias = 1.2;

    private int? _touchPointerId;
    private Avalonia.Point _touchStart;
    private TouchGestureMode _touchGesture;

    public TouchSafeSlider()
    {
        // Tunnel handlers with handledEventsToo run before the Slider's own handling and still
        // fire when a child has already marked the event handled.
        AddHandler(PointerPressedEvent, OnTouchPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnTouchPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnTouchPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnTouchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only one touch is tracked at a time; a second finger or any mouse or pen input falls
        // through to the base Slider.
        if (e.Pointer.Type != PointerType.Touch || _touchPointerId is not null)
        {
            return;
        }

        _touchPointerId = e.Pointer.Id;
        _touchStart = e.GetPosition(this);
        _touchGesture = TouchGestureMode.Pending;
        // Claim the pointer so the ScrollViewer's own touch panning never
        // seizes a touch that began on the slider.
        e.Handled = true;
    }

    private void OnTouchPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_touchPointerId != e.Pointer.Id)
        {
            return;
        }

        var position = e.GetPosition(this);
        if (_touchGesture == TouchGestureMode.Pending)
        {
            var deltaX = position.X - _touchStart.X;
            var deltaY = position.Y - _touchStart.Y;
            // Moves within 14 units on both axes stay undecided and are swallowed, so small jitter
            // neither edits nor scrolls, and a release here counts as a tap.
            if (Math.Abs(deltaX) < TouchDeadZone && Math.Abs(deltaY) < TouchDeadZone)
            {
                e.Handled = true;
                return;
            }

            // Example: with a bias of 1.2, a drag of 20 sideways and 15 down edits, since 20 > 18,
            // while 20 and 17 scrolls.
            _touchGesture = Math.Abs(deltaX) > Math.Abs(deltaY) * DirectionBias
                ? TouchGestureMode.Editing
                : TouchGestureMode.Scrolling;

            if (_touchGesture == TouchGestureMode.Editing)
            {
                // Capture happens only once the gesture is known to be an edit, so a vertical drag
                // stays free for the ScrollViewer.
                e.Pointer.Capture(this);
            }
            else
            {
                // Scrolling: stop tracking, since the ScrollViewer may capture the pointer and take its release.
                _touchPointerId = null;
                _touchGesture = TouchGestureMode.None;
                return;
            }
        }

        if (_touchGesture == TouchGestureMode.Editing)
        {
            SetValueFromPosition(position);
            e.Handled = true;
        }
        // Scrolling: leave unhandled so the ScrollViewer pans.
    }

    private void OnTouchPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_touchPointerId != e.Pointer.Id)
        {
            return;
        }

        if (_touchGesture == TouchGestureMode.Pending)
        {
            // Tap: jump straight to the tapped position.
            SetValueFromPosition(e.GetPosition(this));
            e.Handled = true;
        }
        else if (_touchGesture == TouchGestureMode.Editing)
        {
            SetValueFromPosition(e.GetPosition(this));
            e.Handled = true;
        }

        ResetTouchGesture(e.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture to anything else drops the gesture, so later moves of that pointer are
        // ignored until a new press.
        _touchPointerId = null;
        _touchGesture = TouchGestureMode.None;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Suppress wheel-to-value entirely; the parent ScrollViewer must scroll
        // when a user two-finger-scrolls over the inspector panel.
    }

    private void SetValueFromPosition(Avalonia.Point position)
    {
        // A zero-width or unmeasured control, or an empty or inverted range, would divide by zero
        // or produce no usable range, so the value is left as it is.
        if (Bounds.Width <= 0 || Maximum <= Minimum)
        {
            return;
        }

        // Example: a press at X = 50 on a 200-wide track with range 0 to 10 gives fraction 0.25
        // and value 2.5; points left or right of the track clamp to the ends.
        var fraction = Math.Clamp(position.X / Bounds.Width, 0, 1);
        var value = Minimum + fraction * (Maximum - Minimum);
        if (IsSnapToTickEnabled && TickFrequency > 0)
        {
            // Snapping is measured from Minimum, so ticks sit at Minimum + n * TickFrequency; the
            // later clamp keeps a rounded value that overshoots Maximum inside the range.
            value = Minimum + Math.Round((value - Minimum) / TickFrequency) * TickFrequency;
        }

        Value = Math.Clamp(value, Minimum, Maximum);
    }

    private void ResetTouchGesture(IPointer pointer)
    {
        if (ReferenceEquals(pointer.Captured, this))
        {
            pointer.Capture(null);
        }

        _touchPointerId = null;
        _touchGesture = TouchGestureMode.None;
    }

    private enum TouchGestureMode
    {
        None,
        Pending,
        Editing,
        Scrolling,
    }
}
