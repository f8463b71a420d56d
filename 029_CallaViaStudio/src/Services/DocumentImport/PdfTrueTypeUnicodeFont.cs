/*
 * Rebuilds an embedded TrueType font so that its cmap maps Unicode code points to glyph ids
 * recovered from the PDF. TryRestore walks each Type0 Identity-H font and pairs every CID's
 * ToUnicode value with its glyph id, taken from the CIDToGIDMap or from identity, into one shared
 * code-point-to-glyph map. TryReplaceCmap takes such a map directly from the caller. Both parse
 * the sfnt table directory with TryReadTables and pass the tables to TryWriteTables, which swaps
 * in a single format 12 cmap, drops DSIG and reassembles the file with fresh checksums. Any
 * inconsistency makes the call return false with an empty array.
 */
using System.Buffers.Binary;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Parser.Parts;
using UglyToad.PdfPig.PdfFonts;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class PdfTrueTypeUnicodeFont
{
    private const uint CmapTag = 0x636D6170;
    private const uint HeadTag = 0x68656164;
    private const uint MaxpTag = 0x6D617870;
    private const uint DsigTag = 0x44534947;
    /// <summary>
    /// Caps both the input font and the rebuilt output at 32 MiB.
    /// </summary>
    private const int MaximumBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Returns true only when every font in the dictionary qualifies and the combined mapping is
    /// non-empty and consistent, so one unsupported font fails the whole restore; source is the raw
    /// font program.
    /// </summary>
    internal static bool TryRestore(
        PdfDocument document,
        IReadOnlyDictionary<IndirectReference, IFont> fonts,
        ReadOnlySpan<byte> source,
        CancellationToken ct,
        out byte[] restored)
    {
        restored = [];
        if (fonts.Count == 0
            || !TryReadTables(source, out var tables)
            || !tables.TryGetValue(MaxpTag, out var maxpBytes)
            || maxpBytes.Length < 6)
        {
            return false;
        }

        // maxp bytes 4..5 hold numGlyphs, so usable glyph ids run from 1 to glyphLimit - 1.
        var glyphLimit = BinaryPrimitives.ReadUInt16BigEndian(maxpBytes.AsSpan(4));
        var mapping = new SortedDictionary<uint, ushort>();
        var scanner = document.Structure.TokenScanner;
        var cidMapName = NameToken.Create("CIDToGIDMap");
        foreach (var (reference, font) in fonts)
        {
            ct.ThrowIfCancellationRequested();
            // Accepts only a Type0 font with Identity-H encoding, which makes the CID equal to the
            // two-byte character code, plus a ToUnicode stream and exactly one CIDFontType2
            // descendant; any other font rejects the restore.
            if (document.Structure.GetObject(reference).Data is not DictionaryToken font_dict
                || !font_dict.TryGet(NameToken.Subtype, out NameToken subtype)
                || subtype.Data != "Type0"
                || !font_dict.TryGet(NameToken.Encoding, out NameToken encoding)
                || encoding.Data != "Identity-H"
                || !font_dict.TryGet(NameToken.ToUnicode, scanner, out StreamToken _)
                || !font_dict.TryGet(NameToken.DescendantFonts, scanner, out ArrayToken? descendants)
                || descendants!.Data.Count != 1
                || !DirectObjectFinder.TryGet(descendants.Data[0], scanner, out DictionaryToken? descendant)
                || !descendant!.TryGet(NameToken.Subtype, out NameToken descendantSubtype)
                || descendantSubtype.Data != "CIDFontType2")
            {
                return false;
            }

            // Null means identity CID-to-glyph. Otherwise it holds big-endian glyph ids indexed by
            // CID, two bytes each, capped at 131072 bytes, which is 65536 entries.
            ReadOnlyMemory<byte>? cidToGid = null;
            if (descendant.TryGet(cidMapName, out IToken? cidMapToken))
            {
                if (descendant.TryGet(cidMapName, scanner, out StreamToken? cidMapStream))
                {
                    if (cidMapStream!.Data.Length > 131_072)
                    {
                        return false;
                    }

                    var decoded = cidMapStream!.Decode(document.Structure.FilterProvider, scanner);
                    if (decoded.Length > 131_072 || decoded.Length % 2 != 0)
                    {
                        return false;
                    }
                    cidToGid = decoded;
                }
                else if (!descendant.TryGet(cidMapName, scanner, out NameToken? identityName) || identityName!.Data != "Identity")
                {
                    return false;
                }
            }

            // Every one of the 65536 possible CIDs is probed, with cancellation checked once per
            // 256 CIDs.
            for (var cid = 0; cid <= ushort.MaxValue; cid++)
            {
                if ((cid & 0xff) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                // CID 5 reads bytes 10..11 of the map. A CID past the end of the map gets glyph 0,
                // which is rejected below if that CID has a Unicode value.
                var mappedGlyph = cidToGid is { } map
                    ? (cid * 2 + 2 <= map.Length ? BinaryPrimitives.ReadUInt16BigEndian(map.Span.Slice(cid * 2)) : 0)
                    : cid;
                if (!font.TryGetUnicode(cid, out var unicode) || unicode.Length == 0)
                {
                    continue;
                }

                // Each CID must decode to exactly one Unicode scalar. Multi-character or invalid
                // values abort the restore, while control characters are skipped.
                if (!Rune.TryGetRuneAt(unicode, 0, out var rune)
                    || rune.Utf16SequenceLength != unicode.Length
                    || rune == Rune.ReplacementChar)
                {
                    return false;
                }

                if (Rune.IsControl(rune))
                {
                    continue;
                }

                // Glyph 0 (notdef) and ids at or past numGlyphs cannot go into the cmap.
                if (mappedGlyph == 0 || mappedGlyph >= glyphLimit)
                {
                    return false;
                }

                var codePoint = (uint)rune.Value;
                // The mapping is shared by all fonts, so two CIDs, even in different fonts, may
                // share a code point only if they name the same glyph.
                if (mapping.TryGetValue(codePoint, out var existing) && existing != mappedGlyph)
                {
                    return false;
                }
                mapping[codePoint] = (ushort)mappedGlyph;
            }
        }

        if (mapping.Count == 0)
        {
            return false;
        }
        return TryWriteTables(tables, mapping, out restored);
    }

    /// <summary>
    /// Rebuilds the font with a caller-supplied code-point-to-glyph map; all checks on the map
    /// happen in TryWriteTables.
    /// </summary>
    internal static bool TryReplaceCmap(
        ReadOnlySpan<byte> source,
        SortedDictionary<uint, ushort> mapping,
        out byte[] restored)
    {
        restored = [];
        return TryReadTables(source, out var tables) && TryWriteTables(tables, mapping, out restored);
    }

    /// <summary>
    /// Copies each table into a tag-keyed dictionary. It accepts only sfnt version 0x00010000 with
    /// 1 to 256 tables, each inside the file after the directory, not overlapping earlier non-empty
    /// tables, with unique tags and a head table of at least 54 bytes.
    /// </summary>
    private static bool TryReadTables(ReadOnlySpan<byte> source, out SortedDictionary<uint, byte[]> tables)
    {
        tables = [];
        if (source.Length < 12
            || source.Length > MaximumBytes
            || BinaryPrimitives.ReadUInt32BigEndian(source) != 0x00010000)
        {
            return false;
        }

        var count = BinaryPrimitives.ReadUInt16BigEndian(source[4..]);
        // For example, 10 tables give a 12-byte header plus 160 bytes of records, so table data
        // may start no earlier than byte 172.
        var directoryEnd = 12 + count * 16;
        if (count == 0 || count > 256 || directoryEnd > source.Length)
        {
            return false;
        }

        var ranges = new List<(uint Start, uint End)>();
        for (var index = 0; index < count; index++)
        {
            var record = source.Slice(12 + index * 16, 16);
            var tag = BinaryPrimitives.ReadUInt32BigEndian(record);
            var offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
            var length = BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
            if (offset < directoryEnd
                || offset > source.Length
                || length > source.Length - offset)
            {
                return false;
            }

            foreach (var range in ranges)
            {
                // Zero-length tables are exempt from the overlap check.
                if (length > 0 && offset < range.End && offset + length > range.Start)
                {
                    return false;
                }
            }
            ranges.Add((offset, offset + length));
            if (!tables.TryAdd(tag, source.Slice((int)offset, (int)length).ToArray()))
            {
                return false;
            }
        }

        return tables.TryGetValue(HeadTag, out var headForValidation) && headForValidation.Length >= 54;
    }

    private static bool TryWriteTables(
        SortedDictionary<uint, byte[]> tables,
        SortedDictionary<uint, ushort> mapping,
        out byte[] restored)
    {
        restored = [];
        // Every key must be a valid Unicode scalar and every glyph must lie in 1..numGlyphs-1, as
        // in TryRestore.
        if (mapping.Count == 0 || mapping.Count > ushort.MaxValue || !tables.TryGetValue(MaxpTag, out var maxpBytes) || maxpBytes.Length < 6)
        {
            return false;
        }

        var glyphLimit = BinaryPrimitives.ReadUInt16BigEndian(maxpBytes.AsSpan(4));
        foreach (var entry in mapping)
        {
            if (entry.Key > 0x10ffff || !Rune.IsValid((int)entry.Key) || entry.Value == 0 || entry.Value >= glyphLimit)
            {
                return false;
            }
        }

        // The cmap has one encoding record (platform 3, encoding 10) pointing at offset 12, where
        // a format 12 subtable follows: a 16-byte header, then one 12-byte group per code point
        // whose start and end are equal. For example, 3 entries give 64 bytes with a subtable
        // length of 52.
        var cmap = new byte[28 + mapping.Count * 12];
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(6), 10);
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(8), 12);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(12), 12);
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(16), (uint)(cmap.Length - 12));
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(24), (uint)mapping.Count);
        var offset = 28;
        foreach (var entry in mapping)
        {
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(offset), entry.Key);
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(offset + 4), entry.Key);
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(offset + 8), entry.Value);
            offset += 12;
        }
        tables[CmapTag] = cmap;
        // The head field at offset 8 is zeroed so it does not affect the checksums computed below.
        tables.Remove(DsigTag);
        tables[HeadTag].AsSpan(8, 4).Clear();

        // Each table is padded to a four-byte boundary, and checked arithmetic plus MaximumBytes
        // bound the output size.
        var tableCount = tables.Count;
        var total = 12 + tableCount * 16;
        foreach (var table in tables.Values)
        {
            total = checked(total + ((table.Length + 3) & ~3));
            if (total > MaximumBytes)
            {
                return false;
            }
        }

        restored = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(restored, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(4), (ushort)tableCount);
        // range becomes the largest power of two not above tableCount. The variable rangeShift
        // counts the doublings and is written as entrySelector, and the last field is
        // tableCount*16 minus searchRange; for 11 tables that gives 128, 3 and 48.
        var range = 1;
        var rangeShift = 0;
        while (range * 2 <= tableCount)
        {
            range *= 2;
            rangeShift++;
        }
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(6), (ushort)(range * 16));
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(8), (ushort)rangeShift);
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(10), (ushort)(tableCount * 16 - range * 16));
        var cursor = 12 + tableCount * 16;
        var headOffset = 0;
        var recordOffset = 12;
        // SortedDictionary yields tags in ascending order, which the directory needs for binary
        // search. Padding bytes stay zero from the new array.
        foreach (var (tag, bytes) in tables)
        {
            BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(recordOffset), tag);
            BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(recordOffset + 4), Checksum(bytes));
            BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(recordOffset + 8), (uint)cursor);
            BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(recordOffset + 12), (uint)bytes.Length);
            bytes.CopyTo(restored, cursor);
            if (tag == HeadTag)
            {
                headOffset = cursor;
            }
            cursor += (bytes.Length + 3) & ~3;
            recordOffset += 16;
        }

        const uint Magic = 0xB1B0AFBA;
        // With the head field zeroed, the whole-file checksum is taken and the field set to Magic
        // minus it, so the finished file sums to Magic.
        BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(headOffset + 8), unchecked(Magic - Checksum(restored)));
        return true;
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wraparound, zero-padding a final partial word; for
    /// example, the bytes 01 02 03 give 0x01020300.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> bytes)
    {
        uint sum = 0;
        for (var offset = 0; offset < bytes.Length; offset += 4)
        {
            uint word = 0;
            for (var i = 0; i < 4; i++)
            {
                word = (word << 8) | (offset + i < bytes.Length ? bytes[offset + i] : (byte)0);
            }
            sum += word;
        }
        return sum;
    }
}
