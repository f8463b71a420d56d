/*
 * Converts elapsed nanoseconds into frame-rate tick PTS values and keeps recording PTS strictly
 * increasing.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

public static class VideoPtsPolicy
{
    /// <summary>
    /// From the second frame on, a PTS not above the previous one is bumped to previous plus one:
    /// at 30 fps with previous 10, 0.34 s gives 10.2, which rounds to 10 and becomes 11.
    /// </summary>
    public static long Recording(
        ref long frameCount,
        ref long videoPtsCounter,
        int frameRate,
        long elapsedTimestampNs)
    {
        frameCount++;
        var next = QuantizeTimestampNs(elapsedTimestampNs, frameRate, 1);
        if (next <= videoPtsCounter && frameCount > 1)
        {
            next = videoPtsCounter + 1;
        }

        videoPtsCounter = next;
        return next;
    }

    internal static long QuantizeTimestampNs(
        long elapsedTimestampNs,
        int frameRateNumerator,
        int frameRateDenominator)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(elapsedTimestampNs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateDenominator);

        Int128 numerator = (Int128)elapsedTimestampNs * frameRateNumerator;
        Int128 denominator = (Int128)1_000_000_000L * frameRateDenominator;
        Int128 quotient = numerator / denominator;
        Int128 remainder = numerator % denominator;
        Int128 twice = remainder * 2;
        // Rounds half to even, and Int128 keeps nanoseconds times rate from overflowing: at 30/1,
        // 50 ms is 1.5 ticks and rounds to 2, while at 2/1, 1.25 s is 2.5 ticks and stays 2.
        if (twice > denominator || twice == denominator && (quotient & 1) != 0)
        {
            quotient++;
        }

        if (quotient > long.MaxValue)
        {
            throw new OverflowException("Video PTS exceeds Int64 range.");
        }

        return (long)quotient;
    }
}
