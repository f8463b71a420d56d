/*
 * Holds the tuning values for automatic camera framing, with a default set and a range check.
 * Validate throws on the first bad field. It has no return value, so callers must call it
 * explicitly before using settings that do not come from Default.
 */
namespace CallaVia.Studio.Core.Media;

public readonly record struct CameraAutoFrameSettings(
    byte MaskThresholdU8,
    float MinimumForegroundFraction,
    float Padding,
    float Headroom,
    float DeadZone,
    float MaxZoom,
    float SmoothingSeconds,
    float MaxPanVelocityPerSecond,
    float MaxZoomVelocityPerSecond,
    float TargetLossHoldSeconds,
    float MaximumDeltaSeconds)
{
    public static CameraAutoFrameSettings Default { get; } = new(
        MaskThresholdU8: 128,
        MinimumForegroundFraction: 0.005f,
        Padding: 0.08f,
        Headroom: 0.15f,
        DeadZone: 0.03f,
        MaxZoom: 2.0f,
        SmoothingSeconds: 0.35f,
        MaxPanVelocityPerSecond: 0.6f,
        MaxZoomVelocityPerSecond: 0.6f,
        TargetLossHoldSeconds: 0.5f,
        MaximumDeltaSeconds: 0.25f);

    public void Validate()
    {
        // Zero is rejected for the mask threshold, the minimum foreground fraction, both
        // velocities and the maximum delta, since their lower bound is 0 or float.Epsilon.
        // Padding, headroom, dead zone, smoothing and hold time may be exactly zero.
        if (MaskThresholdU8 == 0
            || !InRange(MinimumForegroundFraction, float.Epsilon, 1.0f)
            || !InRange(Padding, 0.0f, 1.0f)
            || !InRange(Headroom, 0.0f, 1.0f)
            || !InRange(DeadZone, 0.0f, 0.5f)
            || !InRange(MaxZoom, 1.0f, 16.0f)
            || !InRange(SmoothingSeconds, 0.0f, 10.0f)
            || !InRange(MaxPanVelocityPerSecond, float.Epsilon, 16.0f)
            || !InRange(MaxZoomVelocityPerSecond, float.Epsilon, 16.0f)
            || !InRange(TargetLossHoldSeconds, 0.0f, 30.0f)
            || !InRange(MaximumDeltaSeconds, float.Epsilon, 1.0f))
        {
            throw new ArgumentOutOfRangeException(nameof(CameraAutoFrameSettings), "Auto Frame settings are outside their finite supported ranges.");
        }
    }

    /// <summary>
    /// Both bounds are inclusive. The IsFinite test rejects NaN and either infinity, so the
    /// settings can never hold non-numeric values.
    /// </summary>
    private static bool InRange(float value, float minimum, float maximum)
        => float.IsFinite(value) && value >= minimum && value <= maximum;
}
