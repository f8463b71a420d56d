/*
 * Chooses whether the compressor meter shows detector level or gain reduction.
 */
namespace CallaVia.Studio.Controls.Audio;

public enum CompressorMeterMode
{
    DetectorLevel,
    GainReduction
}
