/*
 * Lays out FFmpeg's DRM frame descriptor as sequential structs, so a native pointer can be read
 * through them directly. A frame holds object and layer counts plus four inline slots of each.
 * Each layer holds a plane count and four inline plane slots.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Shared.FFmpeg;

/// <summary>
/// Exact inline-array snapshot of FFmpeg's public AVDRMFrameDescriptor.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AvDrmFrameDescriptor
{
    internal int ObjectCount;
    internal AvDrmObjects Objects;
    internal int LayerCount;
    internal AvDrmLayers Layers;
}

/// <summary>
/// InlineArray(4) repeats the single field four times in place, so the array adds no reference and
/// the struct stays blittable.
/// </summary>
[InlineArray(4)]
internal struct AvDrmObjects { private AvDrmObjectDescriptor _element0; }

[InlineArray(4)]
internal struct AvDrmLayers { private AvDrmLayerDescriptor _element0; }

[StructLayout(LayoutKind.Sequential)]
internal struct AvDrmLayerDescriptor
{
    internal uint Format;
    internal int PlaneCount;
    internal AvDrmPlanes Planes;
}

[InlineArray(4)]
internal struct AvDrmPlanes { private AvDrmPlaneDescriptor _element0; }

[StructLayout(LayoutKind.Sequential)]
internal struct AvDrmObjectDescriptor
{
    internal int FileDescriptor;
    internal nuint Size;
    internal ulong Modifier;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AvDrmPlaneDescriptor
{
    internal int ObjectIndex;
    internal nint Offset;
    internal nint Pitch;
}

internal enum VaapiFrameRejection
{
    /// <summary>
    /// None is zero, so it is the default value.
    /// </summary>
    None,
    FrameIneligible,
    MapFailed,
    InvalidMappedFrame,
    UnsupportedLayerLayout,
    UnsupportedModifier,
    InvalidObject,
    InvalidPlane,
    InvalidSurfaceDescriptor,
    Ineligible,
    ClaimedPixelFormatMismatch
}
