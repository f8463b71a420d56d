/*
 * Writes each uploaded import object to a new, uniquely named file. Keys that
 * VlspEmbeddedFonts.IsFontPath accepts go under the fonts folder and the rest under images, and
 * the sink remembers which file belongs to which object key so TryGetPath can resolve it later.
 * When an ImportResourceBudget is given, the bytes are copied in chunks and each chunk is reserved
 * against the budget before it is written. Every created path is tracked so Rollback can delete
 * them all and clear the key map.
 */
using System.Security.Cryptography;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>IImportImageSink, сохраняющий объекты в папки images и fonts ресурсов.</summary>
internal sealed class FolderImageSink : IImportImageSink
{
    private readonly string _imagesFolder;
    private readonly string _fontsFolder;
    private readonly ImportResourceBudget? _budget;
    private readonly Dictionary<string, string> _keyToPath = new(StringComparer.Ordinal);
    private readonly List<string> _createdPaths = [];

    public FolderImageSink(string tempResourcesPath, ImportResourceBudget? budget = null)
    {
        _imagesFolder = Path.Combine(tempResourcesPath, "images");
        _fontsFolder = Path.Combine(tempResourcesPath, "fonts");
        _budget = budget;

        Directory.CreateDirectory(_imagesFolder);
    }

    public async Task UploadObjectAsync(string objectKey, Stream data, string contentType, CancellationToken ct = default)
    {
        // The extension comes from the key, so "media/image1.png" becomes images/pptx_<32 hex
        // digits>.png, and a key with no extension gets .bin.
        var ext = Path.GetExtension(objectKey);
        if (string.IsNullOrEmpty(ext)) ext = ".bin";

        var fonts = VlspEmbeddedFonts.IsFontPath(objectKey);
        var dir = fonts ? _fontsFolder : _imagesFolder;
        Directory.CreateDirectory(dir);

        var filePath = Path.Combine(dir, $"pptx_{Guid.NewGuid():N}{ext}");
        // Recorded before the stream is opened, so Rollback also reaches a file whose copy stopped
        // part way.
        _createdPaths.Add(filePath);
        await using var file = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        const int chunkSize = 64 * 1024;  // коп. по 64 КБ — медиа может быть крупным
        if (_budget is null)
        {
            await data.CopyToAsync(file, ct);
        }
        else
        {
            var buffer = new byte[chunkSize];
            int read;
            while ((read = await data.ReadAsync(buffer, ct)) > 0)
            {
                _budget.Reserve(read);  // суммарный лимит распакованного контента
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }

        // Карта objectKey → файл: парсер возьмёт её через IImportImageSink.TryGetPath.
        _keyToPath[objectKey] = filePath;
    }

    /// <summary>Удаляет уже записанные частичные ресурсы, если импорт отменён или потерял лицензию.</summary>
    internal bool Rollback(IImportDiagnostics? log = null)
    {
        var rolledBack = true;
        // A failed delete sets the result to false but does not stop the loop, so every other path
        // is still tried.
        foreach (var path in _createdPaths)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                rolledBack = false;
                if (log is not null) log.LogWarning(ex, "Не удалось удалить незавершённый ресурс импорта {Path}", path);
                else DiagnosticsLogger.Warn("DocumentImport", $"Не удалось удалить временный ресурс '{path}': {ex.Message}");
            }
        }
        // Both collections are emptied even when some deletes failed, so those files are no longer
        // tracked.
        _createdPaths.Clear();
        _keyToPath.Clear();
        return rolledBack;
    }

    /// <summary>Путь к сохранённому объекту либо null.</summary>
    public string? TryGetPath(string objectKey)
        => objectKey is not null && _keyToPath.TryGetValue(objectKey, out var p) ? p : null;
}
