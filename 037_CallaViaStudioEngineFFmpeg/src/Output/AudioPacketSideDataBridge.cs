/*
 * Copies the managed side-data entries of an EncodedPacket onto a native AVPacket, with each
 * buffer allocated by FFmpeg and attached to that packet. On any failure the packet's side data is
 * cleared, so no partial set of entries remains.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Output;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class AudioPacketSideDataBridge
{
    /// <summary>
    /// Copies immutable AVPacket side-data bytes into an already allocated empty AVPacket.
    /// The caller owns ordering relative to timing normalization and queue handoff.
    /// </summary>
    public static unsafe void CopyToNative(in EncodedPacket source, AVPacket* destination)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var sideData = source.SideData;
        // Null or empty side data leaves the destination untouched and skips the stale-data check.
        if (sideData is not { Length: > 0 })
        {
            return;
        }

        // The packet must start without side data, so the copied entries are never mixed with
        // leftovers.
        if (destination->side_data_elems != 0 || destination->side_data != null)
        {
            throw new InvalidOperationException(
                "Destination AVPacket contains stale side data before audio packet hydration.");
        }

        try
        {
            foreach (var item in sideData)
            {
                // The stored type value is cast straight to AVPacketSideDataType, and FFmpeg
                // allocates a buffer of exactly the entry's length.
                var native = ffmpeg.av_packet_new_side_data(
                    destination,
                    (AVPacketSideDataType)item.Type,
                    (ulong)item.Data.Length);
                if (native == null)
                {
                    throw new OutOfMemoryException(
                        $"Could not allocate {item.Data.Length} bytes of AVPacket side data.");
                }

                // Zero-length entries are still attached; only the byte copy is skipped.
                if (item.Data.Length > 0)
                {
                    Marshal.Copy(item.Data, 0, (nint)native, item.Data.Length);
                }
            }
        }
        catch
        {
            // Frees every entry added by earlier iterations, which returns the packet to the empty
            // state checked above, then rethrows.
            ffmpeg.av_packet_free_side_data(destination);
            throw;
        }
    }
}
