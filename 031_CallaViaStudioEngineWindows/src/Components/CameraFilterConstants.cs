/*
 * Defines a flat struct of 96 consecutive floats (384 bytes), grouped by filter stage. Padding
 * floats make later groups start at 16-byte offsets and keep the total a multiple of 16. Switches
 * such as ChromakeyOn or LutOn are floats, and their neutral value is 0. Default builds a new
 * neutral value on every read. Fields it does not set stay zero, so all stages are off, but
 * denoise sigma and threshold, LUT amount, background alpha and AutoFrame scale are filled in
 * beforehand, so turning on a stage's switch alone gives usable values.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

// ========================================================================
// CameraFilterConstants — 摄像头滤镜着色器的常量负载。
//
// 字段顺序即布局，不可改变。
// 调制参数有中性值（Brightness=0/Contrast=1/Saturation=1/Gamma=1/HueShift=0
// /SharpAmount=0/FlipH=0/FlipV=0 即中性）。
// ========================================================================
public struct CameraFilterConstants
{
    // 调制
    public float Brightness;
    public float Contrast;
    public float Saturation;
    public float Gamma;
    public float HueShift;
    public float SharpAmount;
    public float FlipH;
    public float FlipV;

    // 抠色
    public float ChromakeyOn;
    public float KeyCb;
    public float KeyCr;
    public float Similarity;
    public float Smoothness;
    public float SpillReduction;

    // 色彩/亮度键
    public float ColorKeyOn;
    public float ColorKeyR;
    public float ColorKeyG;
    public float ColorKeyB;
    public float ColorKeySimilarity;
    public float ColorKeySmoothness;
    public float LumaKeyOn;
    public float LumaMin;
    public float LumaMax;
    public float LumaMinSmooth;
    public float LumaMaxSmooth;
    public float IsFullRange;
    public float IsBt709;
    /// <summary>
    /// This padding sits at float index 27, which moves VideoSizeX/VideoSizeY to index 28, byte
    /// offset 112, a 16-byte boundary.
    /// </summary>
    public float _pad1;
    public float VideoSizeX;
    public float VideoSizeY;

    // 空间降噪 + LUT
    public float DenoiseOn;
    public float DenoiseSigma;
    public float DenoiseThreshold;
    public float LutOn;
    public float LutAmount;
    public float LutSize;
    public float LutTilesX;
    public float LutTilesY;

    // 共享遮罩
    public float MaskOn;
    public float MaskOpacity;
    /// <summary>
    /// The rectangle takes float indices 40–43 (byte offset 160), filling exactly one 16-byte row.
    /// </summary>
    public float MaskRectX, MaskRectY, MaskRectW, MaskRectH;
    public float MaskTexSizeX, MaskTexSizeY;
    /// <summary>
    /// These fill indices 46–47, so the colour-correction group starts at index 48, byte offset
    /// 192.
    /// </summary>
    public float _mpad1, _mpad2;

    // 色彩校正：逐通道曲线。
    public float CcOn;
    public float CcGamma;
    // R 曲线
    public float CcR0;
    public float CcR1;
    public float CcR2;
    public float CcR3;
    // G
    public float CcG0;
    public float CcG1;
    public float CcG2;
    public float CcG3;
    // B
    public float CcB0;
    public float CcB1;
    public float CcB2;
    public float CcB3;
    /// <summary>
    /// With these two pads the colour-correction block spans indices 48–63, exactly four 16-byte
    /// rows.
    /// </summary>
    public float _ccpad0;
    public float _ccpad1;

    // AI 分割遮罩
    public float AiOn;
    public float _aiPad0;
    public float AiMaskTexSizeX;
    public float AiMaskTexSizeY;
    public float AiMaskThreshold;
    public float AiEdgeSharpness;
    public float AiMode;
    // AI background settings
    public float AiBgBlurStrength;
    public float AiBgColorR;
    public float AiBgColorG;
    public float AiBgColorB;
    public float AiBgColorA;

    // 背景模式
    public float BackgroundMode;
    public float BackgroundBlurStrength;
    /// <summary>
    /// These pad indices 78–79, so the background RGBA colour lands on indices 80–83, one full row.
    /// </summary>
    public float _backgroundPad0;
    public float _backgroundPad1;
    public float BackgroundColorR;
    public float BackgroundColorG;
    public float BackgroundColorB;
    public float BackgroundColorA;

    // Rotation & AI mask rotation
    public float Rotation;
    public float AiMaskRotation;
    public float _rotationPad1;
    public float _rotationPad2;

    // AutoFrame
    public float AutoFrameOn;
    public float AutoFrameX;
    public float AutoFrameY;
    public float AutoFrameScale;
    public float InputBgraOn;
    /// <summary>
    /// The three pads bring the struct to 96 floats; adding, removing or reordering any field
    /// shifts every later offset.
    /// </summary>
    public float _inputBgraPad0;
    public float _inputBgraPad1;
    public float _inputBgraPad2;

    /// 中性（零滤镜）常量。
    public static CameraFilterConstants Default => new()
    {
        Brightness           = 0.0f,
        Contrast             = 1.0f,
        Saturation           = 1.0f,
        Gamma                = 1.0f,
        HueShift             = 0.0f,
        SharpAmount          = 0.0f,
        FlipH                = 0.0f,
        FlipV                = 0.0f,
        IsFullRange          = 1.0f,
        IsBt709              = 1.0f,
        DenoiseSigma         = 2.0f,
        DenoiseThreshold     = 0.05f,
        LutAmount            = 1.0f,
        BackgroundMode       = 2.0f,
        BackgroundColorA     = 1.0f,
        AutoFrameScale       = 1.0f,
    };
}
