/*
 * Owns one block of unmanaged memory of the requested length, aligned to 64 bytes. SafeHandle
 * frees it with AlignedFree when it is disposed or finalized.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Camera.FFmpeg;

internal sealed class NativeFrameBuffer : SafeHandle
{
    private const nuint Alignment = 64;

    public unsafe NativeFrameBuffer(int length) : base(IntPtr.Zero, ownsHandle: true)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        SetHandle((nint)NativeMemory.AlignedAlloc((nuint)length, Alignment));
        Length = length;
    }

    public int Length { get; }
    public nint Pointer => handle;
    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override unsafe bool ReleaseHandle()
    {
        NativeMemory.AlignedFree(handle.ToPointer());
        return true;
    }
}
