/*
 * Extracts embedded font programs from a page range of a PDF and writes them as font files under a
 * resources folder. A first pass walks every letter and groups, by font name, the font dictionary
 * references, the resolved fonts and the characters seen. A second pass takes each name's
 * first-seen reference and decodes its font stream, requiring every other reference under that
 * name to hold byte-identical data. The program must load as a SkiaSharp typeface, permit editable
 * embedding and cover the used characters, possibly after PdfTrueTypeUnicodeFont restores a
 * mapping; otherwise a warning is logged and the name is skipped. Size and count limits throw
 * NotSupportedException, and each written path is added to pendingFiles.
 */
using System.Buffers.Binary;

using SkiaSharp;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Parser.Parts;
using UglyToad.PdfPig.PdfFonts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Tokenization.Scanner;

using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

internal static class PdfEmbeddedFonts
{
    /// <summary>
    /// Returns one TextFontResource per written font; lastPage defaults to the last page of the
    /// document.
    /// </summary>
    internal static IReadOnlyList<TextFontResource> Extract(
        PdfDocument document, string resources, IImportDiagnostics log, CancellationToken cancellationToken,
        List<string> pendingFiles, int firstPage = 1, int? lastPage = null,
        ImportResourceBudget? budget = null)
    {
        var fonts = new List<TextFontResource>();
        var usedByName = new Dictionary<string, FontUsage>(StringComparer.Ordinal);
        long extractedBytes = 0;
        for (var page = firstPage; page <= (lastPage ?? document.NumberOfPages); page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var letter in document.GetPage(page).Letters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(letter.FontName))
                    continue;
                if (!usedByName.TryGetValue(letter.FontName, out var usage))
                {
                    // At most 256 distinct names, and 65,536 distinct characters per name, are
                    // collected before this throws.
                    if (usedByName.Count >= 256)
                        throw new NotSupportedException("PDF font count limit exceeded.");
                    // Bold and italic for the name come from the first letter that uses it.
                    usage = new FontUsage(letter.FontDetails);
                    usedByName.Add(letter.FontName, usage);
                }
                if (letter.FontDetails.FontDictionaryReference is { } fontReference)
                {
                    usage.References.Add(fontReference);
                    if (letter.GetFont() is { } font)
                        usage.Fonts.TryAdd(fontReference, font);
                }
                usage.Characters.Add(letter.Value);
                if (usage.Characters.Count > 65536)
                    throw new NotSupportedException("PDF font character limit exceeded.");
            }
        }

        foreach (var (name, usage) in usedByName)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The primary reference is that of the first letter seen; a name without one, or whose
            // font has no embedded file, is skipped without a warning.
            if (usage.Details.FontDictionaryReference is not { } primaryReference ||
                GetFontStream(document, primaryReference) is not { } primaryStream)
                continue;
            // Limits are 32 MiB per stream before and after decoding, 128 MiB decoded in total,
            // and 64 fonts written.
            if (primaryStream.Data.Length > 32 * 1024 * 1024)
                throw new NotSupportedException("PDF font stream limit exceeded.");

            var scanner = document.Structure.TokenScanner;
            var primaryData = primaryStream.Decode(document.Structure.FilterProvider, scanner);
            extractedBytes += primaryData.Length;
            if (primaryData.Length > 32 * 1024 * 1024 || extractedBytes > 128 * 1024 * 1024 || fonts.Count >= 64)
                throw new NotSupportedException("PDF embedded font budget exceeded.");
            var duplicateProgramMismatch = false;
            foreach (var reference in usage.References)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (reference.Equals(primaryReference))
                    continue;
                if (GetFontStream(document, reference) is not { } stream || stream.Data.Length > 32 * 1024 * 1024)
                {
                    duplicateProgramMismatch = true;
                    break;
                }
                var otherData = stream.Decode(document.Structure.FilterProvider, scanner);
                if (otherData.Length > 32 * 1024 * 1024)
                    throw new NotSupportedException("PDF font stream limit exceeded.");
                // References that decode to the same bytes count as one program; a differing or
                // unreadable one disqualifies the whole name.
                if (!primaryData.Span.SequenceEqual(otherData.Span))
                {
                    duplicateProgramMismatch = true;
                    break;
                }
            }
            if (duplicateProgramMismatch)
            {
                log.LogWarning("PDF font '{0}' has different embedded programs under the same name; system fallback will be used.", name);
                continue;
            }
            using var data = SKData.CreateCopy(primaryData.Span);
            using var typeface = SKTypeface.FromData(data);
            var characters = string.Concat(usage.Characters);
            if (typeface is null)
            {
                log.LogWarning("PDF font '{0}' is not a loadable Unicode font; system fallback will be used.", name);
                continue;
            }
            // Respect the embedding permissions in the OS/2 fsType field.
            if (typeface.TryGetTableData(0x4F532F32, out var os2) && os2.Length >= 10)
            {
                var fsType = BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(8, 2));
                // fsType bit 0x0002 marks restricted-license and 0x0200 bitmap-only embedding. Bit
                // 0x0004 (preview and print) is rejected unless 0x0008 (editable) is also set. A
                // font without an OS/2 table of at least 10 bytes is accepted.
                if ((fsType & 0x0202) != 0 || ((fsType & 0x0004) != 0 && (fsType & 0x0008) == 0))
                {
                    log.LogWarning("PDF font '{0}' does not permit editable embedding; original PDF appearance will be retained where semantic text is available.", name);
                    continue;
                }
            }
            if (!typeface.ContainsGlyphs(characters))
            {
                // Restoration needs every collected reference to have a resolved IFont, and it
                // yields new font bytes that must then cover all characters.
                if (usage.Fonts.Count != usage.References.Count ||
                    !PdfTrueTypeUnicodeFont.TryRestore(
                        document, usage.Fonts, primaryData.Span, cancellationToken, out var restored))
                {
                    log.LogWarning("PDF font '{0}' has no usable Unicode mapping; original appearance will be retained.", name);
                    continue;
                }
                using var restoredData = SKData.CreateCopy(restored);
                using var restoredTypeface = SKTypeface.FromData(restoredData);
                if (restoredTypeface is null || !restoredTypeface.ContainsGlyphs(characters))
                {
                    log.LogWarning("PDF font '{0}' remains incomplete after Unicode mapping restoration; original appearance will be retained.", name);
                    continue;
                }
                // Only the size difference is added, since the primary data was already counted.
                extractedBytes += restored.Length - primaryData.Length;
                if (extractedBytes > 128 * 1024 * 1024)
                    throw new NotSupportedException("PDF embedded font budget exceeded.");
                primaryData = restored;
                log.LogInformation("PDF font '{0}': restored Unicode mapping from PDF character identifiers.", name);
            }
            cancellationToken.ThrowIfCancellationRequested();
            var directory = Path.Combine(resources, "fonts");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"pdf_{Guid.NewGuid():N}.otf");
            // The budget, if given, is charged before the file exists. The list has room reserved
            // first, so recording the path after creation does not need to grow it.
            budget?.Reserve(primaryData.Length);
            pendingFiles.EnsureCapacity(pendingFiles.Count + 1);
            // CreateNew with a fresh GUID name fails rather than overwrite an existing file.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                pendingFiles.Add(path);
                file.Write(primaryData.Span);
            }
            var details = usage.Details;
            fonts.Add(new TextFontResource(name, details.IsBold ? 700 : 400, details.IsItalic, path));
        }
        return fonts;
    }

    /// <summary>
    /// Resolves a font dictionary to its embedded program stream. For a composite font it uses the
    /// first DescendantFonts entry, then reads the FontDescriptor and returns FontFile2, FontFile3
    /// or FontFile, whichever is present first in that order. It returns null when there is no
    /// descriptor or no font file.
    /// </summary>
    internal static StreamToken? GetFontStream(PdfDocument document, IndirectReference reference)
    {
        var scanner = document.Structure.TokenScanner;
        var dictionary = document.Structure.GetObject(reference).Data as DictionaryToken;
        if (dictionary?.TryGet(NameToken.DescendantFonts, scanner, out ArrayToken? descendants) == true &&
            descendants.Data.Count > 0 &&
            DirectObjectFinder.TryGet(descendants.Data[0], scanner, out DictionaryToken? descendant))
            dictionary = descendant;
        if (dictionary?.TryGet(NameToken.FontDescriptor, scanner, out DictionaryToken? descriptor) != true)
            return null;
        foreach (var key in new[]
        {
            NameToken.FontFile2,
            NameToken.FontFile3,
            NameToken.FontFile
        })
            if (descriptor.TryGet(key, scanner, out StreamToken? stream))
                return stream;
        return null;
    }

    /// <summary>
    /// Collected per font name: the details of its first letter, the distinct letter values, every
    /// font dictionary reference seen and, per reference, the first resolved font.
    /// </summary>
    private sealed class FontUsage(FontDetails details)
    {
        internal readonly FontDetails Details = details;
        internal readonly HashSet<string> Characters = new(StringComparer.Ordinal);
        internal readonly HashSet<IndirectReference> References = [];
        internal readonly Dictionary<IndirectReference, IFont> Fonts = new();
    }
}
