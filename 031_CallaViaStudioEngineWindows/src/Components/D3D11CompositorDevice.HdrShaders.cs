/*
 * Compiles the pixel shaders and fills the constant buffer that the compositor needs when the
 * scene renders into an HDR10 output. The HLSL for these shaders is built at compile time from
 * shared fragments. CreateHdrSceneResources compiles seven entry points from the combined sources
 * in HdrShaderSource. It then writes the scene's SDR white level and nominal peak into a 16-byte
 * buffer, which shaders read at register b3 as HdrSceneCB. The input shaders turn BGRA, UYVY, NV12
 * or P010 frames into linear light where 1.0 means SDR white. PSHdrToSdr tone maps such a scene
 * back to sRGB, and PSColorCorrectHdr applies color correction in a sign-preserving sRGB space.
 */
using System.Drawing;
using System.Numerics;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SkiaSharp;
using CallaVia.Studio.Domain.Camera;
using MapMode = Vortice.Direct3D11.MapMode;
using ResourceUsage = Vortice.Direct3D11.ResourceUsage;

namespace CallaVia.Studio.Engine.Windows.Components;

public sealed partial class D3D11CompositorDevice : IDisposable
{
    #region HDR Shader Parallel Family
    /// <summary>
    /// Uses _device, _context and SceneHdr10Output, so all three must be ready before the call. The
    /// method writes the buffer contents once, right after creating it.
    /// </summary>
    private unsafe void CreateHdrSceneResources()
    {
        // With no HDR10 scene output, the method returns before anything is compiled or created,
        // so every HDR shader field and _hdrSceneCB keep their previous values.
        if (SceneHdr10Output is null) return;

        // Each call passes a whole combined HLSL source and the name of one entry point in it. Any
        // source can therefore hold several entry points, and only the named one is compiled.
        _bgraHdrPS = CompileHdrPixelShader(HdrShaderSource.BgraHdr, "PSBgraHdr");
        _uyvyHdrPS = CompileHdrPixelShader(HdrShaderSource.UyvyHdr, "PSUyvyHdr");
        _nv12ArrayHdrPS = CompileHdrPixelShader(HdrShaderSource.Nv12ArrayHdr, "PSNv12ArrayHdr");
        _nv12TextureHdrPS = CompileHdrPixelShader(HdrShaderSource.Nv12TextureHdr, "PSNv12TextureHdr");
        // Uses the Nv12ArrayHdr source, because PSP010LinearArray needs the P010 sampling helpers
        // and PQ decoding from the ToneMap and Nv12Array fragments that this source already
        // contains.
        _p010LinearPS = CompileHdrPixelShader(HdrShaderSource.Nv12ArrayHdr, "PSP010LinearArray");
        // PSHdrToSdr reads HdrSceneWhiteNits as well as the tone-map buffer at b2, so it needs the
        // scene buffer filled below.
        _hdrToSdrPS = CompileHdrPixelShader(HdrShaderSource.HdrToSdr, "PSHdrToSdr");
        _colorCorrectHdrPS = CompileHdrPixelShader(HdrShaderSource.ColorCorrectHdr, "PSColorCorrectHdr");
        // Holds four floats, which is 16 bytes, the same layout as HdrSceneCB in the SceneLinear
        // fragment. Dynamic usage with CPU write access is what allows the WriteDiscard map that
        // follows.
        _hdrSceneCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = 16,
            Usage = Vortice.Direct3D11.ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write,
        });
        // WriteDiscard hands back fresh memory with undefined contents. For that reason all 16
        // bytes are written, padding included, instead of only the two values that are used.
        var mapped = _context.Map(_hdrSceneCB, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // The component order must match HdrSceneCB. X becomes HdrSceneWhiteNits, Y becomes
            // HdrScenePeakNits, and the zeros fill HdrScenePadding. The double values from the
            // output are narrowed to float here.
            System.Runtime.CompilerServices.Unsafe.Write(
                mapped.DataPointer.ToPointer(),
                new Vector4(
                    (float)SceneHdr10Output.SdrWhiteNits,
                    (float)SceneHdr10Output.NominalPeakNits,
                    0.0f,
                    0.0f));
        }
        finally
        {
            // Unmapping happens in finally so the buffer is released even if the write throws. A
            // buffer that is still mapped cannot be bound for drawing.
            _context.Unmap(_hdrSceneCB, 0);
        }
    }

    /// <summary>
    /// Holds HLSL fragments as const strings joined at compile time. The private fragments are
    /// building blocks, and the public constants are the complete sources passed to the compiler.
    /// HLSL needs a declaration before its first use, so the order of concatenation in each public
    /// constant matters.
    /// </summary>
    private static class HdrShaderSource
    {
        /// <summary>
        /// Common is the prefix of every public source. SourceCB (b0) and FilterCB (b1) must match
        /// the CPU-side buffer layouts; new fields go at the end, and pad fields keep each float4
        /// and float2 on HLSL packing boundaries. VSQuad draws two triangles from SV_VertexID with
        /// no vertex buffer, using six vertices. For example, corner (1,1) with DstRect
        /// (0.25,0.25,0.5,0.5) gives pos (0.75,0.75) and clip position (0.5,-0.5). Texture offsets
        /// are added before the pixel shaders apply TexScale.
        /// </summary>
        private const string Common =
            "\n" +
            "cbuffer SourceCB : register(b0) {\n" +
            "    float4 DstRect;    // x, y, w, h в нормализованных [0,1] координатах\n" +
            "    float Opacity;\n" +
            "    float TexScaleX;   // visibleW / textureW (1.0 для tight texture)\n" +
            "    float TexScaleY;   // visibleH / textureH\n" +
            "    float TexOffsetX;\n" +
            "    float4 RotSCA;     // x=sin, y=cos, z=RT aspect (W/H), w=TexOffsetY\n" +
            "};\n" +
            "\n" +
            "// Filter uniforms (port из SKSL GpuYuvConvertShader)\n" +
            "cbuffer FilterCB : register(b1) {\n" +
            "    float f_brightness;    // -1..1, default 0\n" +
            "    float f_contrast;      // 0..3, default 1\n" +
            "    float f_saturation;    // 0..3, default 1\n" +
            "    float f_gamma;         // 0.1..3, default 1\n" +
            "    float f_hueShift;      // degrees, default 0\n" +
            "    float f_sharpAmount;   // 0..1, default 0\n" +
            "    float f_flipH;         // 0 or 1\n" +
            "    float f_flipV;         // 0 or 1\n" +
            "    // Chromakey\n" +
            "    float f_chromakeyOn;\n" +
            "    float f_keyCb;         // pre-computed on CPU\n" +
            "    float f_keyCr;\n" +
            "    float f_similarity;\n" +
            "    float f_smoothness;\n" +
            "    float f_spillReduction;\n" +
            "    // Color key\n" +
            "    float f_colorKeyOn;\n" +
            "    float f_colorKeyR;\n" +
            "    float f_colorKeyG;\n" +
            "    float f_colorKeyB;\n" +
            "    float f_colorKeySimilarity;\n" +
            "    float f_colorKeySmoothness;\n" +
            "    // Luma key\n" +
            "    float f_lumaKeyOn;\n" +
            "    float f_lumaMin;\n" +
            "    float f_lumaMax;\n" +
            "    float f_lumaMinSmooth;\n" +
            "    float f_lumaMaxSmooth;\n" +
            "    float f_isFullRange;   // 0 or 1\n" +
            "    float f_isBt709;       // 0 or 1\n" +
            "    float2 f_videoSize;    // pixels (for sharpness/denoise neighbor sampling)\n" +
            "    // Denoise\n" +
            "    float f_denoiseOn;\n" +
            "    float f_denoiseSigma;\n" +
            "    float f_denoiseThreshold;\n" +
            "    // LUT\n" +
            "    float f_lutOn;\n" +
            "    float f_lutAmount;\n" +
            "    float f_lutSize;\n" +
            "    float f_lutTilesX;\n" +
            "    float f_lutTilesY;\n" +
            "    // Mask overlay\n" +
            "    float f_maskOn;\n" +
            "    float f_maskOpacity;\n" +
            "    float4 f_maskRect;     // x, y, w, h in normalized coords\n" +
            "    float2 f_maskTexSize;  // overlay image size\n" +
            "    float2 _pad2;\n" +
            "    // ── Color correction (ObsColorCorrection applied-form) ──\n" +
            "    // Appended at END: existing offsets байт-в-байт неизменны (cbuffer-safe).\n" +
            "    // Старые f_brightness/contrast/saturation/gamma/hueShift НЕ читаются PSNv12\n" +
            "    // (canon CC = pow(gamma)+матрица), оставлены для стабильности layout.\n" +
            "    float f_ccOn;          // 0/1\n" +
            "    float f_ccGamma;       // ObsColorCorrection.Result.GammaExp\n" +
            "    float f_ccR0; float f_ccR1;   // out.r = ccR·(pr,pg,pb,1)\n" +
            "    float f_ccR2; float f_ccR3;\n" +
            "    float f_ccG0; float f_ccG1;\n" +
            "    float f_ccG2; float f_ccG3;\n" +
            "    float f_ccB0; float f_ccB1;\n" +
            "    float f_ccB2; float f_ccB3;\n" +
            "    float _ccpad0; float _ccpad1;\n" +
            "    // ── AI segmentation mask ──\n" +
            "    // Appended at END: cbuffer-safe pattern (existing offsets неизменны).\n" +
            "    // f_aiMaskTexSize присутствует для информативности — фактический sampling\n" +
            "    // использует hardware bilinear upscale (low-res mask → camera-res).\n" +
            "    // Mirror SkSL CameraFilterCanon `aiOn` + `aiMaskPlane` Pass-2 branch.\n" +
            "    float f_aiOn;                  // 0/1\n" +
            "    float _aipad0;\n" +
            "    float2 f_aiMaskTexSize;        // mask grid (e.g. 256,144)\n" +
            "    // ── AI mask edge post-processing (Maxine finger fix) ──\n" +
            "    float f_aiMaskThreshold;       // [0..0.5] cutoff\n" +
            "    float f_aiEdgeSharpness;       // [0..1] gamma push\n" +
            "    float f_aiMode;                // 0=Transparent, 1=Blur, 2=Image, 3=SolidColor\n" +
            "    float f_aiBgBlurStrength;      // [0..1] для aiMode=1\n" +
            "    // ── Background fill mode parameters ──\n" +
            "    float4 f_aiBgColor;            // RGB+A для aiMode=3 (SolidColor)\n" +
            "    // ── Global replacement background ──\n" +
            "    float f_backgroundMode;\n" +
            "    float f_backgroundBlurStrength;\n" +
            "    float _backgroundPad0;\n" +
            "    float _backgroundPad1;\n" +
            "    float4 f_backgroundColor;\n" +
            "    // ── Camera auto-rotation (camera-autorotation) — appended at END, cbuffer-safe ──\n" +
            "    // Counter-clockwise quarter turns (0..3) that show the camera frame upright: the element's output is the turned frame.\n" +
            "    float f_rotation;\n" +
            "    float f_aiMaskRotation;\n" +
            "    float _rotationPad1;\n" +
            "    float _rotationPad2;\n" +
            "    float f_autoFrameOn;\n" +
            "    float f_autoFrameX;\n" +
            "    float f_autoFrameY;\n" +
            "    float f_autoFrameScale;\n" +
            "    float f_inputBgraOn;\n" +
            "    float _inputBgraPad0;\n" +
            "    float _inputBgraPad1;\n" +
            "    float _inputBgraPad2;\n" +
            "};\n" +
            "\n" +
            "struct VSOutput {\n" +
            "    float4 Position : SV_POSITION;\n" +
            "    float2 TexCoord : TEXCOORD0;\n" +
            "};\n" +
            "\n" +
            "VSOutput VSQuad(uint id : SV_VertexID) {\n" +
            "    static const float2 corners[6] = {\n" +
            "        float2(0, 0), float2(1, 0), float2(0, 1),\n" +
            "        float2(1, 0), float2(1, 1), float2(0, 1)\n" +
            "    };\n" +
            "    float2 c = corners[id];\n" +
            "\n" +
            "    VSOutput output;\n" +
            "    output.TexCoord = c + float2(TexOffsetX, RotSCA.w);\n" +
            "    float2 pos = DstRect.xy + c * DstRect.zw;\n" +
            "    // Поворот вокруг центра DstRect (uniform branch: identity-ветка не трогает\n" +
            "    // существующую математику - бит-в-бит для rotation=0). Aspect-коррекция:\n" +
            "    // вращаем в квадратном пространстве, иначе на 16:9 квад перекашивается.\n" +
            "    if (RotSCA.x != 0.0 || RotSCA.y != 1.0) {\n" +
            "        float2 ctr = DstRect.xy + 0.5 * DstRect.zw;\n" +
            "        float2 d = pos - ctr;\n" +
            "        d.x *= RotSCA.z;\n" +
            "        d = float2(d.x * RotSCA.y - d.y * RotSCA.x, d.x * RotSCA.x + d.y * RotSCA.y);\n" +
            "        d.x /= RotSCA.z;\n" +
            "        pos = ctr + d;\n" +
            "    }\n" +
            "    output.Position = float4(pos * float2(2, -2) + float2(-1, 1), 0, 1);\n" +
            "    return output;\n" +
            "}\n" +
            "\n" +
            "// ── Color correction (ObsColorCorrection applied-form) — SHARED ──\n" +
            "// Единственная HLSL-транскрипция OBS color_filter_v2 (oracle = ObsColorCorrection.cs).\n" +
            "// pow(gamma) + 3×4 affine (R*/G*/B* uniforms = applied-form, convention-free dot).\n" +
            "// Потребители: canon PSNv12 (NV12-камера) И PSColorCorrectRgba (общая filter-цепочка\n" +
            "// RGBA-элемент). Один SoT → ноль дрейфа. Оба gated parity-тестами против оракула.\n" +
            "float3 ccApply(float3 px) {\n" +
            "    if (f_ccOn > 0.5) {\n" +
            "        float3 p = float3(pow(px.r, f_ccGamma), pow(px.g, f_ccGamma), pow(px.b, f_ccGamma));\n" +
            "        px = float3(\n" +
            "            f_ccR0 * p.r + f_ccR1 * p.g + f_ccR2 * p.b + f_ccR3,\n" +
            "            f_ccG0 * p.r + f_ccG1 * p.g + f_ccG2 * p.b + f_ccG3,\n" +
            "            f_ccB0 * p.r + f_ccB1 * p.g + f_ccB2 * p.b + f_ccB3);\n" +
            "    }\n" +
            "    return px;\n" +
            "}\n" +
            "\n";

        /// <summary>
        /// Declares Tex at t0 and Samp at s0, which PSBgraHdr, PSHdrToSdr and PSColorCorrectHdr
        /// also sample. PSBgra scales all four channels by Opacity because its input is
        /// premultiplied. With Opacity 0.5, the texel (0.8,0.4,0.2,1.0) becomes (0.4,0.2,0.1,0.5).
        /// </summary>
        private const string Bgra =
            "Texture2D Tex : register(t0);\n" +
            "SamplerState Samp : register(s0);\n" +
            "\n" +
            "float4 PSBgra(VSOutput input) : SV_TARGET {\n" +
            "    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);\n" +
            "    float4 c = Tex.Sample(Samp, tc);\n" +
            "    c *= Opacity;  // premultiplied: масштабируем все каналы (RGB и A)\n" +
            "    return c;\n" +
            "}\n";

        /// <summary>
        /// HdrSceneCB sits at b3 so it does not collide with b0 to b2 from the other fragments.
        /// HdrLinearizePremultiplied divides out alpha before the piecewise sRGB decode and
        /// multiplies it back afterwards, because the curve is not linear. For example, (0.25,
        /// alpha 0.5) becomes 0.5, then about 0.214 linear, then about 0.107. A texel with zero
        /// alpha returns all zeros instead of dividing by zero.
        /// </summary>
        private const string SceneLinear =
            "cbuffer HdrSceneCB : register(b3)\n" +
            "{\n" +
            "    float HdrSceneWhiteNits;\n" +
            "    float HdrScenePeakNits;\n" +
            "    float2 HdrScenePadding;\n" +
            "};\n" +
            "\n" +
            "float HdrSrgbToLinearChannel(float value)\n" +
            "{\n" +
            "    return value <= 0.04045 ? value / 12.92 : pow((value + 0.055) / 1.055, 2.4);\n" +
            "}\n" +
            "\n" +
            "float3 HdrSrgbToLinear(float3 value)\n" +
            "{\n" +
            "    return float3(HdrSrgbToLinearChannel(value.r), HdrSrgbToLinearChannel(value.g), HdrSrgbToLinearChannel(value.b));\n" +
            "}\n" +
            "\n" +
            "float4 HdrLinearizePremultiplied(float4 value)\n" +
            "{\n" +
            "    if (value.a <= 0.0) return 0.0;\n" +
            "    return float4(HdrSrgbToLinear(value.rgb / value.a) * value.a, value.a);\n" +
            "}";

        /// <summary>
        /// Each UYVY texel packs two pixels. By the channels read here, G holds the first luma
        /// sample, A the second, and B and R the shared Cb and Cr. Source pixel x=5, for example,
        /// loads texel 2, and fmod(5,2)=1 picks packed.a. Chroma goes through the filtering sampler
        /// while luma is loaded exactly. UyvyMatrix above 1.5 uses BT.2020 coefficients, above 0.5
        /// uses BT.709, and otherwise BT.601. Limited range maps luma 16/255 to 0 and 235/255 to 1.
        /// </summary>
        private const string Uyvy =
            "cbuffer UyvyCB : register(b2) {\n" +
            "    float UyvySourceWidth;\n" +
            "    float UyvySourceHeight;\n" +
            "    float UyvyIsFullRange;\n" +
            "    float UyvyMatrix;\n" +
            "};\n" +
            "\n" +
            "Texture2D PackedUyvy : register(t0);\n" +
            "SamplerState UyvySampler : register(s0);\n" +
            "\n" +
            "float3 DecodeUyvy(float y, float2 uv) {\n" +
            "    float cb;\n" +
            "    float cr;\n" +
            "    if (UyvyIsFullRange > 0.5) {\n" +
            "        cb = uv.x - 0.5;\n" +
            "        cr = uv.y - 0.5;\n" +
            "    } else {\n" +
            "        y = saturate((y - 16.0 / 255.0) * (255.0 / 219.0));\n" +
            "        cb = (uv.x - 128.0 / 255.0) * (255.0 / 224.0);\n" +
            "        cr = (uv.y - 128.0 / 255.0) * (255.0 / 224.0);\n" +
            "    }\n" +
            "\n" +
            "    if (UyvyMatrix > 1.5) {\n" +
            "        return saturate(float3(\n" +
            "            y + 1.4746 * cr,\n" +
            "            y - 0.1645531268436578 * cb - 0.5713531268436578 * cr,\n" +
            "            y + 1.8814 * cb));\n" +
            "    }\n" +
            "    if (UyvyMatrix > 0.5) {\n" +
            "        return saturate(float3(\n" +
            "            y + 1.5748 * cr,\n" +
            "            y - 0.1873 * cb - 0.4681 * cr,\n" +
            "            y + 1.8556 * cb));\n" +
            "    }\n" +
            "    return saturate(float3(\n" +
            "        y + 1.4020 * cr,\n" +
            "        y - 0.3441 * cb - 0.7141 * cr,\n" +
            "        y + 1.7720 * cb));\n" +
            "}\n" +
            "\n" +
            "float4 PSUyvy(VSOutput input) : SV_TARGET {\n" +
            "    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);\n" +
            "    float sourceX = min(floor(tc.x * UyvySourceWidth), UyvySourceWidth - 1.0);\n" +
            "    float sourceY = min(floor(tc.y * UyvySourceHeight), UyvySourceHeight - 1.0);\n" +
            "    float4 packed = PackedUyvy.Load(int3(floor(sourceX * 0.5), sourceY, 0));\n" +
            "    float y = fmod(sourceX, 2.0) < 1.0 ? packed.g : packed.a;\n" +
            "    float2 uv = PackedUyvy.Sample(UyvySampler, tc).br;\n" +
            "    return float4(DecodeUyvy(y, uv), 1.0);\n" +
            "}\n";

        /// <summary>
        /// Holds the YUV decoders, the SMPTE ST 2084 (PQ) curves, a Rec.2020-to-Rec.709 primaries
        /// matrix and a max-RGB tone curve. DecodeP010HighBits keeps the top 10 bits of a 16-bit
        /// word and scales them so that 1023×64=65472 maps to 1.0. For example, an input of 0.5
        /// becomes word 32768, then 512×64, then about 0.5005. DecodeP010Bt2020Pq then maps
        /// limited-range code 64 to 0 and code 940 to 1 for luma. ToneMapCB shares register b2 with
        /// UyvyCB, so no single source combines this fragment with Uyvy.
        /// </summary>
        private const string ToneMap =
            "cbuffer ToneMapCB : register(b2)\n" +
            "{\n" +
            "    float InputPeakNits;\n" +
            "    float OutputPeakNits;\n" +
            "    float2 ToneMapPadding;\n" +
            "    float2 VisibleChromaSize;\n" +
            "    float ChromaOffsetX;\n" +
            "    float ChromaPadding;\n" +
            "};\n" +
            "\n" +
            "static const float PqM1 = 2610.0 / 16384.0;\n" +
            "static const float PqM2 = 2523.0 / 32.0;\n" +
            "static const float PqC1 = 3424.0 / 4096.0;\n" +
            "static const float PqC2 = 2413.0 / 128.0;\n" +
            "static const float PqC3 = 2392.0 / 128.0;\n" +
            "static const float MaxRgbMinimumLinear = 6.10352e-5;\n" +
            "static const float P010StoredMaximum = 65472.0;\n" +
            "\n" +
            "float DecodeP010HighBits(float sample)\n" +
            "{\n" +
            "    float word16 = round(saturate(sample) * 65535.0);\n" +
            "    return (floor(word16 / 64.0) * 64.0) / P010StoredMaximum;\n" +
            "}\n" +
            "\n" +
            "float3 DecodeNv12(float y, float2 uv)\n" +
            "{\n" +
            "    if (f_isFullRange > 0.5)\n" +
            "    {\n" +
            "        float cb = uv.x - 0.5;\n" +
            "        float cr = uv.y - 0.5;\n" +
            "        if (f_isBt709 > 0.5)\n" +
            "        {\n" +
            "            return saturate(float3(\n" +
            "                y + 1.5748 * cr,\n" +
            "                y - 0.1873 * cb - 0.4681 * cr,\n" +
            "                y + 1.8556 * cb));\n" +
            "        }\n" +
            "        return saturate(float3(\n" +
            "            y + 1.4020 * cr,\n" +
            "            y - 0.3441 * cb - 0.7141 * cr,\n" +
            "            y + 1.7720 * cb));\n" +
            "    }\n" +
            "\n" +
            "    float limitedY = saturate((y - 16.0 / 255.0) * (255.0 / 219.0));\n" +
            "    float limitedCb = (uv.x - 128.0 / 255.0) * (255.0 / 224.0);\n" +
            "    float limitedCr = (uv.y - 128.0 / 255.0) * (255.0 / 224.0);\n" +
            "    if (f_isBt709 > 0.5)\n" +
            "    {\n" +
            "        return saturate(float3(\n" +
            "            limitedY + 1.5748 * limitedCr,\n" +
            "            limitedY - 0.1873 * limitedCb - 0.4681 * limitedCr,\n" +
            "            limitedY + 1.8556 * limitedCb));\n" +
            "    }\n" +
            "    return saturate(float3(\n" +
            "        limitedY + 1.4020 * limitedCr,\n" +
            "        limitedY - 0.3441 * limitedCb - 0.7141 * limitedCr,\n" +
            "        limitedY + 1.7720 * limitedCb));\n" +
            "}\n" +
            "\n" +
            "float3 DecodeP010Bt2020Pq(float ySample, float2 uvSample)\n" +
            "{\n" +
            "    float y = saturate(\n" +
            "        (ySample * 1023.0 - 64.0) / 876.0);\n" +
            "    float cb =\n" +
            "        (uvSample.x * 1023.0 - 512.0) / 896.0;\n" +
            "    float cr =\n" +
            "        (uvSample.y * 1023.0 - 512.0) / 896.0;\n" +
            "    return saturate(float3(\n" +
            "        y + 1.4746 * cr,\n" +
            "        y - 0.1645531268436578 * cb - 0.5713531268436578 * cr,\n" +
            "        y + 1.8814 * cb));\n" +
            "}\n" +
            "\n" +
            "float PqToNits(float code)\n" +
            "{\n" +
            "    float powered = pow(saturate(code), 1.0 / PqM2);\n" +
            "    float numerator = max(powered - PqC1, 0.0);\n" +
            "    float denominator = PqC2 - PqC3 * powered;\n" +
            "    return 10000.0 *\n" +
            "        pow(numerator / denominator, 1.0 / PqM1);\n" +
            "}\n" +
            "\n" +
            "float NitsToPq(float nits)\n" +
            "{\n" +
            "    float normalized = saturate(nits / 10000.0);\n" +
            "    float powered = pow(normalized, PqM1);\n" +
            "    return pow(\n" +
            "        (PqC1 + PqC2 * powered) /\n" +
            "        (1.0 + PqC3 * powered),\n" +
            "        PqM2);\n" +
            "}\n" +
            "\n" +
            "float3 Rec2020ToRec709(float3 rgb)\n" +
            "{\n" +
            "    return float3(\n" +
            "        dot(rgb, float3(1.6604910021084345,\n" +
            "            -0.58764113878854951,\n" +
            "            -0.072849863319884883)),\n" +
            "        dot(rgb, float3(\n" +
            "            -0.12455047452159074,\n" +
            "            1.1328998971259603,\n" +
            "            -0.0083494226043694768)),\n" +
            "        dot(rgb, float3(\n" +
            "            -0.018150763354905303,\n" +
            "            -0.10057889800800739,\n" +
            "            1.1187296613629127)));\n" +
            "}\n" +
            "\n" +
            "float SrgbNonlinearToLinear(float value)\n" +
            "{\n" +
            "    return value <= 0.04045\n" +
            "        ? value / 12.92\n" +
            "        : pow((value + 0.055) / 1.055, 2.4);\n" +
            "}\n" +
            "\n" +
            "float LinearToSrgb(float value)\n" +
            "{\n" +
            "    value = saturate(value);\n" +
            "    return value <= 0.0031308\n" +
            "        ? value * 12.92\n" +
            "        : 1.055 * pow(value, 1.0 / 2.4) - 0.055;\n" +
            "}\n" +
            "\n" +
            "float ApplySdrDisplayTransform(float value)\n" +
            "{\n" +
            "    float nonlinear = pow(saturate(value), 1.0 / 2.4);\n" +
            "    return SrgbNonlinearToLinear(nonlinear);\n" +
            "}\n" +
            "\n" +
            "float EvaluateMaxRgbTargetPq(float maximumInputPq)\n" +
            "{\n" +
            "    float inputPeakPq = NitsToPq(InputPeakNits);\n" +
            "    float normalizedInput =\n" +
            "        saturate(maximumInputPq / inputPeakPq);\n" +
            "    float normalizedOutputPeak =\n" +
            "        NitsToPq(OutputPeakNits) / inputPeakPq;\n" +
            "    float knee = 1.5 * normalizedOutputPeak - 0.5;\n" +
            "    float mapped = normalizedInput;\n" +
            "    if (normalizedInput > knee)\n" +
            "    {\n" +
            "        float t =\n" +
            "            (normalizedInput - knee) / (1.0 - knee);\n" +
            "        float squared = t * t;\n" +
            "        float cubed = squared * t;\n" +
            "        mapped =\n" +
            "            (2.0 * cubed - 3.0 * squared + 1.0) * knee +\n" +
            "            (cubed - 2.0 * squared + t) * (1.0 - knee) +\n" +
            "            (-2.0 * cubed + 3.0 * squared) *\n" +
            "                normalizedOutputPeak;\n" +
            "    }\n" +
            "    return mapped * inputPeakPq;\n" +
            "}\n" +
            "\n" +
            "float3 ToneMapPqRec2020ToSdrBgra(float3 pqRec2020)\n" +
            "{\n" +
            "    float3 rgbNits = float3(\n" +
            "        PqToNits(pqRec2020.r),\n" +
            "        PqToNits(pqRec2020.g),\n" +
            "        PqToNits(pqRec2020.b));\n" +
            "    float maximumInputNits =\n" +
            "        max(max(rgbNits.r, rgbNits.g), rgbNits.b);\n" +
            "    float maximumInputLinear =\n" +
            "        maximumInputNits / 10000.0;\n" +
            "    float maximumOutputLinear =\n" +
            "        PqToNits(EvaluateMaxRgbTargetPq(\n" +
            "            NitsToPq(maximumInputNits))) / 10000.0;\n" +
            "    float scale = InputPeakNits <= OutputPeakNits || maximumInputLinear <= MaxRgbMinimumLinear\n" +
            "        ? 1.0\n" +
            "        : maximumOutputLinear /\n" +
            "          max(MaxRgbMinimumLinear, maximumInputLinear);\n" +
            "    float3 normalizedRec709 =\n" +
            "        Rec2020ToRec709(rgbNits * scale / OutputPeakNits);\n" +
            "    float3 sdrLinear = float3(\n" +
            "        ApplySdrDisplayTransform(normalizedRec709.r),\n" +
            "        ApplySdrDisplayTransform(normalizedRec709.g),\n" +
            "        ApplySdrDisplayTransform(normalizedRec709.b));\n" +
            "    return float3(\n" +
            "        LinearToSrgb(sdrLinear.r),\n" +
            "        LinearToSrgb(sdrLinear.g),\n" +
            "        LinearToSrgb(sdrLinear.b));\n" +
            "}";

        /// <summary>
        /// Samples slice 0 of the array textures. The P010 path does its own bilinear filtering
        /// with Load and clamping, working on values already reduced to their top 10 bits. Luma
        /// uses twice VisibleChromaSize as its size, and the 0.5 subtraction centres each texel.
        /// ChromaOffsetX shifts only the chroma grid sideways. These helpers use DecodeP010HighBits
        /// and VisibleChromaSize, so ToneMap must come earlier in any source that includes this
        /// one. PSP010Hdr10Array returns sRGB-encoded SDR color with Opacity in alpha.
        /// </summary>
        private const string Nv12Array =
            "\n" +
            "Texture2DArray<float> MediaYArray : register(t0);\n" +
            "Texture2DArray<float2> MediaUvArray : register(t1);\n" +
            "SamplerState MediaSampler : register(s0);\n" +
            "\n" +
            "float4 PSNv12Array(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float2 tc =\n" +
            "        input.TexCoord * float2(TexScaleX, TexScaleY);\n" +
            "    float y = MediaYArray.Sample(\n" +
            "        MediaSampler,\n" +
            "        float3(tc, 0.0));\n" +
            "    float2 uv = MediaUvArray.Sample(\n" +
            "        MediaSampler,\n" +
            "        float3(tc, 0.0));\n" +
            "    return float4(DecodeNv12(y, uv), 1.0);\n" +
            "}\n" +
            "\n" +
            "float P010LumaAt(int2 position)\n" +
            "{\n" +
            "    position = clamp(position, int2(0, 0), int2(VisibleChromaSize * 2.0) - 1);\n" +
            "    return DecodeP010HighBits(MediaYArray.Load(int4(position, 0, 0)));\n" +
            "}\n" +
            "\n" +
            "float2 P010ChromaAt(int2 position)\n" +
            "{\n" +
            "    position = clamp(position, int2(0, 0), int2(VisibleChromaSize) - 1);\n" +
            "    float2 value = MediaUvArray.Load(int4(position, 0, 0));\n" +
            "    return float2(DecodeP010HighBits(value.x), DecodeP010HighBits(value.y));\n" +
            "}\n" +
            "\n" +
            "float SampleP010Luma(float2 coordinates)\n" +
            "{\n" +
            "    float2 position = coordinates * VisibleChromaSize * 2.0 - 0.5;\n" +
            "    int2 first = int2(floor(position));\n" +
            "    float2 blend = frac(position);\n" +
            "    return lerp(lerp(P010LumaAt(first), P010LumaAt(first + int2(1, 0)), blend.x),\n" +
            "        lerp(P010LumaAt(first + int2(0, 1)), P010LumaAt(first + int2(1, 1)), blend.x), blend.y);\n" +
            "}\n" +
            "\n" +
            "float2 SampleP010Chroma(float2 coordinates)\n" +
            "{\n" +
            "    float2 position = coordinates * VisibleChromaSize - 0.5 + float2(ChromaOffsetX, 0.0);\n" +
            "    int2 first = int2(floor(position));\n" +
            "    float2 blend = frac(position);\n" +
            "    return lerp(lerp(P010ChromaAt(first), P010ChromaAt(first + int2(1, 0)), blend.x),\n" +
            "        lerp(P010ChromaAt(first + int2(0, 1)), P010ChromaAt(first + int2(1, 1)), blend.x), blend.y);\n" +
            "}\n" +
            "\n" +
            "float4 PSP010Hdr10Array(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    return float4(\n" +
            "        ToneMapPqRec2020ToSdrBgra(\n" +
            "            DecodeP010Bt2020Pq(SampleP010Luma(input.TexCoord), SampleP010Chroma(input.TexCoord))),\n" +
            "        Opacity);\n" +
            "}";

        /// <summary>
        /// Does the same 8-bit NV12 decode as PSNv12Array, but for plain 2D luma and chroma
        /// textures with hardware filtering, and without any P010 path.
        /// </summary>
        private const string Nv12Texture =
            "\n" +
            "Texture2D<float> MediaY : register(t0);\n" +
            "Texture2D<float2> MediaUv : register(t1);\n" +
            "SamplerState MediaSampler : register(s0);\n" +
            "\n" +
            "float4 PSNv12Texture(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float2 tc =\n" +
            "        input.TexCoord * float2(TexScaleX, TexScaleY);\n" +
            "    return float4(\n" +
            "        DecodeNv12(\n" +
            "            MediaY.Sample(MediaSampler, tc),\n" +
            "            MediaUv.Sample(MediaSampler, tc)),\n" +
            "        1.0);\n" +
            "}";

        /// <summary>
        /// Decodes the sRGB-encoded, premultiplied BGRA texel to linear light and then multiplies
        /// every channel by Opacity, which keeps the output premultiplied.
        /// </summary>
        public const string BgraHdr =
            Common + Bgra + SceneLinear +
            "float4 PSBgraHdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float2 tc = input.TexCoord * float2(TexScaleX, TexScaleY);\n" +
            "    return HdrLinearizePremultiplied(Tex.Sample(Samp, tc)) * Opacity;\n" +
            "}";

        /// <summary>
        /// Reuses PSUyvy for the decode, converts its sRGB result to linear light, and replaces the
        /// alpha that PSUyvy always returns as 1.0 with Opacity.
        /// </summary>
        public const string UyvyHdr =
            Common + Uyvy + SceneLinear +
            "float4 PSUyvyHdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float4 value = PSUyvy(input);\n" +
            "    return float4(HdrSrgbToLinear(value.rgb), Opacity);\n" +
            "}";

        /// <summary>
        /// Holds two entry points. PSNv12ArrayHdr treats the decoded 8-bit NV12 color as sRGB and
        /// converts it to linear light. PSP010LinearArray decodes PQ to absolute nits, changes
        /// primaries to Rec.709 and divides by HdrSceneWhiteNits without tone mapping, so that SDR
        /// white becomes 1.0. For example, with a white level of 200, a 1000-nit highlight becomes
        /// 5.0. Saturated Rec.2020 colors can come out negative here.
        /// </summary>
        public const string Nv12ArrayHdr =
            Common + ToneMap + Nv12Array + SceneLinear +
            "float4 PSNv12ArrayHdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    return float4(HdrSrgbToLinear(PSNv12Array(input).rgb), Opacity);\n" +
            "}\n" +
            "\n" +
            "float4 PSP010LinearArray(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float3 pq = DecodeP010Bt2020Pq(\n" +
            "        SampleP010Luma(input.TexCoord), SampleP010Chroma(input.TexCoord));\n" +
            "    float3 nits = float3(PqToNits(pq.r), PqToNits(pq.g), PqToNits(pq.b));\n" +
            "    return float4(Rec2020ToRec709(nits) / HdrSceneWhiteNits, Opacity);\n" +
            "}";

        /// <summary>
        /// The texture-based twin of PSNv12ArrayHdr: it converts PSNv12Texture's sRGB output to
        /// linear light and puts Opacity in alpha.
        /// </summary>
        public const string Nv12TextureHdr =
            Common + ToneMap + Nv12Texture + SceneLinear +
            "float4 PSNv12TextureHdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    return float4(HdrSrgbToLinear(PSNv12Texture(input).rgb), Opacity);\n" +
            "}";

        /// <summary>
        /// Undoes premultiplication and scales linear values to nits using HdrSceneWhiteNits, so
        /// 1.0 at a white level of 200 means 200 nits. The scale stays at 1 when the input peak is
        /// no higher than the output peak, or when the brightest channel is at most about 0.61
        /// nits. Otherwise the brightest channel follows the knee curve and all channels share its
        /// ratio, which keeps the hue. The result is divided by OutputPeakNits, sRGB-encoded and
        /// premultiplied again.
        /// </summary>
        public const string HdrToSdr =
            Common + Bgra + SceneLinear + "\n" + ToneMap +
            "float4 PSHdrToSdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float4 value = Tex.Sample(Samp, input.TexCoord);\n" +
            "    if (value.a <= 0.0) return 0.0;\n" +
            "    float3 rgbNits = value.rgb * (HdrSceneWhiteNits / value.a);\n" +
            "    float maximum = max(max(rgbNits.r, rgbNits.g), rgbNits.b);\n" +
            "    float scale = InputPeakNits <= OutputPeakNits || maximum <= MaxRgbMinimumLinear * 10000.0 ? 1.0 :\n" +
            "        PqToNits(EvaluateMaxRgbTargetPq(NitsToPq(maximum))) / max(MaxRgbMinimumLinear * 10000.0, maximum);\n" +
            "    float3 normalized = rgbNits * (scale / OutputPeakNits);\n" +
            "    return float4(float3(LinearToSrgb(normalized.r), LinearToSrgb(normalized.g),\n" +
            "        LinearToSrgb(normalized.b)) * value.a, value.a);\n" +
            "}";

        /// <summary>
        /// Runs the same gamma-plus-affine color correction as ccApply, but in sign-preserving
        /// sRGB. Linear values below zero or above one keep their sign and size through the encode,
        /// power and decode instead of being clipped. For example, -0.5 encodes as about -0.735,
        /// and 2.0 encodes as about 1.35. When f_ccOn is at most 0.5, the texel goes through the
        /// encode and decode pair and nothing else.
        /// </summary>
        public const string ColorCorrectHdr =
            Common + Bgra + SceneLinear +
            "float HdrLinearToSignedSrgb(float value)\n" +
            "{\n" +
            "    float magnitude = abs(value);\n" +
            "    return sign(value) * (magnitude <= 0.0031308 ? magnitude * 12.92 :\n" +
            "        1.055 * pow(magnitude, 1.0 / 2.4) - 0.055);\n" +
            "}\n" +
            "\n" +
            "float HdrSignedSrgbToLinear(float value)\n" +
            "{\n" +
            "    return sign(value) * HdrSrgbToLinearChannel(abs(value));\n" +
            "}\n" +
            "\n" +
            "float4 PSColorCorrectHdr(VSOutput input) : SV_TARGET\n" +
            "{\n" +
            "    float4 value = Tex.Sample(Samp, input.TexCoord * float2(TexScaleX, TexScaleY));\n" +
            "    if (value.a <= 0.0) return 0.0;\n" +
            "    float3 linearRgb = value.rgb / value.a;\n" +
            "    float3 corrected = float3(HdrLinearToSignedSrgb(linearRgb.r), HdrLinearToSignedSrgb(linearRgb.g),\n" +
            "        HdrLinearToSignedSrgb(linearRgb.b));\n" +
            "    if (f_ccOn > 0.5)\n" +
            "    {\n" +
            "        float3 p = sign(corrected) * pow(abs(corrected), f_ccGamma);\n" +
            "        corrected = float3(\n" +
            "            f_ccR0 * p.r + f_ccR1 * p.g + f_ccR2 * p.b + f_ccR3,\n" +
            "            f_ccG0 * p.r + f_ccG1 * p.g + f_ccG2 * p.b + f_ccG3,\n" +
            "            f_ccB0 * p.r + f_ccB1 * p.g + f_ccB2 * p.b + f_ccB3);\n" +
            "    }\n" +
            "    return float4(float3(HdrSignedSrgbToLinear(corrected.r), HdrSignedSrgbToLinear(corrected.g),\n" +
            "        HdrSignedSrgbToLinear(corrected.b)) * value.a, value.a);\n" +
            "}";
    }
    #endregion
}
