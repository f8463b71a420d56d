/*
 * Packs a presentation into a zip archive with the .vlsp extension, holding a JSON manifest and
 * the binary resources it refers to. BuildAsync first calls LayOutResources, which maps each
 * resolvable resource key to a content-addressed archive path and collects the distinct files.
 * VlspSerializer receives that map, so the manifest refers to archive paths rather than original
 * keys. The manifest and the collected files are then written as entries. All work runs
 * synchronously, and the result is wrapped in a completed task.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>Сбор .vlsp-архива (zip) из домена: presentation.json + ресурсы.</summary>
public sealed class VlspExportBuilder
{
    /// <summary>
    /// Name of the manifest entry inside the archive.
    /// </summary>
    public const string ManifestEntryName = "presentation.json";

    /// <summary>Собирает .vlsp: presentation.json + резолвнутые ресурсы.</summary>
    /// <param name="presentation">Поднятый домен.</param>
    /// <param name="effectiveElements">Эффективные элементы слайдов.</param>
    /// <param name="resources">Ресурс-стор.</param>
    public System.Threading.Tasks.Task<ExportArtifact> BuildAsync(
        Presentation presentation,
        IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements,
        IReadOnlyDictionary<string, byte[]> resources,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // раскладка ресурсов до сериализации манифеста: путь ресурса — sha256-хэш содержимого
        var (resourcePathMap, extraFiles) = LayOutResources(presentation, effectiveElements, resources, ct);

        var manifestJson = VlspSerializer.Serialize(presentation, resourcePathMap, effectiveElements);

        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing the
        // archive at the end of this block writes the zip central directory, so ToArray must come
        // after it or the bytes would be an incomplete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // presentation.json — первой записью
            using (var manifestStream = zip.CreateEntry(ManifestEntryName, CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(manifestStream, new UTF8Encoding(false)))
            {
                writer.Write(manifestJson);
            }
            // The files were already de-duplicated by path, so no entry name is created twice.
            foreach (var (path, data) in extraFiles)
            {
                ct.ThrowIfCancellationRequested();
                using var fileStream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
                fileStream.Write(data, 0, data.Length);
            }
        }
        return System.Threading.Tasks.Task.FromResult(
            new ExportArtifact(stream.ToArray(), "application/octet-stream", ".vlsp"));
    }

    /// <remarks>
    /// Папка ресурса элемента задаётся VlspSerializer.GetResourceFolder;
    /// имена {folder}/{hash}{ext} — контент-адресация: одинаковое содержимое = один файл.
    /// </remarks>
    internal static (Dictionary<string, string> ResourcePathMap,
        List<(string Path, byte[] Data)> Files) LayOutResources(
        Presentation presentation,
        IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements,
        IReadOnlyDictionary<string, byte[]> resources,
        CancellationToken ct = default)
    {
        // Maps each original resource key to its archive path. Keys are compared ordinally, so
        // keys that differ only in case get separate mappings.
        var resourcePathMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var files = new List<(string, byte[])>();
        // Archive paths already queued for writing. Identical content under the same folder and
        // extension produces one file.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // фоны слайдов — в resources/images
        foreach (var slide in presentation.Slides)
        {
            // Backgrounds are laid out before element resources. A key shared with an element
            // therefore stays in the images folder, because Lay ignores keys that are already
            // mapped.
            Lay(slide.BackgroundImageKey, "resources/images");
        }
        // ресурсы элементов: шрифты + основной ресурс элемента
        foreach (var slide in presentation.Slides)
        {
            // A slide without an entry in effectiveElements contributes only its background.
            if (!effectiveElements.TryGetValue(slide.Id, out var elements)) continue;
            foreach (var element in elements)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var font in ExportResources.ElementFonts(element))
                {
                    ct.ThrowIfCancellationRequested();
                    // A missing font is an error. Other resources are different: a key without
                    // bytes is quietly skipped in Lay.
                    if (!resources.ContainsKey(font.Path))
                    {
                        throw new InvalidDataException(
                            $"Вложенный шрифт «{font.Family}» отсутствует при сборке VLSP.");
                    }
                    Lay(font.Path, "resources/fonts");
                }
                var key = ExportResources.ElementStorageKey(element);
                if (string.IsNullOrEmpty(key)) continue;
                // The properties are parsed so that the folder can depend on element parameters as
                // well as on the element type.
                var parameters = VlspPropertiesParser.Parse(element.PropertiesJson);
                Lay(key, VlspSerializer.GetResourceFolder(element.Type, parameters));
            }
        }
        return (resourcePathMap, files);

        void Lay(string? key, string folder)
        {
            if (string.IsNullOrEmpty(key) || resourcePathMap.ContainsKey(key)) return;
            if (!resources.TryGetValue(key, out var data)) return; // ключ без байтов пропускается
            // Example: key "logo.PNG" whose bytes hash to h, in folder resources/images, becomes
            // resources/images/h.png. Another key with identical bytes and extension maps to the
            // same path, and its data is not added a second time.
            var path = $"{folder}/{Sha256Hex(data)}{ResourceExtension(key)}";
            resourcePathMap[key] = path;
            if (emitted.Add(path))
            {
                files.Add((path, data));
            }
        }
    }

    private static string ResourceExtension(string key)
    {
        var ext = Path.GetExtension(key);
        // Example: "photo.JPG" gives ".jpg", while "blob" (no extension) gives ".bin".
        return string.IsNullOrEmpty(ext) ? ".bin" : ext.ToLowerInvariant();
    }

    private static string Sha256Hex(byte[] data)
    {
        // SHA-256 gives 32 bytes, so the result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
