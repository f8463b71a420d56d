/*
 * Holds SkSL sources that turn an RGB source into BT.709 limited-range NV12 values, either as
 * separate luma and chroma passes or as a packed single target. Every pass floors its output
 * coordinate to a whole pixel.
 */
namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// SkSL sources rendering BT.709 limited-range NV12 luma and 2x2-averaged chroma from an RGB
/// source, either as separate planes or packed into one single-channel target.
/// </summary>
internal static class SkiaNv12Shader
{
    /// <summary>
    /// Luma maps 0–1 to 16/255–235/255 (0.0627451 + 0.8588235·y). Chroma averages four source texel
    /// centers in the sampled RGB values, then centers Cb/Cr on 128/255 with a span of 224/255.
    /// </summary>
    internal const string Common =
        "uniform shader source;\n\n" +
        "float nv12Luma(float2 pixel) {\n" +
        "    float3 rgb = source.eval(pixel + 0.5).rgb;\n" +
        "    float y = dot(rgb, float3(0.2126, 0.7152, 0.0722));\n" +
        "    return clamp(0.0627451 + 0.8588235 * y, 0.0, 1.0);\n" +
        "}\n\n" +
        "float2 nv12Chroma(float2 block) {\n" +
        "    float2 corner = block * 2.0 + 0.5;\n" +
        "    float3 rgb = (source.eval(corner).rgb + source.eval(corner + float2(1, 0)).rgb +\n" +
        "        source.eval(corner + float2(0, 1)).rgb + source.eval(corner + float2(1, 1)).rgb) * 0.25;\n" +
        "    float cb = dot(rgb, float3(-0.1146, -0.3854, 0.5));\n" +
        "    float cr = dot(rgb, float3(0.5, -0.4542, -0.0458));\n" +
        "    return clamp(float2(0.5019608) + 0.8784314 * float2(cb, cr), 0.0, 1.0);\n" +
        "}\n";

    /// <summary>
    /// Rows below sourceHeight hold luma. Later rows hold chroma for row y − sourceHeight,
    /// interleaved by column: x = 5 reads block 2, and 5 − 4 = 1 selects Cr, while even x selects
    /// Cb. The value is copied into all four components.
    /// </summary>
    internal const string Packed = Common +
        "uniform float sourceHeight;\n\n" +
        "half4 main(float2 coordinate) {\n" +
        "    float2 pixel = floor(coordinate);\n" +
        "    float value;\n" +
        "    if (pixel.y < sourceHeight) {\n" +
        "        value = nv12Luma(pixel);\n" +
        "    } else {\n" +
        "        float2 chroma = nv12Chroma(float2(floor(pixel.x * 0.5), pixel.y - sourceHeight));\n" +
        "        value = pixel.x - floor(pixel.x * 0.5) * 2.0 < 1.0 ? chroma.x : chroma.y;\n" +
        "    }\n" +
        "    return half4(value, value, value, value);\n" +
        "}";

    /// <summary>
    /// Luma is written to red, with alpha set to 1.
    /// </summary>
    internal const string Luma = Common +
        "half4 main(float2 coordinate) {\n" +
        "    float y = nv12Luma(floor(coordinate));\n" +
        "    return half4(y, 0, 0, 1);\n" +
        "}";

    /// <summary>
    /// Each output pixel is one 2x2 block, with Cb in red and Cr in green.
    /// </summary>
    internal const string Chroma = Common +
        "half4 main(float2 coordinate) {\n" +
        "    float2 uv = nv12Chroma(floor(coordinate));\n" +
        "    return half4(uv.x, uv.y, 0, 1);\n" +
        "}";
}
