/*
 * Imports a .jpres file as slides by parsing its stream with a parser that shares one resource
 * sink and diagnostics log with the scene mapper. It returns the mapped scenes with the parser's
 * teleprompter text and a log snapshot. Any failure except cancellation rolls back the sink, logs
 * the error and rethrows it wrapped. IsValidJpres checks only the extension and that the file
 * opens as a zip holding presentation.json or presentation.xml.
 */
using System.IO.Compression;

using CallaVia.Studio.Domain;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services;

public sealed class JpresImportService : IJpresImportService
{
    public async Task<DocumentImport.ImportedPresentation> ImportJpresAsSlidesAsync(string jpresFilePath, string resourcesPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jpresFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourcesPath);
        if (!Path.GetExtension(jpresFilePath).Equals(".jpres", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Для импорта Jalinga выберите файл с расширением .jpres", nameof(jpresFilePath));

        var log = new DocumentImportDiagnostics(new DiagnosticsImportLog());
        // The 2L makes the product a long of 2,147,483,648 bytes, which would overflow in int
        // arithmetic.
        var sink = new FolderImageSink(resourcesPath, new ImportResourceBudget(2L * 1024 * 1024 * 1024));
        try
        {
            var parser = new JpresPresentationParser(sink, log);
            List<ImportedSlide> imported;
            // The file stream is disposed once parsing ends, before mapping starts.
            await using (var stream = File.OpenRead(jpresFilePath))
            {
                imported = await parser.ParseAsync(stream, Guid.NewGuid(), CancellationToken.None);
            }
            var scenes = new ImportedSceneMapper(sink, log, null, null, ImportedIdentity.Fresh).Map(imported);
            return new(scenes, parser.TeleprompterText) { Diagnostics=log.Snapshot(), WarningCount=log.WarningCount };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here, so it propagates unwrapped and the sink is not
            // rolled back.
            sink.Rollback(log);
            log.LogError(exception, "Импорт JPRES не завершён; созданные ресурсы отменены.");
            throw new InvalidOperationException("Ошибка при импорте .jpres: " + exception.Message, exception);
        }
    }
    public bool IsValidJpres(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
        if (!Path.GetExtension(filePath).Equals(".jpres", StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            using var archive = ZipFile.OpenRead(filePath);
            return archive.GetEntry("presentation.json") != null || archive.GetEntry("presentation.xml") != null;
        }
        catch
        {
            // Unreadable or non-zip files yield false instead of throwing.
            return false;
        }
    }
}
