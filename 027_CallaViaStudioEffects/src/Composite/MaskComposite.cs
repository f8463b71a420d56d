using System;
using System.Runtime.CompilerServices;

using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Composite;

/// <summary>
/// CPU-side per-pixel composition functions that combine a source frame
/// with an alpha matte.
/// </summary>
/// <remarks>
/// <para>
/// All functions are per-row stride aware: <c>srcStride</c>,
/// <c>dstStride</c>, and <c>maskStride</c> are the byte distance between
/// consecutive rows in the supplied buffers, which may be padded beyond
/// <c>width * 4</c> / <c>width</c>.
/// </para>
/// <para>
/// The <c>mask</c> buffer holds TRUE FOREGROUND / KEEP probability
/// (the matting model's convention — see
/// <see cref="AiMaskFrame"/>). Composite kernels
/// treat 255 as "pure foreground, render unchanged" and 0 as "pure
/// background, render replacement". Intermediate values
/// blend live-frame and replacement proportionally.
/// </para>
/// </remarks>
public static class MaskComposite
{
    /// <summary>
    /// Composites <paramref name="srcBgra"/> over a solid colour using
    /// <paramref name="mask"/> as the per-pixel blend factor.
    /// <c>out = src * (mask/255) + bgColor * (1 - mask/255)</c>.
    /// Output alpha is forced to 0xFF (the camera compositing path treats
    /// the composited camera layer as fully opaque).
    /// </summary>
    public static unsafe void OverColor(
        nint srcBgra, int srcStride,
        nint mask, int maskStride,
        nint dstBgra, int dstStride,
        int width, int height,
        RgbaColor bgColor)
    {
        // No argument checks: the pointers must cover height rows of their strides and width
        // pixels per row, or memory outside the buffers is read or written.
        var src = (byte*)srcBgra;
        var m = (byte*)mask;
        var dst = (byte*)dstBgra;
        var bgB = bgColor.B;
        var bgG = bgColor.G;
        var bgR = bgColor.R;

        for (var y = 0; y < height; ++y)
        {
            var srcRow = src + (y * srcStride);
            var mRow = m + (y * maskStride);
            var dstRow = dst + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                // Mask is FOREGROUND probability — 255 = keep this pixel.
                byte fore = mRow[x];
                // fore + back is always 255, so the weights sum to one. Example: fore 128 with src
                // 200 and bg 0 gives 25600/255 = 100.
                byte back = (byte)(255 - fore);

                byte* srcP = srcRow + (x * 4);
                byte* dstP = dstRow + (x * 4);

                // BGRA layout, alpha=0xFF (composited layer is opaque).
                dstP[0] = (byte)(((srcP[0] * fore) + (bgB * back)) / 255);
                // The maximum intermediate is 255*255 = 65025, which fits in int; dividing by 255
                // truncates, so the result is always 0..255.
                dstP[1] = (byte)(((srcP[1] * fore) + (bgG * back)) / 255);
                dstP[2] = (byte)(((srcP[2] * fore) + (bgR * back)) / 255);
                // Source alpha is ignored.
                dstP[3] = 0xFF;
            }
        }
    }

    /// <summary>
    /// Writes the per-pixel alpha mask directly into the destination
    /// surface's alpha channel while copying BGR pixels untouched, so
    /// downstream consumers can sample the alpha channel as the matte.
    /// </summary>
    /// <param name="srcBgra">Source BGRA frame (camera pixels). Colour bytes are passed through unchanged.</param>
    /// <param name="srcStride">Source row stride in bytes; may exceed <c>width * 4</c>.</param>
    /// <param name="mask">Single-channel mask with <c>255 = keep, 0 = replace</c>.</param>
    /// <param name="maskStride">Mask row stride in bytes; may exceed <c>width</c>.</param>
    /// <param name="dstBgra">Destination BGRA frame. R/G/B are copied verbatim; A is taken from <paramref name="mask"/>.</param>
    /// <param name="dstStride">Destination row stride in bytes; may exceed <c>width * 4</c>.</param>
    /// <param name="width">Frame width in pixels.</param>
    /// <param name="height">Frame height in pixels.</param>
    public static unsafe void OverTransparent(
        nint srcBgra, int srcStride,
        nint mask, int maskStride,
        nint dstBgra, int dstStride,
        int width, int height)
    {
        var src = (byte*)srcBgra;
        var m = (byte*)mask;
        var dst = (byte*)dstBgra;

        for (var y = 0; y < height; ++y)
        {
            var srcRow = src + (y * srcStride);
            var mRow = m + (y * maskStride);
            var dstRow = dst + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                byte* srcP = srcRow + (x * 4);
                byte* dstP = dstRow + (x * 4);

                dstP[0] = srcP[0];
                dstP[1] = srcP[1];
                dstP[2] = srcP[2];
                // The mask byte becomes alpha unchanged; the colour bytes are not premultiplied.
                dstP[3] = mRow[x];
            }
        }
    }

    /// <summary>
    /// Composites <paramref name="srcBgra"/> over a same-sized
    /// <paramref name="bgImageBgra"/> using <paramref name="mask"/> as the
    /// per-pixel blend factor. Equivalent to <see cref="OverColor"/> but
    /// samples the replacement colour per-pixel from the image rather
    /// than using one solid colour for the whole frame.
    /// </summary>
    public static unsafe void OverImage(
        nint srcBgra, int srcStride,
        nint mask, int maskStride,
        nint bgImageBgra, int bgImageStride,
        nint dstBgra, int dstStride,
        int width, int height)
    {
        var src = (byte*)srcBgra;
        var m = (byte*)mask;
        var bg = (byte*)bgImageBgra;
        var dst = (byte*)dstBgra;

        for (var y = 0; y < height; ++y)
        {
            var srcRow = src + (y * srcStride);
            var mRow = m + (y * maskStride);
            var bgRow = bg + (y * bgImageStride);
            var dstRow = dst + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                byte fore = mRow[x];
                // Same weighting as OverColor; the background image must have at least the same
                // width and height as the source.
                byte back = (byte)(255 - fore);

                byte* srcP = srcRow + (x * 4);
                byte* bgP = bgRow + (x * 4);
                byte* dstP = dstRow + (x * 4);

                dstP[0] = (byte)(((srcP[0] * fore) + (bgP[0] * back)) / 255);
                dstP[1] = (byte)(((srcP[1] * fore) + (bgP[1] * back)) / 255);
                dstP[2] = (byte)(((srcP[2] * fore) + (bgP[2] * back)) / 255);
                dstP[3] = 0xFF;
            }
        }
    }

    /// <summary>
    /// Per-pixel temporal IIR blend of two masks.
    /// <c>out = new * factor + prev * (1 - factor)</c>. <paramref name="factor"/>
    /// outside <c>[0, 1]</c> is clamped — 0 returns the prev mask, 1
    /// returns the new mask.
    /// </summary>
    public static unsafe void TemporalSmooth(
        nint newMask, int newStride,
        nint prevMask, int prevStride,
        nint dstMask, int dstStride,
        int width, int height,
        float factor)
    {
        // Values of 0 or below, and NaN never (NaN fails both tests), take the copy shortcuts. A
        // NaN factor reaches the blend and converts to an unspecified int.
        if (factor <= 0f)
        {
            Copy(prevMask, prevStride, dstMask, dstStride, width, height);
            return;
        }

        if (factor >= 1f)
        {
            Copy(newMask, newStride, dstMask, dstStride, width, height);
            return;
        }

        var b = (byte*)newMask;
        var p = (byte*)prevMask;
        var d = (byte*)dstMask;
        // Truncation maps a factor just below 1 to a weight under 255. Example: 0.5 gives 127 for
        // new and 128 for prev, so new 255 and prev 0 give 127.
        int factorInt = (int)(factor * 255f);
        int inv = 255 - factorInt;

        for (var y = 0; y < height; ++y)
        {
            var bRow = b + (y * newStride);
            var pRow = p + (y * prevStride);
            var dRow = d + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                dRow[x] = (byte)((bRow[x] * factorInt + pRow[x] * inv) / 255);
            }
        }
    }

    /// <summary>
    /// Row-by-row copy between two strided 8-bit mask buffers. Used by
    /// <see cref="TemporalSmooth"/> for the corner cases.
    /// </summary>
    private static unsafe void Copy(
        nint src, int srcStride,
        nint dst, int dstStride,
        int width, int height)
    {
        var s = (byte*)src;
        var d = (byte*)dst;
        var row = width;

        for (var y = 0; y < height; ++y)
        {
            // Copies only width bytes per row, so padding bytes in dst are left unchanged.
            Buffer.MemoryCopy(s + (y * srcStride), d + (y * dstStride), row, row);
        }
    }

    // ============================================================
    // Mask post-processing — in-place 2D ops on a single 8-bit mask
    // plane. Mask convention: 255 = pure foreground (keep),
    // 0 = pure background (matte away).
    // ============================================================

    /// <summary>
    /// Binary-thresholds <paramref name="mask"/> in place: every value
    /// strictly greater than <paramref name="thresholdU8"/> becomes
    /// 255, every value <c>≤ thresholdU8</c> becomes 0.
    /// </summary>
    /// <param name="mask">Single-channel alpha mask (Y8), gets mutated.</param>
    /// <param name="stride">Row stride in bytes (= <paramref name="width"/> when non-padded).</param>
    /// <param name="width">Mask width in pixels.</param>
    /// <param name="height">Mask height in pixels.</param>
    /// <param name="thresholdU8">Prob cutoff in [0..255].</param>
    public static unsafe void Threshold(nint mask, int stride, int width, int height, byte thresholdU8)
    {
        var m = (byte*)mask;
        for (var y = 0; y < height; ++y)
        {
            var row = m + (y * stride);
            for (var x = 0; x < width; ++x)
            {
                // A threshold of 255 clears the whole mask, because no byte is greater than 255.
                row[x] = row[x] > thresholdU8 ? (byte)255 : (byte)0;
            }
        }
    }

    /// <summary>
    /// 3×3 erosion: each output pixel takes the <b>minimum</b>
    /// value of its 3×3 neighbourhood (clamp-to-edge at the frame
    /// border). <paramref name="scratch"/> must be at least
    /// <c>width * height</c> bytes — sized once by the caller so the
    /// per-frame path stays allocation-free. The result is copied back to
    /// <paramref name="mask"/> in place.
    /// </summary>
    public static unsafe void Erode3x3(nint mask, int stride, int width, int height, byte[] scratch, int iterations = 1)
    {
        // width*height can overflow int for very large frames, and the check would then pass
        // wrongly.
        if (scratch.Length < (width * height))
        {
            throw new ArgumentException("scratch too small", nameof(scratch));
        }

        var src = (byte*)mask;

        // Pinning once outside the loop keeps scratch fixed through every iteration.
        fixed (byte* tmp = scratch)
        {
            for (var iter = 0; iter < iterations; ++iter)
            {
                // Writes go to tmp with stride width, so the source is read unmodified throughout
                // the pass.
                MinMax3x3(src, stride, tmp, width, width, height, isMax: false);

                // Copy tmp → mask, restoring row pitch. Tight copy:
                // tmp has stride = width, so each row is `width` bytes.
                for (var y = 0; y < height; ++y)
                {
                    // Each iteration is copied back before the next one reads, so n iterations act
                    // like a (2n+1)×(2n+1) erosion.
                    Buffer.MemoryCopy(tmp + (y * width), src + (y * stride), width, width);
                }
            }
        }
    }

    /// <summary>
    /// 3×3 dilation: each output pixel takes the <b>maximum</b>
    /// value of its 3×3 neighbourhood (clamp-to-edge at the frame
    /// border). Same scratch-buffer contract as
    /// <see cref="Erode3x3"/>.
    /// </summary>
    public static unsafe void Dilate3x3(nint mask, int stride, int width, int height, byte[] scratch, int iterations = 1)
    {
        if (scratch.Length < (width * height))
        {
            throw new ArgumentException("scratch too small", nameof(scratch));
        }

        var src = (byte*)mask;

        fixed (byte* tmp = scratch)
        {
            for (var iter = 0; iter < iterations; ++iter)
            {
                // Dilation uses the same snapshot-then-copy-back order as Erode3x3.
                MinMax3x3(src, stride, tmp, width, width, height, isMax: true);

                for (var y = 0; y < height; ++y)
                {
                    Buffer.MemoryCopy(tmp + (y * width), src + (y * stride), width, width);
                }
            }
        }
    }

    /// <summary>
    /// Inner kernel for the morphology ops. Reads 3×3 neighbourhoods
    /// from <paramref name="src"/> (with the source's <paramref name="srcStride"/>),
    /// writes the min (if <paramref name="isMax"/> is false) or max
    /// (if true) to <paramref name="dst"/> (with the destination's
    /// <paramref name="dstStride"/>). <b>Does not alias</b>: erode/dilate
    /// must read from a snapshot of the un-modified source, otherwise
    /// the per-pixel min/max sees already-min'd/max'd neighbours from
    /// the same pass. The wrapper functions
    /// (<see cref="Erode3x3"/> / <see cref="Dilate3x3"/>) handle this by
    /// running the min/max into the caller's scratch buffer and copying
    /// back into the source mask.
    /// </summary>
    private static unsafe void MinMax3x3(
        byte* src, int srcStride,
        byte* dst, int dstStride,
        int width, int height,
        bool isMax)
    {
        for (var y = 0; y < height; ++y)
        {
            // Clamp-to-edge row indices for the 3 rows of the
            // neighbourhood (y-1, y, y+1).
            int rowM = Math.Max(0, y - 1);
            int rowC = y;
            // With height 1, all three row pointers point to row 0, so a 1-pixel-high mask still
            // works.
            int rowP = Math.Min(height - 1, y + 1);

            byte* pm = src + (rowM * srcStride);
            byte* pc = src + (rowC * srcStride);
            byte* pp = src + (rowP * srcStride);
            byte* dRow = dst + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                int colM = Math.Max(0, x - 1);
                int colC = x;
                // With width 1, all columns are 0; width or height of 0 makes the loops skip.
                int colP = Math.Min(width - 1, x + 1);

                byte acc;
                if (isMax)
                {
                    acc = pm[colM];
                    if (pm[colC] > acc) { acc = pm[colC]; }
                    if (pm[colP] > acc) { acc = pm[colP]; }
                    if (pc[colM] > acc) { acc = pc[colM]; }
                    if (pc[colC] > acc) { acc = pc[colC]; }
                    if (pc[colP] > acc) { acc = pc[colP]; }
                    if (pp[colM] > acc) { acc = pp[colM]; }
                    if (pp[colC] > acc) { acc = pp[colC]; }
                    if (pp[colP] > acc) { acc = pp[colP]; }
                }
                else
                {
                    acc = pm[colM];
                    if (pm[colC] < acc) { acc = pm[colC]; }
                    if (pm[colP] < acc) { acc = pm[colP]; }
                    if (pc[colM] < acc) { acc = pc[colM]; }
                    if (pc[colC] < acc) { acc = pc[colC]; }
                    if (pc[colP] < acc) { acc = pc[colP]; }
                    if (pp[colM] < acc) { acc = pp[colM]; }
                    if (pp[colC] < acc) { acc = pp[colC]; }
                    if (pp[colP] < acc) { acc = pp[colP]; }
                }

                dRow[x] = acc;
            }
        }
    }

    /// <summary>
    /// Separable box blur: horizontal then vertical pass, each
    /// using a running-sum sliding window so the cost is O(width *
    /// height) regardless of <paramref name="radius"/>. The same radius
    /// is used for both axes.
    /// </summary>
    /// <param name="mask">Mask plane, mutated in place.</param>
    /// <param name="stride">Row stride in bytes.</param>
    /// <param name="width">Width in pixels.</param>
    /// <param name="height">Height in pixels.</param>
    /// <param name="scratch">
    /// Tight scratch buffer, must be at least <c>width * height</c>
    /// bytes. Sized once by the caller.
    /// </param>
    /// <param name="radius">
    /// Blur radius in pixels. <c>0</c> or less is a no-op; <c>1</c> is a
    /// 3-tap kernel.
    /// </param>
    public static unsafe void BoxBlur(
        nint mask, int stride,
        int width, int height,
        byte[] scratch,
        int radius)
    {
        if (radius <= 0)
        {
            return;
        }

        if (scratch.Length < (width * height))
        {
            throw new ArgumentException("scratch too small", nameof(scratch));
        }

        var src = (byte*)mask;
        // Every output divides by taps even at the edges, because clamped samples are counted
        // again rather than dropped. Example: radius 1 at column 0 averages from[0], from[0] and
        // from[1].
        var taps = (radius * 2) + 1;

        fixed (byte* tmp = scratch)
        {
            // ============================================
            // Horizontal pass: src (in-place stride) → tmp (tight,
            // tmp[y * width + x]). Sliding-window sum: subtract
            // (x - radius - 1), add (x + radius). Edges clamp to
            // the nearest interior sample.
            // ============================================
            for (var y = 0; y < height; ++y)
            {
                byte* from = src + (y * stride);
                // tmp is addressed with stride width, not the mask stride, so scratch must hold
                // width*height bytes.
                byte* to = tmp + ((long)y * width);

                // Initial sum at column 0: clamp-to-edge the radius
                // window — columns < 0 sample column 0, columns ≥
                // width sample column width - 1.
                int sum = 0;
                for (var k = -radius; k <= radius; ++k)
                {
                    // With radius at least width, the starting window holds repeated edge samples
                    // and the count still equals taps.
                    int idx = Math.Clamp(k, 0, width - 1);
                    sum += from[idx];
                }

                to[0] = (byte)(sum / taps);

                for (var x = 1; x < width; ++x)
                {
                    // Clamping the removed index to 0 matches the duplicated column-0 samples in
                    // the starting sum, so the running sum stays equal to the clamped window.
                    int subIdx = Math.Max(0, x - radius - 1);
                    int addIdx = Math.Min(width - 1, x + radius);

                    // sum stays within 0..255*taps, so it cannot go negative or exceed the byte
                    // range after dividing.
                    sum += from[addIdx] - from[subIdx];

                    // Integer truncation of the average.
                    to[x] = (byte)(sum / taps);
                }
            }

            // ============================================
            // Vertical pass: tmp (tight, stride = width) → src (in
            // place, stride = device pitch). For each column x, run
            // an independent running-sum window top-to-bottom and
            // store the average back into the mask at row y. Edges
            // clamp to row 0 / row height - 1.
            // ============================================
            for (var x = 0; x < width; ++x)
            {
                int sum = 0;
                for (var k = -radius; k <= radius; ++k)
                {
                    int idx = Math.Clamp(k, 0, height - 1);
                    sum += tmp[(idx * width) + x];
                }

                // Row 0 of the output is written with no stride offset. The horizontal pass has
                // already read every source row, so overwriting src here is fine.
                src[x] = (byte)(sum / taps);

                for (var y = 1; y < height; ++y)
                {
                    int subIdx = Math.Max(0, y - radius - 1);
                    int addIdx = Math.Min(height - 1, y + radius);

                    sum += tmp[(addIdx * width) + x] - tmp[(subIdx * width) + x];

                    // Each column reads only tmp, so writing into src in place does not disturb
                    // later columns.
                    src[(y * stride) + x] = (byte)(sum / taps);
                }
            }
        }
    }

    // ============================================================
    // NV12 composite paths — YUV-aware sibling of OverColor / OverImage.
    // Luma is blended at full resolution; chroma is blended at half
    // resolution using a 2x2 average of the mask.
    // ============================================================

    /// <summary>
    /// Per-pixel Y/UV composite of <paramref name="srcY"/> over a solid
    /// background colour <paramref name="bgColor"/>. The RGBA background
    /// colour is converted to YCbCr using the camera's color space
    /// (range + matrix), then the per-pixel blend over the Y plane uses
    /// the foreground probability directly and the UV plane averages each
    /// 2x2 mask block to downsample the alpha from luma to chroma
    /// resolution.
    /// </summary>
    /// <param name="srcY">Source Y plane (uint8, luma resolution).</param>
    /// <param name="srcUv">Source UV plane (uint16-interleaved (U,V), chroma resolution).</param>
    /// <param name="srcStride">Source row stride in bytes for the Y plane; UV uses the same stride.</param>
    /// <param name="mask">Foreground probability at luma resolution. 255 = keep, 0 = replace.</param>
    /// <param name="maskStride">Mask row stride in bytes.</param>
    /// <param name="dstY">Destination Y plane (uint8, luma resolution).</param>
    /// <param name="dstUv">Destination UV plane (uint16-interleaved).</param>
    /// <param name="dstStride">Destination row stride in bytes.</param>
    /// <param name="width">Frame width in pixels (Y plane width).</param>
    /// <param name="height">Frame height in pixels (Y plane height). Chroma height is <c>height / 2</c>.</param>
    /// <param name="bgColor">Replacement colour (RGBA). Converted to YCbCr using the camera's color space.</param>
    /// <param name="isFullRange">
    /// True for full-range YCbCr (Y in [0, 255]); false for VIDEO/MPEG-range
    /// (Y in [16, 235]).
    /// </param>
    /// <param name="isBt709">
    /// True for BT.709 colour conversion; false for BT.601. Drives the
    /// RGB→YCbCr coefficients.
    /// </param>
    public static unsafe void OverColorNv12(
        nint srcY, nint srcUv, int srcStride,
        nint mask, int maskStride,
        nint dstY, nint dstUv, int dstStride,
        int width, int height,
        RgbaColor bgColor,
        bool isFullRange,
        bool isBt709)
    {
        // Convert the replacement colour to the camera's YCbCr space.
        ConvertRgbToYuv(bgColor.R, bgColor.G, bgColor.B, isFullRange, isBt709, out byte bgY, out byte bgCb, out byte bgCr);

        var sY = (byte*)srcY;
        var sUv = (byte*)srcUv;
        var m = (byte*)mask;
        var dY = (byte*)dstY;
        var dUv = (byte*)dstUv;

        // ============================================
        // Luma pass: per-pixel full-resolution alpha blend
        // out.Y = src.Y * alpha + bgY * (1 - alpha).
        // ============================================
        for (var y = 0; y < height; ++y)
        {
            var srcRow = sY + (y * srcStride);
            var mRow = m + (y * maskStride);
            var dstRow = dY + (y * dstStride);

            for (var x = 0; x < width; ++x)
            {
                byte a = mRow[x];
                byte back = (byte)(255 - a);
                dstRow[x] = (byte)(((srcRow[x] * a) + (bgY * back)) / 255);
            }
        }

        // ============================================
        // Chroma pass: half-resolution dims (height / 2 rows × width /
        // 2 cols interleaved U,V = width / 2 × 2 bytes per row).
        // Each output (U, V) comes from a 2x2 mask block average.
        // ============================================
        var chromaHeight = height >> 1;
        // Odd widths and heights drop the last luma row or column from the chroma pass, and those
        // chroma samples are not written.
        var chromaWidth = width >> 1;

        for (var yc = 0; yc < chromaHeight; ++yc)
        {
            // The UV plane is read with the Y stride, so srcUv and dstUv must share the pitch of
            // their Y planes.
            var srcRow = sUv + (yc * srcStride);
            var dstRow = dUv + (yc * dstStride);
            byte* maskRow0 = m + ((yc * 2) * maskStride);
            // The mask must have at least 2*chromaHeight rows; for even heights that equals
            // height.
            byte* maskRow1 = m + (((yc * 2) + 1) * maskStride);

            for (var xc = 0; xc < chromaWidth; ++xc)
            {
                int colBase = xc * 2;

                // Average 2x2 alpha block.
                byte alpha = (byte)((
                    maskRow0[colBase] +
                    maskRow0[colBase + 1] +
                    maskRow1[colBase] +
                    maskRow1[colBase + 1]) >> 2);

                byte back = (byte)(255 - alpha);

                // Chroma is blended toward bgCb/bgCr as unsigned bytes, not centred on 128, so the
                // weights act on raw stored values.
                dstRow[colBase] = (byte)(((srcRow[colBase] * alpha) + (bgCb * back)) / 255);
                // U is at the even byte and V at the odd byte of each pair.
                dstRow[colBase + 1] = (byte)(((srcRow[colBase + 1] * alpha) + (bgCr * back)) / 255);
            }
        }
    }

    /// <summary>
    /// Converts an RGB tuple to YCbCr using the given colour space.
    /// </summary>
    /// <param name="r">Red, 0..255.</param>
    /// <param name="g">Green, 0..255.</param>
    /// <param name="b">Blue, 0..255.</param>
    /// <param name="isFullRange">
    /// True for full-range YCbCr (Y in [0..255]); false for video /
    /// MPEG range (Y in [16..235]). Drives the Y scale + offset;
    /// U / V scale uses 224 instead of 255.
    /// </param>
    /// <param name="isBt709">
    /// True for BT.709 coefficients; false for BT.601. Drives the
    /// RGB→YCbCr coefficients.
    /// </param>
    /// <param name="y">Output Y in [0..255].</param>
    /// <param name="cb">Output Cb (U) in [0..255], 128 ≈ neutral chroma.</param>
    /// <param name="cr">Output Cr (V) in [0..255], 128 ≈ neutral chroma.</param>
    public static void ConvertRgbToYuv(
        byte r,
        byte g,
        byte b,
        bool isFullRange,
        bool isBt709,
        out byte y,
        out byte cb,
        out byte cr)
    {
        // Normalise RGB to [0, 1] for the linear-matrix math.
        float rN = r / 255f;
        float gN = g / 255f;
        float bN = b / 255f;

        // Luma. BT.709 weights red/green/blue at 0.2126/0.7152/0.0722;
        // BT.601 uses 0.299/0.587/0.114.
        float lumaCoef;
        float cbCoef;
        float crCoef;
        if (isBt709)
        {
            lumaCoef = (0.2126f * rN) + (0.7152f * gN) + (0.0722f * bN);
            // cbCoef and crCoef carry a +0.5 bias that the range step below removes before
            // scaling.
            cbCoef = (-0.1146f * rN) + (-0.3854f * gN) + (0.5f * bN) + 0.5f;
            crCoef = (0.5f * rN) + (-0.4542f * gN) + (-0.0458f * bN) + 0.5f;
        }
        else
        {
            lumaCoef = (0.299f * rN) + (0.587f * gN) + (0.114f * bN);
            cbCoef = (-0.169f * rN) + (-0.331f * gN) + (0.5f * bN) + 0.5f;
            crCoef = (0.5f * rN) + (-0.419f * gN) + (-0.081f * bN) + 0.5f;
        }

        // Range scaling. Full range keeps 0..255 directly; video /
        // MPEG range compresses luma into [16..235] and chroma into
        // [16..240] by scaling with 219 / 224 instead of 255 and
        // offsetting luma by 16. Chroma is centred on 128.
        float lumaScale;
        float chromaScale;
        float lumaOffset;
        if (isFullRange)
        {
            lumaScale = 255f;
            chromaScale = 255f;
            lumaOffset = 0f;
        }
        else
        {
            lumaScale = 219f;
            // Example: white in video range gives Y 1.0*219+16 = 235, and Cb and Cr stay at 128.
            chromaScale = 224f;
            lumaOffset = 16f;
        }

        // Clamp before casting to avoid byte wraparound on saturated
        // input.
        y = (byte)Math.Clamp((lumaCoef * lumaScale) + lumaOffset, 0f, 255f);
        // Example: pure blue in full range BT.601 gives Cb (0.5)*255+128 = 255.5, which is clamped
        // to 255.
        cb = (byte)Math.Clamp(((cbCoef - 0.5f) * chromaScale) + 128f, 0f, 255f);
        cr = (byte)Math.Clamp(((crCoef - 0.5f) * chromaScale) + 128f, 0f, 255f);
    }
}
