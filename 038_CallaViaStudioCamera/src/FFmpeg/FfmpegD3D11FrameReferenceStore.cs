/*
 * Keeps a fixed set of FFmpeg AVFrame shells, allocated up front, so each slot can hold its own
 * reference to a frame the caller passes in. Retain swaps a slot's reference for a new one,
 * Release drops it, and Dispose frees every shell once.
 */
using System.Threading;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;

internal sealed unsafe class FfmpegD3D11FrameReferenceStore : ID3D11FrameReferenceStore
{
    private readonly IntPtr[] _frames;
    private int _disposed;

    public FfmpegD3D11FrameReferenceStore(int slotCount)
    {
        if (slotCount <= 0) throw new ArgumentOutOfRangeException(nameof(slotCount));
        _frames = new IntPtr[slotCount];
        for (var index = 0; index < _frames.Length; index++)
        {
            var frame = ffmpeg.av_frame_alloc();
            if (frame == null)
            {
                // Dispose frees the shells allocated so far. Slots not yet reached are still zero
                // and are skipped there.
                Dispose();
                throw new OutOfMemoryException("FFmpeg could not allocate a camera frame reference.");
            }
            _frames[index] = (IntPtr)frame;
        }
    }

    public bool Retain(int slot, IntPtr sourceFramePointer)
    {
        // The uint casts reject negative slots as well as slots past the end. After disposal,
        // false is returned without touching native memory.
        if (Volatile.Read(ref _disposed) != 0 || (uint)slot >= (uint)_frames.Length || sourceFramePointer == IntPtr.Zero) return false;
        var destination = (AVFrame*)_frames[slot];
        // Any frame the slot still references is dropped first, so a slot never holds two
        // references.
        ffmpeg.av_frame_unref(destination);
        return ffmpeg.av_frame_ref(destination, (AVFrame*)sourceFramePointer) >= 0;
    }

    public void Release(int slot)
    {
        if ((uint)slot >= (uint)_frames.Length) return;
        var frame = (AVFrame*)_frames[slot];
        // After Dispose the pointers are zero, so a late Release does nothing.
        if (frame != null) ffmpeg.av_frame_unref(frame);
    }

    public void Dispose()
    {
        // Only the first Dispose call frees the frames.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        for (var index = 0; index < _frames.Length; index++)
        {
            var frame = (AVFrame*)_frames[index];
            if (frame == null) continue;
            ffmpeg.av_frame_free(&frame);
            _frames[index] = IntPtr.Zero;
        }
    }
}
