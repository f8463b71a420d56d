namespace CallaVia.Studio.Core.Media;

/// <summary>A platform-neutral handle for one exported DMA-buf video plane; not a Vulkan wrapper.</summary>
public readonly record struct DmaBufPlane(
    int FileDescriptor,
    uint Stride,
    ulong Offset,
    ulong Size);
