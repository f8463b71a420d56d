/*
 * Filter capabilities as combinable bit flags on a uint. Each member owns a single bit, and None
 * is zero.
 */
using SkiaSharp;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine.Compositor;

namespace CallaVia.Studio.Engine.Filters;

[Flags]
public enum FilterCapabilities : uint
{
    None             = 0,
    Video            = 1 << 0,
    Async            = 1 << 1,
    CustomDraw       = 1 << 2,
    GpuOnly          = 1 << 3,
    NeedsPreviousFrame = 1 << 4,
    Srgb             = 1 << 5,
    Gpu              = 1 << 6,
}
