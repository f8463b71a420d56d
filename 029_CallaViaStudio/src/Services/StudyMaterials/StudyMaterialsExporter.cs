using System.Text;
using CallaVia.Studio.Ai.Generation;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// The result of exporting the generated materials next to a recording: where the
/// PDF and the Markdown file were written.
/// </summary>
public sealed record StudyMaterialsExportResult(string PdfPath, string MarkdownPath);

/// <summary>
/// Writes the generated materials to a PDF and a Markdown file at one fixed path
/// per recording, so the artefacts track the video instead of scattering around the
/// system.
///
/// Both files sit beside the recording, at the same stem with a distinguishing
/// suffix — the most discoverable place, and what makes the output feel like a
/// by-product of recording rather than a separate, lost file.
///
/// The two formats are generated from the one identical source, so the text can
/// never drift apart, and the PDF carries no interface — it is plain documentation.
/// </summary>
public sealed class StudyMaterialsExporter
{
    /// <summary>
    /// The suffix sits between the stem and the format extension, so "lecture.mp4" gives
    /// "lecture.материалы.pdf" and "lecture.материалы.md" side by side.
    /// </summary>
    private const string Suffix = ".материалы";

    // UTF-8 *without* a byte-order mark: a BOM is an invisible first character that
    // pollutes the Markdown for tools which do not strip it.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly StudyMaterialsPdfRenderer _pdf;

    public StudyMaterialsExporter(StudyMaterialsPdfRenderer pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        _pdf = pdf;
    }

    /// <summary>
    /// Where the PDF is written next to <paramref name="recordingPath"/> — the same
    /// stem, the recording's extension dropped, the suffix appended, giving a
    /// <c>.материалы.pdf</c> file.
    /// </summary>
    public static string PdfPathFor(string recordingPath) => StripExtension(recordingPath) + Suffix + ".pdf";

    /// <summary>
    /// Where the Markdown is written — the same stem as the PDF; see
    /// <see cref="PdfPathFor"/>.
    /// </summary>
    public static string MarkdownPathFor(string recordingPath) => StripExtension(recordingPath) + Suffix + ".md";

    /// <summary>Exports <paramref name="materials"/> beside <paramref name="recordingPath"/>.</summary>
    public StudyMaterialsExportResult Export(
        IReadOnlyList<StudyMaterial> materials, string recordingPath, string? deckTitle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        return ExportTo(materials, PdfPathFor(recordingPath), MarkdownPathFor(recordingPath), deckTitle);
    }

    /// <summary>Exports <paramref name="materials"/> to the two explicit paths.</summary>
    public StudyMaterialsExportResult ExportTo(
        IReadOnlyList<StudyMaterial> materials, string pdfPath, string markdownPath, string? deckTitle)
    {
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentException.ThrowIfNullOrWhiteSpace(pdfPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(markdownPath);

        // Both files follow the package order, not the order the set was generated in
        // or handed in — so the manual, the plan and the deck always read the same way.
        IReadOnlyList<StudyMaterial> ordered = OrderCanonically(materials);

        // The PDF is written before the Markdown, so if rendering throws, neither file is written;
        // if the Markdown write fails, the PDF is already on disk. An existing file at either path
        // is overwritten.
        File.WriteAllBytes(pdfPath, _pdf.Render(ordered, deckTitle));
        File.WriteAllText(markdownPath, CombineMarkdown(ordered), Utf8NoBom);

        return new StudyMaterialsExportResult(pdfPath, markdownPath);
    }

    /// <summary>
    /// Arranges the set in <see cref="StudyMaterialCatalog.All"/>'s order; a type this
    /// catalog does not know is dropped rather than thrown, because the renderer could
    /// not draw it either.
    /// </summary>
    private static IReadOnlyList<StudyMaterial> OrderCanonically(IReadOnlyList<StudyMaterial> materials)
    {
        // An empty input leaves this empty, and both files are still written: a PDF with only the
        // cover, and a Markdown file holding a single newline.
        Dictionary<StudyMaterialType, StudyMaterial> byType = new();
        foreach (StudyMaterial material in materials)
        {
            // A duplicated type keeps its later occurrence — the most recently generated.
            byType[material.Type] = material;
        }

        // Sized to the input count, which is an upper bound: duplicates and unknown types only
        // shrink the result.
        List<StudyMaterial> ordered = new(materials.Count);
        foreach (StudyMaterialType type in StudyMaterialCatalog.All)
        {
            if (byType.TryGetValue(type, out StudyMaterial? material))
            {
                ordered.Add(material);
            }
        }
        return ordered;
    }

    /// <summary>
    /// The whole package as one Markdown document — the manual, then the plan, then
    /// the deck — in <see cref="StudyMaterialCatalog.All"/> order.
    /// </summary>
    private static string CombineMarkdown(IReadOnlyList<StudyMaterial> ordered)
    {
        StringBuilder builder = new();
        for (int i = 0; i < ordered.Count; i++)
        {
            if (i > 0)
            {
                // A thematic break between the materials keeps them scannable — a
                // blank line alone leaves no visible seam. Each material already
                // carries its own `#` title, so no extra heading is invented here.
                builder.Append("\n\n---\n\n");
            }
            // Trailing whitespace is trimmed so the separator and the final newline are the only
            // gap. Without it, a material ending in blank lines would widen the seam.
            builder.Append(ordered[i].Markdown.TrimEnd());
        }
        // The document always ends in exactly one newline, even when there are no materials at
        // all.
        builder.Append('\n');
        return builder.ToString();
    }

    /// <summary>Strips the recording's extension, leaving the stem the suffix is appended to.</summary>
    private static string StripExtension(string path) =>
        Path.ChangeExtension(path, null) ?? path;
}
