/*
 * Carries a pair of peak luminance values for tone mapping. Create validates both values, and it
 * is the only way to set nonzero peaks, because the constructor is private and the properties have
 * no setter. Sdr is the default value, with both peaks zero.
 */
using System;
namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Source and target peak luminance, in nits, for HDR tone mapping.
/// Display adaptation state is intentionally absent.
/// </summary>
public readonly record struct HdrToneMapParameters
{
    private HdrToneMapParameters(float inputPeakNits, float outputPeakNits)
    {
        InputPeakNits = inputPeakNits;
        OutputPeakNits = outputPeakNits;
    }

    /// <summary>SDR content: no tone mapping, so no peaks are specified.</summary>
    public static HdrToneMapParameters Sdr => default;

    public float InputPeakNits { get; }
    public float OutputPeakNits { get; }
    /// <summary>
    /// Repeats Create's range test, so Sdr and default values (0, 0) report false, while
    /// Create(1000, 400) reports true.
    /// </summary>
    public bool IsSpecified =>
        float.IsFinite(InputPeakNits)
        && float.IsFinite(OutputPeakNits)
        && InputPeakNits > 0
        && InputPeakNits <= 10000
        && OutputPeakNits > 0
        && OutputPeakNits <= 10000;

    public static HdrToneMapParameters Create(
        float inputPeakNits,
        float outputPeakNits)
    {
        // IsFinite is what rejects NaN, since NaN compares false against both bounds and would
        // otherwise pass.
        if (!float.IsFinite(inputPeakNits)
            || inputPeakNits <= 0
            || inputPeakNits > 10000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(inputPeakNits),
                inputPeakNits,
                "HDR input peak must be finite and in (0, 10000] nits.");
        }
        if (!float.IsFinite(outputPeakNits)
            || outputPeakNits <= 0
            || outputPeakNits > 10000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(outputPeakNits),
                outputPeakNits,
                "HDR output peak must be finite and in (0, 10000] nits.");
        }
        return new HdrToneMapParameters(
            inputPeakNits,
            outputPeakNits);
    }
}
