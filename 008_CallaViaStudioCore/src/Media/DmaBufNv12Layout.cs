/*
 * Recognises the linear and two Intel tiled DMA-BUF modifiers and, for tiled NV12, checks that
 * both planes share one fd and that each plane's pitch, offset and size cover whole tiles.
 */
namespace CallaVia.Studio.Core.Media;

public static class DmaBufNv12Layout
{
    public const ulong LinearModifier = 0;
    public const ulong IntelXTiledModifier = 0x0100_0000_0000_0001UL;
    public const ulong IntelYTiledModifier = 0x0100_0000_0000_0002UL;

    public static bool IsSupportedModifier(ulong modifier) =>
        modifier == LinearModifier || modifier == IntelXTiledModifier || modifier == IntelYTiledModifier;

    internal static void ValidateTiledPlanes(in DmaBufFrameDescriptor frame)
    {
        if (frame.Plane0.FileDescriptor != frame.Plane1.FileDescriptor)
            throw new ArgumentException("Intel tiled NV12 requires two planes in one borrowed allocation fd.");
        // X tiles are 512 bytes by 8 rows and any other modifier gets 128 by 32; both come to 4096
        // bytes per tile.
        uint tileWidth = frame.Modifier == IntelXTiledModifier ? 512U : 128U;
        uint tileHeight = frame.Modifier == IntelXTiledModifier ? 8U : 32U;
        ValidateTiledPlane(frame.Plane0, (uint)frame.Height, (uint)frame.Width, tileWidth, tileHeight);
        ValidateTiledPlane(frame.Plane1, (uint)frame.Height / 2U, (uint)frame.Width, tileWidth, tileHeight);
    }

    private static void ValidateTiledPlane(
        in DmaBufPlane plane, uint rows, uint rowBytes, uint tileWidth, uint tileHeight)
    {
        ulong rowTiles = ((ulong)rows + tileHeight - 1UL) / tileHeight;
        ulong rowBytesTiles = ((ulong)rowBytes + tileWidth - 1UL) / tileWidth;
        // For 1080 rows, 1920 row bytes, Y tiling and stride 2048: 34 tile rows and 15 tiles
        // across give 33·2048·32 + 15·4096 = 2224128 bytes; zero rows makes the subtraction throw
        // OverflowException.
        ulong extent = checked((rowTiles - 1) * plane.Stride * tileHeight + rowBytesTiles * 4096UL);
        if (plane.Stride < rowBytes || plane.Stride % tileWidth != 0 ||
            plane.Offset % 4096 != 0 || plane.Size < extent ||
            plane.Offset > ulong.MaxValue - extent)
        {
            throw new ArgumentException(
                "Intel tiled DMA-BUF plane requires tile-aligned pitch/offset and a known extent covering every occupied tile.");
        }
    }
}
