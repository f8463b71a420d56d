/*
 * Rebuilds Annex B H.264 access units from a stream of RTP packets, prefixing each NAL unit with a
 * four-byte start code, and raises AccessUnitReady when a packet with the marker bit completes
 * one. Push parses the RTP header, checks sequence continuity, then appends single NAL, STAP-A or
 * FU-A payloads into one growable buffer. A sequence gap, a malformed aggregate or fragment, or an
 * unsupported NAL type empties the buffer and skips packets until the next marker, so a partial
 * frame is not emitted.
 */
using global::System.Buffers.Binary;

namespace CallaVia.Studio.WebRtc;

/// <summary>Reconstructs Annex B H.264 access units in RTP order and drops a damaged frame until its marker packet.</summary>
internal sealed class H264RtpDepacketizer
{
    private const int InitialCapacity = 256 * 1024;

    private static ReadOnlySpan<byte> StartCode => [0, 0, 0, 1];

    /// <summary>
    /// Starts at 256 KiB and only grows; the same buffer is reused for every access unit.
    /// </summary>
    private byte[] _accessUnit = new byte[InitialCapacity];
    private int _length;
    private ushort _expectedSequence;
    private bool _hasSequence;
    private bool _discardUntilMarker;
    private uint _timestamp;

    public event H264AccessUnitHandler? AccessUnitReady;

    /// <summary>Parses one RTP packet. Padded packets are accepted; the single sender contract defines RTP payload type 96.</summary>
    public void Push(ReadOnlySpan<byte> packet)
    {
        if (!TryParseRtp(packet, out RtpPayload rtp))
        {
            return;
        }

        // Sequence numbers must rise by exactly one: expecting 100 and receiving 102 drops the
        // partial frame. The ushort cast below wraps 65535 to 0, so continuity holds across the
        // wrap.
        if (_hasSequence && rtp.Sequence != _expectedSequence)
        {
            _length = 0;
            _discardUntilMarker = true;
        }
        _hasSequence = true;
        _expectedSequence = (ushort)(rtp.Sequence + 1);

        // The marker packet that ends discarding is itself dropped; assembly resumes with the
        // following packet.
        if (_discardUntilMarker)
        {
            if (rtp.Marker)
            {
                _discardUntilMarker = false;
            }
            return;
        }
        // Data from an earlier timestamp that never saw its marker is dropped rather than merged
        // into the new frame.
        if (_length > 0 && rtp.Timestamp != _timestamp)
        {
            _length = 0;
        }
        _timestamp = rtp.Timestamp;
        if (rtp.Payload.IsEmpty)
        {
            return;
        }

        // The low five bits of the first payload byte give the NAL unit type.
        byte nalType = (byte)(rtp.Payload[0] & 0x1F);
        switch (nalType)
        {
            case 0:
                _length = 0;
                _discardUntilMarker = !rtp.Marker;
                return;
            case >= 1 and <= 23:
                AppendNal(rtp.Payload);
                break;
            case 24:
                // The one-byte STAP-A header is skipped; what follows is a run of length-prefixed
                // NAL units.
                AppendStapA(rtp.Payload[1..]);
                break;
            case 28:
                AppendFuA(rtp.Payload);
                break;
            default:
                _length = 0;
                _discardUntilMarker = !rtp.Marker;
                return;
        }

        // The span given to AccessUnitReady points into the reused buffer, so a handler must
        // finish with it before returning.
        if (rtp.Marker && _length > 0)
        {
            AccessUnitReady?.Invoke(_accessUnit.AsSpan(0, _length), _timestamp);
            _length = 0;
        }
    }

    private void AppendStapA(ReadOnlySpan<byte> payload)
    {
        while (payload.Length >= 2)
        {
            // Two-byte big-endian length: bytes 0x01 0x2C give 300.
            int nalLength = (payload[0] << 8) | payload[1];
            payload = payload[2..];
            if (nalLength <= 0 || nalLength > payload.Length)
            {
                _length = 0;
                _discardUntilMarker = true;
                return;
            }
            AppendNal(payload[..nalLength]);
            payload = payload[nalLength..];
        }
        // A single leftover byte cannot hold a length prefix, so the aggregate is treated as
        // malformed.
        if (!payload.IsEmpty)
        {
            _length = 0;
            _discardUntilMarker = true;
        }
    }

    private void AppendFuA(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 3)
        {
            _length = 0;
            _discardUntilMarker = true;
            return;
        }
        byte fuHeader = payload[1];
        bool start = (fuHeader & 0x80) != 0;
        // The rebuilt NAL header keeps the top three bits of the FU indicator and the type bits of
        // the FU header: indicator 0x7C with header 0x85 gives 0x65.
        byte header = (byte)((payload[0] & 0xE0) | (fuHeader & 0x1F));
        if (start)
        {
            Append(StartCode);
            Append(new ReadOnlySpan<byte>(in header));
        }
        else if (_length == 0)
        {
            // A continuation fragment with nothing assembled means its start fragment was lost, so
            // the rest of the frame is skipped.
            _discardUntilMarker = true;
            return;
        }
        // Every fragment contributes only its data, after the indicator and FU header bytes.
        Append(payload[2..]);
    }

    private void AppendNal(ReadOnlySpan<byte> nal)
    {
        Append(StartCode);
        Append(nal);
    }

    private void Append(ReadOnlySpan<byte> bytes)
    {
        // checked throws on int overflow instead of wrapping to a negative length.
        int length = checked(_length + bytes.Length);
        if (length > _accessUnit.Length)
        {
            // Growth doubles the buffer unless more is needed: a 256 KiB buffer that must hold 300
            // KiB becomes 512 KiB.
            Array.Resize(ref _accessUnit, Math.Max(length, _accessUnit.Length * 2));
        }
        bytes.CopyTo(_accessUnit.AsSpan(_length));
        _length = length;
    }

    private static bool TryParseRtp(ReadOnlySpan<byte> packet, out RtpPayload result)
    {
        result = default;
        // Packets that RtpPayloadReader.HasPayloadType does not accept for type 96 are ignored.
        if (!RtpPayloadReader.HasPayloadType(packet, 96))
        {
            return false;
        }
        int csrcCount = packet[0] & 0x0F;
        // The fixed header is 12 bytes plus four per CSRC; a CSRC count of 2 puts the payload or
        // extension at offset 20.
        int offset = 12 + csrcCount * 4;
        if (offset > packet.Length)
        {
            return false;
        }
        if ((packet[0] & 0x10) != 0)
        {
            if (offset + 4 > packet.Length)
            {
                return false;
            }
            // The extension length counts 32-bit words after its four-byte header, so a length of
            // 3 skips 16 bytes in all.
            int extensionLength = (packet[offset + 2] << 8) | packet[offset + 3];
            offset = checked(offset + 4 + extensionLength * 4);
            if (offset > packet.Length)
            {
                return false;
            }
        }
        // RFC 3550 uses the final octet as the padding length. Malformed
        // padding invalidates the packet; it is not a request for a later reset.
        int padding = (packet[0] & 0x20) != 0 ? packet[^1] : 0;
        // For example, a padding count of 4 strips the last four bytes from the payload slice.
        if (padding > packet.Length - offset)
        {
            return false;
        }
        result = new RtpPayload(
            (ushort)((packet[2] << 8) | packet[3]),
            BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4, 4)),
            (packet[1] & 0x80) != 0,
            packet[offset..^padding]);
        return true;
    }

    /// <summary>
    /// A ref struct lets Payload stay a slice of the caller's packet without copying, and keeps it
    /// from outliving Push.
    /// </summary>
    private readonly ref struct RtpPayload
    {
        public RtpPayload(ushort sequence, uint timestamp, bool marker, ReadOnlySpan<byte> payload)
        {
            Sequence = sequence;
            Timestamp = timestamp;
            Marker = marker;
            Payload = payload;
        }

        public ushort Sequence { get; }
        public uint Timestamp { get; }
        public bool Marker { get; }
        public ReadOnlySpan<byte> Payload { get; }
    }
}
