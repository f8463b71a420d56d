namespace CallaVia.Studio.Core.Media;

/// <summary>Named closed-loop defaults exercised by hardware verification.</summary>
internal static class CameraAutoFrameDefaults
{
    /// <summary>OSD's key-signal threshold in the unpremultiplied RGBA alpha channel.</summary>
    internal const byte MaskThresholdU8 = 128;

    /// <summary>Recorder/verifier foreground threshold (inclusive).</summary>
    internal const float MinimumForegroundFraction = 0.005f;
    /// <summary>
    /// Fractions of the frame, not pixels: 0.08 pads the subject bounds by eight percent before
    /// framing is solved.
    /// </summary>
    internal const float Padding = 0.08f;
    internal const float Headroom = 0.15f;
    internal const float DeadZone = 0.03f;
    internal const float MaxZoom = 2.0f;
    internal const float SmoothingSeconds = 0.35f;
    /// <summary>
    /// Pan and zoom speeds are capped per second, so the per-frame step scales with the clamped
    /// frame delta.
    /// </summary>
    internal const float MaxPanVelocityPerSecond = 0.6f;
    internal const float MaxZoomVelocityPerSecond = 0.6f;
    internal const float TargetLossHoldSeconds = 0.5f;
    /// <summary>
    /// Frame deltas above a quarter second are clamped so a stalled frame cannot produce one large
    /// jump.
    /// </summary>
    internal const float MaximumDeltaSeconds = 0.25f;
}
