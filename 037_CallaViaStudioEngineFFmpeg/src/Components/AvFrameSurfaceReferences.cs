/*
 * Counts the native references on a GPU frame's single surface buffer, so a caller can record a
 * baseline once and later tell whether only those baseline holders remain.
 * CaptureReferenceBaseline must run first, and its result is the baseline that
 * HasOnlyPoolReferences later compares the live count against.
 */
using NativeFrame = FFmpeg.AutoGen.AVFrame;

using NativeApi = FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>Proves that one hardware frame has only its owning AVFrame and FFmpeg pool references outstanding.</summary>
internal static class AvFrameSurfaceReferences
{
    internal static unsafe int CaptureReferenceBaseline(NativeFrame* frame)
    {
        if (frame == null || frame->buf[0] == null || frame->nb_extended_buf != 0)
        {
            throw new NotSupportedException(
                "GPU output requires a single reference-counted surface buffer.");
        }
        // Slots 1 through 7 of the fixed eight-entry buf array must be empty, so that the count on
        // buf[0] covers the whole surface.
        for (uint i = 1; i < 8; i++)
        {
            if (frame->buf[i] != null)
            {
                throw new NotSupportedException("The GPU frame contains an unsupported additional buffer owner.");
            }
        }
        int count = NativeApi.av_buffer_get_ref_count(frame->buf[0]);
        if (count < 1)
        {
            throw new InvalidOperationException("The GPU surface has no native owner.");
        }
        return count;
    }

    internal static unsafe bool HasOnlyPoolReferences(NativeFrame* frame, int baseline)
    {
        if (frame == null || frame->buf[0] == null || baseline < 1)
        {
            throw new ArgumentException("A retained surface and positive reference baseline are required.");
        }
        int current = NativeApi.av_buffer_get_ref_count(frame->buf[0]);
        // A count below the baseline throws and an equal count returns true. A higher count
        // returns false because another holder still exists; for example, a baseline of 2 with a
        // current count of 3.
        if (current < baseline)
        {
            throw new InvalidOperationException("The GPU surface lost a retained pool reference.");
        }
        if (current == baseline)
        {
            return true;
        }
        return false;
    }
}
