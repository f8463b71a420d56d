/*
 * Holds two SkSL shader sources for HDR output, kept as C# string constants. SkiaHdr10OutputShader
 * encodes linear Rec.709 into PQ YCbCr P010 codes through separate luma and chroma passes.
 * SkiaHdrDisplayShader turns linear HDR into displayable sRGB, applying a PQ-domain knee to the
 * brightest channel only when the peak exceeds white. The two sources use the same PQ curve
 * constants.
 */
namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// SkSL sources converting a linear Rec.709 render target to BT.2020 PQ YCbCr, stored as
/// limited-range 10-bit P010 codes: a luma plane and a 2x2-averaged chroma plane.
/// </summary>
internal static class SkiaHdr10OutputShader
{
    /// <summary>
    /// The prefix shared by both P010 passes. Samples are taken at pixel + 0.5, the texel center.
    /// cleanF16 maps NaN, because both comparisons fail, and anything beyond the half-float limit
    /// of ±65504 to 0. encodeYuv converts to BT.2020 primaries, clamps negatives, and scales so
    /// that 1.0 equals sdrWhiteNits. When the largest channel exceeds nominalPeakNits, all three
    /// channels are scaled by the same factor: with a peak of 1000 and channels (2000, 500, 0), the
    /// result is (1000, 250, 0). Y uses BT.2020 weights on the PQ values. storeP010 rounds to a
    /// limited-range 10-bit code and multiplies by 64/65535, placing that code in the top 10 bits
    /// of a 16-bit normalized value.
    /// </summary>
    private const string Common =
        "uniform shader source;\n" +
        "uniform float sdrWhiteNits;\n" +
        "uniform float nominalPeakNits;\n\n" +
        "float cleanF16(float value) {\n" +
        "    return value >= -65504.0 && value <= 65504.0 ? value : 0.0;\n" +
        "}\n\n" +
        "float3 loadLinear(float2 pixel) {\n" +
        "    float3 rgb = source.eval(pixel + 0.5).rgb;\n" +
        "    return float3(cleanF16(rgb.r), cleanF16(rgb.g), cleanF16(rgb.b));\n" +
        "}\n\n" +
        "float3 rec709ToRec2020(float3 rgb) {\n" +
        "    return float3(\n" +
        "        dot(rgb, float3(0.62740389593469903, 0.32928303837788370, 0.043313065687417225)),\n" +
        "        dot(rgb, float3(0.069097289358232075, 0.91954039507545871, 0.011362315566309178)),\n" +
        "        dot(rgb, float3(0.016391438875150280, 0.088013307877225749, 0.89559525324762401)));\n" +
        "}\n\n" +
        "float nitsToPq(float nits) {\n" +
        "    float powered = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);\n" +
        "    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * powered) /\n" +
        "        (1.0 + (2392.0 / 128.0) * powered), 2523.0 / 32.0);\n" +
        "}\n\n" +
        "float3 encodeYuv(float3 linearRec709) {\n" +
        "    float3 nits = max(rec709ToRec2020(linearRec709), float3(0.0)) * sdrWhiteNits;\n" +
        "    float maximum = max(nits.r, max(nits.g, nits.b));\n" +
        "    if (maximum > nominalPeakNits) nits *= nominalPeakNits / maximum;\n" +
        "    float3 encoded = float3(nitsToPq(nits.r), nitsToPq(nits.g), nitsToPq(nits.b));\n" +
        "    float y = dot(encoded, float3(0.2627, 1.0 - 0.2627 - 0.0593, 0.0593));\n" +
        "    return float3(y, 0.5 + (encoded.b - y) / (2.0 * (1.0 - 0.0593)),\n" +
        "        0.5 + (encoded.r - y) / (2.0 * (1.0 - 0.2627)));\n" +
        "}\n\n" +
        "float storeP010(float normalized, float span) {\n" +
        "    float code = floor(64.0 + clamp(normalized, 0.0, 1.0) * span + 0.5);\n" +
        "    return code * (64.0 / 65535.0);\n" +
        "}\n";

    /// <summary>
    /// Writes the luma code into the fourth component, with the first three left at zero. A span of
    /// 876 maps 0 to code 64 and 1 to code 940.
    /// </summary>
    internal const string Luma = Common +
        "half4 main(float2 coordinate) {\n" +
        "    float y = storeP010(encodeYuv(loadLinear(floor(coordinate))).x, 876.0);\n" +
        "    return half4(0, 0, 0, y);\n" +
        "}";

    /// <summary>
    /// Each output pixel covers the source's 2x2 block starting at twice its coordinate. The four
    /// samples are averaged in linear light before encoding. A span of 896 maps neutral 0.5 to code
    /// 512: floor(64 + 448 + 0.5) = 512. Cb goes in the first component and Cr in the second.
    /// </summary>
    internal const string Chroma = Common +
        "half4 main(float2 coordinate) {\n" +
        "    float2 origin = floor(coordinate) * 2.0;\n" +
        "    float3 average = (loadLinear(origin) + loadLinear(origin + float2(1, 0)) +\n" +
        "        loadLinear(origin + float2(0, 1)) + loadLinear(origin + float2(1, 1))) * 0.25;\n" +
        "    float3 yuv = encodeYuv(average);\n" +
        "    return half4(storeP010(yuv.y, 896.0), storeP010(yuv.z, 896.0), 0, 1);\n" +
        "}";
}

/// <summary>
/// Linear-light HDR display mapping followed by sRGB encoding in one offscreen pass.
/// A target at or above the content peak is an exact white/transfer conversion; a lower target
/// applies a knee curve to the maximum channel in PQ code values.
/// </summary>
internal static class SkiaHdrDisplayShader
{
    /// <summary>
    /// The input is premultiplied: alpha ≤ 0 returns transparent black, and otherwise color is
    /// divided by alpha and scaled to nits. No tone mapping happens when peakNits ≤ whiteNits, or
    /// when the brightest channel is at or below 0.610352 nits. Otherwise the brightest channel's
    /// PQ value, normalized to the PQ of peakNits, passes unchanged below knee = 1.5·outputPeak −
    /// 0.5. Above the knee a Hermite curve starts at slope 1 and ends flat at outputPeak. For
    /// example, outputPeak 0.8 gives a knee of 0.7, and an input of 1.0 maps to 0.8. If outputPeak
    /// &lt; 1/3, the knee is negative and the curve covers the whole range. The resulting nits
    /// ratio scales all channels, which are then sRGB-encoded and premultiplied again.
    /// </summary>
    internal const string Source =
        "uniform shader source;\n" +
        "uniform float whiteNits;\n" +
        "uniform float peakNits;\n\n" +
        "float nitsToPq(float nits) {\n" +
        "    float p = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);\n" +
        "    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * p) /\n" +
        "        (1.0 + (2392.0 / 128.0) * p), 2523.0 / 32.0);\n" +
        "}\n\n" +
        "float pqToNits(float code) {\n" +
        "    float p = pow(clamp(code, 0.0, 1.0), 32.0 / 2523.0);\n" +
        "    return 10000.0 * pow(max(p - (3424.0 / 4096.0), 0.0) /\n" +
        "        ((2413.0 / 128.0) - (2392.0 / 128.0) * p), 16384.0 / 2610.0);\n" +
        "}\n\n" +
        "float targetPq(float maximumPq) {\n" +
        "    float inputPeak = nitsToPq(peakNits);\n" +
        "    float normalized = clamp(maximumPq / inputPeak, 0.0, 1.0);\n" +
        "    float outputPeak = nitsToPq(whiteNits) / inputPeak;\n" +
        "    float knee = 1.5 * outputPeak - 0.5;\n" +
        "    float mapped = normalized;\n" +
        "    if (normalized > knee) {\n" +
        "        float t = (normalized - knee) / (1.0 - knee);\n" +
        "        float squared = t * t;\n" +
        "        float cubed = squared * t;\n" +
        "        mapped = (2.0 * cubed - 3.0 * squared + 1.0) * knee +\n" +
        "            (cubed - 2.0 * squared + t) * (1.0 - knee) +\n" +
        "            (-2.0 * cubed + 3.0 * squared) * outputPeak;\n" +
        "    }\n" +
        "    return mapped * inputPeak;\n" +
        "}\n\n" +
        "float linearToSrgb(float value) {\n" +
        "    value = clamp(value, 0.0, 1.0);\n" +
        "    return value <= 0.0031308 ? value * 12.92 :\n" +
        "        1.055 * pow(value, 1.0 / 2.4) - 0.055;\n" +
        "}\n\n" +
        "half4 main(float2 position) {\n" +
        "    float4 value = source.eval(position);\n" +
        "    if (value.a <= 0.0) return half4(0);\n" +
        "    float3 nits = value.rgb * (whiteNits / value.a);\n" +
        "    float maximum = max(max(nits.r, nits.g), nits.b);\n" +
        "    float scale = peakNits <= whiteNits || maximum <= 6.10352e-5 * 10000.0 ? 1.0 :\n" +
        "        pqToNits(targetPq(nitsToPq(maximum))) / max(6.10352e-5 * 10000.0, maximum);\n" +
        "    float3 normalized = nits * (scale / whiteNits);\n" +
        "    return half4(float3(linearToSrgb(normalized.r), linearToSrgb(normalized.g),\n" +
        "        linearToSrgb(normalized.b)) * value.a, value.a);\n" +
        "}";
}
