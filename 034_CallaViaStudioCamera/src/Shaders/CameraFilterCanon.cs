/*
 * Compiles the camera point and spatial runtime effects from NativeCameraShaderVault sources and
 * fills caller-owned SKRuntimeShaderBuilder instances with the children and uniforms those effects
 * read. Create is the only way to get an instance: it throws if either shader fails to compile,
 * after releasing whatever was already compiled. Each frame the caller makes builders from
 * PointEffect or SpatialEffect and calls the matching Set* methods for point, spatial, AI mask,
 * background and auto-frame. It then builds and draws on its own. The Set* methods write into
 * float arrays allocated once per instance, and SetPointUniforms and SetSpatialUniforms share the
 * same video-size array.
 */
using System.Diagnostics;
using SkiaSharp;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// 相机滤镜的两条已编译 runtime effect（点分量 / 空间分量）及其 uniform、children 的填充入口。
///
/// <para>公开的 <see cref="PointEffect"/> / <see cref="SpatialEffect"/> 是已编译好的 runtime effect，
/// 调用方每次绘制前调用对应的 Set*Uniforms 填充自己的 builder.Children / builder.Uniforms，
/// 再自行 Build 并绘制。本类不持有任何 frame 流程。</para>
///
/// <para>uniform 数组全部在构造时缓存，Set* 每次只写缓存数组；uniform 一律以 float / float[] 传入：
/// bool 传 1/0，枚举传其序号。</para>
/// </summary>
public sealed class CameraFilterCanon : IDisposable
{
    /// <summary>
    /// Both effects are released by Dispose, so shaders built from them are only usable until this
    /// instance is disposed.
    /// </summary>
    public SKRuntimeEffect PointEffect { get; }
    public SKRuntimeEffect SpatialEffect { get; }
    /// <summary>
    /// Set by the first Dispose call, so later calls return before disposing the effects a second
    /// time.
    /// </summary>
    private bool _disposed;

    // —— 缓存的 uniform 数组（Set* 只写不 new，避免每帧分配小数组）——
    private readonly float[] _vs = new float[2];        // videoSize（point & spatial 共用）
    /// <summary>
    /// Each channel array takes the four coefficients of an ObsColorCorrection.Result in order, for
    /// example R0, R1, R2, R3 for red.
    /// </summary>
    private readonly float[] _ccR = new float[4];       // ccR
    private readonly float[] _ccG = new float[4];       // ccG
    private readonly float[] _ccB = new float[4];       // ccB
    private readonly float[] _ckRgb = new float[3];     // colorKeyRgb
    private readonly float[] _keyCbCr = new float[2];   // keyCbCr
    private readonly float[] _maskRect = new float[4];  // maskRect
    private readonly float[] _maskTex = new float[2];   // maskTexSize (w,h 像素)
    private readonly float[] _aiMaskTex = new float[2]; // aiMaskTexSize (w,h)
    private readonly float[] _backgroundTex = new float[2]; // backgroundTexSize (w,h)
    private readonly float[] _backgroundColor = new float[4]; // backgroundColor (r,g,b,a)
    private readonly float[] _autoFrame = new float[4]; // autoFrame (enabled,x,y,scale)

    /// <summary>
    /// Private, so instances only come from Create, which ensures both effects compiled before
    /// construction.
    /// </summary>
    private CameraFilterCanon(SKRuntimeEffect point, SKRuntimeEffect spatial)
    {
        PointEffect = point;
        SpatialEffect = spatial;
    }

    /// <summary>
    /// Compiles the point effect first and then the spatial one. Any failure becomes an
    /// InvalidOperationException that carries the compiler's error text.
    /// </summary>
    public static CameraFilterCanon Create()
    {
        SKRuntimeEffect? point = null;
        SKRuntimeEffect? spatial = null;
        try
        {
            point = SKRuntimeEffect.CreateShader(NativeCameraShaderVault.GetSource(NativeCameraShaderId.CameraPoint), out var pointError);
            // A non-empty error text counts as failure even when an effect object came back, so
            // such an effect is disposed in the catch below rather than kept.
            if (point == null || !string.IsNullOrEmpty(pointError))
                throw new InvalidOperationException("Camera point shader compilation failed: " + pointError);

            spatial = SKRuntimeEffect.CreateShader(NativeCameraShaderVault.GetSource(NativeCameraShaderId.CameraSpatial), out var spatialError);
            if (spatial == null || !string.IsNullOrEmpty(spatialError))
                throw new InvalidOperationException("Camera spatial shader compilation failed: " + spatialError);

            return new CameraFilterCanon(point, spatial);
        }
        catch
        {
            // Releases whichever effects exist at the moment of failure (spatial is still null if
            // point failed) and rethrows the original exception.
            spatial?.Dispose();
            point?.Dispose();
            throw;
        }
    }

    #region —— 点分量（point child）uniform 镜像 ——

    /// <summary>写入 autoFrame uniform（enabled / x / y / scale）。enabled 为 false 时传 0。</summary>
    public void SetAutoFrameUniforms(SKRuntimeShaderBuilder builder, in GpuFilterParams parameters)
    {
        // Booleans are sent as 1f or 0f. When AutoFrameEnabled is false the shader still receives
        // the current x, y and scale values.
        _autoFrame[0] = parameters.AutoFrameEnabled ? 1f : 0f;
        _autoFrame[1] = parameters.AutoFrameX;
        _autoFrame[2] = parameters.AutoFrameY;
        _autoFrame[3] = parameters.AutoFrameScale;
        builder.Uniforms["autoFrame"] = _autoFrame;
    }

    /// <summary>
    /// 由 <see cref="ObsColorCorrection.Result"/> + LUT 参数 + 源翻转/旋转组齐点分量的
    /// sourcePlane / lutPlane 两个 child 及全部 uniform。全部参数显式传入。
    /// </summary>
    public void SetPointUniforms(
        SKRuntimeShaderBuilder b,
        SKShader sourceShader,
        SKShader lutShader,
        int videoW, int videoH,
        bool flipH, bool flipV, VideoRotation rotation,
        bool ccOn, in ObsColorCorrection.Result cc,
        bool lutOn, float lutAmount, float lutSize, float lutTilesX, float lutTilesY)
    {
        // Both child shaders are built and supplied by the caller; this method only attaches them
        // under the point effect's child names.
        b.Children["sourcePlane"] = sourceShader;
        b.Children["lutPlane"] = lutShader;

        // Pixel dimensions become floats, so 1920×1080 is stored as {1920f, 1080f}.
        // SetSpatialUniforms overwrites this same array with its own video size.
        _vs[0] = videoW; _vs[1] = videoH;
        b.Uniforms["videoSize"] = _vs;
        b.Uniforms["flipH"] = flipH ? 1f : 0f;
        b.Uniforms["flipV"] = flipV ? 1f : 0f;
        // The enum is cast to its underlying integer value, so a member whose value is 2 arrives
        // as 2f.
        b.Uniforms["rotation"] = (float)rotation;

        // ↓ 色彩校正
        b.Uniforms["ccOn"] = ccOn ? 1f : 0f;
        b.Uniforms["ccGamma"] = cc.GammaExp;
        // Coefficients are copied from the struct passed by in-reference into the cached arrays,
        // so no arrays are allocated per frame.
        _ccR[0] = cc.R0; _ccR[1] = cc.R1; _ccR[2] = cc.R2; _ccR[3] = cc.R3;
        _ccG[0] = cc.G0; _ccG[1] = cc.G1; _ccG[2] = cc.G2; _ccG[3] = cc.G3;
        _ccB[0] = cc.B0; _ccB[1] = cc.B1; _ccB[2] = cc.B2; _ccB[3] = cc.B3;
        b.Uniforms["ccR"] = _ccR; b.Uniforms["ccG"] = _ccG; b.Uniforms["ccB"] = _ccB;

        // ↓ LUT
        b.Uniforms["lutOn"] = lutOn ? 1f : 0f;
        b.Uniforms["lutAmount"] = lutAmount;
        b.Uniforms["lutSize"] = lutSize;
        b.Uniforms["lutTilesX"] = lutTilesX;
        b.Uniforms["lutTilesY"] = lutTilesY;
    }

    #endregion

    #region —— 空间分量（spatial child）uniform 镜像 ——

    /// <summary>
    /// 组齐空间分量的三个 Children（srcPlane / rawPlane / maskPlane，shader 由调用方构造）
    /// 及降噪、锐化、颜色键、亮度键、色度键、遮罩 uniform。全部参数显式传入
    /// （maskTexW/H = maskPlane 遮罩图的像素尺寸）。
    /// </summary>
    public void SetSpatialUniforms(
        SKRuntimeShaderBuilder b,
        SKShader srcShader, SKShader rawShader, SKShader maskShader,
        int videoW, int videoH,
        bool denoiseOn, float denoiseSigma, float denoiseThreshold,
        float sharpAmount,
        bool colorKeyOn, float ckR, float ckG, float ckB,
        float colorKeySimilarity, float colorKeySmoothness, float colorKeyOpacity,
        bool lumaKeyOn, float lumaMin, float lumaMax,
        float lumaMinSmooth, float lumaMaxSmooth,
        bool chromaKeyOn, float keyCb, float keyCr,
        float chromaSimilarity, float chromaSmoothness, float chromaSpill, float chromaOpacity,
        bool maskOn, float maskOpacity, float maskX, float maskY, float maskW, float maskH,
        float maskTexW, float maskTexH)
    {
        b.Children["srcPlane"] = srcShader;
        b.Children["rawPlane"] = rawShader;
        b.Children["maskPlane"] = maskShader;

        // Shares the _vs array with SetPointUniforms, so it holds whatever size the most recent of
        // the two calls wrote.
        _vs[0] = videoW; _vs[1] = videoH;
        b.Uniforms["videoSize"] = _vs;

        b.Uniforms["denoiseOn"] = denoiseOn ? 1f : 0f;
        b.Uniforms["denoiseSigma"] = denoiseSigma;
        b.Uniforms["denoiseThreshold"] = denoiseThreshold;

        b.Uniforms["sharpAmount"] = sharpAmount;

        b.Uniforms["colorKeyOn"] = colorKeyOn ? 1f : 0f;
        // The key colour goes into one cached three-float array in r, g, b order.
        _ckRgb[0] = ckR; _ckRgb[1] = ckG; _ckRgb[2] = ckB;
        b.Uniforms["colorKeyRgb"] = _ckRgb;
        b.Uniforms["colorKeySimilarity"] = colorKeySimilarity;
        b.Uniforms["colorKeySmoothness"] = colorKeySmoothness;
        b.Uniforms["colorKeyOpacity"] = colorKeyOpacity;

        b.Uniforms["lumaKeyOn"] = lumaKeyOn ? 1f : 0f;
        b.Uniforms["lumaMin"] = lumaMin; b.Uniforms["lumaMax"] = lumaMax;
        b.Uniforms["lumaMinSmooth"] = lumaMinSmooth; b.Uniforms["lumaMaxSmooth"] = lumaMaxSmooth;

        b.Uniforms["chromaKeyOn"] = chromaKeyOn ? 1f : 0f;
        // Cb and Cr arrive already computed by the caller; this method does no colour-space
        // conversion.
        _keyCbCr[0] = keyCb; _keyCbCr[1] = keyCr;
        b.Uniforms["keyCbCr"] = _keyCbCr;
        b.Uniforms["chromaSimilarity"] = chromaSimilarity; b.Uniforms["chromaSmoothness"] = chromaSmoothness;
        b.Uniforms["chromaSpill"] = chromaSpill; b.Uniforms["chromaOpacity"] = chromaOpacity;

        b.Uniforms["maskOn"] = maskOn ? 1f : 0f;
        b.Uniforms["maskOpacity"] = maskOpacity;
        // The mask rectangle is packed as x, y, width, height. The mask texture size in pixels
        // goes into its own array below.
        _maskRect[0] = maskX; _maskRect[1] = maskY; _maskRect[2] = maskW; _maskRect[3] = maskH;
        b.Uniforms["maskRect"] = _maskRect;
        _maskTex[0] = maskTexW; _maskTex[1] = maskTexH;
        b.Uniforms["maskTexSize"] = _maskTex;
    }

    #endregion

    #region —— AI 遮罩 uniform 镜像 ——

    /// <summary>
    /// 组 AI 遮罩的 aiMaskPlane child 及 uniform（aiOn / aiMaskTexSize / aiMaskRotation /
    /// sourceFlipH·V / sourceRotation / aiMaskThreshold / aiEdgeSharpness）。
    /// </summary>
    public void SetAiUniforms(
        SKRuntimeShaderBuilder b,
        SKShader aiMaskShader,
        bool aiOn, float aiMaskTexW, float aiMaskTexH,
        VideoRotation maskRotation, bool flipH, bool flipV, VideoRotation rotation,
        float aiMaskThreshold, float aiEdgeSharpness)
    {
        // The AI path sends its own copies of the source flip and rotation as sourceFlipH,
        // sourceFlipV and sourceRotation. These are separate from the flipH, flipV and rotation
        // uniforms that SetPointUniforms writes.
        b.Children["aiMaskPlane"] = aiMaskShader;
        b.Uniforms["aiOn"] = aiOn ? 1f : 0f;
        _aiMaskTex[0] = aiMaskTexW; _aiMaskTex[1] = aiMaskTexH;
        b.Uniforms["aiMaskTexSize"] = _aiMaskTex;
        // Mask rotation and source rotation are independent parameters, both sent as enum
        // ordinals, so they may differ.
        b.Uniforms["aiMaskRotation"] = (float)maskRotation;
        b.Uniforms["sourceFlipH"] = flipH ? 1f : 0f;
        b.Uniforms["sourceFlipV"] = flipV ? 1f : 0f;
        b.Uniforms["sourceRotation"] = (float)rotation;
        b.Uniforms["aiMaskThreshold"] = aiMaskThreshold;
        b.Uniforms["aiEdgeSharpness"] = aiEdgeSharpness;
    }

    #endregion

    #region —— 背景独立层 uniform 镜像 ——

    /// <summary>
    /// 组背景层 uniform + backgroundPlane child（backgroundTexSize / Mode / BlurStrength / Color）。
    /// </summary>
    public void SetBackgroundUniforms(
        SKRuntimeShaderBuilder builder,
        SKShader backgroundShader,
        float textureWidth,
        float textureHeight,
        CameraBackgroundMode mode,
        float blurStrength,
        float colorR,
        float colorG,
        float colorB,
        float colorA)
    {
        // backgroundMode carries the CameraBackgroundMode ordinal. The colour is passed as four
        // floats in r, g, b, a order.
        builder.Children["backgroundPlane"] = backgroundShader;
        _backgroundTex[0] = textureWidth;
        _backgroundTex[1] = textureHeight;
        builder.Uniforms["backgroundTexSize"] = _backgroundTex;
        builder.Uniforms["backgroundMode"] = (float)mode;
        builder.Uniforms["backgroundBlurStrength"] = blurStrength;
        _backgroundColor[0] = colorR;
        _backgroundColor[1] = colorG;
        _backgroundColor[2] = colorB;
        _backgroundColor[3] = colorA;
        builder.Uniforms["backgroundColor"] = _backgroundColor;
    }

    #endregion

    /// <summary>
    /// The Conditional attribute removes every call to this method at compile time unless the
    /// DEBUG_VERBOSE symbol is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void TraceUniformUpdate()
    {
        Debug.WriteLine("[CameraFilterCanon] SetUniformsX — uniform gm every frame");
    }

    public void Dispose()
    {
        // Repeated calls return here, so each effect is disposed at most once.
        if (_disposed) return;
        _disposed = true;
        PointEffect.Dispose();
        SpatialEffect.Dispose();
    }
}
