
/*
 * Holds an output's width, height and frame rate as a numerator and denominator.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record OutputVideoFormatSnapshot(
    int Width,
    int Height,
    int FrameRateNumerator,
    int FrameRateDenominator);
