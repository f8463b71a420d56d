/*
 * Builds a 64x64 premultiplied-alpha test image of colour ramps and runs it through the GPU
 * colour-correction pass once per configuration. Each readback is compared with a CPU reference
 * made by un-premultiplying, applying the same correction (or none when the config has it off),
 * clamping and re-premultiplying. The max and mean byte differences for each config are logged.
 * The run returns true only if every readback succeeds and every max difference stays within
 * tolerance. BeginFrame is called once, before the loop over configs.
 */
using System;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

public static class GeneralFilterSelfTest
{
    /// <summary>
    /// Tolerance is in bytes out of 255 per channel, and a difference exactly equal to TolBytes
    /// still passes.
    /// </summary>
    private const int W = 64, H = 64, TolBytes = 6;

    public static unsafe bool Run(D3D11CompositorDevice device, GpuFilterChain chain, Action<string> log)
    {
        // An unavailable device reports false, the same result as a failed test.
        if (!device.IsAvailable) { log("[GeneralFilterSelfTest] SKIP: device unavailable"); return false; }
        int count = W * H;
        var pix = new byte[count * 4];
        for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++)
        {
            // straight channels ramp 0.05..0.95 at varying image alphas; ensure R and G > 0 everywhere
            float r = 0.05f + 0.90f * (x / (W - 1f));
            float g = 0.05f + 0.90f * (y / (H - 1f));
            float b = 0.05f + 0.90f * ((x + y) / (W + H - 2f));
            // Alpha runs from 0.25 to 0.95 down the rows, so it is never zero: row 0 gives
            // round(63.75)=64 and row 63 gives round(242.25)=242.
            float imgA = 0.25f + 0.70f * (y / (H - 1f));
            byte ai = (byte)MathF.Round(imgA * 255);
            // Capping at ai keeps colour at or below alpha, so the value stays valid premultiplied
            // data; at x=63, y=0 it gives round(0.95*0.25*255)=61, which is within 64.
            byte cr = (byte)Math.Min((int)MathF.Round(r * imgA * 255), ai); // premultiplied, cr<=ai
            byte cg = (byte)Math.Min((int)MathF.Round(g * imgA * 255), ai);
            byte cbb = (byte)Math.Min((int)MathF.Round(b * imgA * 255), ai);
            int idx = (y * W + x) * 4;
            pix[idx] = cr; pix[idx + 1] = cg; pix[idx + 2] = cbb; pix[idx + 3] = ai;
        }
        (string, bool, double, double, double, double, double, (double, double))[] configs =
        [
            ("bypass",        false, 0, 1, 1, 1, 0, (0, 0)),
            ("identity",      true,  0, 1, 1, 1, 0, (0, 0)),
            ("warm",          true,  0.15, 1.30, 0.60, 0.80, 30, (0, 0)),
            ("cool",          true, -0.10, 0.70, 1.40, 1.50, -45, (0, 0)),
            ("extreme_dark",  true, -0.50, 1.00, 0.00, 1.00, 0, (0, 0)),
            ("extreme_bright",true,  0.50, 2.00, 2.00, 0.50, 0, (0, 0)),
            ("wb_warm",       true,  0, 1, 1, 1, 0, (1, -0.5)),
            ("wb_composed",   true,  0.10, 1.20, 0.60, 0.90, 20, (-0.7, 0.4)),
        ];
        // Receives the GPU output and is overwritten for each config.
        byte[] ha = new byte[count * 4];
        bool all = true; int worst = 0;
        log($"[GeneralFilterSelfTest] start: {W}x{H} premul, {configs.Length} configs, tol={TolBytes}/255");
        device.BeginFrame();
        fixed (byte* dp = pix)
            foreach (var (name, on, brt, con, sat, gam, hue, wbOff) in configs)
            {
                var cc = ObsColorCorrection.FromCallaVia(brt, con, sat, gam, hue, wbOff.Item1, wbOff.Item2);
                var filterConstants = new CameraFilterConstants
                {
                    CcOn = on ? 1f : 0f, CcGamma = cc.GammaExp,
                    CcR0 = cc.R0, CcR1 = cc.R1, CcR2 = cc.R2, CcR3 = cc.R3,
                    CcG0 = cc.G0, CcG1 = cc.G1, CcG2 = cc.G2, CcG3 = cc.G3,
                    CcB0 = cc.B0, CcB1 = cc.B1, CcB2 = cc.B2, CcB3 = cc.B3,
                };
                // A failed readback marks the whole run failed but still lets the remaining
                // configs run.
                if (!chain.RunColorCorrectionReadback((IntPtr)dp, W, H, in filterConstants, ha))
                { log($"[GeneralFilterSelfTest] {name}: FAIL (readback returned false)"); all = false; continue; }
                int maxd = 0; long sumd = 0; int mp = -1, mch = -1;
                for (int i = 0; i < count; i++)
                {
                    // The reference starts from the quantized input bytes rather than the float
                    // ramps, so it sees exactly what the GPU received.
                    float ai = pix[i * 4 + 3] / 255f;
                    float sr = pix[i * 4 + 0] / 255f, sgg = pix[i * 4 + 1] / 255f, sb = pix[i * 4 + 2] / 255f;
                    // Guards against division by zero when alpha is zero.
                    float unR = ai > 0 ? 1f / ai : 0;
                    float ur = sr * unR, ug = sgg * unR, ub = sb * unR;
                    float rc, gc, bc;
                    if (!on) { rc = ur; gc = ug; bc = ub; }
                    else { (rc, gc, bc) = ObsColorCorrection.Apply(ref cc, ur, ug, ub); }
                    // Colour is clamped to 0..1 before being multiplied back by alpha, as the
                    // expected output.
                    int re = (int)MathF.Round(Math.Clamp(rc, 0f, 1f) * ai * 255);
                    int ge = (int)MathF.Round(Math.Clamp(gc, 0f, 1f) * ai * 255);
                    int be = (int)MathF.Round(Math.Clamp(bc, 0f, 1f) * ai * 255);
                    // Alpha is expected to pass through unchanged.
                    int ae = pix[i * 4 + 3]; // A invariance
                    // The strict greater-than keeps the first pixel and channel that reaches the
                    // maximum difference.
                    for (int ch = 0; ch < 4; ch++)
                    { int exp = ch == 0 ? re : ch == 1 ? ge : ch == 2 ? be : ae; int dv = Math.Abs(ha[i * 4 + ch] - exp); sumd += dv; if (dv > maxd) { maxd = dv; mp = i; mch = ch; } }
                }
                worst = Math.Max(worst, maxd);
                // The mean is taken over all four channels, alpha included.
                double mean = sumd / (count * 4.0);
                bool pass = maxd <= TolBytes; all &= pass;
                // The pixel index is turned back into coordinates, for example 130 gives (2,2); no
                // location is printed when every byte matched exactly.
                string where = mp >= 0 ? $" @({mp % W},{mp / W}) ch{mch}" : "";
                log($"[GeneralFilterSelfTest] {name}: maxΔ={maxd}/255 mean={mean:F2}{where} " + (pass ? "PASS" : "FAIL"));
            }
        log($"[GeneralFilterSelfTest] DONE: {(all ? "ALL PASS" : "FAILURES")} " +
            $"(worstΔ={worst}/255, tol={TolBytes})");
        return all;
    }
}
