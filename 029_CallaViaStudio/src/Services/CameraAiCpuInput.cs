/*
 * Checks a raw CPU camera frame and hands it to an AI effect stage as a FrameSurface, in place
 * when unrotated or, when the frame carries a rotation, after copying it upright into a pooled
 * buffer. Validate builds the Frame that ProcessMask takes. ProcessMask and Dispose share that
 * rented buffer under one lock, so a rotation never writes into an array already returned to the
 * pool.
 */
using System.Buffers;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Services;

/// <summary>
/// Hands a CPU camera frame (BGRA or NV12) to an AI stage. The stage is sized to the visible frame,
/// so a rotated frame is first turned upright into a buffer this input keeps between frames.
/// </summary>
internal sealed class CameraAiCpuInput : IDisposable
{
    internal readonly record struct Frame(nint Pointer, int Width, int Height, int Stride, VideoSurfaceDescriptor Descriptor);

    private readonly Lock _lock = new();
    private byte[]? _rotated;
    private bool _disposed;

    internal static Frame Validate(nint pointer, int width, int height, int stride, VideoSurfaceDescriptor descriptor)
    {
        if (pointer == 0) throw new ArgumentException("The camera frame has no pixels.", nameof(pointer));
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), $"Camera frame size {width}x{height} is not positive.");
        // BGRA needs four bytes per pixel in a row and NV12's luma plane one, so width 1280 needs
        // a stride of at least 5120 for BGRA or 1280 for NV12.
        var minimumStride = descriptor.PixelFormat switch
        {
            VideoPixelFormat.Bgra8 => (long)width * 4,
            VideoPixelFormat.Nv12 => width,
            _ => throw new NotSupportedException($"AI camera effects take BGRA or NV12 CPU frames, not {descriptor.PixelFormat}."),
        };
        if (stride < minimumStride)
            throw new ArgumentOutOfRangeException(nameof(stride), $"Stride {stride} is below one row of {width} pixels.");
        return new Frame(pointer, width, height, stride, descriptor);
    }

    internal unsafe bool ProcessMask(ICameraEffectStage stage, in Frame input, long frameVersion, VideoRotation rotation)
    {
        ArgumentNullException.ThrowIfNull(stage);
        var isNv12 = input.Descriptor.PixelFormat == VideoPixelFormat.Nv12;
        if (rotation == VideoRotation.None)
            return stage.TryProcessFrame(Surface(input.Pointer, input.Width, input.Height, input.Stride, isNv12, input.Descriptor, frameVersion), out _);

        var (width, height) = rotation.VisibleSize(input.Width, input.Height);
        // NV12 is read as a full-height luma plane plus a half-height chroma plane at the same
        // stride: stride 1280 and height 720 give 1280 * 720 * 3 / 2 = 1,382,400 bytes.
        var sourceBytes = isNv12 ? (long)input.Stride * input.Height * 3 / 2 : (long)input.Stride * input.Height;
        // Upright rows are packed without padding, which is why the surface below gets a stride of
        // width for NV12 or width * 4 for BGRA.
        var targetBytes = isNv12 ? width * height * 3 / 2 : width * height * 4;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The buffer only grows; Rent may hand back a longer array, so the target is sliced to
            // exactly targetBytes and smaller later frames reuse it.
            if (_rotated is null || _rotated.Length < targetBytes)
            {
                if (_rotated is not null) ArrayPool<byte>.Shared.Return(_rotated);
                _rotated = ArrayPool<byte>.Shared.Rent(targetBytes);
            }
            var source = new ReadOnlySpan<byte>((void*)input.Pointer, checked((int)sourceBytes));
            var target = _rotated.AsSpan(0, targetBytes);
            if (isNv12) CpuFrameRotation.RotateNv12(source, input.Width, input.Height, input.Stride, rotation, target);
            else CpuFrameRotation.RotateBgra(source, input.Width, input.Height, input.Stride, rotation, target);
            // The array stays pinned, and the lock held, only until TryProcessFrame returns, so
            // the pointer given to the stage is valid just for that call.
            fixed (byte* pixels = _rotated)
                return stage.TryProcessFrame(
                    Surface((nint)pixels, width, height, isNv12 ? width : width * 4, isNv12, input.Descriptor, frameVersion), out _);
        }
    }

    private static FrameSurface Surface(nint pointer, int width, int height, int stride, bool isNv12,
        VideoSurfaceDescriptor descriptor, long version) =>
        isNv12
            ? FrameSurface.CpuNv12(pointer, width, height, stride,
                descriptor.Color.Range == VideoColorRange.Full,
                descriptor.Color.Matrix == VideoMatrixCoefficients.Bt709, version)
            : FrameSurface.CpuBgra(pointer, width, height, stride, version);

    /// <summary>
    /// After this a rotated frame throws ObjectDisposedException, while an unrotated frame still
    /// goes straight to the stage.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            if (_rotated is not null) ArrayPool<byte>.Shared.Return(_rotated);
            _rotated = null;
        }
    }
}
