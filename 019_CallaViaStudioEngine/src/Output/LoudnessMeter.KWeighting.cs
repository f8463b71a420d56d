/*
 * Fills b and a with a fourth-order K-weighting filter for the given sample rate. Two biquads are
 * designed first, a shelf and then a high-pass, and their coefficient arrays are multiplied
 * together as polynomials into five taps each.
 */
namespace CallaVia.Studio.Engine.Output;

public sealed partial class LoudnessMeter
{
    /// <summary>
    /// BS.1770 K-weighting at any sample rate: the high-shelf pre-filter and the RLB high-pass,
    /// designed by bilinear transform and cascaded into one fourth-order section (a[0] is 1).
    /// </summary>
    private static void InitializeKWeighting(int sampleRate, double[] b, double[] a)
    {
        // k prewarps the bilinear transform for this sample rate, so the response is recomputed,
        // not fixed, when the rate changes.
        var k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate);
        const double shelfQ = 0.7071752369554196;
        var vh = Math.Pow(10.0, 3.999843853973347 / 20.0);
        var vb = Math.Pow(vh, 0.4996667741545416);
        var a0 = 1.0 + k / shelfQ + k * k;
        double[] shelfB = [(vh + vb * k / shelfQ + k * k) / a0, 2.0 * (k * k - vh) / a0, (vh - vb * k / shelfQ + k * k) / a0];
        double[] shelfA = [1.0, 2.0 * (k * k - 1.0) / a0, (1.0 - k / shelfQ + k * k) / a0];

        k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        const double highPassQ = 0.5003270373238773;
        var highPassA0 = 1.0 + k / highPassQ + k * k;
        // The high-pass numerator is fixed at 1, -2, 1, which places a double zero at DC.
        double[] highPassB = [1.0, -2.0, 1.0];
        double[] highPassA = [1.0, 2.0 * (k * k - 1.0) / highPassA0, (1.0 - k / highPassQ + k * k) / highPassA0];

        // The loop below accumulates with +=, so stale values must be cleared first; b and a need
        // at least five elements.
        Array.Clear(b);
        Array.Clear(a);
        for (var i = 0; i < 3; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                // This is polynomial multiplication. Example: b[0] = shelfB[0]·1 and b[4] =
                // shelfB[2]·1, while b[1] = shelfB[0]·(-2) + shelfB[1]·1. a[0] comes out as 1·1 =
                // 1.
                b[i + j] += shelfB[i] * highPassB[j];
                a[i + j] += shelfA[i] * highPassA[j];
            }
        }
    }
}
