/*
 * Wraps the native software-scaler colour calls: looking up a colorspace's coefficient table and
 * applying coefficients, ranges and picture adjustments.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg
{
    internal unsafe interface ISoftwareYuvColorNativeApi
    {
        int* GetCoefficients(int colorspace);

        /// <summary>
        /// Inverse coefficients and source range come first, then destination coefficients and
        /// range.
        /// </summary>
        int SetColorspaceDetails(
            SwsContext* context,
            in int_array4 inverseCoefficients,
            int sourceRange,
            in int_array4 destinationCoefficients,
            int destinationRange,
            int brightness,
            int contrast,
            int saturation);
    }
}
