/*
 * Decides whether a decoded frame should be copied to the CPU for a preview, and at what size. A
 * copy is planned only when a CPU preview is wanted and the cadence is due. The frame is then
 * scaled down, never up, to fit a square of maxPreviewEdge while keeping its aspect ratio.
 * Dimensions are made even, and the NV12 byte size of the copy is computed.
 */
using System;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal readonly record struct MediaPreviewTransferPlan(
    bool ShouldTransfer,
    int TransferWidth,
    int TransferHeight,
    long TransferBytes);

internal static class MediaPreviewTransferPolicy
{
    internal const int MaxPreviewEdge = 640;

    internal static MediaPreviewTransferPlan CreatePlan(
        int sourceWidth,
        int sourceHeight,
        bool cpuPreviewDemanded,
        bool previewCadenceDue,
        int maxPreviewEdge = MaxPreviewEdge)
    {
        if (sourceWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));

        if (sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceHeight));

        if (maxPreviewEdge is < 64 or > 1920)
            throw new ArgumentOutOfRangeException(nameof(maxPreviewEdge));

        // Returns the default plan: ShouldTransfer false and all sizes zero.
        if (!cpuPreviewDemanded || !previewCadenceDue)
            return default;

        // For example, 1920x1080 with edge 640 gives scale min(1, 0.333, 0.593) = 0.333, so the
        // plan is 640x360. A 320x240 source keeps scale 1.
        var scale = Math.Min(
            1.0,
            Math.Min(
                maxPreviewEdge / (double)sourceWidth,
                maxPreviewEdge / (double)sourceHeight));

        var transferWidth = NormalizeNv12Dimension(sourceWidth * scale, maxPreviewEdge);
        var transferHeight = NormalizeNv12Dimension(sourceHeight * scale, maxPreviewEdge);
        // NV12 holds 1.5 bytes per pixel: a full luma plane plus half as many chroma bytes.
        // 640x360 gives 345600.
        var transferBytes = (long)transferWidth * transferHeight * 3 / 2;
        return new MediaPreviewTransferPlan(
            true,
            transferWidth,
            transferHeight,
            transferBytes);
    }

    private static int NormalizeNv12Dimension(double dimension, int maxEdge)
    {
        // Rounds, clears the low bit to make the value even, then clamps. For a 1x1000 source at
        // edge 640, the width rounds to 1, becomes 0, and is clamped up to 2.
        return Math.Clamp(
            (int)Math.Round(dimension, MidpointRounding.AwayFromZero) & ~1,
            2,
            maxEdge);
    }
}
