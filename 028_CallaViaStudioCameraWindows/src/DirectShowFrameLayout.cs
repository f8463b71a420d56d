namespace CallaVia.Studio.Camera.Windows;

/// <summary>
/// Stride recovery for DirectShow deliveries whose sample buffer carries row padding that
/// the negotiated <c>VIDEO_INFO</c> header did not retain.
/// </summary>
internal static class DirectShowFrameLayout
{
    /// <summary>
    /// Recovers the even plane stride for a planar YUV 4:2:0 buffer. The size identity
    /// <c>length = stride * height * 3 / 2</c> has a unique solution: Y is
    /// <c>stride * height</c> and each of the two quarter-size chroma planes is
    /// <c>stride/2 * height/2</c>, so three halves of the total are <c>stride * height * 3</c>.
    /// Requiring an even result for every <paramref name="height"/> decimates the ambiguity
    /// without needing the codec's alignment policy.
    /// </summary>
    /// <remarks>
    /// When no stride satisfies the identity, the sample is accepted only if it carries at
    /// least the packed <c>width * height * 3 / 2</c> planes; the stride then falls back to
    /// the visible width and any tail is left unread.
    /// </remarks>
    internal static bool TryInferPlanar420Stride(int bufferLength, int width, int height, out int stride)
    {
        stride = 0;

        if (bufferLength <= 0 || width <= 0 || height <= 0 ||
            (width & 1) != 0 || (height & 1) != 0)
        {
            return false;
        }

        // Doubling the length before dividing by three times the height keeps the arithmetic
        // exact. For example, 640x480 with stride 640 gives 460800 bytes, 921600 / 1440 = 640.
        long tripleHalves = checked((long)bufferLength * 2);
        long divisor = checked((long)height * 3);

        // A non-integer quotient means no single stride explains all three planes.
        if (tripleHalves % divisor != 0)
        {
            // The product is computed as a long so that large dimensions cannot overflow int
            // before the division.
            long packed = checked((long)width * height * 3 / 2);

            if (bufferLength < packed)
            {
                return false;
            }

            // Device rows inside the sample are only guaranteed to cover the visible width:
            // each plane may be padded separately, so a solved stride no longer aligns the
            // chroma planes. The tightly packed geometry is the recoverable reading.
            stride = width;
            return true;
        }

        long solved = tripleHalves / divisor;

        // The stride must cover the visible width, fit in int and be even so that the half-stride
        // chroma rows stay byte aligned.
        if (solved < width || solved > int.MaxValue || (solved & 1) != 0)
        {
            return false;
        }

        stride = (int)solved;
        return true;
    }

    /// <summary>
    /// Recovers the row stride of a packed frame. A length that is a whole multiple of
    /// <paramref name="height"/> is taken as the stride outright, provided it is no smaller
    /// than <paramref name="minimumStride"/>.
    /// </summary>
    internal static bool TryInferPackedStride(int bufferLength, int minimumStride, int height, out int stride)
    {
        stride = 0;

        if (bufferLength <= 0 || minimumStride <= 0 || height <= 0)
        {
            return false;
        }

        // When the length is a whole multiple of the height, the quotient is taken as the stride,
        // so any trailing bytes are read as row padding.
        if (bufferLength % height != 0)
        {
            // Height does not divide the length.
            // Accept only when the bytes cover the tightly packed frame.
            if ((long)bufferLength < (long)minimumStride * height)
            {
                return false;
            }

            stride = minimumStride;
            return true;
        }

        // For example, a 1280-byte-wide UYVY frame at 720 rows with 64 pad bytes per row gives a
        // length of 967680, and 967680 / 720 = 1344.
        int candidate = bufferLength / height;

        if (candidate < minimumStride)
        {
            return false;
        }

        stride = candidate;
        return true;
    }
}
