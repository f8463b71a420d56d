/*
 * Fixed tuning values for automatic camera framing. They set how a foreground mask is thresholded
 * and how much of it must be present, how the framed region is padded and zoomed, and how fast pan
 * and zoom may follow the target.
 */
using System.Buffers;
namespace CallaVia.Studio.Core.Media;

internal static class CameraAutoFrameDefaults
{
    internal const byte MaskThresholdU8 = 128;
    internal const float MinimumForegroundFraction = 0.005f;
    internal const float Padding = 0.08f;
    internal const float Headroom = 0.15f;
    internal const float DeadZone = 0.03f;
    internal const float MaxZoom = 2.0f;
    internal const float SmoothingSeconds = 0.35f;
    internal const float MaxPanVelocityPerSecond = 0.6f;
    internal const float MaxZoomVelocityPerSecond = 0.6f;
    internal const float TargetLossHoldSeconds = 0.5f;
    internal const float MaximumDeltaSeconds = 0.25f;

}
