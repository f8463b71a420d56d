/*
 * Maps a camera element's CameraEffectsDto onto a copy of GpuFilterParams.Default for the camera
 * filter shader. Each numeric setting passes through Clamp, which also replaces NaN or infinity
 * with the range minimum. Colour bytes are divided by 255 into 0..1. The LUT stage turns on only
 * for a LUT with a positive size that is not switched off. The mask stage turns on only for a mask
 * with positive dimensions, and the mask is fitted into the frame when a frame size is given.
 */
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// Turns a camera element's saved effects into the shader parameters of the camera filter chain.
/// Values are clamped to the ranges the shader documents; an absent LUT or mask leaves its stage off.
/// </summary>
internal static class CameraEffectsParamsBuilder
{
    public static GpuFilterParams Build(CameraEffectsDto effects, CubeLutData? lut = null,
        MaskOverlayData? mask = null, int frameWidth = 0, int frameHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(effects);
        var p = GpuFilterParams.Default;
        // Image correction is on unless explicitly switched off (older projects have no flag).
        if (effects.EnableImageCorrection != false)
        {
            p.Brightness = Clamp(effects.Brightness, -1, 1);
            p.Contrast = Clamp(effects.Contrast, 0.1, 4);
            p.Saturation = Clamp(effects.Saturation, 0, 3);
            p.Gamma = Clamp(effects.Gamma, 0.1, 2.9);
            // Wraps any hue into [0, 360): -30 gives -30 % 360 = -30, plus 360 = 330, % 360 = 330;
            // 725 gives 5.
            p.HueShift = (float)(((effects.Hue % 360) + 360) % 360);
            p.WbTemperature = Clamp(effects.WhiteBalanceTemperature, -1, 1);
            p.WbTint = Clamp(effects.WhiteBalanceTint, -1, 1);
            p.RedChannelBalance = Clamp(effects.RedChannelBalance, 0, 2);
            p.GreenChannelBalance = Clamp(effects.GreenChannelBalance, 0, 2);
            p.BlueChannelBalance = Clamp(effects.BlueChannelBalance, 0, 2);
            p.Sharpness = Clamp(effects.Sharpness, 0, 1);
        }
        // Mirroring applies even when image correction is switched off.
        p.FlipH = effects.EnableMirroredCamera;

        p.ChromakeyEnabled = effects.EnableChromakey;
        p.ChromakeyR = effects.ChromakeyColorR / 255f;
        p.ChromakeyG = effects.ChromakeyColorG / 255f;
        p.ChromakeyB = effects.ChromakeyColorB / 255f;
        p.ChromakeySimilarity = Clamp(effects.ChromakeySimilarity, 0, 1);
        p.ChromakeySmoothness = Clamp(effects.ChromakeyBlend, 0, 1);

        p.ColorKeyEnabled = effects.EnableColorKey;
        p.ColorKeyR = effects.ColorKeyColorR / 255f;
        p.ColorKeyG = effects.ColorKeyColorG / 255f;
        p.ColorKeyB = effects.ColorKeyColorB / 255f;
        p.ColorKeySimilarity = Clamp(effects.ColorKeySimilarity, 0, 1);
        p.ColorKeySmoothness = Clamp(effects.ColorKeySmoothness, 0, 1);

        p.LumaKeyEnabled = effects.EnableLumaKey;
        p.LumaKeyMin = Clamp(effects.LumaKeyMin, 0, 1);
        p.LumaKeyMax = Clamp(effects.LumaKeyMax, 0, 1);
        // A single saved smoothness drives both the lower and the upper edge of the luma key.
        p.LumaKeyMinSmooth = p.LumaKeyMaxSmooth = Clamp(effects.LumaKeySmoothness, 0, 1);

        p.BackgroundR = effects.BackgroundColorR / 255f;
        p.BackgroundG = effects.BackgroundColorG / 255f;
        p.BackgroundB = effects.BackgroundColorB / 255f;
        p.BackgroundA = effects.BackgroundColorA / 255f;

        p.DenoiseEnabled = effects.EnableGpuDenoise;
        p.DenoiseSigma = Clamp(effects.DenoiseSigma, 0.1, 10);
        p.DenoiseThreshold = Clamp(effects.DenoiseThreshold, 0, 1);
        p.AiBackgroundRemovalEnabled = effects.EnableAiBackgroundRemoval;
        p.AiDenoiseEnabled = effects.EnableAiDenoise;
        p.AutoFrameEnabled = effects.EnableAiAutoFrame;

        // As with image correction, a missing EnableLut flag counts as on.
        if (lut is { LutSize: > 0 } && effects.EnableLut != false)
        {
            p.LutEnabled = true;
            p.LutAmount = Clamp(effects.LutAmount, 0, 1);
            p.LutSize = lut.LutSize;
            p.LutTilesX = lut.TilesX;
            p.LutTilesY = lut.TilesY;
        }

        if (mask is { Width: > 0, Height: > 0 })
        {
            p.MaskEnabled = true;
            p.MaskOpacity = Clamp(effects.MaskOpacity, 0, 1);
            p.MaskTexW = mask.Width;
            p.MaskTexH = mask.Height;
            // The mask keeps its aspect and is centred inside the frame (normalised coordinates);
            // with no frame yet it covers the whole frame.
            p.MaskX = 0; p.MaskY = 0; p.MaskW = 1; p.MaskH = 1;
            if (frameWidth > 0 && frameHeight > 0)
            {
                // The scale that fits the whole mask in the frame. Example: a 1920x1080 frame and
                // a 1000x1000 mask give scale min(1.92, 1.08) = 1.08, so MaskW = 1080/1920 =
                // 0.5625 and MaskH = 1. That gives MaskX = 0.21875 and MaskY = 0, which
                // pillarboxes the mask in the centre.
                var scale = Math.Min((double)frameWidth / mask.Width, (double)frameHeight / mask.Height);
                p.MaskW = (float)(mask.Width * scale / frameWidth);
                p.MaskH = (float)(mask.Height * scale / frameHeight);
                p.MaskX = (1 - p.MaskW) / 2;
                p.MaskY = (1 - p.MaskH) / 2;
            }
        }
        return p;
    }

    /// <summary>
    /// A non-finite input falls to the minimum, so a NaN contrast becomes 0.1 and a NaN hue balance
    /// becomes 0.
    /// </summary>
    private static float Clamp(double value, double min, double max) =>
        (float)Math.Clamp(double.IsFinite(value) ? value : min, min, max);
}
