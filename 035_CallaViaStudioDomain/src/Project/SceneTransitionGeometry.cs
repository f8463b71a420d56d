using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Project;

/// <summary>Poses of the outgoing (From) and incoming (To) scene at one transition progress.</summary>
public readonly record struct SceneTransitionFrame(SceneTransitionTransform From, SceneTransitionTransform To);

/// <summary>
/// Pose math shared by the Skia and native transition renderers. Offsets and clips are fractions
/// of the frame; scale is about the origin, so a centred zoom carries its centring in the offsets.
/// Kinds are <see cref="SceneTransitionKind"/> values, directions 0-3 are left, right, up, down.
/// </summary>
public static class SceneTransitionGeometry
{
    private const float ZoomOutScale = 1.25f;
    private const float ZoomInStartScale = 0.75f;
    private const float ZoomAndSlideScale = 0.8f;

    private static readonly SceneTransitionTransform Identity = new(1f, 0f, 0f);

    public static float Ease(int kind, EasingType easing, float progress, int direction) =>
        Easing.Apply(easing, Math.Clamp(progress, 0f, 1f));

    public static SceneTransitionFrame EvaluateRaw(int kind, int direction, EasingType easing, float progress) =>
        Evaluate(kind, direction, Ease(kind, easing, progress, direction));

    /// <summary>Poses at an already eased progress.</summary>
    public static SceneTransitionFrame Evaluate(int kind, int direction, float progress)
    {
        var p = Math.Clamp(progress, 0f, 1f);
        var (dx, dy) = Axis(direction);
        switch ((SceneTransitionKind)kind)
        {
            case SceneTransitionKind.Slide:
                // The outgoing scene leaves along the direction while the incoming one follows it in.
                return new(new(1f, dx * p, dy * p), new(1f, -dx * (1f - p), -dy * (1f - p)));
            case SceneTransitionKind.Zoom:
                return new(Centered(1f + (ZoomOutScale - 1f) * p), Centered(ZoomInStartScale + (1f - ZoomInStartScale) * p));
            case SceneTransitionKind.Wipe:
                return Wipe(direction, p);
            case SceneTransitionKind.ZoomAndSlide:
            {
                // Zoom out over the first quarter, travel over the middle half, zoom back in over the last.
                var zoomOut = Math.Clamp(p / 0.25f, 0f, 1f);
                var travel = Math.Clamp((p - 0.25f) / 0.5f, 0f, 1f);
                var zoomIn = Math.Clamp((p - 0.75f) / 0.25f, 0f, 1f);
                var scale = 1f - (1f - ZoomAndSlideScale) * (zoomOut - zoomIn);
                var centre = (1f - scale) / 2f;
                return new(
                    new(scale, centre + dx * travel, centre + dy * travel),
                    new(scale, centre - dx * (1f - travel), centre - dy * (1f - travel)));
            }
            case SceneTransitionKind.Scale:
                return new(Identity, Centered(p));
            default:
                return new(Identity, Identity);
        }
    }

    private static SceneTransitionTransform Centered(float scale) =>
        new(scale, (1f - scale) / 2f, (1f - scale) / 2f);

    private static (float X, float Y) Axis(int direction) => direction switch
    {
        1 => (1f, 0f),
        2 => (0f, -1f),
        3 => (0f, 1f),
        _ => (-1f, 0f),
    };

    /// <summary>The boundary moves along the direction; the outgoing scene keeps the side it moves toward.</summary>
    private static SceneTransitionFrame Wipe(int direction, float p) => direction switch
    {
        1 => new(new(1f, 0f, 0f, p, 0f, 1f, 1f), new(1f, 0f, 0f, 0f, 0f, p, 1f)),
        2 => new(new(1f, 0f, 0f, 0f, 0f, 1f, 1f - p), new(1f, 0f, 0f, 0f, 1f - p, 1f, 1f)),
        3 => new(new(1f, 0f, 0f, 0f, p, 1f, 1f), new(1f, 0f, 0f, 0f, 0f, 1f, p)),
        _ => new(new(1f, 0f, 0f, 0f, 0f, 1f - p, 1f), new(1f, 0f, 0f, 1f - p, 0f, 1f, 1f)),
    };
}
