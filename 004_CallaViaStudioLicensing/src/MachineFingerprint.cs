/*
 * Holds a 16-byte machine fingerprint, copying the input on construction and handing out fresh
 * copies plus a lowercase hex form.
 */
using System.Management;
using Microsoft.Win32;

namespace CallaVia.Studio.Licensing;

public sealed class MachineFingerprint
{
    private readonly byte[] bytes;

    public MachineFingerprint(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 16) throw new ArgumentException("Machine fingerprint must contain exactly 16 bytes.", nameof(bytes));
        this.bytes = bytes.ToArray();
        Hex = Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public string Hex { get; }
    public byte[] GetBytes() => [.. bytes];
}
