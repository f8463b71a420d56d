/*
 * Turns a VA-API frame mapped to DRM into a DmaBufFrameDescriptor, starting from either an AVFrame
 * pointer or an AvDrmFrameDescriptor that has already been read. The four entry points differ only
 * in the source they take and in passing requireOutputIdentity as true or false to shared core
 * routines. Those routines must assign both the descriptor and a rejection reason.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Shared.FFmpeg;

/// <summary>
/// Shared AVDRMFrameDescriptor and VA mapping normalization.
/// </summary>
internal static unsafe partial class VaapiDrmInterop
{
    /// <summary>
    /// Each flag is a distinct single bit, so flags can be OR'ed together.
    /// </summary>
    internal const int MapRead = 0x01;
    internal const int MapWrite = 0x02;
    internal const int MapDirect = 0x08;

    /// <summary>
    /// Each format is a uint, the same type as AvDrmLayerDescriptor.Format.
    /// </summary>
    internal const uint FormatNv12 = 0x3231564e;
    internal const uint FormatP010 = 0x30313050;
    internal const uint FormatR8 = 0x20203852;
    internal const uint FormatGr88 = 0x38385247;
    internal const uint FormatR16 = 0x20363152;
    internal const uint FormatGr1616 = 0x32335247;

    /// <summary>
    /// The ForOutput variants pass requireOutputIdentity: true. The variants below pass false and
    /// otherwise take identical arguments.
    /// </summary>
    internal static bool TryDescribeMappedForOutput(
        AVFrame* mapped,
        int width,
        int height,
        VideoSurfaceDescriptor color,
        long timestampNs,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection) =>
        TryDescribeMappedCore(mapped, width, height, color, timestampNs,
            requireOutputIdentity: true, out descriptor, out rejection);

    internal static bool TryNormalizeForOutput(
        in AvDrmFrameDescriptor native,
        int width,
        int height,
        VideoSurfaceDescriptor surfaceDescriptor,
        long timestampNs,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection) =>
        TryNormalizeCore(
            in native,
            width,
            height,
            surfaceDescriptor,
            timestampNs,
            requireOutputIdentity: true,
            out descriptor,
            out rejection);

    internal static bool TryDescribeMapped(
        AVFrame* mapped,
        int width,
        int height,
        VideoSurfaceDescriptor color,
        long timestampNs,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection) =>
        TryDescribeMappedCore(mapped, width, height, color, timestampNs,
            requireOutputIdentity: false, out descriptor, out rejection);

    internal static bool TryNormalize(
        in AvDrmFrameDescriptor native,
        int width,
        int height,
        VideoSurfaceDescriptor surfaceDescriptor,
        long timestampNs,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection) =>
        TryNormalizeCore(
            in native,
            width,
            height,
            surfaceDescriptor,
            timestampNs,
            requireOutputIdentity: false,
            out descriptor,
            out rejection);

    /// <summary>
    /// The Conditional attribute removes every call to Write, including evaluation of its argument,
    /// unless the calling code is compiled with DEBUG_VERBOSE defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void Write(string message)
    {
    }
}
