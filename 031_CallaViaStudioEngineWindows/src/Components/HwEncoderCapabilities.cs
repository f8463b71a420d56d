/*
 * Classifies encoder names by their suffix (_nvenc, _amf, _qsv) into vendors, and maps vendor IDs
 * to a preferred H.264 encoder. It also decides which zero-copy path an encoder can take, prunes
 * candidate encoders to the vendors actually present, and chooses a vendor-specific preset string
 * per quality tier. All name matching is ordinal and case-sensitive, so "H264_NVENC" counts as a
 * software encoder.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

public static class HwEncoderCapabilities
{
    public const uint VendorNvidia = 0x10DE;
    public const uint VendorAmd = 0x1002;
    public const uint VendorIntel = 0x8086;

    /// <summary>
    /// _qsv is left out here; its zero-copy path has separate rules below.
    /// </summary>
    public static bool SupportsD3D11ZeroCopy(string encoderName)
    {
        if (string.IsNullOrEmpty(encoderName)) return false;
        return encoderName.EndsWith("_nvenc", StringComparison.Ordinal)
            || encoderName.EndsWith("_amf", StringComparison.Ordinal);
    }

    /// <summary>
    /// This needs both a _qsv encoder and a compositor whose vendor ID equals VendorIntel. For
    /// example, "h264_qsv" with VendorAmd gives false.
    /// </summary>
    public static bool SupportsQsvDerivedZeroCopy(string encoderName, uint compositorVendorId)
    {
        if (string.IsNullOrEmpty(encoderName)) return false;
        return encoderName.EndsWith("_qsv", StringComparison.Ordinal)
            && compositorVendorId == VendorIntel;
    }

    public static bool ShouldUseQsvDerivedZeroCopy(
        string encoderName,
        uint compositorVendorId,
        string? optInValue)
    {
        // The opt-in must be exactly "1". null, "true" and " 1" all disable it.
        return string.Equals(optInValue, "1", StringComparison.Ordinal)
            && SupportsQsvDerivedZeroCopy(encoderName, compositorVendorId);
    }

    public static EncoderVendor VendorOf(string encoderName)
    {
        // Null, empty and unrecognised names all count as Software.
        if (string.IsNullOrEmpty(encoderName)) return EncoderVendor.Software;
        if (encoderName.EndsWith("_nvenc", StringComparison.Ordinal)) return EncoderVendor.Nvidia;
        if (encoderName.EndsWith("_amf", StringComparison.Ordinal)) return EncoderVendor.Amd;
        if (encoderName.EndsWith("_qsv", StringComparison.Ordinal)) return EncoderVendor.Intel;
        return EncoderVendor.Software;
    }

    /// <summary>
    /// Any other vendor ID yields null, so callers must handle having no preference.
    /// </summary>
    public static string? PreferredH264EncoderForVendor(uint vendorId) => vendorId switch
    {
        VendorNvidia => "h264_nvenc",
        VendorAmd => "h264_amf",
        VendorIntel => "h264_qsv",
        _ => null,
    };

    public static string[] FilterByAvailableVendors(
        IReadOnlyList<string> candidates,
        IReadOnlySet<uint> availableVendorIds)
    {
        // An empty vendor set means no filtering and no fallback. If candidates is already an
        // array, that same instance is returned rather than a copy.
        if (availableVendorIds.Count == 0) return candidates is string[] arr ? arr : candidates.ToArray();

        var filtered = new List<string>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // Software encoders are always kept. Hardware encoders survive only when their vendor
            // ID is in the set.
            bool isSupported = VendorOf(candidate) switch
            {
                EncoderVendor.Nvidia => availableVendorIds.Contains(VendorNvidia),
                EncoderVendor.Amd => availableVendorIds.Contains(VendorAmd),
                EncoderVendor.Intel => availableVendorIds.Contains(VendorIntel),
                _ => true,
            };
            if (isSupported) filtered.Add(candidate);
        }

        // If every candidate is dropped, the result falls back to "libopenh264". For example,
        // ["h264_nvenc","h264_qsv"] with only VendorAmd available becomes ["libopenh264"].
        if (filtered.Count == 0) filtered.Add("libopenh264");
        return filtered.ToArray();
    }

    /// <summary>
    /// An unknown tier falls back to each vendor's middle preset. Software and any other vendor get
    /// an empty string.
    /// </summary>
    public static string PresetFor(EncoderVendor vendor, EncoderQualityTier tier) => vendor switch
    {
        EncoderVendor.Nvidia => tier switch
        {
            EncoderQualityTier.Speed => "p1",
            EncoderQualityTier.Balanced => "p4",
            EncoderQualityTier.Quality => "p5",
            _ => "p4",
        },

        EncoderVendor.Intel => tier switch
        {
            EncoderQualityTier.Speed => "veryfast",
            EncoderQualityTier.Balanced => "medium",
            EncoderQualityTier.Quality => "veryslow",
            _ => "medium",
        },

        EncoderVendor.Amd => tier switch
        {
            EncoderQualityTier.Speed => "speed",
            EncoderQualityTier.Balanced => "balanced",
            EncoderQualityTier.Quality => "quality",
            _ => "balanced",
        },

        _ => string.Empty,
    };

    /// <summary>
    /// Only the exact strings p1 through p7 match.
    /// </summary>
    public static bool IsNvencPreset(string preset) => preset switch
    {
        "p1" or "p2" or "p3" or "p4" or "p5" or "p6" or "p7" => true,
        _ => false,
    };
}
