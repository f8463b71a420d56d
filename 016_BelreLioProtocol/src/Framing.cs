using Google.Protobuf;

namespace BelreLio.Protocol;

/// <summary>
/// Varint length framing used by every stream on the remote-control port:
/// <c>[ varint(len) ][ protobuf bytes ]</c>.
/// </summary>
internal static class Framing
{
    public const int MaxVarintBytes = 10;

    /// <summary>
    /// Largest declared frame length accepted, so that an arbitrary declared length
    /// is refused instead of buffered.
    /// </summary>
    public const int MaxMessageBytes = 4 * 1024 * 1024;

    public static byte[] Encode(IMessage message) => Encode(message.ToByteArray());

    public static byte[] Encode(byte[] body)
    {
        // The prefix size is computed first so the frame is allocated once; a 300 byte body needs
        // a 2 byte prefix, giving 302 bytes.
        var frame = new byte[VarintSize((uint)body.Length) + body.Length];

        var position = 0;
        WriteVarint(frame, ref position, (uint)body.Length);
        body.CopyTo(frame, position);

        return frame;
    }

    public static int VarintSize(uint value)
    {
        var bytes = 1;
        // Each varint byte carries 7 bits, so 127 takes one byte and 128 takes two.
        while (value >= 128)
        {
            value >>= 7;
            bytes++;
        }

        return bytes;
    }

    public static void WriteVarint(byte[] buffer, ref int pos, uint value)
    {
        while (value >= 128)
        {
            // Low 7 bits are written first with the continuation bit set; the final byte has it
            // clear.
            buffer[pos++] = (byte)(value | 128);
            value >>= 7;
        }

        buffer[pos++] = (byte)value;
    }
}

/// <summary>Splits a byte stream back into whole protobuf messages.</summary>
/// <remarks>Not thread safe.</remarks>
internal sealed class FrameReader(Stream stream)
{
    private byte[] _buffer = new byte[16 * 1024];

    private int _length;

    /// <returns>Whole frames in arrival order, null when the peer closed without sending more.</returns>
    /// <exception cref="EndOfStreamException">The stream ended with a frame only partly received.</exception>
    /// <exception cref="InvalidDataException">
    /// The stream carried a malformed length prefix, or declared a length beyond
    /// <see cref="Framing.MaxMessageBytes"/>.
    /// </exception>
    public async ValueTask<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Buffered frames are handed out before reading again, so several frames from one read
            // are returned one call at a time.
            if (TryTake(out var message))
            {
                return message;
            }

            if (!await FillAsync(cancellationToken).ConfigureAwait(false))
            {
                // A clean close is only reported between frames; any leftover bytes mean a
                // truncated frame.
                if (_length == 0)
                {
                    return null;
                }

                throw new EndOfStreamException($"Connection closed mid-frame with {_length} byte(s) buffered.");
            }
        }
    }

    private bool TryTake(out byte[] message)
    {
        message = [];

        ulong declared = 0;
        var shift = 0;
        var headerBytes = 0;
        var complete = false;

        // At most ten header bytes are examined, enough for any 64 bit length.
        for (; headerBytes < _length && headerBytes < Framing.MaxVarintBytes; headerBytes++)
        {
            var current = _buffer[headerBytes];

            // A 64 bit length fits in ten bytes and the tenth may only carry a single bit.
            if (headerBytes == Framing.MaxVarintBytes - 1 && (current & 0b11111110) != 0)
            {
                throw new InvalidDataException("Overflowing varint length prefix.");
            }

            declared |= (ulong)(current & 127) << shift;
            if ((current & 128) == 0)
            {
                headerBytes++;
                complete = true;
                break;
            }

            shift += 7;
        }

        if (!complete)
        {
            // Either the header is still arriving, or it is corrupt. Ten bytes always decide.
            if (headerBytes >= Framing.MaxVarintBytes)
            {
                throw new InvalidDataException("Malformed varint length prefix.");
            }

            return false;
        }

        // The limit is checked before waiting for the body, so an oversized length fails at once
        // instead of growing the buffer.
        if (declared > Framing.MaxMessageBytes)
        {
            throw new InvalidDataException(
                $"Frame length {declared} exceeds the {Framing.MaxMessageBytes} byte limit.");
        }

        // The cast cannot overflow because declared is at most 4 MiB here.
        var total = headerBytes + (int)declared;
        if (_length < total)
        {
            return false;
        }

        // The remaining bytes are moved to the front so the next header always starts at index 0.
        message = _buffer[headerBytes..total];
        _length -= total;
        if (_length > 0)
        {
            Buffer.BlockCopy(_buffer, total, _buffer, 0, _length);
        }

        return true;
    }

    private async ValueTask<bool> FillAsync(CancellationToken cancellationToken)
    {
        // The buffer only grows when full, doubling each time; because frames are capped, it stays
        // bounded by roughly twice the largest frame plus its header.
        if (_length == _buffer.Length)
        {
            Array.Resize(ref _buffer, _buffer.Length * 2);
        }

        var read = await stream.ReadAsync(_buffer.AsMemory(_length), cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return false;
        }

        _length += read;
        return true;
    }
}
