using System;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Resolves camera FPS requests to the frame rate that native capture should
/// negotiate.
/// </summary>
public static class CameraFpsPlan
{
    /// <summary>Output rate used when none is given.</summary>
    public const double DefaultOutputFps = 60d;

    /// <summary>Fallback rate when the format reports no rate.</summary>
    public const double HighestFallbackFps = 60d;

    /// <summary>
    /// Non-positive format rates count as unknown and non-positive output rates fall back to 60.
    /// Mode 1 gives 60 when the format has no rate, while mode 2 gives the output rate instead.
    /// </summary>
    public static double Resolve(int fpsMode, double formatFps, double outputFps)
    {
        double currentFormatFps = formatFps > 0d ? formatFps : 0d;
        double currentOutputFps = outputFps > 0d ? outputFps : DefaultOutputFps;

        // Example in the default mode: a 120 fps format with a 60 fps output resolves to 60, and a
        // 30 fps format resolves to 30.
        return fpsMode switch
        {
            1 => currentFormatFps > 0d ? currentFormatFps : HighestFallbackFps,
            2 => currentFormatFps > 0d ? currentFormatFps : currentOutputFps,
            // Default: the format rate, capped at the output rate.
            _ => currentFormatFps > 0d
                ? Math.Min(currentFormatFps, currentOutputFps)
                : currentOutputFps,
        };
    }
}
