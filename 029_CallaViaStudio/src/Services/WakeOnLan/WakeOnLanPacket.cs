using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;

namespace CallaVia.Studio.Services.WakeOnLan;

/// <summary>
/// The magic packet: six 0xFF bytes followed by the target MAC repeated sixteen times (102 bytes).
/// </summary>
public static class WakeOnLanPacket
{
    public static bool TryParseMac(string? text, [NotNullWhen(true)] out PhysicalAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var digits = new string(text.Trim().Where(character => character is not (':' or '-' or '.')).ToArray());
        if (digits.Length != 12 || !digits.All(char.IsAsciiHexDigit)) return false;
        var bytes = Convert.FromHexString(digits);
        // All-zero and broadcast MACs never name a single network card.
        if (bytes.All(value => value == 0) || bytes.All(value => value == 0xFF)) return false;
        address = new PhysicalAddress(bytes);
        return true;
    }

    public static string Format(PhysicalAddress address) =>
        string.Join(':', address.GetAddressBytes().Select(value => value.ToString("X2")));

    public static byte[] Create(PhysicalAddress address)
    {
        var mac = address.GetAddressBytes();
        if (mac.Length != 6) throw new ArgumentException("A MAC address has six bytes.", nameof(address));
        var packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (int repeat = 0; repeat < 16; repeat++) mac.CopyTo(packet, 6 + repeat * 6);
        return packet;
    }
}
