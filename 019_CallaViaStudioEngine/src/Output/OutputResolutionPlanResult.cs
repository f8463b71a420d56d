/*
 * Pairs the planned transform with the snap and scaling-unavailable flags; Width and Height read
 * through to the transform.
 */
namespace CallaVia.Studio.Engine.Output;

public readonly record struct OutputResolutionPlanResult(
    OutputVideoTransform VideoTransform,
    bool Snapped,
    bool ScalingUnavailable,
    OutputScaleFilter ScaleFilter)
{
    public int Width => VideoTransform.Width;

    public int Height => VideoTransform.Height;
}
