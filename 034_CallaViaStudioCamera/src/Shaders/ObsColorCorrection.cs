using System;

namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// OBS 风格的颜色校正：亮度 / 对比度 / 饱和度 / 色相 / gamma，外加白平衡与 RGB 通道平衡。
///
/// 所有线性步骤都是仿射变换（4×4 的最后一列固定 [0 0 0 1]），
/// 因此整个链可以 **精确** 地用一个 gamma 指数 + 3×4 仿射矩阵表示。
///
/// 这里的 RGB 是 0~1 范围的通道值，调用方负责在此之前完成 YUV → RGB 的转换。
/// </summary>
public static class ObsColorCorrection
{
    /// <summary>
    /// 颜色校正结果：先对每个通道做 pow(x, GammaExp)，
    /// 再按 R/G/B 三行做 3×4 仿射变换（第 4 列为偏移）。
    /// </summary>
    public readonly record struct Result
    {
        /// <summary>
        /// Apply raises each input channel to this power before the affine step, so a value of 1
        /// leaves the channels linear.
        /// </summary>
        public readonly float GammaExp;   // pow(rgb, GammaExp) before the affine step
        public readonly float R0, R1, R2, R3;
        public readonly float G0, G1, G2, G3;
        public readonly float B0, B1, B2, B3;

        public Result(float gammaExp,
                      float r0, float r1, float r2, float r3,
                      float g0, float g1, float g2, float g3,
                      float b0, float b1, float b2, float b3)
        {
            GammaExp = gammaExp;
            R0 = r0; R1 = r1; R2 = r2; R3 = r3;
            G0 = g0; G1 = g1; G2 = g2; G3 = g3;
            B0 = b0; B1 = b1; B2 = b2; B3 = b3;
        }

        public static Result Identity => new(1.0f,
              1, 0, 0, 0,
              0, 1, 0, 0,
              0, 0, 1, 0);
    }

    // ==================================================================
    // 把 CallaVia 语义映射到校正管线
    // ==================================================================

    /// <summary>
    /// 把 CallaVia 业务值映射成 <see cref="Result"/>。
    ///
    ///   contrast / gamma / saturation 以 1 为中性；
    ///   brightness 是直接加到各通道上的偏移，0 为中性；
    ///   hueShiftDeg 为色相偏移角度（度）。
    ///
    /// 不带白平衡，等价于 wbTemperature = wbTint = 0。
    /// </summary>
    public static Result FromCallaVia(
        double brightness, double contrast, double saturation, double gamma,
        double hueShiftDeg)
        => FromCallaVia(brightness, contrast, saturation, gamma, hueShiftDeg, 0, 0);

    /// <summary>
    /// 带白平衡参数的版本（RGB 通道平衡均为 1）。
    ///
    ///   wbTemperature ∈ [-1, 1]：色温偏移，正值偏暖（加红减蓝），负值偏冷
    ///   wbTint ∈ [-1, 1]：绿-品红偏移，负值偏绿，正值偏品红
    /// </summary>
    public static Result FromCallaVia(
        double brightness, double contrast, double saturation, double gamma,
        double hueShiftDeg, double wbTemperature, double wbTint)
        => FromCallaVia(brightness, contrast, saturation, gamma, hueShiftDeg, wbTemperature, wbTint, 1, 1, 1);

    /// <summary>
    /// 带白平衡和 RGB 通道平衡的版本。
    ///
    /// 白平衡与通道平衡作为输入通道的缩放系数：
    ///   R 系数 = (1 + 0.3 · temperature) · redChannelBalance
    ///   G 系数 = (1 − 0.3 · tint) · greenChannelBalance
    ///   B 系数 = (1 − 0.3 · temperature) · blueChannelBalance
    /// 其中 temperature / tint 截断到 [-1, 1]，通道平衡截断到 [0, 2]。
    /// </summary>
    public static Result FromCallaVia(
        double brightness, double contrast, double saturation, double gamma,
        double hueShiftDeg, double wbTemperature, double wbTint,
        double redChannelBalance, double greenChannelBalance, double blueChannelBalance)
    {
        // 把以 1 为中性的倍数映射成以 0 为中性的偏移：≥1 时为 x − 1，<1 时为 1 − 1/x。
        static float Inv(double vl) => vl >= 1.0 ? (float)(vl - 1.0) : (float)(1.0 - 1.0 / Math.Max(vl, 1e-3));

        // Inv maps a neutral-1 multiplier to a neutral-0 offset, so gamma 2.0 gives 1.0 and gamma
        // 0.5 gives -1.0; inputs below 0.001 are raised to 0.001 so 1/x stays finite.
        float invGamma   = Inv(gamma);
        float invContrast = Inv(contrast);

        // Saturation is shifted by subtracting 1 directly rather than through Inv, so saturation 0
        // becomes -1 and Compute gets fSat = 0, which is full grayscale.
        var corrected = Compute(
            gamma:             invGamma,
            contrast:          invContrast,
            brightness:        (float)brightness,
            saturation:        (float)(saturation - 1.0),
            hueShiftDeg:       (float)hueShiftDeg);

        // Channel balances are clamped before the neutral check, so an out-of-range balance such
        // as 5 becomes 2 and still counts as a change.
        float rb = Math.Clamp((float)redChannelBalance, 0f, 2f);
        float gb = Math.Clamp((float)greenChannelBalance, 0f, 2f);
        float bb = Math.Clamp((float)blueChannelBalance, 0f, 2f);

        // Early-exit: if no WB and balances are all at neutral (1.0), return unchanged
        if (wbTemperature == 0.0 && wbTint == 0.0 && rb == 1f && gb == 1f && bb == 1f)
        {
            // Returning early keeps the exact Compute output when white balance and balances are
            // neutral, avoiding a multiply by 1.
            return corrected;
        }

        // Clamp inputs to [-1, 1]
        float wbTemp = Math.Clamp((float)wbTemperature, -1f, 1f);
        float wbT = Math.Clamp((float)wbTint, -1f, 1f);

        // 先做白平衡（temperature & tint），再乘RGB通道平衡系数
        float rScale = (1f + 0.3f * wbTemp) * rb;
        // Tint is negated, so tint -1 gives a green scale of 1.3 and tint +1 gives 0.7, which
        // pulls toward magenta.
        float gScale = (1f + wbT * -0.3f) * gb; // tint negative → more green
        float bScale = (1f - wbTemp * 0.3f) * bb;

        // Scale the R/G/B input columns of all three rows
        return new Result(
            corrected.GammaExp,
            corrected.R0 * rScale, corrected.R1 * gScale, corrected.R2 * bScale, corrected.R3,
            corrected.G0 * rScale, corrected.G1 * gScale, corrected.G2 * bScale, corrected.G3,
            corrected.B0 * rScale, corrected.B1 * gScale, corrected.B2 * bScale, corrected.B3);
    }

    // ==================================================================
    // 从校正参数算 Result
    // ==================================================================

    /// <summary>
    /// 按 对比度缩放 → 亮度平移 → 饱和度矩阵 → 色相旋转 的顺序组合行主序 4×4 矩阵，
    /// 再转置取出 3×4 仿射部分。
    ///
    ///   gamma &lt; 0 → GammaExp = 1 − gamma；否则 GammaExp = 1 / (1 + gamma)
    ///   contrast &lt; 0 → 系数 1 / (1 − contrast)；否则 1 + contrast
    ///   saturation 为相对 1 的偏移（0 为中性）
    /// </summary>
    public static Result Compute(
        float gamma, float contrast, float brightness, float saturation, float hueShiftDeg)
    {
        // Compute receives the Inv offset, so this inverts Inv: offset 1.0 (gamma 2.0) gives
        // exponent 0.5 and offset -1.0 (gamma 0.5) gives exponent 2.0.
        var fGamma = gamma < 0.0f ? -gamma + 1.0f : 1.0f / (gamma + 1.0f);
        // Contrast offset -1.0 gives a scale of 0.5 and offset 1.0 gives 2.0; zero is neutral in
        // both branches.
        var fCon   = contrast < 0.0f ? 1.0f / (-contrast + 1.0f) : contrast + 1.0f;
        var fSat   = saturation + 1.0f;

        // step 1: 对比度缩放
        var mCon = new M4 { Xx = fCon, Yy = fCon, Zz = fCon, Tw = 1.0f };

        // step 2: 亮度平移（平移在最后一行）
        var mBrt = M4.Identity; mBrt.Tx = brightness; mBrt.Ty = brightness; mBrt.Tz = brightness;

        // step 3: 饱和度矩阵，按 BT.601 亮度权重向灰度插值
        var sl = 1.0f - fSat;
        // With fSat = 0 every column is the same 0.299/0.587/0.114 weighting, so all three outputs
        // equal the BT.601 luma; with fSat = 1 the off-diagonal terms vanish.
        var r  = sl * RedWeight;
        var g  = sl * GreenWeight;
        var bl = sl * BlueWeight;
        var rl = r + fSat;
        var gl = g + fSat;
        var bl2 = bl + fSat;
        var mLum = new M4
        {
            Xx = rl,  Xy = r,  Xz = r,  Xw = 0.0f,
            Yx = g,   Yy = gl, Yz = g,  Yw = 0.0f,
            Zx = bl,  Zy = bl, Zz = bl2, Zw = 0.0f,
            Tx = 0,  Ty = 0,  Tz = 0,  Tw = 1.0f,
        };

        // step 4: 色相旋转（绕灰轴），半角 = hueShiftDeg / 2 换算成弧度
        var radians = 0.5f * (hueShiftDeg / 57.295776f);
        // Root3 scales the half-angle sine along the normalized gray axis (1,1,1)/√3; the doubled
        // terms below form the rotation matrix about that axis.
        var sinAngle = Root3 * MathF.Sin(radians);
        var cosAngle = MathF.Cos(radians);
        var halfStr = sinAngle * sinAngle;
        var colCos  = sinAngle * cosAngle;
        // At hueShiftDeg = 0, halfStr and colCos are 0, so the diagonal is 0.5·2 = 1 and the
        // off-diagonals are 0, giving the identity.
        var luma = 0.5f - 2.0f * halfStr;
        var cross1 = halfStr + colCos;
        var cross2 = halfStr - colCos;
        var mHue = new M4
        {
            Xx = luma * 2, Xy = cross2 * 2, Xz = cross1 * 2, Xw = 0.0f,
            Yx = cross1 * 2, Yy = luma * 2, Yz = cross2 * 2, Yw = 0.0f,
            Zx = cross2 * 2, Zy = cross1 * 2, Zz = luma * 2, Zw = 0.0f,
            Tx = 0, Ty = 0, Tz = 0, Tw = 1.0f,
        };

        // Under the row-vector convention the left factor applies first, so the order of these
        // products is contrast, brightness, saturation, hue; reordering them changes where
        // brightness lands.
        var m1 = Mul(in mCon, in mBrt);     // contrast * brightness
        var m2 = Mul(in m1, in mLum);       //  ... * saturation
        var m3 = Mul(in m2, in mHue);       //  ... * hue

        // 行向量约定 → 转置成按输出通道排列的行
        return new Result(
            gammaExp: fGamma,
            r0: m3.Xx, r1: m3.Yx, r2: m3.Zx, r3: m3.Tx,
            g0: m3.Xy, g1: m3.Yy, g2: m3.Zy, g3: m3.Ty,
            b0: m3.Xz, b1: m3.Yz, b2: m3.Zz, b3: m3.Tz);
    }

    // 行主序 4×4 矩阵，最后一行 (Tx, Ty, Tz) 为平移。
    private record struct M4
    {
        public float Xx, Xy, Xz, Xw;
        public float Yx, Yy, Yz, Yw;
        public float Zx, Zy, Zz, Zw;
        public float Tx, Ty, Tz, Tw;

        public static M4 Identity => new() { Xx = 1, Yy = 1, Zz = 1, Tw = 1 };
    }

    // 行主序 4×4 矩阵乘：a × b。
    private static M4 Mul(in M4 a, in M4 b) => new()
    {
        Xx = a.Xx * b.Xx + a.Xy * b.Yx + a.Xz * b.Zx + a.Xw * b.Tx,
        Xy = a.Xx * b.Xy + a.Xy * b.Yy + a.Xz * b.Zy + a.Xw * b.Ty,
        Xz = a.Xx * b.Xz + a.Xy * b.Yz + a.Xz * b.Zz + a.Xw * b.Tz,
        Xw = a.Xx * b.Xw + a.Xy * b.Yw + a.Xz * b.Zw + a.Xw * b.Tw,
        Yx = a.Yx * b.Xx + a.Yy * b.Yx + a.Yz * b.Zx + a.Yw * b.Tx,
        Yy = a.Yx * b.Xy + a.Yy * b.Yy + a.Yz * b.Zy + a.Yw * b.Ty,
        Yz = a.Yx * b.Xz + a.Yy * b.Yz + a.Yz * b.Zz + a.Yw * b.Tz,
        Yw = a.Yx * b.Xw + a.Yy * b.Yw + a.Yz * b.Zw + a.Yw * b.Tw,
        Zx = a.Zx * b.Xx + a.Zy * b.Yx + a.Zz * b.Zx + a.Zw * b.Tx,
        Zy = a.Zx * b.Xy + a.Zy * b.Yy + a.Zz * b.Zy + a.Zw * b.Ty,
        Zz = a.Zx * b.Xz + a.Zy * b.Yz + a.Zz * b.Zz + a.Zw * b.Tz,
        Zw = a.Zx * b.Xw + a.Zy * b.Yw + a.Zz * b.Zw + a.Zw * b.Tw,
        Tx = a.Tx * b.Xx + a.Ty * b.Yx + a.Tz * b.Zx + a.Tw * b.Tx,
        Ty = a.Tx * b.Xy + a.Ty * b.Yy + a.Tz * b.Zy + a.Tw * b.Ty,
        Tz = a.Tx * b.Xz + a.Ty * b.Yz + a.Tz * b.Zz + a.Tw * b.Tz,
        Tw = a.Tx * b.Xw + a.Ty * b.Yw + a.Tz * b.Zw + a.Tw * b.Tw,
    };

    // ==================================================================
    // CPU 侧逐像素应用
    // ==================================================================

    /// <summary>
    /// CPU 侧应用 Result：先对各通道做 pow(x, GammaExp)，再做 3×4 仿射变换。
    /// 结果不做截断。
    /// </summary>
    public static (float r, float g, float b) Apply(in Result m, float r, float g, float b)
    {
        // 1) gamma 指数化
        r = MathF.Pow(r, m.GammaExp);
        // MathF.Pow of a negative channel with a non-integer exponent gives NaN, so inputs are
        // expected in 0 to 1.
        g = MathF.Pow(g, m.GammaExp);
        b = MathF.Pow(b, m.GammaExp);

        // 2) 3×4 仿射：out = M · (r,g,b,1)^T
        var outR = m.R0 * r + m.R1 * g + m.R2 * b + m.R3;
        var outG = m.G0 * r + m.G1 * g + m.G2 * b + m.G3;
        var outB = m.B0 * r + m.B1 * g + m.B2 * b + m.B3;

        // No clamping is done here; brightness or contrast can push outputs outside 0 to 1.
        return (outR, outG, outB);
    }

    // Root3 = sqrt(3)/3 ≈ 0.57735；其余为 BT.601 亮度权重。
    private const float Root3 = 0.57735f;
    private const float RedWeight = 0.299f;
    private const float GreenWeight = 0.587f;
    private const float BlueWeight = 0.114f;
}
