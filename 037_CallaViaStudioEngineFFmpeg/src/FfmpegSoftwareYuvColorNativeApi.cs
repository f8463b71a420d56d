/*
 * Exposes two libswscale calls behind ISoftwareYuvColorNativeApi as a single shared instance.
 * SoftwareYuvColorContract.ConfigureSws uses it by default, and other implementations of the
 * interface can take its place.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg;

internal sealed class FfmpegSoftwareYuvColorNativeApi : ISoftwareYuvColorNativeApi
{
    private FfmpegSoftwareYuvColorNativeApi()
    {
    }

    public static FfmpegSoftwareYuvColorNativeApi Instance { get; } = new();

    public unsafe int* GetCoefficients(int colorspace)
    {
        return ffmpeg.sws_getCoefficients(colorspace);
    }

    public unsafe int SetColorspaceDetails(
        SwsContext* context,
        in int_array4 inverseCoefficients,
        int sourceRange,
        in int_array4 destinationCoefficients,
        int destinationRange,
        int brightness,
        int contrast,
        int saturation)
    {
        // Forwards every argument unchanged and returns libswscale's status code. A negative value
        // is treated as failure by the caller.
        return ffmpeg.sws_setColorspaceDetails(
            context,
            inverseCoefficients,
            sourceRange,
            destinationCoefficients,
            destinationRange,
            brightness,
            contrast,
            saturation);
    }
}
