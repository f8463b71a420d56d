/*
 * Holds HLSL source text, as C# string constants, for Direct3D 11 passes. The pixel shaders draw a
 * placed and optionally rotated quad from BGRA or packed UYVY texels, colour-correct it, move
 * between SDR and linear HDR, blend scene transitions, overlay a framing grid or rescale output.
 * The compute shaders split camera formats into Y and UV planes and turn RGBA into NV12. Each
 * pixel-shader string carries its own copy of the SourceCB and FilterCB declarations and of
 * VSQuad, so any string compiles alone while one CPU-side constant layout feeds them all.
 * HdrSceneFunctions is joined into the HDR strings by concatenation.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using GdiColor = System.Drawing.Color;
using GdiRectangleF = System.Drawing.RectangleF;
using SkiaSharp;
using CallaVia.Studio.Engine.Windows.Interfaces;

#pragma warning disable CA1416 // Vortice.Direct3D11 — Windows-only API

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// The class is static, holds only const strings and keeps no state. Concatenating constant strings
/// still yields a constant, so the HDR variants are fixed at compile time too. SourceCB and
/// FilterCB are declared again in every string and bind to registers b0 and b1. An edit to either
/// block must therefore be copied into every string, in the same order, and into the CPU struct
/// that fills the buffer, or the shaders read fields at shifted offsets. Adding fields only at the
/// end keeps the existing offsets, which is the rule the inline notes follow.
/// </summary>
internal static class D3D11ShaderLibrary
{
    /// <summary>
    /// Shared HDR helpers, spliced into other strings. The b3 buffer pads two floats to a full
    /// 16-byte register. HdrSrgbToLinearChannel is the piecewise sRGB decode: 0.04 takes the linear
    /// branch and gives about 0.0031, while 0.5 gives ((0.555/1.055)^2.4), about 0.214.
    /// HdrLinearizePremultiplied divides out alpha, decodes, then multiplies alpha back, so
    /// (0.25,0.25,0.25,0.5) becomes about (0.107,0.107,0.107,0.5). It returns zero when alpha is
    /// zero or less, which avoids a division by zero. The raw literal has no trailing newline, so
    /// the next declaration follows its closing brace on the same line.
    /// </summary>
    internal const string HdrSceneFunctions = """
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
    /// PSBgra samples a premultiplied texture and scales all four channels by Opacity. PSBgraHdr
    /// first linearizes the sample through HdrLinearizePremultiplied, then applies Opacity. VSQuad
    /// needs no vertex buffer: six SV_VertexID values index two triangles covering the unit square.
    /// Each corner maps into DstRect and then to clip space with Y flipped. For example, DstRect
    /// (0.25,0.25,0.5,0.5) with corner (1,1) gives pos (0.75,0.75) and clip (0.5,-0.5). TexCoord
    /// adds TexOffsetX and RotSCA.w without rotating, so the texture turns together with the quad.
    /// </summary>
    internal const string BgraHdrPsSource = @"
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

Texture2D Tex : register(t0);
SamplerState Samp : register(s0);

float4 PSBgra(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float4 c = Tex.Sample(Samp, tc);
    c *= Opacity;  // premultiplied: масштабируем все каналы (RGB и A)
    return c;
}
" + HdrSceneFunctions + @"float4 PSBgraHdr(VSOutput input) : SV_TARGET
{
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    return HdrLinearizePremultiplied(Tex.Sample(Samp, tc)) * Opacity;
}";

    /// <summary>
    /// PSUyvyHdr decodes through PSUyvy, converts the sRGB result to linear light, and writes
    /// Opacity as alpha without scaling RGB by it. In DecodeUyvy, limited range first stretches
    /// luma so 16/255 maps to 0 and 235/255 to 1, and centres chroma on 128/255 with a 255/224
    /// gain. Full range only centres chroma on 0.5. UyvyMatrix picks the coefficients through 0.5
    /// and 1.5 thresholds, so the CPU should pass 0, 1 or 2. Value 2 uses the set
    /// DecodeP010Bt2020Pq uses, 1 the set DecodeNv12 uses for BT.709, and anything lower the other
    /// DecodeNv12 set. Every result is saturated.
    /// </summary>
    internal const string UyvyHdrPsSource = @"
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

cbuffer UyvyCB : register(b2) {
    float UyvySourceWidth;
    float UyvySourceHeight;
    float UyvyIsFullRange;
    float UyvyMatrix;
};

Texture2D PackedUyvy : register(t0);
SamplerState UyvySampler : register(s0);

float3 DecodeUyvy(float y, float2 uv) {
    float cb;
    float cr;
    if (UyvyIsFullRange > 0.5) {
        cb = uv.x - 0.5;
        cr = uv.y - 0.5;
    } else {
        y = saturate((y - 16.0 / 255.0) * (255.0 / 219.0));
        cb = (uv.x - 128.0 / 255.0) * (255.0 / 224.0);
        cr = (uv.y - 128.0 / 255.0) * (255.0 / 224.0);
    }

    if (UyvyMatrix > 1.5) {
        return saturate(float3(
            y + 1.4746 * cr,
            y - 0.1645531268436578 * cb - 0.5713531268436578 * cr,
            y + 1.8814 * cb));
    }
    if (UyvyMatrix > 0.5) {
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

float4 PSUyvy(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float sourceX = min(floor(tc.x * UyvySourceWidth), UyvySourceWidth - 1.0);
    float sourceY = min(floor(tc.y * UyvySourceHeight), UyvySourceHeight - 1.0);
    float4 packed = PackedUyvy.Load(int3(floor(sourceX * 0.5), sourceY, 0));
    float y = fmod(sourceX, 2.0) < 1.0 ? packed.g : packed.a;
    float2 uv = PackedUyvy.Sample(UyvySampler, tc).br;
    return float4(DecodeUyvy(y, uv), 1.0);
}
" + HdrSceneFunctions + @"float4 PSUyvyHdr(VSOutput input) : SV_TARGET
{
    float4 value = PSUyvy(input);
    return float4(HdrSrgbToLinear(value.rgb), Opacity);
}";

    /// <summary>
    /// PSHdrToSdr reads a premultiplied linear scene, divides out alpha and scales by
    /// HdrSceneWhiteNits to get nits. The frame is compressed only when InputPeakNits exceeds
    /// OutputPeakNits and the brightest channel is above the small floor. The compression scales
    /// all three channels by one factor, which keeps hue. Otherwise scale is 1: with OutputPeakNits
    /// 200, a 100-nit grey becomes 0.5 and sRGB-encodes to about 0.735. EvaluateMaxRgbTargetPq
    /// works in PQ space: below the knee (1.5·outPeak−0.5) it is identity, and above it a Hermite
    /// segment runs from the knee to outPeak at t=1. With outPeak 0.8 the knee is 0.7 and full
    /// input maps to 0.8.
    /// </summary>
    internal const string HdrToSdrPsSource = @"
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

Texture2D Tex : register(t0);
SamplerState Samp : register(s0);

float4 PSBgra(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float4 c = Tex.Sample(Samp, tc);
    c *= Opacity;  // premultiplied: масштабируем все каналы (RGB и A)
    return c;
}
" + HdrSceneFunctions + @"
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
}" + @"float4 PSHdrToSdr(VSOutput input) : SV_TARGET
{
    float4 value = Tex.Sample(Samp, input.TexCoord);
    if (value.a <= 0.0) return 0.0;
    float3 rgbNits = value.rgb * (HdrSceneWhiteNits / value.a);
    float maximum = max(max(rgbNits.r, rgbNits.g), rgbNits.b);
    float scale = InputPeakNits <= OutputPeakNits || maximum <= MaxRgbMinimumLinear * 10000.0 ? 1.0 :
        PqToNits(EvaluateMaxRgbTargetPq(NitsToPq(maximum))) / max(MaxRgbMinimumLinear * 10000.0, maximum);
    float3 normalized = rgbNits * (scale / OutputPeakNits);
    return float4(float3(LinearToSrgb(normalized.r), LinearToSrgb(normalized.g),
        LinearToSrgb(normalized.b)) * value.a, value.a);
}";

    /// <summary>
    /// PSColorCorrectHdr applies the same gamma-plus-3×4 correction as ccApply to linear HDR
    /// pixels. It divides out alpha, encodes each channel to sRGB with its sign kept, corrects,
    /// decodes back and re-premultiplies. Keeping the sign and never saturating lets negative
    /// wide-gamut values and values above 1 pass through instead of being clipped. It also avoids
    /// HLSL pow on negative bases, which is undefined. With f_ccOn off, linear 0.214 encodes to
    /// about 0.5 and decodes back to 0.214, so the pass is an identity up to rounding. Alpha at or
    /// below zero returns transparent black.
    /// </summary>
    internal const string ColorCorrectHdrPsSource = @"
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

Texture2D Tex : register(t0);
SamplerState Samp : register(s0);

float4 PSBgra(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float4 c = Tex.Sample(Samp, tc);
    c *= Opacity;  // premultiplied: масштабируем все каналы (RGB и A)
    return c;
}
" + HdrSceneFunctions + @"float HdrLinearToSignedSrgb(float value)
{
    float magnitude = abs(value);
    return sign(value) * (magnitude <= 0.0031308 ? magnitude * 12.92 :
        1.055 * pow(magnitude, 1.0 / 2.4) - 0.055);
}

float HdrSignedSrgbToLinear(float value)
{
    return sign(value) * HdrSrgbToLinearChannel(abs(value));
}

float4 PSColorCorrectHdr(VSOutput input) : SV_TARGET
{
    float4 value = Tex.Sample(Samp, input.TexCoord * float2(TexScaleX, TexScaleY));
    if (value.a <= 0.0) return 0.0;
    float3 linearRgb = value.rgb / value.a;
    float3 corrected = float3(HdrLinearToSignedSrgb(linearRgb.r), HdrLinearToSignedSrgb(linearRgb.g),
        HdrLinearToSignedSrgb(linearRgb.b));
    if (f_ccOn > 0.5)
    {
        float3 p = sign(corrected) * pow(abs(corrected), f_ccGamma);
        corrected = float3(
            f_ccR0 * p.r + f_ccR1 * p.g + f_ccR2 * p.b + f_ccR3,
            f_ccG0 * p.r + f_ccG1 * p.g + f_ccG2 * p.b + f_ccG3,
            f_ccB0 * p.r + f_ccB1 * p.g + f_ccB2 * p.b + f_ccB3);
    }
    return float4(float3(HdrSignedSrgbToLinear(corrected.r), HdrSignedSrgbToLinear(corrected.g),
        HdrSignedSrgbToLinear(corrected.b)) * value.a, value.a);
}";

    /// <summary>
    /// The minimal shared prelude, with only the two constant buffers, VSQuad and ccApply. It
    /// declares no texture and no pixel shader. In VSQuad, rotation happens in aspect-corrected
    /// space. For a 90° turn on a 16:9 target (sin 1, cos 0, aspect 1.778), a corner offset of
    /// (0.25,0.25) becomes (0.444,0.25), rotates to (−0.25,0.444), and returns as (−0.141,0.444).
    /// The identity check skips this math when rotation is zero. ccApply raises each channel to
    /// f_ccGamma, then takes a dot product of each row with (r,g,b,1). With gamma 1 and an R row of
    /// (1,0,0,0.1), red gains 0.1. Its callers pass non-negative values.
    /// </summary>
    internal const string QuadShaderSource = @"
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
";

    /// <summary>
    /// Plain textured-quad pass: only PSBgra over a premultiplied texture. TexScaleX and TexScaleY
    /// shrink the 0..1 quad coordinates to the visible part of a padded texture. For example, 1920
    /// visible columns in a 2048-wide texture give 0.9375, so the right padding is never sampled.
    /// Opacity multiplies RGB and alpha together because the data is premultiplied. At opacity 0.5,
    /// (0.8,0.4,0.2,1) becomes (0.4,0.2,0.1,0.5), which stays a valid premultiplied colour for a
    /// premultiplied blend state.
    /// </summary>
    internal const string BgraPsSource = @"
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

Texture2D Tex : register(t0);
SamplerState Samp : register(s0);

float4 PSBgra(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float4 c = Tex.Sample(Samp, tc);
    c *= Opacity;  // premultiplied: масштабируем все каналы (RGB и A)
    return c;
}
";

    /// <summary>
    /// PSProjectionGrid draws rule-of-thirds lines, a centre crosshair with 14-pixel arms, and a
    /// dashed rectangle at 5% and 95%, each with a wider dark halo. fwidth gives the size of one
    /// screen pixel in UV, so line widths stay in pixels at any quad size. With half-width 0.5,
    /// coverage is 1 on the line, 0.5 half a pixel away and 0 one pixel away. The shadow at 1.5
    /// fades between one and two pixels. GridDash alternates four pixels on and four off. The
    /// safe-area colour wins over grid lines, which win over shadow. Output alpha is straight, not
    /// premultiplied.
    /// </summary>
    internal const string ProjectionGridPsSource = @"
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

float GridLineCoverage(float distanceToLine, float pixelSize, float halfWidthPixels)
{
    float halfWidth = pixelSize * halfWidthPixels;
    float aa = pixelSize * 0.5;
    return 1.0 - smoothstep(max(halfWidth - aa, 0.0), halfWidth + aa, distanceToLine);
}

float GridDash(float normalizedPosition, float pixelSize)
{
    float pixelPosition = normalizedPosition / max(pixelSize, 0.000001);
    return 1.0 - step(4.0, fmod(pixelPosition, 8.0));
}

float4 PSProjectionGrid(VSOutput input) : SV_TARGET
{
    float2 uv = input.TexCoord;
    float2 pixelSize = max(fwidth(uv), float2(0.000001, 0.000001));

    float verticalThirdDistance = min(abs(uv.x - (1.0 / 3.0)), abs(uv.x - (2.0 / 3.0)));
    float horizontalThirdDistance = min(abs(uv.y - (1.0 / 3.0)), abs(uv.y - (2.0 / 3.0)));

    float lineCoverage = max(
        GridLineCoverage(verticalThirdDistance, pixelSize.x, 0.5),
        GridLineCoverage(horizontalThirdDistance, pixelSize.y, 0.5));
    float shadowCoverage = max(
        GridLineCoverage(verticalThirdDistance, pixelSize.x, 1.5),
        GridLineCoverage(horizontalThirdDistance, pixelSize.y, 1.5));

    float2 centerDistance = abs(uv - float2(0.5, 0.5));
    float crosshairArmX = pixelSize.x * 14.0;
    float crosshairArmY = pixelSize.y * 14.0;
    float verticalCrossMask = step(centerDistance.y, crosshairArmY);
    float horizontalCrossMask = step(centerDistance.x, crosshairArmX);

    lineCoverage = max(
        lineCoverage,
        GridLineCoverage(centerDistance.x, pixelSize.x, 0.5) * verticalCrossMask);
    lineCoverage = max(
        lineCoverage,
        GridLineCoverage(centerDistance.y, pixelSize.y, 0.5) * horizontalCrossMask);
    shadowCoverage = max(
        shadowCoverage,
        GridLineCoverage(centerDistance.x, pixelSize.x, 1.5) * verticalCrossMask);
    shadowCoverage = max(
        shadowCoverage,
        GridLineCoverage(centerDistance.y, pixelSize.y, 1.5) * horizontalCrossMask);

    const float safeMin = 0.05;
    const float safeMax = 0.95;
    float verticalSafeDistance = min(abs(uv.x - safeMin), abs(uv.x - safeMax));
    float horizontalSafeDistance = min(abs(uv.y - safeMin), abs(uv.y - safeMax));
    float verticalSafeRange = step(safeMin, uv.y) * step(uv.y, safeMax);
    float horizontalSafeRange = step(safeMin, uv.x) * step(uv.x, safeMax);
    float verticalDash = GridDash(uv.y - safeMin, pixelSize.y);
    float horizontalDash = GridDash(uv.x - safeMin, pixelSize.x);

    float safeCoverage = max(
        GridLineCoverage(verticalSafeDistance, pixelSize.x, 0.5) * verticalSafeRange * verticalDash,
        GridLineCoverage(horizontalSafeDistance, pixelSize.y, 0.5) * horizontalSafeRange * horizontalDash);
    float safeShadowCoverage = max(
        GridLineCoverage(verticalSafeDistance, pixelSize.x, 1.5) * verticalSafeRange * verticalDash,
        GridLineCoverage(horizontalSafeDistance, pixelSize.y, 1.5) * horizontalSafeRange * horizontalDash);

    const float4 lineColor = float4(1.0, 1.0, 1.0, 0.6666667);
    const float4 safeColor = float4(1.0, 0.8392157, 0.3098039, 0.5882353);
    const float4 shadowColor = float4(0.0, 0.0, 0.0, 0.3529412);

    if (safeCoverage > 0.0)
        return float4(safeColor.rgb, safeColor.a * safeCoverage);
    if (lineCoverage > 0.0)
        return float4(lineColor.rgb, lineColor.a * lineCoverage);

    float finalShadow = max(shadowCoverage, safeShadowCoverage);
    return float4(shadowColor.rgb, shadowColor.a * finalShadow);
}
";

    /// <summary>
    /// PSColorCorrectRgba undoes premultiplication, runs ccApply, clamps to 0..1 and premultiplies
    /// again. The correction must see straight colour, or the offset column would be added at full
    /// strength to semi-transparent pixels. For example, (0.4,0.2,0.1,0.5) becomes straight
    /// (0.8,0.4,0.2) before correction, and with f_ccOn off it comes back unchanged. When alpha is
    /// zero the reciprocal is replaced by 0, so the result is transparent black instead of a
    /// division by zero. Opacity and TexOffset are not applied here beyond what VSQuad and TexScale
    /// already do.
    /// </summary>
    internal const string ColorCorrectRgbaPsSource = @"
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

Texture2D Tex : register(t0);
SamplerState Samp : register(s0);

float4 PSColorCorrectRgba(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float4 c = Tex.Sample(Samp, tc);
    float3 straight = c.rgb * ((c.a > 0.0) ? (1.0 / c.a) : 0.0);  // un-premult (OBS effect:50)
    float3 cc = saturate(ccApply(straight));
    return float4(cc * c.a, c.a);                                 // re-premult (OBS effect:62)
}
";

    /// <summary>
    /// PSTransition mixes the outgoing scene (TexA) and incoming scene (TexB) by t_type. Types 0
    /// and 4 slide, 1 fades, 2 zooms, 3 wipes, 5 scales, and any other value falls back to a fade.
    /// In t_from and t_to, x is a scale and yz an offset, and screen uv maps back through
    /// (uv−offset)/scale. With from-offset (−0.5,0) at scale 1, screen x 0.25 reads A at 0.75.
    /// Slide gives A priority where both scenes cover a pixel. Wipe shows B inside the half-open
    /// t_toClip rectangle. Type 5 composites premultiplied B over A, so transparent incoming areas
    /// keep the outgoing image.
    /// </summary>
    internal const string TransitionPsSource = @"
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

cbuffer TransitionCB : register(b2) {
    float t_progress;    // 0.0 → 1.0 (eased on CPU before upload)
    float t_type;        // native: 0=slide, 1=fade, 2=zoom, 3=wipe
    float2 t_padding;
    float4 t_from;       // scale, normalized offset x/y, padding
    float4 t_to;
    float4 t_fromClip;   // normalized left/top/right/bottom
    float4 t_toClip;
};

Texture2D TexA : register(t0);  // from-scene render target
Texture2D TexB : register(t1);  // to-scene render target
SamplerState Samp : register(s0);

float4 PSTransition(VSOutput input) : SV_TARGET {
    float2 uv = input.TexCoord;
    float p = saturate(t_progress);
    int type = (int)t_type;

    // Fade: lerp between A and B
    if (type == 1) {
        float4 a = TexA.Sample(Samp, uv);
        float4 b = TexB.Sample(Samp, uv);
        return lerp(a, b, p);
    }

    // Slide: UV offset with bounds check
    if (type == 0 || type == 4) {
        float2 uv_a = (uv - t_from.yz) / t_from.x;
        float2 uv_b = (uv - t_to.yz) / t_to.x;

        bool a_visible = (uv_a.x >= 0 && uv_a.x <= 1 && uv_a.y >= 0 && uv_a.y <= 1);
        bool b_visible = (uv_b.x >= 0 && uv_b.x <= 1 && uv_b.y >= 0 && uv_b.y <= 1);

        if (a_visible) return TexA.Sample(Samp, uv_a);
        if (b_visible) return TexB.Sample(Samp, uv_b);
        return float4(0, 0, 0, 0);
    }

    // Wipe: clip rect sweep
    if (type == 3) {
        bool in_b = uv.x >= t_toClip.x && uv.y >= t_toClip.y
            && uv.x < t_toClip.z && uv.y < t_toClip.w;
        return in_b ? TexB.Sample(Samp, uv) : TexA.Sample(Samp, uv);
    }

    // Opaque centered scale: incoming transparent content preserves outgoing ink.
    if (type == 5) {
        float4 a = 0;
        float4 b = 0;
        if (t_from.x > 0) {
            float2 pos = (uv - t_from.yz) / t_from.x;
            if (all(pos >= 0) && all(pos <= 1)) a = TexA.Sample(Samp, pos);
        }
        if (t_to.x > 0) {
            float2 pos = (uv - t_to.yz) / t_to.x;
            if (all(pos >= 0) && all(pos <= 1)) b = TexB.Sample(Samp, pos);
        }
        return b + a * (1 - b.a);
    }

    // Zoom: scale + alpha blend (centered)
    if (type == 2) {
        float2 centerA = (uv - t_from.yz) / t_from.x;
        float2 centerB = (uv - t_to.yz) / t_to.x;

        float4 a = float4(0, 0, 0, 0);
        float4 b = float4(0, 0, 0, 0);

        if (centerA.x >= 0 && centerA.x <= 1 && centerA.y >= 0 && centerA.y <= 1)
            a = TexA.Sample(Samp, centerA) * (1.0 - p);
        if (centerB.x >= 0 && centerB.x <= 1 && centerB.y >= 0 && centerB.y <= 1)
            b = TexB.Sample(Samp, centerB) * p;

        return a + b;
    }

    // Fallback: fade
    return lerp(TexA.Sample(Samp, uv), TexB.Sample(Samp, uv), p);
}
";

    /// <summary>
    /// One thread per RGBA pixel in 16×16 groups, with no bounds check. The dispatch must match the
    /// frame, and D3D11 returns zero for reads outside the texture and drops writes outside it.
    /// Every thread writes luma. Only threads at even x and even y average their 2×2 block and
    /// write one UV texel at half coordinates, so chroma is box-filtered rather than point-sampled.
    /// A neutral grey gives cb and cr of 0, which map to 0.502 on both channels. Alpha is read but
    /// never affects the output.
    /// </summary>
    internal const string RgbaToNv12CsSource = @"
Texture2D<float4> InputRGBA : register(t0);
RWTexture2D<float> OutputY : register(u0);
RWTexture2D<float2> OutputUV : register(u1);

[numthreads(16, 16, 1)]
void CSRgbaToNv12(uint3 id : SV_DispatchThreadID) {
    float4 rgba = InputRGBA[id.xy];

    // BT.709 RGB→Y', limited range: 16/255 + (219/255)*Yf  → white=235/255, black=16/255.
    float yf = 0.2126 * rgba.r + 0.7152 * rgba.g + 0.0722 * rgba.b;
    OutputY[id.xy] = saturate(0.0627451 + 0.8588235 * yf);

    // UV: one sample per 2x2 block (top-left pixel of each block)
    if ((id.x & 1) == 0 && (id.y & 1) == 0) {
        float4 c00 = InputRGBA[id.xy];
        float4 c10 = InputRGBA[uint2(id.x + 1, id.y)];
        float4 c01 = InputRGBA[uint2(id.x, id.y + 1)];
        float4 c11 = InputRGBA[uint2(id.x + 1, id.y + 1)];
        float4 avg = (c00 + c10 + c01 + c11) * 0.25;

        // BT.709 RGB→Cb,Cr signed (±0.5), затем limited scale: 128/255 + (224/255)*c → центр 128, размах 16-240.
        float cb = -0.1146 * avg.r - 0.3854 * avg.g + 0.5    * avg.b;
        float cr =  0.5    * avg.r - 0.4542 * avg.g - 0.0458 * avg.b;
        float u = 0.5019608 + 0.8784314 * cb;
        float v = 0.5019608 + 0.8784314 * cr;
        OutputUV[id.xy / 2] = saturate(float2(u, v));
    }
}
";
    /// <summary>
    /// CSNormalizeCameraPlanes rewrites raw camera frames as a luma plane plus an interleaved
    /// chroma plane, with one thread per work unit and early exit past UnitsX or UnitsY. Packed
    /// 4:2:2 kinds take two luma values and one chroma pair per texel, in the channel order each
    /// kind selects. I420 copies a 2×2 luma block and merges the separate U and V planes. BGRA
    /// converts per pixel with full-range coefficients. Grayscale writes only luma plus one neutral
    /// UV texel. For v210, four words hold six pixels. At width 1280 the last of 214 groups starts
    /// at 1278, so it writes two luma values and one chroma pair.
    /// </summary>
    internal const string CameraPlaneNormalizeCsSource = @"
Texture2D<float4> RawPlane0 : register(t0);
Texture2D<float4> RawPlane1 : register(t1);
Texture2D<float4> RawPlane2 : register(t2);
Texture2D<uint> RawWords : register(t3);   // v210: the row's 32-bit words (R32_UINT)
RWTexture2D<float> PlaneY : register(u0);
RWTexture2D<float2> PlaneUV : register(u1);

cbuffer CameraPlaneCB : register(b0) {
    uint RawKind;     // 0 UYVY, 1 YUY2, 2 YVYU, 3 I420, 4 BGRA, 5 grayscale, 6 v210
    uint UnitsX;      // work units per row (packed: pixel pairs; I420: 2x2 blocks; BGRA/grayscale: pixels; v210: 6-pixel groups)
    uint UnitsY;
    uint StudioRgb;   // BGRA: 1 = 16..235 RGB, expanded before conversion
    uint PixelWidth;  // v210: frame width (the last group may be partly used)
    uint FullRange;   // v210: 1 = full-range codes
    uint _pad0;
    uint _pad1;
};

static const float NeutralChroma = 128.0 / 255.0;

// v210 10-bit code on the scale the canon reads (decklink-capture D5, V210Layout.ToEightBit): limited range code / 1020
// (the 8-bit code x4), full range luma code / 1023 and chroma around its zero, so the canon's 8-bit formula equals the
// 10-bit one. Values stay 10-bit precise in the R16 planes.
float V210Luma(uint code) { return FullRange != 0 ? code / 1023.0 : code / 1020.0; }
float V210Chroma(uint code) {
    return FullRange != 0 ? ((float)code - 512.0) / 1023.0 + NeutralChroma : code / 1020.0;
}
uint V210Component(uint word, uint index) { return (word >> (10u * index)) & 0x3FFu; }

void WriteV210(uint2 id) {
    // Group of 6 pixels: Cb0 Y0 Cr0 | Y1 Cb1 Y2 | Cr1 Y3 Cb2 | Y4 Cr2 Y5 (OBS compute_v210_reverse).
    uint w0 = RawWords.Load(int3(id.x * 4u, id.y, 0));
    uint w1 = RawWords.Load(int3(id.x * 4u + 1u, id.y, 0));
    uint w2 = RawWords.Load(int3(id.x * 4u + 2u, id.y, 0));
    uint w3 = RawWords.Load(int3(id.x * 4u + 3u, id.y, 0));
    uint lumaCodes[6] = { V210Component(w0, 1u), V210Component(w1, 0u), V210Component(w1, 2u),
                          V210Component(w2, 1u), V210Component(w3, 0u), V210Component(w3, 2u) };
    uint cbCodes[3] = { V210Component(w0, 0u), V210Component(w1, 1u), V210Component(w2, 2u) };
    uint crCodes[3] = { V210Component(w0, 2u), V210Component(w2, 0u), V210Component(w3, 1u) };
    uint firstPixel = id.x * 6u;
    [unroll] for (uint i = 0u; i < 6u; i++) {
        if (firstPixel + i < PixelWidth)
            PlaneY[uint2(firstPixel + i, id.y)] = V210Luma(lumaCodes[i]);
    }
    [unroll] for (uint c = 0u; c < 3u; c++) {
        if (firstPixel + 2u * c < PixelWidth)
            PlaneUV[uint2(id.x * 3u + c, id.y)] = float2(V210Chroma(cbCodes[c]), V210Chroma(crCodes[c]));
    }
}

[numthreads(16, 16, 1)]
void CSNormalizeCameraPlanes(uint3 id : SV_DispatchThreadID) {
    if (id.x >= UnitsX || id.y >= UnitsY)
        return;

    if (RawKind == 6) {
        WriteV210(id.xy);
    } else if (RawKind <= 2) {
        float4 t = RawPlane0.Load(int3(id.xy, 0));
        float y0 = RawKind == 0 ? t.y : t.z;
        float y1 = RawKind == 0 ? t.w : t.x;
        float2 uv = RawKind == 0 ? t.zx : (RawKind == 1 ? t.yw : t.wy);
        PlaneY[uint2(id.x * 2, id.y)] = y0;
        PlaneY[uint2(id.x * 2 + 1, id.y)] = y1;
        PlaneUV[id.xy] = uv;
    } else if (RawKind == 3) {
        uint2 luma = id.xy * 2;
        PlaneY[luma] = RawPlane0.Load(int3(luma, 0)).x;
        PlaneY[luma + uint2(1, 0)] = RawPlane0.Load(int3(luma + uint2(1, 0), 0)).x;
        PlaneY[luma + uint2(0, 1)] = RawPlane0.Load(int3(luma + uint2(0, 1), 0)).x;
        PlaneY[luma + uint2(1, 1)] = RawPlane0.Load(int3(luma + uint2(1, 1), 0)).x;
        PlaneUV[id.xy] = float2(RawPlane1.Load(int3(id.xy, 0)).x, RawPlane2.Load(int3(id.xy, 0)).x);
    } else if (RawKind == 4) {
        float3 rgb = RawPlane0.Load(int3(id.xy, 0)).rgb;
        if (StudioRgb != 0)
            rgb = saturate((rgb * 255.0 - 16.0) / 219.0);
        PlaneY[id.xy] = saturate(dot(rgb, float3(0.299, 0.587, 0.114)));
        PlaneUV[id.xy] = saturate(float2(
            NeutralChroma + dot(rgb, float3(-0.168736, -0.331264, 0.5)),
            NeutralChroma + dot(rgb, float3(0.5, -0.418688, -0.081312))));
    } else {
        PlaneY[id.xy] = RawPlane0.Load(int3(id.xy, 0)).x;
        if (id.x == 0 && id.y == 0)
            PlaneUV[uint2(0, 0)] = float2(NeutralChroma, NeutralChroma);
    }
}
";

    /// <summary>
    /// Non-HDR UYVY decode; PSUyvy returns opaque RGB and ignores Opacity. Each texel of PackedUyvy
    /// carries two horizontal pixels. Luma is fetched unfiltered with Load: with a source width of
    /// 1920, tc.x 0.5 gives sourceX 960 and texel 480, and the even column reads g, while column
    /// 961 would read a. Chroma comes from a filtered Sample of the same texture, so it blends
    /// smoothly between pixel pairs. The min against width−1 and height−1 keeps tc exactly 1.0
    /// inside the frame. UyvyCB must carry the visible source size, not the padded texture size.
    /// </summary>
    internal const string UyvyPsSource = @"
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

cbuffer UyvyCB : register(b2) {
    float UyvySourceWidth;
    float UyvySourceHeight;
    float UyvyIsFullRange;
    float UyvyMatrix;
};

Texture2D PackedUyvy : register(t0);
SamplerState UyvySampler : register(s0);

float3 DecodeUyvy(float y, float2 uv) {
    float cb;
    float cr;
    if (UyvyIsFullRange > 0.5) {
        cb = uv.x - 0.5;
        cr = uv.y - 0.5;
    } else {
        y = saturate((y - 16.0 / 255.0) * (255.0 / 219.0));
        cb = (uv.x - 128.0 / 255.0) * (255.0 / 224.0);
        cr = (uv.y - 128.0 / 255.0) * (255.0 / 224.0);
    }

    if (UyvyMatrix > 1.5) {
        return saturate(float3(
            y + 1.4746 * cr,
            y - 0.1645531268436578 * cb - 0.5713531268436578 * cr,
            y + 1.8814 * cb));
    }
    if (UyvyMatrix > 0.5) {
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

float4 PSUyvy(VSOutput input) : SV_TARGET {
    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);
    float sourceX = min(floor(tc.x * UyvySourceWidth), UyvySourceWidth - 1.0);
    float sourceY = min(floor(tc.y * UyvySourceHeight), UyvySourceHeight - 1.0);
    float4 packed = PackedUyvy.Load(int3(floor(sourceX * 0.5), sourceY, 0));
    float y = fmod(sourceX, 2.0) < 1.0 ? packed.g : packed.a;
    float2 uv = PackedUyvy.Sample(UyvySampler, tc).br;
    return float4(DecodeUyvy(y, uv), 1.0);
}
";

    /// <summary>
    /// Output rescaling filters read ScaleImage; ScaleBaseDimension is the source size and
    /// ScaleBaseDimensionI its reciprocal. The low-resolution bilinear path averages eight jittered
    /// samples inside the pixel footprint that ddx and ddy give. Bicubic merges its two middle taps
    /// into one filtered fetch and loads the clamped edge taps, so 4×4 weights cost nine reads. At
    /// f 0.5 the weights are −0.09375, 0.59375, 0.59375, −0.09375. Lanczos normalizes six taps to
    /// sum 1. Area adds overlapped texels weighted by overlap: going from 1920 to 960 wide, each
    /// texel spans 0.5 target pixels.
    /// </summary>
    internal const string OutputScalePsSource = @"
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

Texture2D<float4> ScaleImage : register(t0);
SamplerState ScaleSampler : register(s0);

cbuffer OutputScaleCB : register(b2) {
    float2 ScaleBaseDimension;
    float2 ScaleBaseDimensionI;
};

float2 OutputScaleUv(float2 uv) {
    return uv * float2(TexScaleX, TexScaleY);
}

float4 PSOutputScaleBilinear(VSOutput input) : SV_TARGET {
    return ScaleImage.Sample(ScaleSampler, OutputScaleUv(input.TexCoord));
}

float4 PSOutputScaleBilinearLowResolution(VSOutput input) : SV_TARGET {
    float2 uv = OutputScaleUv(input.TexCoord);
    float2 stepXY = float2(ddx(uv.x), ddy(uv.y));
    float2 step1 = stepXY * 0.0625;
    float2 step3 = stepXY * 0.1875;
    float2 step5 = stepXY * 0.3125;
    float2 step7 = stepXY * 0.4375;

    float4 color = ScaleImage.Sample(ScaleSampler, uv + float2( step1.x, -step3.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2(-step1.x,  step3.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2( step5.x,  step1.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2(-step3.x, -step5.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2(-step5.x,  step5.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2(-step7.x, -step1.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2( step3.x,  step7.y));
    color += ScaleImage.Sample(ScaleSampler, uv + float2( step7.x, -step7.y));
    return color * 0.125;
}

float4 OutputBicubicWeight4(float x) {
    return float4(
        ((-0.75 * x + 1.5) * x - 0.75) * x,
        (1.25 * x - 2.25) * x * x + 1.0,
        ((-1.25 * x + 1.5) * x + 0.75) * x,
        (0.75 * x - 0.75) * x * x);
}

float4 PSOutputScaleBicubic(VSOutput input) : SV_TARGET {
    float2 pos = OutputScaleUv(input.TexCoord) * ScaleBaseDimension;
    float2 pos1 = floor(pos - 0.5) + 0.5;
    float2 f = pos - pos1;
    float4 rowTaps = OutputBicubicWeight4(f.x);
    float4 colTaps = OutputBicubicWeight4(f.y);

    float2 uv1 = pos1 * ScaleBaseDimensionI;
    float2 uv0 = uv1 - ScaleBaseDimensionI;
    float2 uv2 = uv1 + ScaleBaseDimensionI;
    float2 uv3 = uv2 + ScaleBaseDimensionI;

    float uWeightSum = rowTaps.y + rowTaps.z;
    float uMiddle = uv1.x + rowTaps.z * ScaleBaseDimensionI.x / uWeightSum;
    float vWeightSum = colTaps.y + colTaps.z;
    float vMiddle = uv1.y + colTaps.z * ScaleBaseDimensionI.y / vWeightSum;

    int2 coordTopLeft = int2(max(uv0 * ScaleBaseDimension, 0.5));
    int2 coordBottomRight = int2(min(
        uv3 * ScaleBaseDimension,
        ScaleBaseDimension - 0.5));

    float4 top = ScaleImage.Load(int3(coordTopLeft, 0)) * rowTaps.x;
    top += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv0.y)) * uWeightSum;
    top += ScaleImage.Load(int3(coordBottomRight.x, coordTopLeft.y, 0)) * rowTaps.w;
    float4 total = top * colTaps.x;

    float4 middle = ScaleImage.Sample(ScaleSampler, float2(uv0.x, vMiddle)) * rowTaps.x;
    middle += ScaleImage.Sample(ScaleSampler, float2(uMiddle, vMiddle)) * uWeightSum;
    middle += ScaleImage.Sample(ScaleSampler, float2(uv3.x, vMiddle)) * rowTaps.w;
    total += middle * vWeightSum;

    float4 bottom = ScaleImage.Load(int3(coordTopLeft.x, coordBottomRight.y, 0)) * rowTaps.x;
    bottom += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv3.y)) * uWeightSum;
    bottom += ScaleImage.Load(int3(coordBottomRight, 0)) * rowTaps.w;
    return total + bottom * colTaps.w;
}

float OutputLanczosWeight(float x) {
    if (abs(x) < 0.000001)
        return 1.0;
    float xPi = x * 3.141592654;
    return 3.0 * sin(xPi) * sin(xPi / 3.0) / (xPi * xPi);
}

void OutputLanczosWeight6(float fNeg, out float3 tap012, out float3 tap345) {
    tap012 = float3(
        OutputLanczosWeight(fNeg - 2.0),
        OutputLanczosWeight(fNeg - 1.0),
        OutputLanczosWeight(fNeg));
    tap345 = float3(
        OutputLanczosWeight(fNeg + 1.0),
        OutputLanczosWeight(fNeg + 2.0),
        OutputLanczosWeight(fNeg + 3.0));
    float inverseSum = 1.0 / (
        tap012.x + tap012.y + tap012.z + tap345.x + tap345.y + tap345.z);
    tap012 *= inverseSum;
    tap345 *= inverseSum;
}

float4 PSOutputScaleLanczos(VSOutput input) : SV_TARGET {
    float2 pos = OutputScaleUv(input.TexCoord) * ScaleBaseDimension;
    float2 pos2 = floor(pos - 0.5) + 0.5;
    float2 fNeg = pos2 - pos;

    float3 row012;
    float3 row345;
    float3 col012;
    float3 col345;
    OutputLanczosWeight6(fNeg.x, row012, row345);
    OutputLanczosWeight6(fNeg.y, col012, col345);

    float2 uv2 = pos2 * ScaleBaseDimensionI;
    float2 uv1 = uv2 - ScaleBaseDimensionI;
    float2 uv0 = uv1 - ScaleBaseDimensionI;
    float2 uv3 = uv2 + ScaleBaseDimensionI;
    float2 uv4 = uv3 + ScaleBaseDimensionI;
    float2 uv5 = uv4 + ScaleBaseDimensionI;

    float uWeightSum = row012.z + row345.x;
    float uMiddle = uv2.x + row345.x * ScaleBaseDimensionI.x / uWeightSum;
    float vWeightSum = col012.z + col345.x;
    float vMiddle = uv2.y + col345.x * ScaleBaseDimensionI.y / vWeightSum;

    float2 coordLimit = ScaleBaseDimension - 0.5;
    int2 coord0 = int2(max(uv0 * ScaleBaseDimension, 0.5));
    int2 coord1 = int2(max(uv1 * ScaleBaseDimension, 0.5));
    int2 coord4 = int2(min(uv4 * ScaleBaseDimension, coordLimit));
    int2 coord5 = int2(min(uv5 * ScaleBaseDimension, coordLimit));

    float4 row0 = ScaleImage.Load(int3(coord0, 0)) * row012.x;
    row0 += ScaleImage.Load(int3(coord1.x, coord0.y, 0)) * row012.y;
    row0 += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv0.y)) * uWeightSum;
    row0 += ScaleImage.Load(int3(coord4.x, coord0.y, 0)) * row345.y;
    row0 += ScaleImage.Load(int3(coord5.x, coord0.y, 0)) * row345.z;
    float4 total = row0 * col012.x;

    float4 row1 = ScaleImage.Load(int3(coord0.x, coord1.y, 0)) * row012.x;
    row1 += ScaleImage.Load(int3(coord1, 0)) * row012.y;
    row1 += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv1.y)) * uWeightSum;
    row1 += ScaleImage.Load(int3(coord4.x, coord1.y, 0)) * row345.y;
    row1 += ScaleImage.Load(int3(coord5.x, coord1.y, 0)) * row345.z;
    total += row1 * col012.y;

    float4 row23 = ScaleImage.Sample(ScaleSampler, float2(uv0.x, vMiddle)) * row012.x;
    row23 += ScaleImage.Sample(ScaleSampler, float2(uv1.x, vMiddle)) * row012.y;
    row23 += ScaleImage.Sample(ScaleSampler, float2(uMiddle, vMiddle)) * uWeightSum;
    row23 += ScaleImage.Sample(ScaleSampler, float2(uv4.x, vMiddle)) * row345.y;
    row23 += ScaleImage.Sample(ScaleSampler, float2(uv5.x, vMiddle)) * row345.z;
    total += row23 * vWeightSum;

    float4 row4 = ScaleImage.Load(int3(coord0.x, coord4.y, 0)) * row012.x;
    row4 += ScaleImage.Load(int3(coord1.x, coord4.y, 0)) * row012.y;
    row4 += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv4.y)) * uWeightSum;
    row4 += ScaleImage.Load(int3(coord4, 0)) * row345.y;
    row4 += ScaleImage.Load(int3(coord5.x, coord4.y, 0)) * row345.z;
    total += row4 * col345.y;

    float4 row5 = ScaleImage.Load(int3(coord0.x, coord5.y, 0)) * row012.x;
    row5 += ScaleImage.Load(int3(coord1.x, coord5.y, 0)) * row012.y;
    row5 += ScaleImage.Sample(ScaleSampler, float2(uMiddle, uv5.y)) * uWeightSum;
    row5 += ScaleImage.Load(int3(coord4.x, coord5.y, 0)) * row345.y;
    row5 += ScaleImage.Load(int3(coord5, 0)) * row345.z;
    return total + row5 * col345.z;
}

float4 PSOutputScaleArea(VSOutput input) : SV_TARGET {
    float2 uv = OutputScaleUv(input.TexCoord);
    float2 uvDelta = abs(float2(ddx(uv.x), ddy(uv.y)));
    float2 uvMin = uv - 0.5 * uvDelta;
    float2 uvMax = uvMin + uvDelta;
    int2 loadBegin = int2(floor(uvMin * ScaleBaseDimension));
    int2 loadEnd = int2(ceil(uvMax * ScaleBaseDimension));

    float2 targetDimension = 1.0 / uvDelta;
    float2 targetPosition = uv * targetDimension;
    float2 targetMin = targetPosition - 0.5;
    float2 targetMax = targetPosition + 0.5;
    float2 sourceScale = ScaleBaseDimensionI * targetDimension;
    float4 total = 0.0;

    for (int y = loadBegin.y; y < loadEnd.y; y++) {
        float sourceMinY = y * sourceScale.y;
        float height = min(sourceMinY + sourceScale.y, targetMax.y) -
            max(sourceMinY, targetMin.y);
        for (int x = loadBegin.x; x < loadEnd.x; x++) {
            float sourceMinX = x * sourceScale.x;
            float width = min(sourceMinX + sourceScale.x, targetMax.x) -
                max(sourceMinX, targetMin.x);
            total += width * height * ScaleImage.Load(int3(x, y, 0));
        }
    }

    return total;
}
";
}
