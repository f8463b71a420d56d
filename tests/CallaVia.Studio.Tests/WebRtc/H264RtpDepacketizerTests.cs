/*
 * Feeds hand-built RTP packets to the H.264 depacketizer and checks the Annex B access units it
 * raises. One test covers an aggregation packet followed by a fragmented NAL unit. The other
 * checks that a sequence gap throws away the damaged frame but lets the next frame through.
 */
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class H264RtpDepacketizerTests
{
    /// <summary>
    /// Builds a 12-byte RTP header with version 2 (0x80), the marker bit, payload type 96, a
    /// big-endian sequence number and a big-endian timestamp. The SSRC is left at zero and no CSRCs
    /// are added.
    /// </summary>
    private static byte[] Rtp(ushort sequence, uint timestamp, bool marker, params byte[] payload)
    {
        var packet = new byte[12 + payload.Length];
        packet[0] = 0x80;
        packet[1] = (byte)((marker ? 0x80 : 0) | 96);
        packet[2] = (byte)(sequence >> 8);
        packet[3] = (byte)sequence;
        packet[4] = (byte)(timestamp >> 24);
        packet[5] = (byte)(timestamp >> 16);
        packet[6] = (byte)(timestamp >> 8);
        packet[7] = (byte)timestamp;
        payload.CopyTo(packet, 12);
        return packet;
    }

    /// <summary>
    /// Subscribes before any Push. It copies each unit with ToArray before storing it, so the list
    /// holds its own bytes.
    /// </summary>
    private static List<(byte[] Unit, uint Timestamp)> Collect(H264RtpDepacketizer depacketizer)
    {
        var units = new List<(byte[], uint)>();
        depacketizer.AccessUnitReady += (unit, timestamp) => units.Add((unit.ToArray(), timestamp));
        return units;
    }

    [Fact]
    public void Fragmented_and_aggregated_packets_rebuild_annex_b_access_units()
    {
        var depacketizer = new H264RtpDepacketizer();
        var units = Collect(depacketizer);

        // Payload byte 0x18 is an aggregation packet: each NAL unit has a 2-byte length prefix, so
        // this carries 0x67 0x42 (length 2) and 0x68 (length 1), and each is given a 4-byte start
        // code.
        depacketizer.Push(Rtp(1, 3000, false, 0x18, 0x00, 0x02, 0x67, 0x42, 0x00, 0x01, 0x68));
        // 0x7C is a fragmentation indicator. Header 0x85 starts the fragment, 0x05 continues it
        // and 0x45 ends it, and every fragment carries NAL type 5.
        depacketizer.Push(Rtp(2, 3000, false, 0x7C, 0x85, 0xAA, 0xBB));
        depacketizer.Push(Rtp(3, 3000, false, 0x7C, 0x05, 0xCC));
        // Packets that share timestamp 3000 build up one access unit, and nothing is emitted
        // before the marker bit.
        Assert.Empty(units);
        depacketizer.Push(Rtp(4, 3000, true, 0x7C, 0x45, 0xDD));

        var (unit, timestamp) = Assert.Single(units);
        Assert.Equal(3000u, timestamp);
        // The rebuilt NAL header 0x65 joins the indicator's top three bits (0x7C & 0xE0 = 0x60)
        // with the fragment type 5.
        Assert.Equal(new byte[]
        {
            0, 0, 0, 1, 0x67, 0x42, 0, 0, 0, 1, 0x68,
            0, 0, 0, 1, 0x65, 0xAA, 0xBB, 0xCC, 0xDD
        }, unit);
    }

    [Fact]
    public void A_sequence_gap_drops_the_frame_until_its_marker()
    {
        var depacketizer = new H264RtpDepacketizer();
        var units = Collect(depacketizer);

        depacketizer.Push(Rtp(10, 6000, false, 0x7C, 0x85, 0x01));
        // Sequence 11 is missing, so the frame at timestamp 6000 is discarded even though its
        // final fragment and marker arrive.
        depacketizer.Push(Rtp(12, 6000, true, 0x7C, 0x45, 0x02));
        Assert.Empty(units);

        // The marker ends the discard, so this single NAL packet at a new timestamp comes through
        // as its own unit with a start code.
        depacketizer.Push(Rtp(13, 9000, true, 0x41, 0x9A));
        var (unit, timestamp) = Assert.Single(units);
        Assert.Equal(9000u, timestamp);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x41, 0x9A }, unit);
    }
}
