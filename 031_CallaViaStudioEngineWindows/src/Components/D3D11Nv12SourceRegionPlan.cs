/*
 * Computes, for a visible NV12 region inside a possibly larger texture, the texture-coordinate
 * scale and a copy box anchored at the origin.
 */
using Vortice.Mathematics;

namespace CallaVia.Studio.Engine.Windows.Components;

internal readonly record struct D3D11Nv12SourceRegionPlan(
    float TexScaleX,
    float TexScaleY,
    Box SourceBox)
{
    internal static bool TryCreate(
        int visibleWidth,
        int visibleHeight,
        int textureWidth,
        int textureHeight,
        out D3D11Nv12SourceRegionPlan plan)
    {
        plan = default;
        // Odd sizes are rejected because NV12 chroma is halved in each direction, and the region
        // must fit inside the texture.
        if (visibleWidth <= 0 ||
            visibleHeight <= 0 ||
            textureWidth <= 0 ||
            textureHeight <= 0 ||
            visibleWidth > textureWidth ||
            visibleHeight > textureHeight ||
            (visibleWidth & 1) != 0 ||
            (visibleHeight & 1) != 0)
        {
            return false;
        }

        // Example: 1920x1080 visible in a 1920x1088 texture gives scales 1 and about 0.993, with
        // box (0,0,0) to (1920,1080,1).
        plan = new D3D11Nv12SourceRegionPlan(
            (float)visibleWidth / textureWidth,
            (float)visibleHeight / textureHeight,
            new Box(0, 0, 0, visibleWidth, visibleHeight, 1));
        return true;
    }
}
