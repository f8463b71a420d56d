/*
 * Converts an HTML fragment to and from the CF_HTML clipboard layout: an ASCII header of byte
 * offsets, then an HTML wrapper around the fragment. Encode measures a header filled with zeros
 * and then writes the real offsets; because each offset is padded to ten digits, the header length
 * stays the same. Decode reads the fragment range from the header offsets first and falls back to
 * the comment markers. Both directions cap the payload at 8 MiB and reject invalid UTF-8.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CallaVia.Studio.Services;

internal static class CfHtmlClipboard
{
    private const int MaximumHeaderLength = 8192;
    private const int MaximumPayloadLength = 8388608;
    private const string Prefix = "<html><body><!--StartFragment-->";
    private const string Suffix = "<!--EndFragment--></body></html>";
    private static readonly UTF8Encoding Utf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public static byte[] Encode(string fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        // A string longer than the cap in UTF-16 units encodes to at least that many UTF-8 bytes,
        // so it can be rejected before counting bytes.
        if (fragment.Length > MaximumPayloadLength)
            throw new InvalidDataException("Clipboard HTML is too large.");
        var headerLength = Header(0, 0, 0, 0).Length;
        var start = checked(headerLength + Utf8.GetByteCount(Prefix));
        var fragmentStart = checked(start + Utf8.GetByteCount(fragment));
        var end = checked(fragmentStart + Utf8.GetByteCount(Suffix));
        if (end > MaximumPayloadLength)
            throw new InvalidDataException("Clipboard HTML is too large.");
        // Worked example for the fragment "Hi": the header is 105 bytes and Prefix is 32, so
        // StartHTML=105, StartFragment=137, EndFragment=139 and EndHTML=171. Suffix adds the last
        // 32 bytes.
        return Utf8.GetBytes(Header(headerLength, end, start, fragmentStart) + Prefix + fragment + Suffix);
    }

    public static string Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaximumPayloadLength)
            throw new InvalidDataException("Clipboard HTML is too large.");
        string fragment;
        // When the header offsets are missing or inconsistent, the marker search runs instead and
        // overwrites start and end.
        if (TryReadOffsets(payload, out var start, out var end) ||
            TryReadMarkers(payload, out start, out end))
        {
            try
            {
                // The slice excludes end. Because throwOnInvalidBytes is set, bad bytes throw
                // here, and the exception is rethrown as InvalidDataException.
                fragment = Utf8.GetString(payload[start..end]);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Clipboard HTML is not valid UTF-8.", exception);
            }
        }
        else
        {
            throw new InvalidDataException("Clipboard HTML has no valid fragment.");
        }
        return fragment;
    }

    private static string Header(int startHtml, int endHtml, int startFragment, int endFragment)
        => FormattableString.Invariant($"Version:1.0\r\nStartHTML:{startHtml:D10}\r\nEndHTML:{endHtml:D10}\r\nStartFragment:{startFragment:D10}\r\nEndFragment:{endFragment:D10}\r\n");

    private static bool TryReadOffsets(ReadOnlySpan<byte> payload, out int start, out int end)
    {
        start = end = 0;
        // The header ends at the first '<'. A header longer than 8192 bytes is not trusted.
        var headerEnd = payload.IndexOf((byte)'<');
        if (headerEnd < 0 || headerEnd > MaximumHeaderLength)
            return false;
        var headerBytes = payload[..headerEnd];
        // Allowing only non-NUL 7-bit bytes makes the ASCII decode below exact.
        foreach (var value in headerBytes)
            if (value > 0x7F || value == 0)
                return false;
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in Encoding.ASCII.GetString(headerBytes)
                     .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0)
                continue;
            var key = line[..separator];
            // Other keys, such as Version, are ignored. Lines with no colon, or a colon at index
            // 0, are skipped.
            if (key is not ("StartHTML" or "EndHTML" or "StartFragment" or "EndFragment"))
                continue;
            // A malformed number or a repeated key rejects the whole header rather than picking
            // one of the values.
            if (!int.TryParse(line.AsSpan(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) ||
                !offsets.TryAdd(key, offset))
                return false;
        }
        // The fragment must start at or after the header, must not run backwards and must lie
        // within the payload.
        if (!offsets.TryGetValue("StartFragment", out start) ||
            !offsets.TryGetValue("EndFragment", out end) ||
            start < headerEnd || end < start || end > payload.Length)
            return false;
        if (offsets.TryGetValue("StartHTML", out var htmlStart) &&
            offsets.TryGetValue("EndHTML", out var htmlEnd))
        {
            // When both HTML offsets are -1, the HTML range check is skipped and only the fragment
            // range is used.
            if (htmlStart == -1 && htmlEnd == -1) return true;
            return htmlStart >= headerEnd && htmlStart <= start && htmlEnd >= end &&
                htmlEnd <= payload.Length;
        }
        // A header without both HTML offsets is rejected, which sends Decode to the marker search.
        return false;
    }

    private static bool TryReadMarkers(ReadOnlySpan<byte> payload, out int start, out int end)
    {
        ReadOnlySpan<byte> startMarker = "<!--StartFragment-->"u8;
        ReadOnlySpan<byte> endMarker = "<!--EndFragment-->"u8;
        var marker = payload.IndexOf(startMarker);
        start = end = 0;
        if (marker < 0) return false;
        start = marker + startMarker.Length;
        // A second start marker makes the fragment ambiguous, so the search fails.
        if (payload[start..].IndexOf(startMarker) >= 0) return false;
        // end is the first end marker in the whole payload. The checks require it to come after
        // the start marker and require no later end marker, so exactly one end marker is accepted.
        end = payload.IndexOf(endMarker);
        return end >= start && payload[(end + endMarker.Length)..].IndexOf(endMarker) < 0;
    }
}
