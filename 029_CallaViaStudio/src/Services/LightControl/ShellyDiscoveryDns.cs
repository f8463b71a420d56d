/*
 * Builds mDNS PTR queries for the two supported service names and checks received packets for a
 * PTR record that names an instance of either service. ServiceName supplies the same stored byte
 * names to CreateQuery and, through IsInstanceName, to AnswersService. AnswersService walks the
 * questions and then all answer, authority and additional records. For each it uses ReadName to
 * expand possibly compressed names into a lowercased stack buffer. Any read past the packet or the
 * record's data, or any bad label, yields false.
 */
namespace CallaVia.Studio.Services.LightControl;

using System.Buffers.Binary;

/// <summary>DNS-SD / mDNS wire helpers (RFC 6762 + 6763) for Shelly discovery.</summary>
internal static class ShellyDiscoveryDns
{
    /// <summary>
    /// This constant and the next are the only service strings CreateQuery accepts.
    /// </summary>
    internal const string HttpService = "_http._tcp.local";
    internal const string ShellyService = "_shelly._tcp.local";
    /// <summary>
    /// Compared byte for byte with names expanded by ReadName, which lowercases ASCII letters.
    /// </summary>
    private static readonly byte[] HttpName = Convert.FromHexString("055f68747470045f746370056c6f63616c00");
    private static readonly byte[] ShellyName = Convert.FromHexString(
        "075f7368656c6c79045f746370056c6f63616c00");

    /// <summary>
    /// The packet has a 12-byte header, the name, then 4 bytes for type and class, so a name of N
    /// bytes gives 16 + N bytes. The flags and the other counts stay zero, making it a standard
    /// query.
    /// </summary>
    internal static byte[] CreateQuery(string service, ushort transactionId)
    {
        ReadOnlySpan<byte> name = ServiceName(service);
        if (name.IsEmpty) throw new ArgumentException("Unsupported service.", nameof(service));
        var packet = new byte[12 + name.Length + 4];
        BinaryPrimitives.WriteUInt16BigEndian(packet, transactionId);
        // QDCOUNT is 1, so there is exactly one question.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 1);
        name.CopyTo(packet.AsSpan(12));
        // QTYPE 12 is PTR; QCLASS 1 below is IN, with the unicast-response bit left clear.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(^4), 12);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(^2), 1);
        return packet;
    }

    /// <summary>
    /// True for an mDNS response that names an instance of the http or shelly service in a PTR
    /// record of any section; malformed packets are false.
    /// </summary>
    internal static bool AnswersService(ReadOnlySpan<byte> packet)
    {
        // Requires a full header and the QR bit, so queries from other hosts are ignored.
        if (packet.Length < 12 || (packet[2] & 0x80) == 0) return false;
        int questions = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        // The three record counts are summed and walked as one run because a matching PTR may sit
        // in any section.
        int records = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]) + BinaryPrimitives.ReadUInt16BigEndian(packet[8..])
                      + BinaryPrimitives.ReadUInt16BigEndian(packet[10..]);
        // Matches the 256-byte limit ReadName enforces on an expanded name.
        Span<byte> name = stackalloc byte[256];
        int cursor = 12;
        for (int index = 0; index < questions; index++)
        {
            // Skips each question name plus its 4 bytes of type and class.
            if (!ReadName(packet, ref cursor, packet.Length, name, out _) || cursor + 4 > packet.Length) return false;
            cursor += 4;
        }
        for (int index = 0; index < records; index++)
        {
            // After the name comes a fixed 10-byte header: type (2), class (2), TTL (4) and
            // RDLENGTH (2), which is read at offset 8.
            if (!ReadName(packet, ref cursor, packet.Length, name, out _) || cursor + 10 > packet.Length) return false;
            int type = BinaryPrimitives.ReadUInt16BigEndian(packet[cursor..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(packet[(cursor + 8)..]);
            cursor += 10;
            // The record data must lie wholly inside the packet.
            if (length > packet.Length - cursor) return false;
            int next = cursor + length;
            if (type == 12)
            {
                // Uses a copy so reading the PTR target leaves the record cursor alone; the name
                // is first bounded by the record's data.
                int target = cursor;
                if (ReadName(packet, ref target, next, name, out int nameLength)
                    && (IsInstanceName(name[..nameLength], HttpName) || IsInstanceName(name[..nameLength], ShellyName)))
                    return true;
            }
            // Every record is skipped by its stated data length, whatever its type.
            cursor = next;
        }
        return false;
    }

    /// <summary>
    /// The default empty span signals an unsupported service to CreateQuery.
    /// </summary>
    private static ReadOnlySpan<byte> ServiceName(string service) => service switch
    {
        HttpService => HttpName,
        ShellyService => ShellyName,
        _ => default
    };

    /// <summary>
    /// True when the name ends with the service name and the part before it is made of whole
    /// labels. A name holding a 3-byte label and then the service gives suffix 4; the walk goes 0 →
    /// 0+3+1 = 4, matching. A name equal to the service itself gives suffix 0 and is rejected.
    /// </summary>
    private static bool IsInstanceName(ReadOnlySpan<byte> name, ReadOnlySpan<byte> service)
    {
        int suffix = name.Length - service.Length;
        if (suffix <= 0) return false;
        int cursor = 0;
        while (cursor < suffix) cursor += name[cursor] + 1;
        return cursor == suffix && name[cursor..].SequenceEqual(service);
    }

    /// <summary>
    /// Writes the labels with their length bytes, lowercased and ending in a zero byte, into
    /// destination. It moves cursor past the name as it appears in place, stopping at the first
    /// compression pointer.
    /// </summary>
    private static bool ReadName(
        ReadOnlySpan<byte> packet, ref int cursor, int end,
        Span<byte> destination, out int length)
    {
        length = 0;
        int scan = cursor; bool resumed = false;
        // Caps the number of labels and jumps read for one name.
        for (int i = 0; i < 256; i++)
        {
            if (scan >= end) return false;
            int start = scan; byte label = packet[scan++];
            if (label == 0)
            {
                if (length >= destination.Length) return false;
                destination[length++] = 0;
                // When a pointer was followed, cursor was already set just past that pointer and
                // stays there.
                if (!resumed) cursor = scan;
                return true;
            }
            if ((label & 0xC0) == 0xC0)
            {
                if (scan >= end) return false;
                int target = ((label & 0x3F) << 8) | packet[scan++];
                // A pointer must land after the header and strictly before its own label, so every
                // jump goes backward and a chain cannot loop.
                if (target < 12 || target >= start) return false;
                if (!resumed) cursor = scan;
                resumed = true;
                scan = target;
                // A compression target may precede the bounded additional record.
                end = packet.Length;
                continue;
            }
            // Rejects the reserved 0x40 and 0x80 label forms, labels that run past end, and labels
            // that would leave no room for the final zero byte.
            if ((label & 0xC0) != 0 || label > end - scan || length + label + 1 >= destination.Length) return false;
            destination[length++] = label;
            for (int index = 0; index < label; index++)
            {
                byte value = packet[scan++];
                // Lowercasing ASCII makes the later comparison case-insensitive.
                destination[length++] = (byte)(value is >= (byte)'A' and <= (byte)'Z' ? value + 32 : value);
            }
        }
        return false;
    }
}
