/*
 * Reads a zip entry holding the JPRES manifest into a string under a byte limit. It checks the
 * entry's declared length first, then enforces the limit again while streaming in case the
 * declared length understates the data. The buffered bytes are decoded strictly, using a byte
 * order mark if one is present and UTF-8 otherwise.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static class JpresManifestReader
{
    internal static async Task<string> ReadTextAsync(ZipArchiveEntry entry, long maximumBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        if (entry.Length > maximumBytes)
            throw new InvalidDataException("JPRES manifest exceeds the size limit.");
        await using var input = entry.Open();
        using var bytes = new MemoryStream();
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
            {
                // Check the remaining budget before every append. This keeps
                // the buffered data under maximumBytes.
                if (bytes.Length > maximumBytes - read)
                    throw new InvalidDataException("JPRES manifest exceeds the size limit.");
                bytes.Write(buffer, 0, read);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        ct.ThrowIfCancellationRequested();
        // GetBuffer exposes the stream's backing array without copying. The slice stops at the
        // written length, and the checked cast throws rather than wrap past int.MaxValue.
        var data = bytes.GetBuffer().AsSpan(0, checked((int)bytes.Length));
        var (encoding, offset) = GetEncoding(data);
        return encoding.GetString(data[offset..]);
    }

    private static (Encoding Encoding, int Offset) GetEncoding(ReadOnlySpan<byte> data)
    {
        // UTF-32 LE is tested before UTF-16 LE because both begin with FF FE. Every decoder here
        // throws on invalid bytes, and the returned offset skips the byte order mark.
        if (data.StartsWith<byte>([0xFF, 0xFE, 0, 0])) return (new UTF32Encoding(false, true, true), 4);
        if (data.StartsWith<byte>([0, 0, 0xFE, 0xFF])) return (new UTF32Encoding(true, true, true), 4);
        if (data.StartsWith<byte>([0xEF, 0xBB, 0xBF])) return (new UTF8Encoding(false, true), 3);
        if (data.StartsWith<byte>([0xFF, 0xFE])) return (new UnicodeEncoding(false, false, true), 2);
        if (data.StartsWith<byte>([0xFE, 0xFF])) return (new UnicodeEncoding(true, false, true), 2);
        return (new UTF8Encoding(false, true), 0);
    }
}
