using SkiaSharp;

namespace CallaVia.Studio.Engine.Output
{
    /// <summary>
    /// Identifies one portable preview and render conversion output.
    /// </summary>
    internal readonly record struct ProgramConversionKey(
        bool Nv12,
        int Width,
        int Height,
        OutputScaleKernel? Kernel,
        ProgramFrameTransform Transform);
}
