/*
 * Picks the resampling filter for output scaling; None aliases Bypass.
 */
namespace CallaVia.Studio.Engine.Output;

public enum OutputScaleKernel
{
    Bypass,
    Bilinear,
    BilinearLowResolution,
    Bicubic,
    Lanczos,
    Area,
    Nearest,
    None = Bypass
}
