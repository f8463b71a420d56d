/*
 * Carries pointer admission and release outcomes, and holds one snapshot of a multi-touch gesture
 * from which pinch and drag amounts are derived. The derived properties read only the first two
 * contacts. They compare each contact's start position with its current position. Third-contact
 * fields are carried but not read by these properties.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using System;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public readonly record struct PointerAdmissionResult(
    bool IsAccepted,
    PointerAdmissionStatus Status,
    bool EnteredGestureMode);

public readonly record struct PointerReleaseResult(
    bool WasTracked,
    bool WasGestureMode,
    bool GestureOwnedSequence,
    bool IsSequenceComplete,
    bool ReleasedGestureAnchor);

internal readonly record struct MultiTouchGestureFrame(
    PointerContactKey FirstContact,
    PointerContactKey SecondContact,
    Point FirstDownPosition,
    Point SecondDownPosition,
    Point FirstStartPosition,
    Point SecondStartPosition,
    Point FirstCurrentPosition,
    Point SecondCurrentPosition,
    bool FirstAnchorReleased,
    bool SecondAnchorReleased,
    long SequenceGeneration,
    PointerContactKey? ThirdContact = null,
    Point ThirdStartPosition = default,
    Point ThirdCurrentPosition = default,
    bool ThirdAnchorReleased = false,
    double AccumulatedRotationDegrees = 0)
{
    public double StartDistance => MeasureDistance(FirstStartPosition, SecondStartPosition);

    public double CurrentDistance => MeasureDistance(
        FirstCurrentPosition,
        SecondCurrentPosition);

    public double Scale
    {
        get
        {
            var start = StartDistance;
            var current = CurrentDistance;
            // A zero start distance (both contacts starting at one point) or a non-finite distance
            // would give a meaningless ratio, so the scale falls back to 1 (no zoom).
            if (start <= 0 || !double.IsFinite(start) || !double.IsFinite(current))
                return 1;
            // Example: contacts starting 100 apart and now 150 apart give 1.5.
            return current / start;
        }
    }

    public Point CurrentCenter => new(
        (FirstCurrentPosition.X + SecondCurrentPosition.X) / 2,
        (FirstCurrentPosition.Y + SecondCurrentPosition.Y) / 2);

    public double HorizontalCentroidDelta
    {
        get
        {
            var startCenterX = (FirstStartPosition.X + SecondStartPosition.X) / 2;
            var currentCenterX = (FirstCurrentPosition.X + SecondCurrentPosition.X) / 2;
            // Positive means the two-finger midpoint moved right; start center X of 50 and current
            // 80 give 30.
            return currentCenterX - startCenterX;
        }
    }

    /// <summary>
    /// Returns the stored total rather than computing an angle from positions.
    /// </summary>
    public double RotationDegrees => AccumulatedRotationDegrees;

    private static double MeasureDistance(Point first, Point second)
    {
        var deltaX = second.X - first.X;
        var deltaY = second.Y - first.Y;
        // Euclidean distance; points (0,0) and (3,4) give 5.
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
    }
}
