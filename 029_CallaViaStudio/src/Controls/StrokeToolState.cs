/*
 * Draws freehand strokes, one per pointer, so several pointers can draw at once. A press builds a
 * stroke element from the drawing settings and registers it with the canvas under that pointer's
 * ID. Moves, or samples passed in through OnPointerMovedSample, then append points to it after
 * distance decimation. Release pads a single-point stroke to two points and completes it. Non-pen
 * pointers drawing a pressure-outline stroke get a per-pointer SimulatedStrokePressure that
 * derives pressure from movement. Deactivation clears every simulator and cancels all active
 * strokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Free-handdraw tool. Accumulates points into a float pool as the pointer
/// moves, then finalises when the pointer is released.
/// </summary>
internal sealed class StrokeToolState : ToolStateBase
{
    /// <summary>
    /// Checked as a squared distance, so a sample closer than 1 pixel to the last point is dropped
    /// unless its pressure changed.
    /// </summary>
    private const double MinPointDistance = 1.0; // decimation threshold in canvas pixels
    /// <summary>
    /// One simulator per pointer: created at press and removed at release or deactivation.
    /// </summary>
    private readonly Dictionary<int, SimulatedStrokePressure> _simulatedPressureByPointer = [];

    public StrokeToolState(SceneCanvas canvas) : base(canvas) { }

    public override void OnPointerPressed(PointerPressedEventArgs e, Point pos)
    {
        Canvas._selection.Clear();
        int pointerId = e.Pointer.Id;
        var drawCfg = Canvas.DrawingSettings;
        var props = new StrokeProperties
        {
            ColorR     = drawCfg.ColorR,
            ColorG     = drawCfg.ColorG,
            ColorB     = drawCfg.ColorB,
            ColorA     = drawCfg.AlphaByte,
            Thickness       = drawCfg.ThicknessFloat,
            EnableSmoothing = drawCfg.EnableSmoothing,
            RenderingMode   = drawCfg.UsePressureStroke
                ? StrokeRenderingMode.PressureOutline
                : StrokeRenderingMode.CenterlineTrail,
            Streamline = drawCfg.StrokeStreamlineFloat,
        };

        var (pressure, pressureWasFinite) = ReadPointerPressure(e);
        // The second value from ReadPointerPressure is true when pressure counts as unmeasured. A
        // simulator is created only for a non-pen pointer drawing a pressure-outline stroke.
        if (props.UsesPressureOutline && pressureWasFinite && e.Pointer.Type != PointerType.Pen)
        {
            var simulatedPressure = new SimulatedStrokePressure(
                pos.X, pos.Y, e.Timestamp);
            _simulatedPressureByPointer[pointerId] = simulatedPressure;
            pressure = simulatedPressure.CurrentPressure;
        }

        // Marks the stroke as simulated when its first sample's pressure counts as unmeasured.
        props.SimulatePressure = pressureWasFinite;
        props.AddPoint(pos.X, pos.Y, pressure);

        // Initial bounds: a tiny bbox around first contact
        double pad = props.GeometryPadding;
        // AppendPoint only grows these bounds, never shrinks them.
        var bounds = new Rect2D(pos.X - pad, pos.Y - pad, pad * 2, pad * 2);
        var element = new SceneElement(
            Guid.NewGuid().ToString(), ElementType.Stroke, bounds, props) { ZIndex = Canvas.GetFrontZIndexForNewElement(SceneElement.LayerHintContent) };

        // Later samples find this element by pointer ID in Canvas._activeStrokes.
        Canvas.BeginActiveStroke(pointerId, element);
    }

    public override void OnPointerMoved(PointerEventArgs e, Point pos)
    {
        var (pressure, pressureWasSampled) = ResolvePointerPressure(
            e.Pointer.Id,
            e.Pointer.Type,
            pos,
            e.Timestamp,
            e.GetCurrentPoint(Canvas).Properties.Pressure);

        // Redraws only when a point was actually appended.
        if (AppendPointerSample(e.Pointer.Id, pos, pressure, pressureWasSampled))
            PublishStrokeMutation();
    }

    internal float? UpdateSimulatedPressure(
        int pointerId,
        PointerType pointerType,
        Point position,
        ulong timestamp)
    {
        if (pointerType == PointerType.Pen
            || !_simulatedPressureByPointer.TryGetValue(pointerId, out SimulatedStrokePressure? pressure))
        {
            return null;
        }

        // Uses the active stroke's thickness when one exists, otherwise the current setting. This
        // value is passed to the simulator.
        float currentThickness = Canvas._activeStrokes.TryGetValue(pointerId, out SceneElement? active)
            ? active.GetProperties<StrokeProperties>().Thickness
            : Canvas.DrawingSettings.ThicknessFloat;

        float simulatedPressure = pressure.Update(
            position.X,
            position.Y,
            timestamp,
            currentThickness);

        // Returns null until the simulator reports movement, so callers fall back to the raw
        // pointer pressure.
        return pressure.HasMovement ? simulatedPressure : null;
    }

    /// <summary>
    /// Updates the simulated pressure for one sample of a coalesced move.
    /// </summary>
    internal float? UpdateSimulatedPressureCoalesced(
        int pointerId,
        PointerType pointerType,
        Point position,
        ulong eventTimestamp,
        int sampleIndex,
        int sampleCount)
    {
        if (pointerType == PointerType.Pen
            || !_simulatedPressureByPointer.TryGetValue(pointerId, out SimulatedStrokePressure? pressure))
        {
            return null;
        }

        float currentThickness = Canvas._activeStrokes.TryGetValue(pointerId, out SceneElement? active)
            ? active.GetProperties<StrokeProperties>().Thickness
            : Canvas.DrawingSettings.ThicknessFloat;
        // Like UpdateSimulatedPressure, but passes the event timestamp with this sample's index
        // and the batch size.
        float simulatedPressure = pressure.UpdateCoalesced(
            position.X,
            position.Y,
            eventTimestamp,
            sampleIndex,
            sampleCount,
            currentThickness);
        return pressure.HasMovement ? simulatedPressure : null;
    }

    /// <summary>
    /// Appends one captured sample. An explicitly supplied simulated pressure
    /// is used as is; otherwise the raw pointer pressure is read.
    /// </summary>
    internal bool OnPointerMovedSample(
        int pointerId,
        PointerType pointerType,
        Point pos,
        double rawPressure,
        float? simulatedPressure = null)
    {
        float pressure;
        bool pressureWasSampled;
        // An explicit simulated value is passed on with the flag set to false, just as
        // ResolvePointerPressure does.
        if (simulatedPressure is { } samplePressure)
        {
            pressureWasSampled = false;
            pressure = samplePressure;
        }
        else
        {
            (pressure, pressureWasSampled) = ReadPointerPressure(
                pointerType,
                rawPressure);
        }
        return AppendPointerSample(
            pointerId,
            pos,
            pressure,
            pressureWasSampled);
    }

    private (float Pressure, bool WasSampled) ResolvePointerPressure(
        int pointerId,
        PointerType pointerType,
        Point position,
        ulong timestamp,
        double rawPressure)
    {
        float? simulatedPressure = UpdateSimulatedPressure(
            pointerId,
            pointerType,
            position,
            timestamp);
        return simulatedPressure is { } pressure
            ? (pressure, false)
            : ReadPointerPressure(pointerType, rawPressure);
    }

    private bool AppendPointerSample(
        int pointerId,
        Point pos,
        float pressure,
        bool simulatePressure)
    {
        // Returns false for a pointer with no active stroke, such as a move without a press.
        if (!Canvas._activeStrokes.TryGetValue(pointerId, out var el))
            return false;

        var props = el.GetProperties<StrokeProperties>();
        // A sample flagged false (a measured pressure or an explicit simulated value) on a stroke
        // still marked as simulated calls BeginRecordedPressure. It is seeded with this sample's
        // pressure when the pointer has a simulator, and with 0.5 otherwise.
        if (!simulatePressure && props.SimulatePressure)
        {
            props.BeginRecordedPressure(
                _simulatedPressureByPointer.ContainsKey(pointerId) ? pressure : 0.5f);
        }

        // Decimation: skip when new point is too close to the previous one
        var pts = props.Points;
        // Points are stored as flat x,y pairs, so fewer than two floats means there is no previous
        // point to measure from.
        if (pts.Length < 2)
            return false;

        double px = pts[pts.Length - 2], py = pts[pts.Length - 1];
        double dx = pos.X - px, dy = pos.Y - py;
        // A pressure jump of at least 0.05 forces the point in. This only applies when neither the
        // sample nor the stroke is flagged as simulated.
        bool pressureChanged = !simulatePressure
            && !props.SimulatePressure
            && props.Pressures.Length > 0
            && Math.Abs(props.Pressures[^1] - pressure) >= 0.05f;
        // For example, a move of (0.6, 0.6) has a squared distance of 0.72, below 1, so it is
        // skipped unless the pressure changed.
        if (dx * dx + dy * dy < MinPointDistance * MinPointDistance && !pressureChanged)
            return false;

        AppendPoint(el, props, pos, pressure);
        return true;
    }

    internal void PublishStrokeMutation()
    {
        Canvas.MarkMutationOccurred();
        Canvas.InvalidateVisual();
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e, Point pos)
    {
        int pointerId = e.Pointer.Id;
        // The simulator is removed before the active-stroke lookup, so it is cleared even when no
        // stroke exists.
        _simulatedPressureByPointer.Remove(pointerId);

        if (!Canvas._activeStrokes.TryGetValue(pointerId, out var el)) return;
        var props = el.GetProperties<StrokeProperties>();

        // Guarantee at least 2 points so HitTest and geometry work correctly.
        if (props.PointCount == 1)
        {
            // The padding point is the release position, which may coincide with the first point.
            var (pressure, _) = ReadPointerPressure(e);
            AppendPoint(el, props, pos, pressure);
            Canvas.MarkMutationOccurred();
            Canvas.InvalidateVisual();
        }

        props.IsComplete = true;
        // Without commit a stroke that still has a single point is dropped.
        Canvas.CompleteActiveStroke(pointerId, commit: props.PointCount > 1);
    }

    public override void OnDeactivated()
    {
        _simulatedPressureByPointer.Clear();
        Canvas.CancelActiveStrokes();
    }

    private (float Pressure, bool WasSampled) ReadPointerPressure(PointerEventArgs e)
    {
        return ReadPointerPressure(
            e.Pointer.Type,
            e.GetCurrentPoint(Canvas).Properties.Pressure);
    }

    // Mice commonly report exactly 0.5. Treat that as unmeasured.
    private static (float Pressure, bool WasSampled) ReadPointerPressure(
        PointerType pointerType,
        double rawPressure)
    {
        float sampled = (float)rawPressure;
        // Non-pen pointers always count as unmeasured. A pen counts as unmeasured when its value
        // is non-finite or within 0.0001 of 0.5.
        bool unsampled = pointerType != PointerType.Pen
            || !float.IsFinite(sampled)
            || Math.Abs(sampled - 0.5f) < 0.0001f;
        // A non-finite value becomes 0.5; anything else is clamped to 0..1, so 1.3 becomes 1.
        return (
            float.IsFinite(sampled) ? Math.Clamp(sampled, 0f, 1f) : 0.5f,
            unsampled);
    }

    private static void AppendPoint(
        SceneElement element,
        StrokeProperties properties,
        Point position,
        float pressure)
    {
        // New bounds are the union of the current bounds and a padded square around the point. For
        // example, bounds (10,10,4,4) with padding 2 and point (20,11) become (10,9,12,5).
        double padding = properties.GeometryPadding;
        var currentBounds = element.Bounds;
        double minimumX = Math.Min(currentBounds.X, position.X - padding);
        double minimumY = Math.Min(currentBounds.Y, position.Y - padding);
        double maximumX = Math.Max(currentBounds.X + currentBounds.Width, position.X + padding);
        double maximumY = Math.Max(currentBounds.Y + currentBounds.Height, position.Y + padding);
        // The bounds update and the point append happen inside one
        // SuppressNotifications("StrokeGeometry") scope.
        using (element.SuppressNotifications("StrokeGeometry"))
        {
            element.Bounds = new Rect2D(
                minimumX,
                minimumY,
                maximumX - minimumX,
                maximumY - minimumY);
            properties.AddPoint(position.X, position.Y, pressure);
        }
    }
}
