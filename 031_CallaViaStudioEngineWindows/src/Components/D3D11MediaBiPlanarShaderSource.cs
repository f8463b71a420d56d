/*
 * Holds HLSL source as C# string constants that are joined into shader programs for drawing a
 * planar YUV video frame into a rectangle of the render target. Every program begins with the
 * shared header (constant buffers b0 and b1, the quad vertex shader and the color-correction
 * helper), followed by the conversion helpers on b2. The array variants read slice 0 of NV12 or
 * P010 texture arrays, and the plain variants read NV12 Texture2D planes. The P010 path fetches
 * texels with Load and blends four neighbours itself, clamping to a luma grid twice
 * VisibleChromaSize so only the visible area is read. The HDR variants append the b3 scene
 * functions after a complete SDR program, because HLSL needs every buffer and function declared
 * before it is used.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Static and stateless: each exposed string is a compile-time concatenation of constants, so no
/// shader text is assembled at run time.
/// </summary>
internal static class D3D11MediaBiPlanarShaderSource
{
    /// <summary>
    /// HLSL packs cbuffer fields into 16-byte registers and a float4 cannot straddle one, so the
    /// pad fields hold alignment and uploaded data must follow the same layout. VSQuad draws six
    /// vertices with no vertex buffer: two triangles whose corners DstRect maps into [0,1] space,
    /// then pos*(2,-2)+(-1,1) gives clip space with y pointing down. For example, corner (1,1) with
    /// DstRect (0.25,0.25,0.5,0.5) lands at (0.75,0.75), which is clip (0.5,-0.5). Rotation scales
    /// x by the aspect before turning, so angles stay true on wide targets. ccApply raises each
    /// channel to f_ccGamma, then applies a 3×4 affine matrix.
    /// </summary>
    private const string SourceHeader = """

cbuffer SourceCB : register(b0) {
    float4 DstRect;    // x, y, w, h в нормализованных [0,1] координатах
    float Opacity;
    float TexScaleX;   // visibleW / textureW (1.0 для tight texture)
    float TexScaleY;   // visibleH / textureH
    float TexOffsetX;
    float4 RotSCA;     // x=sin, y=cos, z=RT aspect (W/H), w=TexOffsetY
};

// Filter uniforms (port из SKSL GpuYuvConvertShader)
cbuffer FilterCB : register(b1) {
    float f_brightness;    // -1..1, default 0
    float f_contrast;      // 0..3, default 1
    float f_saturation;    // 0..3, default 1
    float f_gamma;         // 0.1..3, default 1
    float f_hueShift;      // degrees, default 0
    float f_sharpAmount;   // 0..1, default 0
    float f_flipH;         // 0 or 1
    float f_flipV;         // 0 or 1
    // Chromakey
    float f_chromakeyOn;
    float f_keyCb;         // pre-computed on CPU
    float f_keyCr;
    float f_similarity;
    float f_smoothness;
    float f_spillReduction;
    // Color key
    float f_colorKeyOn;
    float f_colorKeyR;
    float f_colorKeyG;
    float f_colorKeyB;
    float f_colorKeySimilarity;
    float f_colorKeySmoothness;
    // Luma key
    float f_lumaKeyOn;
    float f_lumaMin;
    float f_lumaMax;
    float f_lumaMinSmooth;
    float f_lumaMaxSmooth;
    float f_isFullRange;   // 0 or 1
    float f_isBt709;       // 0 or 1
    float2 f_videoSize;    // pixels (for sharpness/denoise neighbor sampling)
    // Denoise
    float f_denoiseOn;
    float f_denoiseSigma;
    float f_denoiseThreshold;
    // LUT
    float f_lutOn;
    float f_lutAmount;
    float f_lutSize;
    float f_lutTilesX;
    float f_lutTilesY;
    // Mask overlay
    float f_maskOn;
    float f_maskOpacity;
    float4 f_maskRect;     // x, y, w, h in normalized coords
    float2 f_maskTexSize;  // overlay image size
    float2 _pad2;
    // ── Color correction (ObsColorCorrection applied-form) ──
    // Appended at END: existing offsets байт-в-байт неизменны (cbuffer-safe).
    // Старые f_brightness/contrast/saturation/gamma/hueShift НЕ читаются PSNv12
    // (canon CC = pow(gamma)+матрица), оставлены для стабильности layout.
    float f_ccOn;          // 0/1
    float f_ccGamma;       // ObsColorCorrection.Result.GammaExp
    float f_ccR0; float f_ccR1;   // out.r = ccR·(pr,pg,pb,1)
    float f_ccR2; float f_ccR3;
    float f_ccG0; float f_ccG1;
    float f_ccG2; float f_ccG3;
    float f_ccB0; float f_ccB1;
    float f_ccB2; float f_ccB3;
    float _ccpad0; float _ccpad1;
    // ── AI segmentation mask ──
    // Appended at END: cbuffer-safe pattern (existing offsets неизменны).
    // f_aiMaskTexSize присутствует для информативности — фактический sampling
    // использует hardware bilinear upscale (low-res mask → camera-res).
    // Mirror SkSL CameraFilterCanon `aiOn` + `aiMaskPlane` Pass-2 branch.
    float f_aiOn;                  // 0/1
    float _aipad0;
    float2 f_aiMaskTexSize;        // mask grid (e.g. 256,144)
    // ── AI mask edge post-processing (Maxine finger fix) ──
    float f_aiMaskThreshold;       // [0..0.5] cutoff
    float f_aiEdgeSharpness;       // [0..1] gamma push
    float f_aiMode;                // 0=Transparent, 1=Blur, 2=Image, 3=SolidColor
    float f_aiBgBlurStrength;      // [0..1] для aiMode=1
    // ── Background fill mode parameters ──
    float4 f_aiBgColor;            // RGB+A для aiMode=3 (SolidColor)
    // ── Global replacement background ──
    float f_backgroundMode;
    float f_backgroundBlurStrength;
    float _backgroundPad0;
    float _backgroundPad1;
    float4 f_backgroundColor;
    // ── Camera auto-rotation (camera-autorotation) — appended at END, cbuffer-safe ──
    // Counter-clockwise quarter turns (0..3) that show the camera frame upright: the element's output is the turned frame.
    float f_rotation;
    float f_aiMaskRotation;
    float _rotationPad1;
    float _rotationPad2;
    float f_autoFrameOn;
    float f_autoFrameX;
    float f_autoFrameY;
    float f_autoFrameScale;
    float f_inputBgraOn;
    float _inputBgraPad0;
    float _inputBgraPad1;
    float _inputBgraPad2;
};

struct VSOutput {
    float4 Position : SV_POSITION;
    float2 TexCoord : TEXCOORD0;
};

VSOutput VSQuad(uint id : SV_VertexID) {
    static const float2 corners[6] = {
        float2(0, 0), float2(1, 0), float2(0, 1),
        float2(1, 0), float2(1, 1), float2(0, 1)
    };
    float2 c = corners[id];

    VSOutput output;
    output.TexCoord = c + float2(TexOffsetX, RotSCA.w);
    float2 pos = DstRect.xy + c * DstRect.zw;
    // Поворот вокруг центра DstRect (uniform branch: identity-ветка не трогает
    // существующую математику - бит-в-бит для rotation=0). Aspect-коррекция:
    // вращаем в квадратном пространстве, иначе на 16:9 квад перекашивается.
    if (RotSCA.x != 0.0 || RotSCA.y != 1.0) {
        float2 ctr = DstRect.xy + 0.5 * DstRect.zw;
        float2 d = pos - ctr;
        d.x *= RotSCA.z;
        d = float2(d.x * RotSCA.y - d.y * RotSCA.x, d.x * RotSCA.x + d.y * RotSCA.y);
        d.x /= RotSCA.z;
        pos = ctr + d;
    }
    output.Position = float4(pos * float2(2, -2) + float2(-1, 1), 0, 1);
    return output;
}

// ── Color correction (ObsColorCorrection applied-form) — SHARED ──
// Единственная HLSL-транскрипция OBS color_filter_v2 (oracle = ObsColorCorrection.cs).
// pow(gamma) + 3×4 affine (R*/G*/B* uniforms = applied-form, convention-free dot).
// Потребители: canon PSNv12 (NV12-камера) И PSColorCorrectRgba (общая filter-цепочка
// RGBA-элемент). Один SoT → ноль дрейфа. Оба gated parity-тестами против оракула.
float3 ccApply(float3 px) {
    if (f_ccOn > 0.5) {
        float3 p = float3(pow(px.r, f_ccGamma), pow(px.g, f_ccGamma), pow(px.b, f_ccGamma));
        px = float3(
            f_ccR0 * p.r + f_ccR1 * p.g + f_ccR2 * p.b + f_ccR3,
            f_ccG0 * p.r + f_ccG1 * p.g + f_ccG2 * p.b + f_ccG3,
            f_ccB0 * p.r + f_ccB1 * p.g + f_ccB2 * p.b + f_ccB3);
    }
    return px;
}

""";

    /// <summary>
    /// Bound at b3 so it does not clash with b0–b2 in the programs it is appended to.
    /// HdrSrgbToLinear applies the piecewise sRGB decoding per channel, so 0.5 becomes about 0.214.
    /// HdrLinearizePremultiplied divides out alpha before decoding, because the curve is nonlinear
    /// and would give wrong results on premultiplied values, then multiplies alpha back in. Alpha
    /// at or below zero returns transparent black instead of dividing by zero.
    /// </summary>
    private const string HdrSceneFunctions = """
cbuffer HdrSceneCB : register(b3)
{
    float HdrSceneWhiteNits;
    float HdrScenePeakNits;
    float2 HdrScenePadding;
};

float HdrSrgbToLinearChannel(float value)
{
    return value <= 0.04045 ? value / 12.92 : pow((value + 0.055) / 1.055, 2.4);
}

float3 HdrSrgbToLinear(float3 value)
{
    return float3(HdrSrgbToLinearChannel(value.r), HdrSrgbToLinearChannel(value.g), HdrSrgbToLinearChannel(value.b));
}

float4 HdrLinearizePremultiplied(float4 value)
{
    if (value.a <= 0.0) return 0.0;
    return float4(HdrSrgbToLinear(value.rgb / value.a) * value.a, value.a);
}
""";

    /// <summary>
    /// DecodeP010HighBits keeps the ten bits that P010 stores at the top of each 16-bit word and
    /// divides by 65472 (1023×64). A sample of 0.5 therefore becomes word 32768, which
    /// DecodeP010Bt2020Pq multiplies back to code 512, neutral chroma. Limited-range NV12 stretches
    /// luma 16–235 to 0–1, while P010 uses 64–940 and chroma 512±448. ToneMapPqRec2020ToSdrBgra
    /// maps only the brightest channel, through a curve that is identity below the knee and a
    /// Hermite segment ending at the output peak. It then scales all three channels by one ratio,
    /// which keeps hue. When the output peak is at least the input peak, the knee reaches 1 and
    /// nothing is compressed.
    /// </summary>
    internal const string ConversionFunctions = """

cbuffer ToneMapCB : register(b2)
{
    float InputPeakNits;
    float OutputPeakNits;
    float2 ToneMapPadding;
    float2 VisibleChromaSize;
    float ChromaOffsetX;
    float ChromaPadding;
};

static const float PqM1 = 2610.0 / 16384.0;
static const float PqM2 = 2523.0 / 32.0;
static const float PqC1 = 3424.0 / 4096.0;
static const float PqC2 = 2413.0 / 128.0;
static const float PqC3 = 2392.0 / 128.0;
static const float MaxRgbMinimumLinear = 6.10352e-5;
static const float P010StoredMaximum = 65472.0;

float DecodeP010HighBits(float sample)
{
    float word16 = round(saturate(sample) * 65535.0);
    return (floor(word16 / 64.0) * 64.0) / P010StoredMaximum;
}

float3 DecodeNv12(float y, float2 uv)
{
    if (f_isFullRange > 0.5)
    {
        float cb = uv.x - 0.5;
        float cr = uv.y - 0.5;
        if (f_isBt709 > 0.5)
        {
            return saturate(float3(
                y + 1.5748 * cr,
                y - 0.1873 * cb - 0.4681 * cr,
                y + 1.8556 * cb));
        }
        return saturate(float3(
            y + 1.4020 * cr,
            y - 0.3441 * cb - 0.7141 * cr,
            y + 1.7720 * cb));
    }

    float limitedY = saturate((y - 16.0 / 255.0) * (255.0 / 219.0));
    float limitedCb = (uv.x - 128.0 / 255.0) * (255.0 / 224.0);
    float limitedCr = (uv.y - 128.0 / 255.0) * (255.0 / 224.0);
    if (f_isBt709 > 0.5)
    {
        return saturate(float3(
            limitedY + 1.5748 * limitedCr,
            limitedY - 0.1873 * limitedCb - 0.4681 * limitedCr,
            limitedY + 1.8556 * limitedCb));
    }
    return saturate(float3(
        limitedY + 1.4020 * limitedCr,
        limitedY - 0.3441 * limitedCb - 0.7141 * limitedCr,
        limitedY + 1.7720 * limitedCb));
}

float3 DecodeP010Bt2020Pq(float ySample, float2 uvSample)
{
    float y = saturate(
        (ySample * 1023.0 - 64.0) / 876.0);
    float cb =
        (uvSample.x * 1023.0 - 512.0) / 896.0;
    float cr =
        (uvSample.y * 1023.0 - 512.0) / 896.0;
    return saturate(float3(
        y + 1.4746 * cr,
        y - 0.1645531268436578 * cb - 0.5713531268436578 * cr,
        y + 1.8814 * cb));
}

float PqToNits(float code)
{
    float powered = pow(saturate(code), 1.0 / PqM2);
    float numerator = max(powered - PqC1, 0.0);
    float denominator = PqC2 - PqC3 * powered;
    return 10000.0 *
        pow(numerator / denominator, 1.0 / PqM1);
}

float NitsToPq(float nits)
{
    float normalized = saturate(nits / 10000.0);
    float powered = pow(normalized, PqM1);
    return pow(
        (PqC1 + PqC2 * powered) /
        (1.0 + PqC3 * powered),
        PqM2);
}

float3 Rec2020ToRec709(float3 rgb)
{
    return float3(
        dot(rgb, float3(1.6604910021084345,
            -0.58764113878854951,
            -0.072849863319884883)),
        dot(rgb, float3(
            -0.12455047452159074,
            1.1328998971259603,
            -0.0083494226043694768)),
        dot(rgb, float3(
            -0.018150763354905303,
            -0.10057889800800739,
            1.1187296613629127)));
}

float SrgbNonlinearToLinear(float value)
{
    return value <= 0.04045
        ? value / 12.92
        : pow((value + 0.055) / 1.055, 2.4);
}

float LinearToSrgb(float value)
{
    value = saturate(value);
    return value <= 0.0031308
        ? value * 12.92
        : 1.055 * pow(value, 1.0 / 2.4) - 0.055;
}

float ApplySdrDisplayTransform(float value)
{
    float nonlinear = pow(saturate(value), 1.0 / 2.4);
    return SrgbNonlinearToLinear(nonlinear);
}

float EvaluateMaxRgbTargetPq(float maximumInputPq)
{
    float inputPeakPq = NitsToPq(InputPeakNits);
    float normalizedInput =
        saturate(maximumInputPq / inputPeakPq);
    float normalizedOutputPeak =
        NitsToPq(OutputPeakNits) / inputPeakPq;
    float knee = 1.5 * normalizedOutputPeak - 0.5;
    float mapped = normalizedInput;
    if (normalizedInput > knee)
    {
        float t =
            (normalizedInput - knee) / (1.0 - knee);
        float squared = t * t;
        float cubed = squared * t;
        mapped =
            (2.0 * cubed - 3.0 * squared + 1.0) * knee +
            (cubed - 2.0 * squared + t) * (1.0 - knee) +
            (-2.0 * cubed + 3.0 * squared) *
                normalizedOutputPeak;
    }
    return mapped * inputPeakPq;
}

float3 ToneMapPqRec2020ToSdrBgra(float3 pqRec2020)
{
    float3 rgbNits = float3(
        PqToNits(pqRec2020.r),
        PqToNits(pqRec2020.g),
        PqToNits(pqRec2020.b));
    float maximumInputNits =
        max(max(rgbNits.r, rgbNits.g), rgbNits.b);
    float maximumInputLinear =
        maximumInputNits / 10000.0;
    float maximumOutputLinear =
        PqToNits(EvaluateMaxRgbTargetPq(
            NitsToPq(maximumInputNits))) / 10000.0;
    float scale = InputPeakNits <= OutputPeakNits || maximumInputLinear <= MaxRgbMinimumLinear
        ? 1.0
        : maximumOutputLinear /
          max(MaxRgbMinimumLinear, maximumInputLinear);
    float3 normalizedRec709 =
        Rec2020ToRec709(rgbNits * scale / OutputPeakNits);
    float3 sdrLinear = float3(
        ApplySdrDisplayTransform(normalizedRec709.r),
        ApplySdrDisplayTransform(normalizedRec709.g),
        ApplySdrDisplayTransform(normalizedRec709.b));
    return float3(
        LinearToSrgb(sdrLinear.r),
        LinearToSrgb(sdrLinear.g),
        LinearToSrgb(sdrLinear.b));
}
""";

    // Single array slice -> float3 tex coords index slice 0.
    internal const string ArrayTextureShader = SourceHeader + ConversionFunctions + """

Texture2DArray<float> MediaYArray : register(t0);
Texture2DArray<float2> MediaUvArray : register(t1);
SamplerState MediaSampler : register(s0);

float4 PSNv12Array(VSOutput input) : SV_TARGET
{
    float2 tc =
        input.TexCoord * float2(TexScaleX, TexScaleY);
    float y = MediaYArray.Sample(
        MediaSampler,
        float3(tc, 0.0));
    float2 uv = MediaUvArray.Sample(
        MediaSampler,
        float3(tc, 0.0));
    return float4(DecodeNv12(y, uv), 1.0);
}

float P010LumaAt(int2 position)
{
    position = clamp(position, int2(0, 0), int2(VisibleChromaSize * 2.0) - 1);
    return DecodeP010HighBits(MediaYArray.Load(int4(position, 0, 0)));
}

float2 P010ChromaAt(int2 position)
{
    position = clamp(position, int2(0, 0), int2(VisibleChromaSize) - 1);
    float2 value = MediaUvArray.Load(int4(position, 0, 0));
    return float2(DecodeP010HighBits(value.x), DecodeP010HighBits(value.y));
}

float SampleP010Luma(float2 coordinates)
{
    float2 position = coordinates * VisibleChromaSize * 2.0 - 0.5;
    int2 first = int2(floor(position));
    float2 blend = frac(position);
    return lerp(lerp(P010LumaAt(first), P010LumaAt(first + int2(1, 0)), blend.x),
        lerp(P010LumaAt(first + int2(0, 1)), P010LumaAt(first + int2(1, 1)), blend.x), blend.y);
}

float2 SampleP010Chroma(float2 coordinates)
{
    float2 position = coordinates * VisibleChromaSize - 0.5 + float2(ChromaOffsetX, 0.0);
    int2 first = int2(floor(position));
    float2 blend = frac(position);
    return lerp(lerp(P010ChromaAt(first), P010ChromaAt(first + int2(1, 0)), blend.x),
        lerp(P010ChromaAt(first + int2(0, 1)), P010ChromaAt(first + int2(1, 1)), blend.x), blend.y);
}

float4 PSP010Hdr10Array(VSOutput input) : SV_TARGET
{
    return float4(
        ToneMapPqRec2020ToSdrBgra(
            DecodeP010Bt2020Pq(SampleP010Luma(input.TexCoord), SampleP010Chroma(input.TexCoord))),
        Opacity);
}
""";

    /// <summary>
    /// Uses the same header and helpers as the array program, but with plain Texture2D planes and
    /// only the NV12 path. TexScale is applied here rather than in VSQuad, so texels past the
    /// visible width are never sampled: with TexScaleX = 1920/2048 ≈ 0.94, the last 128 columns are
    /// skipped. Both planes are sampled at one coordinate with MediaSampler, so the half-resolution
    /// NV12 chroma plane is upsampled by that sampler's filter. Alpha is fixed at 1.0 and Opacity
    /// is not read.
    /// </summary>
    internal const string TextureShader = SourceHeader + ConversionFunctions + """

Texture2D<float> MediaY : register(t0);
Texture2D<float2> MediaUv : register(t1);
SamplerState MediaSampler : register(s0);

float4 PSNv12Texture(VSOutput input) : SV_TARGET
{
    float2 tc =
        input.TexCoord * float2(TexScaleX, TexScaleY);
    return float4(
        DecodeNv12(
            MediaY.Sample(MediaSampler, tc),
            MediaUv.Sample(MediaSampler, tc)),
        1.0);
}
""";

    /// <summary>
    /// Appends b3 after the complete array program so the new entry points can call PSNv12Array and
    /// the P010 samplers defined before them. PSNv12ArrayHdr linearizes the SDR NV12 result and
    /// attaches Opacity. PSP010LinearArray skips tone mapping: it converts PQ to absolute nits,
    /// changes primaries to Rec.709 and divides by HdrSceneWhiteNits. With a white of 200 nits, a
    /// 400-nit pixel comes out as 2.0, above the SDR range. These values are not clamped and can
    /// turn negative after the primaries matrix.
    /// </summary>
    internal const string HdrArrayTextureShader = ArrayTextureShader + HdrSceneFunctions + """
float4 PSNv12ArrayHdr(VSOutput input) : SV_TARGET
{
    return float4(HdrSrgbToLinear(PSNv12Array(input).rgb), Opacity);
}

float4 PSP010LinearArray(VSOutput input) : SV_TARGET
{
    float3 pq = DecodeP010Bt2020Pq(
        SampleP010Luma(input.TexCoord), SampleP010Chroma(input.TexCoord));
    float3 nits = float3(PqToNits(pq.r), PqToNits(pq.g), PqToNits(pq.b));
    return float4(Rec2020ToRec709(nits) / HdrSceneWhiteNits, Opacity);
}
""";

    /// <summary>
    /// Texture2D counterpart of PSNv12ArrayHdr: the SDR NV12 result is decoded with the piecewise
    /// sRGB curve, and Opacity replaces the fixed alpha of 1.0. No P010 entry point is built on
    /// plain textures.
    /// </summary>
    internal const string HdrTextureShader = TextureShader + HdrSceneFunctions + """
float4 PSNv12TextureHdr(VSOutput input) : SV_TARGET
{
    return float4(HdrSrgbToLinear(PSNv12Texture(input).rgb), Opacity);
}
""";
}
