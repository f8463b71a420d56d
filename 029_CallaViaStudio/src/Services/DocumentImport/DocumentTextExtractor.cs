using System.Text;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;

namespace CallaVia.Studio.Ai.Documents;

public enum DocumentExtractionError
{
    UnsupportedFormat,
    PayloadTooLarge,
    ReadFailed,
    NoText
}

public sealed class DocumentExtractionException(DocumentExtractionError error, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public DocumentExtractionError Error { get; } = error;
}

/// <summary>Text of a document, cut to <see cref="DocumentTextExtractor.MaxCharacters"/> when longer.</summary>
public sealed record ExtractedDocument(string Text, bool Truncated);

/// <summary>Reads the plain text of a local document (txt, md, pdf, docx, pptx, xlsx, csv, tsv) for AI generation.</summary>
public sealed class DocumentTextExtractor
{
    public const int MaxCharacters = 30_000;
    public const long MaxBytes = 20L * 1024 * 1024;

    public static IReadOnlyList<string> AcceptedExtensions { get; } =
        [".txt", ".md", ".pdf", ".docx", ".pptx", ".xlsx", ".csv", ".tsv"];

    public async Task<ExtractedDocument> ExtractAsync(Stream stream, string fileName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (!AcceptedExtensions.Contains(extension))
            throw new DocumentExtractionException(DocumentExtractionError.UnsupportedFormat, $"Формат «{extension}» не поддерживается.");
        if (stream.CanSeek && stream.Length > MaxBytes)
            throw new DocumentExtractionException(DocumentExtractionError.PayloadTooLarge, "Файл больше 20 МБ.");

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxBytes)
                throw new DocumentExtractionException(DocumentExtractionError.PayloadTooLarge, "Файл больше 20 МБ.");
            buffer.Write(chunk, 0, read);
        }
        buffer.Position = 0;

        string text;
        try
        {
            text = await Task.Run(() => extension switch
            {
                ".pdf" => ReadPdf(buffer.ToArray(), ct),
                ".docx" => ReadDocx(buffer),
                ".pptx" => ReadPptx(buffer, ct),
                ".xlsx" => ReadXlsx(buffer),
                _ => new StreamReader(buffer, Encoding.UTF8, true).ReadToEnd()
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not DocumentExtractionException)
        {
            throw new DocumentExtractionException(DocumentExtractionError.ReadFailed, $"Не удалось прочитать «{fileName}»: {ex.Message}", ex);
        }

        text = text.Replace("\r\n", "\n").Trim();
        if (text.Length == 0)
            throw new DocumentExtractionException(DocumentExtractionError.NoText, $"В «{fileName}» нет текста.");
        return text.Length > MaxCharacters
            ? new ExtractedDocument(text[..MaxCharacters], true)
            : new ExtractedDocument(text, false);
    }

    private static string ReadPdf(byte[] bytes, CancellationToken ct)
    {
        using var document = PdfDocument.Open(bytes);
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            text.AppendLine(page.Text);
        }
        return text.ToString();
    }

    private static string ReadDocx(Stream stream)
    {
        using var document = WordprocessingDocument.Open(stream, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null) return string.Empty;
        return string.Join("\n", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
    }

    private static string ReadPptx(Stream stream, CancellationToken ct)
    {
        using var document = PresentationDocument.Open(stream, false);
        var part = document.PresentationPart;
        if (part?.Presentation?.SlideIdList is null) return string.Empty;
        var text = new StringBuilder();
        foreach (var id in part.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>())
        {
            ct.ThrowIfCancellationRequested();
            if (id.RelationshipId?.Value is not { } rel || part.GetPartById(rel) is not SlidePart slide) continue;
            foreach (var paragraph in slide.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                text.AppendLine(paragraph.InnerText);
        }
        return text.ToString();
    }

    private static string ReadXlsx(Stream stream)
    {
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbook = document.WorkbookPart;
        if (workbook is null) return string.Empty;
        var shared = workbook.SharedStringTablePart?.SharedStringTable?.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>()
            .Select(item => item.InnerText).ToArray() ?? [];
        var text = new StringBuilder();
        foreach (var sheet in workbook.WorksheetParts)
        foreach (var row in sheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>())
        {
            text.AppendLine(string.Join("\t", row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(cell =>
                cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
                && int.TryParse(cell.CellValue?.Text, out var index) && index < shared.Length
                    ? shared[index]
                    : cell.CellValue?.Text ?? cell.InnerText)));
        }
        return text.ToString();
    }
}
