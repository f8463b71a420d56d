/*
 * Runs one pinch gesture on a selection of scene elements. TryCreate leaves out locked elements,
 * snapshots the rest, works out the allowed scale range and a rotation pivot, and opens a scale
 * operation scope. Each update re-derives every element from its snapshot, so the factor and angle
 * passed in are totals since the gesture began, not steps. ApplyClassifiedGesture commits to
 * either scaling or rotating once movement passes an activation distance; ApplyAbsoluteTransform
 * can do both at once. Complete keeps the changes and Cancel rolls them back; after either,
 * IsActive is false and every apply call returns false.
 */
using Avalonia;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class SelectionPinchSession
{
    /// <summary>
    /// Smallest width or height a single element may shrink to. It applies only to elements whose
    /// resize behavior is neither ProportionalOnly nor Locked.
    /// </summary>
    private const double MinimumElementExtent = 1.0;
    /// <summary>
    /// Caps growth so that the selection's longer side reaches at most four times the scene's
    /// longer side.
    /// </summary>
    private const double MaximumSceneExtentMultiplier = 4.0;
    /// <summary>
    /// Smallest width or height the selection's combined bounding box may shrink to, whatever its
    /// elements' resize behavior.
    /// </summary>
    private const double MinimumSelectionExtent = 10.0;
    /// <summary>
    /// Rotation is ignored until its magnitude reaches this value. After that, this amount is
    /// subtracted, so the applied angle starts near zero instead of jumping by four degrees.
    /// </summary>
    internal const double RotationDeadZoneDegrees = 4.0;
    /// <summary>
    /// How close, in degrees, the first element's resulting rotation must be to a multiple of 90
    /// before it snaps there.
    /// </summary>
    internal const double RotationSnapThresholdDegrees = 6.0;

    /// <summary>
    /// The original state of each unlocked element. Every transform is computed from these, so
    /// errors do not build up across updates.
    /// </summary>
    private readonly ElementSnapshot[] _snapshots;
    private readonly double _minimumScaleFactor;
    private readonly double _maximumScaleFactor;
    /// <summary>
    /// Distance between the fingers when the gesture began; half of it is used as the radius in
    /// ClassifyTransform.
    /// </summary>
    private readonly double _gestureStartDistance;
    private readonly double _gestureActivationDistance;
    /// <summary>
    /// Center of the unlocked elements' bounding box at creation. It is the pivot for classified
    /// rotations, while Anchor is the pivot for scaling.
    /// </summary>
    private readonly Point _rotationCenter;
    /// <summary>
    /// Set to null by Complete or Cancel, which ends the session.
    /// </summary>
    private ISceneOperationScope? _operation;
    private double _lastAppliedRotationDegrees;
    private double _rotationActivationOffset;
    /// <summary>
    /// Only ApplyClassifiedGesture assigns this, and only while it is Pending, so the first
    /// decision holds for the rest of the session.
    /// </summary>
    private SelectionTransformMode _transformMode;

    private SelectionPinchSession(
        ElementSnapshot[] snapshots,
        ISceneOperationScope operation,
        Point anchor,
        Point rotationCenter,
        double minimumScaleFactor,
        double maximumScaleFactor,
        double gestureStartDistance,
        double gestureActivationDistance)
    {
        _snapshots = snapshots;
        _operation = operation;
        _minimumScaleFactor = minimumScaleFactor;
        _maximumScaleFactor = maximumScaleFactor;
        _gestureStartDistance = gestureStartDistance;
        _gestureActivationDistance = gestureActivationDistance;
        Anchor = anchor;
        _rotationCenter = rotationCenter;
    }

    internal Point Anchor { get; }
    internal bool IsActive => _operation is not null;
    internal bool IsRotationActive { get; private set; }
    internal SelectionTransformMode TransformMode => _transformMode;
    /// <summary>
    /// Starts at 1, and the last rotation starts at 0, so an identity update before any movement
    /// counts as a no-op and returns false.
    /// </summary>
    private double _lastAppliedScaleFactor = 1d;

    internal static bool TryCreate(
        Scene scene,
        ISceneOperationScopes operationScopes,
        IReadOnlyList<SceneElement> frozenSelection,
        Point anchor,
        out SelectionPinchSession? session,
        double gestureStartDistance = 0,
        double gestureActivationDistance = 0)
    {
        // Stays null on every failure path.
        session = null;
        if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y))
        {
            return false;
        }

        // The first pass counts unlocked elements so that the arrays below can be sized exactly.
        var eligibleCount = 0;
        for (var index = 0; index < frozenSelection.Count; index++)
        {
            var element = frozenSelection[index];
            if (!element.IsLocked)
            {
                eligibleCount++;
            }
        }

        // When every selected element is locked, the method fails without opening an operation
        // scope.
        if (eligibleCount == 0)
        {
            return false;
        }

        var elements = new SceneElement[eligibleCount];
        var snapshots = new ElementSnapshot[eligibleCount];
        var eligibleIndex = 0;
        for (var index = 0; index < frozenSelection.Count; index++)
        {
            var element = frozenSelection[index];
            if (element.IsLocked)
            {
                continue;
            }

            elements[eligibleIndex] = element;
            snapshots[eligibleIndex] = new ElementSnapshot(element);
            eligibleIndex++;
        }

        var minimumScaleFactor = CalculateMinimumScaleFactor(elements);
        var maximumScaleFactor = CalculateMaximumScaleFactor(scene, elements);
        // A NaN here comes from invalid element bounds or scene size. An empty range means no
        // scale factor is allowed.
        if (!double.IsFinite(minimumScaleFactor) ||
            !double.IsFinite(maximumScaleFactor) ||
            maximumScaleFactor < minimumScaleFactor)
        {
            return false;
        }

        // The scope is opened only after all checks pass, so a failed creation leaves nothing to
        // roll back.
        var operation = operationScopes.BeginScaleOperation(scene, elements);
        var rotationCenter = SceneSelectionManager.CalculateBoundingBox(elements)!.Value.Center;
        session = new SelectionPinchSession(
            snapshots,
            operation,
            anchor,
            rotationCenter,
            minimumScaleFactor,
            maximumScaleFactor,
            gestureStartDistance,
            gestureActivationDistance);
        return true;
    }

    internal bool ApplyClassifiedGesture(double factor, double rotationDegrees, bool enableScale, bool enableRotation)
    {
        // A non-positive or non-finite factor is rejected before classification, so it cannot lock
        // in a mode.
        if (_operation is null || !double.IsFinite(factor) || factor <= 0 || !double.IsFinite(rotationDegrees))
        {
            return false;
        }

        if (_transformMode == SelectionTransformMode.Pending)
        {
            // Until movement passes the activation distance, nothing is applied and the call
            // returns false.
            _transformMode = ClassifyTransform(factor, rotationDegrees, enableScale, enableRotation);
            if (_transformMode == SelectionTransformMode.Pending)
            {
                return false;
            }
        }

        return _transformMode switch
        {
            SelectionTransformMode.Scale => ApplyAbsoluteTransform(factor, 0, enableScale: true, enableRotation: false),
            SelectionTransformMode.Rotate => ApplyAbsoluteTransformCore(
                1d,
                rotationDegrees,
                enableScale: false,
                enableRotation: true,
                preserveElementCenters: true),
            _ => false
        };
    }

    internal bool ApplyAbsoluteScale(double factor)
    {
        return ApplyAbsoluteTransform(factor, rotationDegrees: 0, enableScale: true, enableRotation: false);
    }

    internal bool ApplyAbsoluteTransform(double factor, double rotationDegrees, bool enableScale, bool enableRotation)
    {
        return ApplyAbsoluteTransformCore(
            factor,
            rotationDegrees,
            enableScale,
            enableRotation,
            preserveElementCenters: false);
    }

    private bool ApplyAbsoluteTransformCore(
        double factor,
        double rotationDegrees,
        bool enableScale,
        bool enableRotation,
        bool preserveElementCenters)
    {
        // With scaling off, the factor becomes 1. That is always within range, because the minimum
        // is capped at 1 and the maximum is at least 1.
        var scaleFactor = enableScale ? factor : 1d;
        // An out-of-range factor is rejected, not clamped, so the previous transform stays on
        // screen.
        if (_operation is null || !double.IsFinite(scaleFactor) || !double.IsFinite(rotationDegrees) ||
            scaleFactor < _minimumScaleFactor || scaleFactor > _maximumScaleFactor)
        {
            return false;
        }

        // Example: an update at 3° does nothing; a later one at 5° activates with offset 4 and
        // applies 1°. For −5°, the offset is −4 and −1° is applied. Once active, rotation stays
        // active for the session.
        if (enableRotation && !IsRotationActive && Math.Abs(rotationDegrees) >= RotationDeadZoneDegrees)
        {
            IsRotationActive = true;
            _rotationActivationOffset = Math.CopySign(RotationDeadZoneDegrees, rotationDegrees);
        }

        var totalRotationDelta = enableRotation && IsRotationActive
            ? rotationDegrees - _rotationActivationOffset
            : 0d;
        if (enableRotation && IsRotationActive)
        {
            totalRotationDelta = ResolveSnappedRotation(totalRotationDelta);
        }

        // Returns false when the result equals what is already applied, so the elements are not
        // rewritten.
        if (scaleFactor == _lastAppliedScaleFactor && totalRotationDelta == _lastAppliedRotationDegrees)
        {
            return false;
        }

        // The last argument is true only when a classified rotation involves exactly one element.
        for (var index = 0; index < _snapshots.Length; index++)
        {
            SceneResizeHandler.TransformElementFromSnapshot(
                _snapshots[index],
                preserveElementCenters ? _rotationCenter : Anchor,
                scaleFactor,
                totalRotationDelta,
                preserveElementCenters && _snapshots.Length == 1);
        }

        _lastAppliedScaleFactor = scaleFactor;
        _lastAppliedRotationDegrees = totalRotationDelta;
        return true;
    }

    /// <summary>
    /// The first snapshot's rotation is the reference for all elements. Example: start 10°, delta
    /// 77° gives 87°, which is 3° from 90°, so 80° is returned. A delta of 70° gives 80°, which is
    /// 10° away, so 70° is returned unchanged.
    /// </summary>
    private double ResolveSnappedRotation(double rotationDelta)
    {
        var startingRotation = _snapshots[0].Rotation;
        var unsnappedRotation = startingRotation + rotationDelta;
        var snappedRotation = Math.Round(unsnappedRotation / 90d) * 90d;
        var snapError = Math.Abs(unsnappedRotation - snappedRotation);
        return snapError <= RotationSnapThresholdDegrees
            ? snappedRotation - startingRotation
            : rotationDelta;
    }

    /// <summary>
    /// Turns the scale change and the rotation into distances traveled at half the starting finger
    /// distance. Example: start distance 200 gives radius 100. Factor 1.05 travels 5, and 5°
    /// travels about 8.7. With an activation distance of 6, only rotation is detected. A start
    /// distance of 0 keeps both distances at 0, so the result stays Pending.
    /// </summary>
    private SelectionTransformMode ClassifyTransform(
        double factor,
        double rotationDegrees,
        bool enableScale,
        bool enableRotation)
    {
        if (!enableScale && !enableRotation)
        {
            return SelectionTransformMode.Pending;
        }

        var startingFarthestRadius = Math.Max(0, _gestureStartDistance) * 0.5;
        var scaleTraveledDistance = Math.Abs(factor - 1d) * startingFarthestRadius;
        var rotationTraveledDistance = Math.Abs(rotationDegrees) * Math.PI / 180d * startingFarthestRadius;
        var activationDistance = Math.Max(1d, _gestureActivationDistance);
        var scaleDetected = enableScale && scaleTraveledDistance >= activationDistance;
        var rotationDetected = enableRotation &&
                               Math.Abs(rotationDegrees) >= RotationDeadZoneDegrees &&
                               rotationTraveledDistance >= activationDistance;
        if (!scaleDetected && !rotationDetected)
        {
            return SelectionTransformMode.Pending;
        }

        if (scaleDetected && !rotationDetected)
        {
            return SelectionTransformMode.Scale;
        }

        if (rotationDetected && !scaleDetected)
        {
            return SelectionTransformMode.Rotate;
        }

        // On ties, prefer the scale branch.
        return rotationTraveledDistance > scaleTraveledDistance
            ? SelectionTransformMode.Rotate
            : SelectionTransformMode.Scale;
    }

    internal void Complete()
    {
        // The field is cleared before disposing, so repeated calls and later apply calls do
        // nothing.
        var operation = _operation;
        _operation = null;
        operation?.Dispose();
    }

    internal void Cancel()
    {
        var operation = _operation;
        _operation = null;
        if (operation is null)
        {
            return;
        }

        // If Rollback throws, the scope is also cancelled before the exception is rethrown. The
        // finally block disposes the scope on both paths.
        try
        {
            operation.Rollback();
        }
        catch
        {
            operation.Cancel();
            throw;
        }
        finally
        {
            operation.Dispose();
        }
    }

    /// <summary>
    /// Returns at most 1. Example: a selection that is a single free-resizing element of 50×20
    /// gives a per-element limit of 0.05 and a selection limit of max(0.2, 0.5) = 0.5, so it can
    /// shrink to half size. Any non-finite or non-positive bounds return NaN, and creation then
    /// fails.
    /// </summary>
    private static double CalculateMinimumScaleFactor(IReadOnlyList<SceneElement> elements)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maximumScaleFactorForMinimumExtent = 0d;

        for (var index = 0; index < elements.Count; index++)
        {
            var bounds = elements[index].Bounds;
            if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
                !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
                bounds.Width <= 0 || bounds.Height <= 0)
            {
                return double.NaN;
            }

            var resizeBehavior = ElementTypeRegistry.Instance.GetResizeBehavior(elements[index].Type);
            // ProportionalOnly and Locked elements are left out of the per-element limit but still
            // count toward the selection box.
            if (resizeBehavior is not (ResizeBehavior.ProportionalOnly or ResizeBehavior.Locked))
            {
                maximumScaleFactorForMinimumExtent = Math.Max(
                    maximumScaleFactorForMinimumExtent,
                    Math.Max(MinimumElementExtent / bounds.Width, MinimumElementExtent / bounds.Height));
            }

            minX = Math.Min(minX, bounds.X);
            minY = Math.Min(minY, bounds.Y);
            maxX = Math.Max(maxX, bounds.X + bounds.Width);
            maxY = Math.Max(maxY, bounds.Y + bounds.Height);
        }

        var boundingWidth = maxX - minX;
        var boundingHeight = maxY - minY;
        if (boundingWidth <= 0 || boundingHeight <= 0)
        {
            return double.NaN;
        }

        return Math.Min(
            1d,
            Math.Max(
                maximumScaleFactorForMinimumExtent,
                Math.Max(
                    MinimumSelectionExtent / boundingWidth,
                    MinimumSelectionExtent / boundingHeight)));
    }

    /// <summary>
    /// Returns at least 1. Example: a 1920×1080 scene and a 200×100 selection give 1920 × 4 / 200 =
    /// 38.4.
    /// </summary>
    private static double CalculateMaximumScaleFactor(Scene scene, IReadOnlyList<SceneElement> elements)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        for (var index = 0; index < elements.Count; index++)
        {
            var bounds = elements[index].Bounds;
            minX = Math.Min(minX, bounds.X);
            minY = Math.Min(minY, bounds.Y);
            maxX = Math.Max(maxX, bounds.Right);
            maxY = Math.Max(maxY, bounds.Bottom);
        }

        var boundingSize = Math.Max(maxX - minX, maxY - minY);
        var sceneSize = Math.Max(scene.Metadata.Size.Width, scene.Metadata.Size.Height);
        // A NaN return makes TryCreate fail.
        if (!double.IsFinite(boundingSize) || boundingSize <= 0 || !double.IsFinite(sceneSize) || sceneSize <= 0)
        {
            return double.NaN;
        }

        return Math.Max(1d, sceneSize * MaximumSceneExtentMultiplier / boundingSize);
    }
}
