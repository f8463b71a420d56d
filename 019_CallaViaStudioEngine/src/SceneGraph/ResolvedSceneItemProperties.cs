using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Immutable snapshot of a <see cref="SceneItem"/> after render-time animation overrides.
/// </summary>
public readonly record struct ResolvedSceneItemProperties(
    RectF Bounds,
    float Opacity,
    bool Visible)
{
    /// <summary>
    /// Element rotation in degrees, resolved for the current frame.
    /// </summary>
    public float Rotation { get; init; }

    /// <summary>
    /// Normalized layer-local <c>[0,1]</c> rotation pivot.
    /// Defaults to the layer center.
    /// </summary>
    public Point2D Pivot { get; init; } = ElementTransformGeometry.CenterPivot;

    /// <summary>
    /// Animation state of the clip carried by this snapshot.
    /// </summary>
    public AnimationClipBounds AnimationClip { get; init; }

    /// <summary>
    /// Calculates the axis-aligned box that remains stable through a centered rotation animation.
    /// </summary>
    public RectF CenteredRotationBounds(
        double pixelScaleX = 1d,
        double pixelScaleY = 1d)
    {
        // The pixel scales let a caller whose canvas axes differ in scale get a box that stays
        // correct once the rotation is mapped to pixels; the defaults treat both axes alike.
        Rect2D centeredBounds = ElementTransformGeometry.CenteredRotationBounds(
            new Rect2D(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height),
            Pivot,
            Rotation,
            pixelScaleX,
            pixelScaleY);
        // Narrowing back to float is what keeps the result in the snapshot's own RectF type, so
        // precision beyond float is dropped here.
        return new RectF(
            (float)centeredBounds.X,
            (float)centeredBounds.Y,
            (float)centeredBounds.Width,
            (float)centeredBounds.Height);
    }
}
