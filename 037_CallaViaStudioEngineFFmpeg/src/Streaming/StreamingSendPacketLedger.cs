/*
 * Counts native packet clones that have been created but not yet freed. Clone increments the count
 * after av_packet_clone, and Release frees the packet and decrements it. Outstanding therefore
 * returns to zero once each clone is passed once to Release, directly or through ReleaseCallback.
 * All counter updates use Interlocked.
 */
using CallaVia.Studio.Engine.Output.Streaming;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

internal sealed class StreamingSendPacketLedger
{
    private long _outstanding;

    /// <summary>
    /// The delegate is created once, so every caller receives the same instance.
    /// </summary>
    internal StreamingSendPacketLedger() => ReleaseCallback = Release;

    internal Action<nint> ReleaseCallback { get; }
    internal long Outstanding => Interlocked.Read(ref _outstanding);

    internal unsafe AVPacket* Clone(AVPacket* packet, StreamingAdmissionPolicy.PacketClass packetClass)
    {
        var pointer = ffmpeg.av_packet_clone(packet);
        StreamingPacketAllocationPolicy.EnsureSucceeded(
            pointer != null,
            StreamingPacketAllocationOperation.Clone,
            packetClass,
            0);
        // The count rises only after the allocation check, so a null clone is never counted.
        Interlocked.Increment(ref _outstanding);
        return pointer;
    }

    internal unsafe void Release(nint pointer)
    {
        // A zero pointer is ignored and leaves the count unchanged.
        if (pointer == nint.Zero)
        {
            return;
        }

        var packet = (AVPacket*)pointer;
        // av_packet_free takes the address of the local variable and frees the packet and its data
        // references.
        ffmpeg.av_packet_free(&packet);
        Interlocked.Decrement(ref _outstanding);
    }
}
