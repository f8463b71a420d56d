/*
 * Decides whether AAC encoder padding can be carried through a remux into a given output muxer,
 * and returns a RemuxAudioTrimResult. ClassifyStream judges the stream-level padding counts, and
 * ClassifySkipSamples judges one packet's skip-samples side data. Both accept matroska
 * unconditionally. They accept mp4, mov or ipod when presentation timing is requested, and mp4 or
 * mov when exact timing is requested.
 */
using System.Buffers.Binary;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class AacRemuxTrimPolicy
{
    internal static RemuxAudioTrimResult ClassifyStream(
        string outputMuxer,
        int initialPadding,
        int trailingPadding,
        bool usePresentationTiming = false,
        bool useExactTiming = false)
    {
        if (initialPadding < 0 || trailingPadding < 0)
        {
            return RemuxAudioTrimResult.InvalidMetadata;
        }

        // Any trailing padding is rejected before the muxer is looked at, even for matroska.
        if (trailingPadding != 0)
        {
            return RemuxAudioTrimResult.UnsupportedStreamTail;
        }

        // Zero leading padding needs no trim, so any muxer passes. For example, initialPadding
        // 1024 into "mp4" passes only with one of the timing flags.
        var preserved = initialPadding == 0 ||
            outputMuxer == "matroska" ||
            (usePresentationTiming && SupportsPresentationTiming(outputMuxer)) ||
            (useExactTiming && outputMuxer is "mp4" or "mov");

        return preserved
            ? RemuxAudioTrimResult.Preserved
            : RemuxAudioTrimResult.UnsupportedMuxer;
    }

    internal static RemuxAudioTrimResult ClassifySkipSamples(
        string outputMuxer,
        int initialPadding,
        bool firstPacket,
        ReadOnlySpan<byte> sideData,
        bool usePresentationTiming = false,
        bool useExactTiming = false)
    {
        // At least 10 bytes are required, though only the first 8 are read here as two
        // little-endian 32-bit counts.
        if (sideData.Length < 10 || initialPadding < 0)
        {
            return RemuxAudioTrimResult.InvalidMetadata;
        }

        var skipStart = BinaryPrimitives.ReadUInt32LittleEndian(sideData);
        var skipEnd = BinaryPrimitives.ReadUInt32LittleEndian(sideData[4..]);
        // With nothing to skip at either end, the muxer is not checked.
        if (skipStart == 0 && skipEnd == 0)
        {
            return RemuxAudioTrimResult.Preserved;
        }

        var muxerSupportsTrim = outputMuxer == "matroska" ||
            (usePresentationTiming && SupportsPresentationTiming(outputMuxer)) ||
            (useExactTiming && outputMuxer is "mp4" or "mov");
        if (!muxerSupportsTrim)
        {
            return RemuxAudioTrimResult.UnsupportedMuxer;
        }

        // A leading skip is accepted only on the first packet and only when it equals the stream
        // padding. For example, skipStart 1024 with initialPadding 1024 is preserved on the first
        // packet and rejected on a later one. A packet with only skipEnd set passes here.
        if (skipStart == 0 || (firstPacket && skipStart == initialPadding))
        {
            return RemuxAudioTrimResult.Preserved;
        }

        return RemuxAudioTrimResult.UnsupportedPacketLeadingSkip;
    }

    internal static bool SupportsPresentationTiming(string outputMuxer) =>
        outputMuxer is "mp4" or "mov" or "ipod";
}
