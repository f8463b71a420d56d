/*
 * Wraps one compiled SKSL shader that keys out pixels whose Cb/Cr chroma lies close to a key
 * colour, then draws the result back over the same bitmap. Create compiles the shader and returns
 * null on failure. Each instance keeps one SKRuntimeShaderBuilder, which ApplyInPlace refills with
 * the source child and uniforms on every call. Apply only forwards to ApplyInPlace.
 */
using SkiaSharp;

namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// GPU 色度键（绿幕）效果器。
///
/// 在 CbCr 平面上计算像素与键色的距离：
///   - similarity:        小于该距离的像素被键出
///   - smoothness:        过渡带宽度
///   - spill_reduction:   过渡带内向亮度灰混合以减弱溢色
/// </summary>
public sealed class GpuChromakeyShader : IDisposable
{
    private readonly SKRuntimeEffect _effect;
    private bool _disposed;
    // SKRuntimeShaderBuilder 构造一次后常驻复用（每次调用只重新设置 uniform 与 children）。
    private SKRuntimeShaderBuilder? _builder;

    /// <summary>
    /// 色度键 SKSL：CbCr 距离 smoothstep 阈值 + 溢色减弱。
    /// </summary>
    private const string ChromakeySksl =
        "uniform shader src;\n" +
        "uniform half4 keyColor;\n" +
        "uniform half similarity;\n" +
        "uniform half smoothness;\n" +
        "uniform half spillReduction;\n" +
        "\n" +
        "half2 rgbToCbCr(half3 rgb) {\n" +
        "    half cb = -0.100644 * rgb.r - 0.338572 * rgb.g + 0.439216 * rgb.b + 0.501961;\n" +
        "    half cr =  0.439216 * rgb.r - 0.398942 * rgb.g - 0.040274 * rgb.b + 0.501961;\n" +
        "    return half2(cb, cr);\n" +
        "}\n" +
        "\n" +
        "half4 main(float2 fragCoord) {\n" +
        "    half4 pixel = src.eval(fragCoord);\n" +
        "    if (pixel.a < 0.01) return pixel;\n" +
        "\n" +
        "    half2 pixelCbCr = rgbToCbCr(pixel.rgb);\n" +
        "    half2 keyCbCr = rgbToCbCr(keyColor.rgb);\n" +
        "    half chromaDist = distance(pixelCbCr, keyCbCr);\n" +
        "\n" +
        "    half mask = smoothstep(similarity, similarity + smoothness, chromaDist);\n" +
        "\n" +
        "    if (spillReduction > 0.0 && mask > 0.0 && mask < 1.0) {\n" +
        "        half spillMask = smoothstep(similarity, similarity + smoothness * 2.0, chromaDist);\n" +
        "        half lum = dot(pixel.rgb, half3(0.299, 0.587, 0.114));\n" +
        "        half3 luminance = half3(lum, lum, lum);\n" +
        "        pixel.rgb = mix(luminance, pixel.rgb, max(spillMask, 1.0 - spillReduction));\n" +
        "    }\n" +
        "\n" +
        "    return half4(pixel.rgb * mask, pixel.a * mask);\n" +
        "}";

    /// <summary>
    /// Exposes the compiled effect so callers can build their own shaders from it. The effect is
    /// disposed together with this instance.
    /// </summary>
    public SKRuntimeEffect Effect => _effect;

    private GpuChromakeyShader(SKRuntimeEffect effect)
    {
        _effect = effect;
        _builder = new SKRuntimeShaderBuilder(effect);
    }

    /// <summary>创建色度键着色器，如果编译失败则返回 null。</summary>
    public static GpuChromakeyShader? Create()
    {
        // Compile errors and exceptions both end in null, unlike CameraFilterCanon.Create, which
        // throws.
        try
        {
            var effect = SKRuntimeEffect.CreateShader(ChromakeySksl, out var error);
            if (effect == null || !string.IsNullOrEmpty(error))
            {
                // An effect returned together with an error text is disposed before giving up.
                effect?.Dispose();
                return null;
            }

            return new GpuChromakeyShader(effect);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 在原位对 bitmap 应用色度键：同一 bitmap 既作源也作目标。
    /// 出错时静默返回，bitmap 保持原样或部分绘制。
    /// </summary>
    public void ApplyInPlace(SKBitmap bitmap, SKColor keyColor, float similarity = 0.15f, float smoothness = 0.1f, float spillReduction = 0.5f)
    {
        // Does nothing after Dispose, for a null bitmap, or once the builder has been cleared.
        if (_disposed || bitmap == null || _builder == null)
            return;

        try
        {
            using var canvas = new SKCanvas(bitmap);
            using var image = SKImage.FromPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes);
            using var shader = image.ToShader();

            _builder.Children["src"] = shader;
            // The key's alpha is fixed at 1; the shader only reads the key's rgb.
            _builder.Uniforms["keyColor"] = new[] { keyColor.Red / 255f, keyColor.Green / 255f, keyColor.Blue / 255f, 1f };
            // With the defaults, a pixel at chroma distance 0.15 or less gets mask 0 and becomes
            // fully transparent. A pixel at 0.25 or more is unchanged, and one at 0.2 gets mask
            // 0.5. Spill reduction 0.5 pulls the transition band at most halfway toward grey.
            _builder.Uniforms["similarity"] = similarity;
            _builder.Uniforms["smoothness"] = smoothness;
            _builder.Uniforms["spillReduction"] = spillReduction;

            // A fresh shader is built on each call and disposed once the rect is drawn.
            using var resultShader = _builder.Build();
            // Src blending replaces the destination pixels, alpha included, instead of
            // compositing, so keyed areas become transparent rather than keeping their old colour.
            using var paint = new SKPaint { Shader = resultShader, BlendMode = SKBlendMode.Src };
            canvas.DrawRect(0, 0, bitmap.Width, bitmap.Height, paint);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>在原位处理 source（同 <see cref="ApplyInPlace"/>），始终返回 null。</summary>
    public SKBitmap? Apply(SKBitmap source, SKColor keyColor, float similarity = 0.15f, float smoothness = 0.1f, float spillReduction = 0.5f)
    {
        if (_disposed || source == null)
            return null;

        ApplyInPlace(source, keyColor, similarity, smoothness, spillReduction);
        return null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // The builder is released and cleared before the effect it was made from, and the null
        // builder also makes ApplyInPlace return early.
        _builder?.Dispose();
        _builder = null;
        _effect.Dispose();
    }
}
