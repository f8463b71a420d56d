/*
 * Holds validated HDR10 output levels (SDR white, nominal peak and optional static metadata),
 * built either through Create or by JSON deserialization, and both run the same checking
 * constructor.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// HDR10/BT.2020/PQ output settings. Only finite, bounded values are accepted.
/// </summary>
public sealed record Hdr10OutputSettings
{
    /// <summary>
    /// Stored as a string and parsed with the invariant culture, so the value does not depend on
    /// the locale's decimal separator.
    /// </summary>
    internal const string Rec2020ToRec709MaximumComponentGain =
        "1.6604910021084345";
    /// <summary>
    /// Equals 10000 × gain / 65504 (Half.MaxValue), about 0.2535 nits. Put another way, 10000 nits
    /// scaled by the gain and divided by SDR white must not exceed the largest half-precision
    /// value.
    /// </summary>
    private static readonly double MinimumLinearRec709F16WhiteNits =
        10000d * double.Parse(
            Rec2020ToRec709MaximumComponentGain,
            CultureInfo.InvariantCulture) / (float)Half.MaxValue;

    /// <summary>
    /// Marked for System.Text.Json so that deserialized settings pass the same range checks; the
    /// parameter names match the properties.
    /// </summary>
    [JsonConstructor]
    private Hdr10OutputSettings(
        float sdrWhiteNits,
        float nominalPeakNits,
        HdrStaticMetadata? metadata)
    {
        if (!float.IsFinite(sdrWhiteNits) || sdrWhiteNits <= 0 || sdrWhiteNits > 10000f)
            throw new ArgumentOutOfRangeException(
                nameof(sdrWhiteNits),
                "SDR white must be finite and in (0, 10000] nits.");
        // Peak may equal SDR white but not fall below it; NaN and infinities are rejected by
        // IsFinite first.
        if (!float.IsFinite(nominalPeakNits) ||
            nominalPeakNits < sdrWhiteNits ||
            nominalPeakNits > 10000f)
            throw new ArgumentOutOfRangeException(
                nameof(nominalPeakNits),
                "Nominal peak must be finite, at least SDR white and at most 10000 nits.");
        // Null metadata is allowed; otherwise the validator's failure text becomes the exception
        // message.
        if (metadata is { } staticMetadata &&
            !HdrStaticMetadataValidator.TryValidate(staticMetadata, out var metadataFailure))
            throw new ArgumentException(metadataFailure, nameof(metadata));

        SdrWhiteNits = sdrWhiteNits;
        NominalPeakNits = nominalPeakNits;
        Metadata = metadata;
    }

    public float SdrWhiteNits { get; }
    public float NominalPeakNits { get; }
    public HdrStaticMetadata? Metadata { get; }

    /// <summary>
    /// Kept separate from construction, so settings with SDR white below about 0.2535 nits can
    /// exist until this check runs.
    /// </summary>
    internal void ValidateLinearRec709F16Scene()
    {
        if (SdrWhiteNits < MinimumLinearRec709F16WhiteNits)
            throw new NotSupportedException(
                "HDR SDR white is too low to preserve the full PQ range and BT.2020 gamut in a linear Rec709 RGBA16F scene.");
    }

    public static Hdr10OutputSettings Create(
        float sdrWhiteNits,
        float nominalPeakNits,
        HdrStaticMetadata? metadata = null) =>
        new(sdrWhiteNits, nominalPeakNits, metadata);
}
