/*
 * Rasters that rescale to an output pixel density and report retained raster and source byte
 * counts.
 */
namespace CallaVia.Studio.Engine.Rendering;

internal interface IOutputScaledRaster
{
    void SetOutputPixelScale(float pixelsPerSceneUnit, CancellationToken cancellationToken = default);

    long RetainedRasterBytes { get; }

    long RetainedSourceBytes { get; }
}
