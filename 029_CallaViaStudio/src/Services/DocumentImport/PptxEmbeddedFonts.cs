/*
 * Opens the package read-only and walks its embedded font list. For each typeface it tries up to
 * four relationship ids, each tied to a weight and italic flag. Each resolved part is read into
 * memory, checked for an sfnt signature and written under a fresh name. A TextFontResource is
 * returned for every written file, in list order. With no presentation part or font list, the
 * result is empty.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Copies the fonts a PPTX embeds (regular, bold, italic, bold italic of each typeface) into
/// resources/fonts so imported text keeps its typeface. Only plain TrueType/OpenType payloads are
/// used; other embedding formats are reported and skipped.
/// </summary>
internal static class PptxEmbeddedFonts
{
    internal static IReadOnlyList<TextFontResource> Extract(string path, string resourcesPath, IImportDiagnostics log,
        CancellationToken ct)
    {
        using var document = PresentationDocument.Open(path, false);
        var presentationPart = document.PresentationPart;
        var list = presentationPart?.Presentation?.EmbeddedFontList;
        if (presentationPart is null || list is null) return [];
        var fonts = new List<TextFontResource>();
        var directory = Path.Combine(resourcesPath, "fonts");
        foreach (var embedded in list.Elements<P.EmbeddedFont>())
        {
            var family = embedded.Font?.Typeface?.Value;
            // Entries without a typeface name are skipped, since the font could not be matched to
            // text.
            if (string.IsNullOrWhiteSpace(family)) continue;
            foreach (var (relationshipId, weight, italic) in new (string?, int, bool)[]
            {
                (embedded.RegularFont?.Id?.Value, 400, false),
                (embedded.BoldFont?.Id?.Value, 700, false),
                (embedded.ItalicFont?.Id?.Value, 400, true),
                (embedded.BoldItalicFont?.Id?.Value, 700, true),
            })
            {
                ct.ThrowIfCancellationRequested();
                // A missing id or a target that isn't a FontPart skips that style only.
                if (relationshipId is null || presentationPart.GetPartById(relationshipId) is not FontPart part) continue;
                using var source = part.GetStream(FileMode.Open, FileAccess.Read);
                using var buffer = new MemoryStream();
                source.CopyTo(buffer);
                var bytes = buffer.ToArray();
                // Any payload without a TrueType or OpenType signature is logged by typeface and
                // skipped.
                if (!IsSfnt(bytes))
                {
                    log.LogWarning("PPTX: встроенный шрифт «{0}» в неподдержанном формате — используется замена.", family);
                    continue;
                }
                // The fonts folder is created only when a font is actually written.
                Directory.CreateDirectory(directory);
                // Every file gets a .ttf name, including CFF OpenType payloads.
                var target = Path.Combine(directory, $"pptx_font_{Guid.NewGuid():N}.ttf");
                File.WriteAllBytes(target, bytes);
                fonts.Add(new TextFontResource(family, weight, italic, target));
            }
        }
        return fonts;
    }

    // TrueType (0x00010000 or "true") and CFF OpenType ("OTTO") font files.
    private static bool IsSfnt(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 12 && (bytes[..4].SequenceEqual(new byte[] { 0, 1, 0, 0 })
            || bytes[..4].SequenceEqual("OTTO"u8) || bytes[..4].SequenceEqual("true"u8));
}
