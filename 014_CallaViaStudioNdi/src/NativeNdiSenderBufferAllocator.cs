/*
 * Hands out unmanaged buffers from the process HGlobal heap and releases them there. Each pointer
 * from Allocate must go back to Free exactly once.
 */
using System;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Реальная реализация <see cref="INdiSenderBufferAllocator"/> через HGlobal memory.
/// </summary>
internal sealed class NativeNdiSenderBufferAllocator : INdiSenderBufferAllocator
{
    internal static NativeNdiSenderBufferAllocator Instance { get; } = new();

    private NativeNdiSenderBufferAllocator() { }

    public IntPtr Allocate(int bytes) => Marshal.AllocHGlobal(bytes);

    public void Free(IntPtr buffer) => Marshal.FreeHGlobal(buffer);
}
