/*
 * Assembles SkSL source text for output scaling from three pieces: child-shader uniform
 * declarations, a kernel body defining scalePixel, and a main function. The main maps each
 * destination coordinate into source space through sourceScale and prepares the sample for output.
 * Create picks a fixed kernel text or generates an area kernel whose loop counts depend on the
 * source and destination sizes. The HDR main keeps values in the working space, while the SDR main
 * unpremultiplies, encodes with the SkSL fromLinearSrgb intrinsic and re-premultiplies. The caller
 * supplies the children and the sourceScale uniform named in the declarations.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Builds the output scaling shader for a resolved scale kernel.
/// </summary>
internal static class SkiaOutputScaleShader
{
    #region HDR shader
    // HDR pixels stay in the working space for all spatial sampling; scaling
    // never crosses the delivery transfer function.
    private const string HdrMain = """

        half4 main(float2 coord) {
            float4 color = scalePixel(coord * sourceScale);
            float alpha = clamp(color.a, 0.0, 1.0);
            if (color.a <= 0.0)
                return half4(0.0);
            return half4(color.rgb * (alpha / color.a), alpha);
        }
        """;
    #endregion

    #region SDR shader
    /// <summary>
    /// Clamping rgb to [0, alpha] before dividing keeps the unpremultiplied colour in 0..1, so
    /// kernel overshoot from negative bicubic or Lanczos weights never reaches the transfer
    /// function; zero alpha returns transparent black.
    /// </summary>
    private const string Main = """

        half4 main(float2 coord) {
            float4 color = scalePixel(coord * sourceScale);
            float alpha = clamp(color.a, 0.0, 1.0);
            if (alpha <= 0.0)
                return half4(0.0);
            float3 linearRgb = clamp(color.rgb, float3(0.0), float3(alpha)) / alpha;
            return half4(fromLinearSrgb(half3(linearRgb)) * half(alpha), half(alpha));
        }
        """;
    #endregion

    #region Bilinear
    /// <summary>
    /// A single tap through the linearly filtered child; coord * sourceScale maps a destination
    /// pixel center into source space, so scaling 1920 to 1280 gives a step of 1.5 and destination
    /// 0.5 samples source 0.75.
    /// </summary>
    private const string Bilinear = """
        float4 scalePixel(float2 pos) {
            return float4(linearSource.eval(pos));
        }
        """;
    #endregion

    #region Bilinear low resolution
    // Eight bilinear taps spread across the source footprint at odd sixteenths
    // of the scale step, averaged with equal weights.
    private const string BilinearLowResolution = """
        float4 scalePixel(float2 pos) {
            float2 step1 = sourceScale * 0.0625;
            float2 step3 = sourceScale * 0.1875;
            float2 step5 = sourceScale * 0.3125;
            float2 step7 = sourceScale * 0.4375;
            float4 color = float4(linearSource.eval(pos + float2( step1.x, -step3.y)));
            color += float4(linearSource.eval(pos + float2(-step1.x,  step3.y)));
            color += float4(linearSource.eval(pos + float2( step5.x,  step1.y)));
            color += float4(linearSource.eval(pos + float2(-step3.x, -step5.y)));
            color += float4(linearSource.eval(pos + float2(-step5.x,  step5.y)));
            color += float4(linearSource.eval(pos + float2(-step7.x, -step1.y)));
            color += float4(linearSource.eval(pos + float2( step3.x,  step7.y)));
            color += float4(linearSource.eval(pos + float2( step7.x, -step7.y)));
            return color * 0.125;
        }
        """;
    #endregion

    #region Bicubic
    // Four-tap Keys cubic convolution with a = -0.75.
    private const string Bicubic = """
        float4 bicubicWeight4(float x) {
            return float4(
                ((-0.75 * x + 1.5) * x - 0.75) * x,
                (1.25 * x - 2.25) * x * x + 1.0,
                ((-1.25 * x + 1.5) * x + 0.75) * x,
                (0.75 * x - 0.75) * x * x);
        }

        float4 bicubicLine(float x, float y, float4 taps) {
            float4 color = float4(nearestSource.eval(float2(x - 1.0, y))) * taps.x;
            color += float4(nearestSource.eval(float2(x, y))) * taps.y;
            color += float4(nearestSource.eval(float2(x + 1.0, y))) * taps.z;
            return color + float4(nearestSource.eval(float2(x + 2.0, y))) * taps.w;
        }

        float4 scalePixel(float2 pos) {
            float2 pos1 = floor(pos - 0.5) + 0.5;
            float2 f = pos - pos1;
            float4 rowTaps = bicubicWeight4(f.x);
            float4 colTaps = bicubicWeight4(f.y);
            float4 total = bicubicLine(pos1.x, pos1.y - 1.0, rowTaps) * colTaps.x;
            total += bicubicLine(pos1.x, pos1.y, rowTaps) * colTaps.y;
            total += bicubicLine(pos1.x, pos1.y + 1.0, rowTaps) * colTaps.z;
            return total + bicubicLine(pos1.x, pos1.y + 2.0, rowTaps) * colTaps.w;
        }
        """;
    #endregion

    #region Lanczos
    /// <summary>
    /// Six taps per axis at offsets -2..3 from the texel center at or left of pos, weighted by a
    /// three-lobe windowed sinc. The guard returns 1 at zero to avoid 0/0, and the weights are
    /// divided by their sum so a flat image stays flat. When pos lies on a texel center, fNeg is 0
    /// and the weights are (0, 0, 1, 0, 0, 0), reproducing the source pixel.
    /// </summary>
    private const string Lanczos = """
        float lanczosWeight(float x) {
            if (abs(x) < 0.000001)
                return 1.0;
            float xPi = x * 3.141592654;
            return 3.0 * sin(xPi) * sin(xPi / 3.0) / (xPi * xPi);
        }

        void lanczosWeight6(float fNeg, out float3 tap012, out float3 tap345) {
            tap012 = float3(lanczosWeight(fNeg - 2.0), lanczosWeight(fNeg - 1.0), lanczosWeight(fNeg));
            tap345 = float3(lanczosWeight(fNeg + 1.0), lanczosWeight(fNeg + 2.0), lanczosWeight(fNeg + 3.0));
            float inverseSum = 1.0 / (tap012.x + tap012.y + tap012.z + tap345.x + tap345.y + tap345.z);
            tap012 *= inverseSum;
            tap345 *= inverseSum;
        }

        float4 lanczosLine(float x, float y, float3 tap012, float3 tap345) {
            float4 color = float4(nearestSource.eval(float2(x - 2.0, y))) * tap012.x;
            color += float4(nearestSource.eval(float2(x - 1.0, y))) * tap012.y;
            color += float4(nearestSource.eval(float2(x, y))) * tap012.z;
            color += float4(nearestSource.eval(float2(x + 1.0, y))) * tap345.x;
            color += float4(nearestSource.eval(float2(x + 2.0, y))) * tap345.y;
            return color + float4(nearestSource.eval(float2(x + 3.0, y))) * tap345.z;
        }

        float4 scalePixel(float2 pos) {
            float2 pos2 = floor(pos - 0.5) + 0.5;
            float2 fNeg = pos2 - pos;
            float3 row012;
            float3 row345;
            float3 col012;
            float3 col345;
            lanczosWeight6(fNeg.x, row012, row345);
            lanczosWeight6(fNeg.y, col012, col345);
            float4 total = lanczosLine(pos2.x, pos2.y - 2.0, row012, row345) * col012.x;
            total += lanczosLine(pos2.x, pos2.y - 1.0, row012, row345) * col012.y;
            total += lanczosLine(pos2.x, pos2.y, row012, row345) * col012.z;
            total += lanczosLine(pos2.x, pos2.y + 1.0, row012, row345) * col345.x;
            total += lanczosLine(pos2.x, pos2.y + 2.0, row012, row345) * col345.y;
            return total + lanczosLine(pos2.x, pos2.y + 3.0, row012, row345) * col345.z;
        }
        """;
    #endregion

    /// <summary>
    /// All four sizes must be positive before any kernel uses them, since CreateArea divides by the
    /// destination size.
    /// </summary>
    internal static string Create(
        OutputScaleKernel kernel,
        int sourceWidth,
        int sourceHeight,
        int width,
        int height,
        bool isHdr = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Any kernel not listed here, Nearest included, throws. The bicubic body weights four
        // point taps per axis from the texel center at or left of pos. At fraction 0.5 the weights
        // are (-0.09375, 0.59375, 0.59375, -0.09375), which sum to 1; at fraction 0 they are (0,
        // 1, 0, 0).
        string body = kernel switch
        {
            OutputScaleKernel.Bilinear => Bilinear,
            OutputScaleKernel.BilinearLowResolution => BilinearLowResolution,
            OutputScaleKernel.Bicubic => Bicubic,
            OutputScaleKernel.Lanczos => Lanczos,
            OutputScaleKernel.Area => CreateArea(sourceWidth, sourceHeight, width, height),
            _ => throw new ArgumentOutOfRangeException(
                nameof(kernel), kernel, "Output scaling requires a resolved non-bypass kernel.")
        };
        // Declares only the children the chosen body samples: linearSource for the bilinear kinds,
        // nearestSource for point-tap kernels, and both for the remaining case, which among valid
        // kernels is Area.
        string declarations = kernel is
            OutputScaleKernel.Bilinear or OutputScaleKernel.BilinearLowResolution ? "uniform shader linearSource;\n" :
            kernel is
            OutputScaleKernel.Nearest or OutputScaleKernel.Bicubic or OutputScaleKernel.Lanczos ? "uniform shader nearestSource;\n" :
            "uniform shader nearestSource;\nuniform shader linearSource;\n";
        // Order matters: declarations and sourceScale precede the body, and scalePixel is defined
        // before main calls it.
        return declarations + "uniform float2 sourceScale;\n" + body + (isHdr ? HdrMain : Main);
    }

    /// <summary>
    /// Each loop count covers the widest run of texels a destination footprint can touch: the
    /// ceiling of the ratio, plus one when the ratio is fractional because an unaligned footprint
    /// can straddle an extra texel, capped at the source size. 1920 to 1280 gives ceil(1.5) = 2
    /// plus 1 = 3 taps, 3840 to 1920 gives 2, and 1280 to 1920 gives 1 plus 1 = 2.
    /// </summary>
    private static string CreateArea(int sourceWidth, int sourceHeight, int width, int height)
    {
        int tapsX = (int)Math.Min(
            sourceWidth,
            (sourceWidth + (long)width - 1) / width + (sourceWidth % width != 0 ? 1 : 0));
        int tapsY = (int)Math.Min(
            sourceHeight,
            (sourceHeight + (long)height - 1) / height + (sourceHeight % height != 0 ? 1 : 0));
        // The counts become integer literals, formatted invariantly, so the loops have constant
        // bounds. Each texel is weighted by its overlap with the footprint [sourceMin, sourceMax),
        // and dividing by the footprint area makes the weights total 1 when the footprint lies
        // inside the image.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $$"""
            float4 scalePixel(float2 pos) {
                float2 sourceMin = pos - 0.5 * sourceScale;
                float2 sourceMax = sourceMin + sourceScale;
                float2 begin = floor(sourceMin);
                float4 total = float4(0.0);
                for (int y = 0; y < {{tapsY}}; y++) {
                    float sy = begin.y + float(y);
                    float coverageY = max(0.0, min(sy + 1.0, sourceMax.y) - max(sy, sourceMin.y));
                    for (int x = 0; x < {{tapsX}}; x++) {
                        float sx = begin.x + float(x);
                        float coverageX = max(0.0, min(sx + 1.0, sourceMax.x) - max(sx, sourceMin.x));
                        total += coverageX * coverageY * float4(nearestSource.eval(float2(sx, sy) + 0.5));
                    }
                }
                return total / (sourceScale.x * sourceScale.y);
            }
            """);
    }
}
