/*
 * Maps a serialized id to a Guid. Text that parses as a Guid is returned unchanged, and other text
 * gets a repeatable Guid from the first 16 bytes of its UTF-8 SHA-256 hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CallaVia.Studio.Domain.Serialization;

internal static class StableSerializedIdentity
{
    internal static Guid ToInternalGuid(string serializedId)
    {
        if (Guid.TryParse(serializedId, out var guid))
            return guid;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(serializedId));
        Span<byte> bytes = stackalloc byte[16];
        hash.AsSpan(0, bytes.Length).CopyTo(bytes);
        // Sets the version nibble to 5 and the variant bits to 10 in the Guid byte layout.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);

        return new Guid(bytes);
    }
}
