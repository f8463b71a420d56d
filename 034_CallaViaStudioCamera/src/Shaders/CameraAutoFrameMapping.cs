/*
 * Turns a tracked auto-frame crop into the shader's pan and zoom fields. The crop is applied only
 * when it matches the frame and rotation being rendered; otherwise the view is left uncropped.
 */
using System;
using CallaVia.Studio.Camera.Tracking;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Shaders;

public static class CameraAutoFrameMapping
{
    /// <summary>
    /// The crop must come from this frame or an earlier one and be a finite square in normalized
    /// units that fits the unit square, with 1e-6 of slack for float rounding.
    /// </summary>
    public static bool IsReady(in CameraAutoFrameCrop crop, long renderedFrameVersion, VideoRotation rotation)
        => crop.SourceFrameVersion > 0 && crop.SourceFrameVersion <= renderedFrameVersion &&
           crop.Rotation == rotation &&
           float.IsFinite(crop.X) && float.IsFinite(crop.Y) && float.IsFinite(crop.Width) && float.IsFinite(crop.Height) &&
           crop.X >= 0 && crop.Y >= 0 && crop.Width > 0 && crop.Width <= 1 && crop.Height == crop.Width &&
           crop.X + crop.Width <= 1.000001f && crop.Y + crop.Height <= 1.000001f;

    public static GpuFilterParams Apply(
        in GpuFilterParams parameters,
        in CameraAutoFrameCrop crop,
        long renderedFrameVersion,
        VideoRotation rotation)
    {
        var result = parameters;
        // Starts from the identity view (origin 0, scale 1), so a disabled or unready crop clears
        // any earlier framing.
        result.AutoFrameX = result.AutoFrameY = 0;
        result.AutoFrameScale = 1;
        if (!parameters.AutoFrameEnabled || !IsReady(in crop, renderedFrameVersion, rotation))
        {
            return result;
        }

        // The clamp absorbs the tolerance: X 0.8 with width 0.2000005 passes IsReady and becomes
        // about 0.7999995. Scale is the width because the crop is square.
        result.AutoFrameX = Math.Clamp(crop.X, 0f, 1f - crop.Width);
        result.AutoFrameY = Math.Clamp(crop.Y, 0f, 1f - crop.Height);
        result.AutoFrameScale = crop.Width;
        return result;
    }
}
