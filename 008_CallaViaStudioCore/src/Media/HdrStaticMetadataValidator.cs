/*
 * Checks HDR10 static mastering metadata, reporting one fixed message for whichever rule group
 * fails first: chromaticity ranges, then gamut shape, luminance and light levels.
 */
namespace CallaVia.Studio.Core.Media;

public static class HdrStaticMetadataValidator
{
    public static bool TryValidate(HdrStaticMetadata metadata, out string? error)
    {
        if (!IsChromaticityValid(metadata.RedPrimary) || !IsChromaticityValid(metadata.GreenPrimary) ||
            !IsChromaticityValid(metadata.BluePrimary) || !IsChromaticityValid(metadata.WhitePoint))
        {
            error = "Mastering chromaticity requires x >= 0, y > 0 and x + y <= 1 in 1/50000 units.";
            return false;
        }

        // Cross product of green−red and blue−red in long; zero means the three primaries are
        // collinear, e.g. red (1,1), green (2,2), blue (3,3) gives 1·2 − 1·2 = 0.
        long cross =
            ((long)metadata.GreenPrimary.X - metadata.RedPrimary.X) * ((long)metadata.BluePrimary.Y - metadata.RedPrimary.Y) -
            ((long)metadata.GreenPrimary.Y - metadata.RedPrimary.Y) * ((long)metadata.BluePrimary.X - metadata.RedPrimary.X);
        if (cross == 0 || metadata.MaxMasteringLuminanceTenThousandthsNits == 0 ||
            metadata.MaxMasteringLuminanceTenThousandthsNits > 100_000_000 ||
            metadata.MinMasteringLuminanceTenThousandthsNits >= metadata.MaxMasteringLuminanceTenThousandthsNits ||
            metadata.MaxContentLightLevelNits > 10_000 || metadata.MaxFrameAverageLightLevelNits > 10_000 ||
            (metadata.MaxContentLightLevelNits != 0 &&
             metadata.MaxFrameAverageLightLevelNits > metadata.MaxContentLightLevelNits))
        {
            error = "HDR10 metadata requires non-collinear primaries, 0 <= minimum < maximum <= 10000 nits, " +
                    "and unknown (zero) or physically consistent content-light levels.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool IsChromaticityValid(VideoChromaticity value)
    {
        var x = value.X;
        var y = value.Y;
        // 50000 is 1.0 in these units, so (34000, 16000) passes and (34000, 16001) fails.
        return y > 0 && x <= 50_000 && y <= 50_000 && x + y <= 50_000;
    }
}
