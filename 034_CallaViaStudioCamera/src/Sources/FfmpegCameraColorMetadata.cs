using global::FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.Sources;

/// <summary>
/// Range and matrix of a decoded camera frame: an explicit option wins ("full"/"partial",
/// "709"/"601"), then the frame's tags, then the codec's, then full-range JPEG and the 720-line
/// rule like the other capture backends.
/// </summary>
internal static class FfmpegCameraColorMetadata
{
    public static bool IsFullRange(AVColorRange frameRange, AVColorRange codecRange, string? option) => option switch
    {
        "full" => true,
        "partial" => false,
        _ => (frameRange != AVColorRange.AVCOL_RANGE_UNSPECIFIED ? frameRange : codecRange)
            == AVColorRange.AVCOL_RANGE_JPEG
    };

    public static bool IsBt709(AVColorSpace frameSpace, AVColorSpace codecSpace, int width, int height, string? option)
    {
        switch (option)
        {
            case "709": return true;
            case "601": return false;
        }
        var tagged = frameSpace != AVColorSpace.AVCOL_SPC_UNSPECIFIED ? frameSpace : codecSpace;
        return tagged switch
        {
            AVColorSpace.AVCOL_SPC_BT709 => true,
            AVColorSpace.AVCOL_SPC_BT470BG or AVColorSpace.AVCOL_SPC_SMPTE170M => false,
            _ => width >= 1280 && height >= 720
        };
    }
}
