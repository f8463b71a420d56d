/*
 * Packs a presentation into a .jpres zip archive and checks such archives afterwards. WriteAsync
 * first calls LayOutResources to turn resource keys into content-addressed `.files/{sha256}.{ext}`
 * entries. It then copies the source project's retained files, and turns each slide's elements
 * into either live objects or PNG snapshots. The presentation.json manifest is written last, from
 * the resource map, the projected elements and the native figures gathered along the way. A shared
 * path-to-SHA-256 table lets a path be written twice only when both payloads are identical.
 * ValidateArchive reopens a written file and confirms the manifest's version and shape, and that
 * every media object's resource entry exists.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed class JpresExportBuilder
{
    /// <summary>
    /// Lower-cased extensions that can become archive resources. Register checks the extension
    /// taken from the resource key against this set before hashing and emitting the payload.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "bmp", "jpg", "jpeg", "gif", "mp4", "webm", "mp3", "wav", "mov", "avi", "svg", "webp", "apng"
    };

    /// <summary>
    /// The writer and ValidateArchive share this one entry name, so both look for the manifest at
    /// the same archive path.
    /// </summary>
    internal const string ManifestEntryName = "presentation.json";

    /// <summary>
    /// Expects effectiveElements keyed by slide id and resources keyed by the storage keys those
    /// elements and slide backgrounds use. Every slide in presentation needs a matching scene in
    /// sourceProject, or the scene lookup below throws. The output stream stays open after the
    /// archive is disposed.
    /// </summary>
    internal async Task WriteAsync(Stream output,
        Project sourceProject,
        Presentation presentation,
        IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements,
        IReadOnlyDictionary<string, byte[]> resources,
        IImportDiagnostics? log,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(sourceProject);
        ArgumentNullException.ThrowIfNull(presentation);
        ArgumentNullException.ThrowIfNull(effectiveElements);
        ArgumentNullException.ThrowIfNull(resources);
        if (!output.CanWrite) throw new ArgumentException("Поток экспорта недоступен для записи.", nameof(output));
        ct.ThrowIfCancellationRequested();
        // Resource layout runs before the archive is created, so an invalid SVG throws before any
        // entry is written.
        var (map, files) = LayOutResources(presentation, effectiveElements, resources, log, ct);
        // leaveOpen keeps the caller's stream usable once the archive is disposed and its central
        // directory flushed.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var entry = archive.CreateEntry(file.RelativePath, CompressionLevel.Optimal);
            await using var contents = entry.Open();
            await contents.WriteAsync(file.Data, ct).ConfigureAwait(false);
            emitted.Add(file.RelativePath);
            // LayOutResources already dropped duplicate paths, so Add cannot meet the same path
            // twice here. The digests recorded here are what the retained-file and raster checks
            // compare against.
            hashes.Add(file.RelativePath, SHA256.HashData(file.Data));
        }
        // Copy retained source files by name. The same SHA-256 may keep its
        // original name; a different payload must fail closed.
        foreach (var (name, source) in JpresSourceResources.Files(sourceProject))
        {
            ct.ThrowIfCancellationRequested();
            // The source is opened once to hash it and again below to copy it. The hash must be
            // known before deciding whether to create an entry.
            await using var readHash = source.Open();
            var digest = await SHA256.HashDataAsync(readHash, ct).ConfigureAwait(false);
            if (hashes.TryGetValue(name, out var existing)) {
                if (!digest.AsSpan().SequenceEqual(existing))
                    throw new InvalidDataException($"JPRES retained resources conflict at archive path '{name}'.");
                continue;
            }
            hashes.Add(name, digest);
            emitted.Add(name);
            var outputEntry = archive.CreateEntry(name, CompressionLevel.Optimal);
            await using var outputResource = outputEntry.Open();
            await using var contents = source.Open();
            await contents.CopyToAsync(outputResource, ct).ConfigureAwait(false);
        }
        var projectedElements = new Dictionary<Guid, IReadOnlyList<Element>>();
        var nativeFigures = new Dictionary<(Guid Slide, Guid Element), JpresNativeFigure>();
        // Scenes are indexed by metadata id so each slide can find its source scene. A duplicate
        // scene id makes ToDictionary throw.
        var scenes = sourceProject.Scenes.ToDictionary(scene => scene.Metadata.Id);
        foreach (var slide in presentation.Slides)
        {
            ct.ThrowIfCancellationRequested();
            var sourceElements = scenes[slide.Id].Elements.ToDictionary(
                element => element.Id,
                StringComparer.Ordinal);
            var projected = new List<Element>();
            foreach (var element in effectiveElements.GetValueOrDefault(slide.Id) ?? [])
            {
                ct.ThrowIfCancellationRequested();
                // An element without SourceId falls back to its own id in string form. For
                // example, an element with SourceId null and Id g is looked up as g.ToString().
                if (!sourceElements.TryGetValue(element.SourceId ?? element.Id.ToString(), out var source))
                    throw new InvalidOperationException(
                        $"Исходный объект {element.Id} отсутствует в снимке экспорта JPRES.");
                var native = JpresNativeFigure.Create(source);
                // A map projection keeps the element live even when the fallback would otherwise
                // rasterize it. Such elements are kept unchanged, their native figure is recorded,
                // and at most one warning is logged.
                if (JpresMapProjection.TryCreate(source, out _) ||
                    !JpresVisualFallback.RequiresRasterization(source, native)) {
                    projected.Add(element);
                    if (native is not null)
                        nativeFigures.Add((slide.Id, element.Id), native);
                    if (JpresVisualFallback.ChangesAnimatedImageLayout(source))
                        log?.LogWarning(
                            "Экспорт .jpres, слайд {SlideId}: GIF {ElementId} сохранён с анимацией; кадрирование, вписывание, поворот, pivot или маски изменятся в JPRES.",
                            slide.Id,
                            element.Id);
                    else if (JpresVisualFallback.HasUnsupportedGeometry(source))
                        log?.LogWarning(
                            "Экспорт .jpres, слайд {SlideId}: поворот, pivot или маски живого объекта {ElementId} не переносятся.",
                            slide.Id,
                            element.Id);
                    continue;
                }
                var raster = JpresVisualFallback.Render(source, ct);
                var rasterHash = Convert.ToHexString(SHA256.HashData(raster.Bytes)).ToLowerInvariant();
                var rasterPath = $".files/{rasterHash}.png";
                var rasterDigest = SHA256.HashData(raster.Bytes);
                // A raster path may already belong to a retained source file. Only a
                // byte-identical payload may share it, matching the rule for retained files above.
                if (hashes.TryGetValue(rasterPath, out var retained) && !rasterDigest.AsSpan().SequenceEqual(retained))
                    throw new InvalidDataException($"JPRES raster conflicts with a retained resource at '{rasterPath}'.");
                hashes[rasterPath] = rasterDigest;
                // Identical snapshots from different elements share one PNG entry, because the
                // path comes from the content hash.
                if (emitted.Add(rasterPath))
                {
                    var rasterEntry = archive.CreateEntry(rasterPath, CompressionLevel.Optimal);
                    await using var contents = rasterEntry.Open();
                    await contents.WriteAsync(raster.Bytes, ct).ConfigureAwait(false);
                }
                // Each rasterized element gets a fresh map key even when its PNG is shared. Two
                // elements with the same snapshot thus have two keys that both point to the same
                // hash.
                var key = $"jpres-raster/{Guid.NewGuid():N}.png";
                map.Add(key, new JpresResource(rasterHash, "png"));
                // The element's original properties are kept, with only storageKey redirected to
                // the snapshot. The replacement takes the raster's bounds, not the element's old
                // ones.
                var properties = VlspPropertiesParser.Parse(element.PropertiesJson);
                properties["storageKey"] = key;
                projected.Add(new Element
                {
                    Id = element.Id,
                    SourceId = element.SourceId,
                    SlideId = element.SlideId,
                    Type = ElementType.Image,
                    Bounds = raster.Bounds,
                    ZIndex = element.ZIndex,
                    Opacity = element.Opacity,
                    IsVisible = element.IsVisible,
                    PropertiesJson = JsonSerializer.Serialize(properties)
                });
                log?.LogWarning("Экспорт .jpres, слайд {SlideId}: объект {ElementId} сохранён картинкой; исходное редактирование недоступно.", slide.Id, element.Id);
                if (raster.IsEmpty)
                    log?.LogWarning(
                        "Экспорт .jpres, слайд {SlideId}: снимок объекта {ElementId} не содержит видимых пикселей на слайде.",
                        slide.Id,
                        element.Id);
            }
            projectedElements.Add(slide.Id, projected);
        }
        var sourcePresentation = await JpresSourceResources
            .ReadPresentationAsync(sourceProject, ct)
            .ConfigureAwait(false);
        // The serializer gets the extended map, which includes raster keys, so projected image
        // elements resolve to their PNG entries.
        var manifest = JpresSerializer.Serialize(presentation, map, projectedElements, sourceProject,
            nativeFigures, log, ct, sourcePresentation);
        // The manifest is written as UTF-8 without a byte order mark, after all resource entries.
        var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
        await using (var contents = manifestEntry.Open())
        await using (var writer = new StreamWriter(contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            await writer.WriteAsync(manifest.AsMemory(), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Opens the archive read-only and throws InvalidDataException when presentation.json is
    /// missing, is not an object with Version "3" and a Slides array, or references a missing media
    /// resource. Missing Groups, Objects, $type or Uid properties make GetProperty throw instead.
    /// </summary>
    internal static void ValidateArchive(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(file, ZipArchiveMode.Read);
        using var stream = (archive.GetEntry(ManifestEntryName) ?? throw new InvalidDataException("В архиве .jpres отсутствует presentation.json.")).Open();
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("Version", out var version) || version.ValueKind != JsonValueKind.String || version.GetString() != "3"
            || !document.RootElement.TryGetProperty("Slides", out var slides) || slides.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("presentation.json не соответствует контракту .jpres v3.");
        // Entry names are compared ordinally, so the lower-cased path built below only matches
        // entries stored in lower case.
        var entries = archive.Entries.Select(entry => entry.FullName).ToHashSet(StringComparer.Ordinal);

        foreach (var slide in slides.EnumerateArray())
            foreach (var group in slide.GetProperty("Groups").EnumerateArray())
                foreach (var obj in group.GetProperty("Objects").EnumerateArray())
                {
                    var type = obj.GetProperty("$type").GetString() ?? string.Empty;
                    // Only objects whose type name contains one of these media markers have to
                    // point at a file. All other objects are skipped.
                    if (!type.Contains("ImageSlideObject", StringComparison.Ordinal)
                        && !type.Contains("GifSlideObject", StringComparison.Ordinal)
                        && !type.Contains("VideoSlideObject", StringComparison.Ordinal)
                        && !type.Contains("SoundSlideObject", StringComparison.Ordinal)
                        && !type.Contains("MapWidgetSlideObject", StringComparison.Ordinal)
                        && !type.Contains("Model3DSlideObject", StringComparison.Ordinal))
                        continue;
                    var uid = obj.GetProperty("Uid").GetString() ?? string.Empty;
                    // FileNameOverride replaces the Uid as file name when it holds a non-empty
                    // string. A null or empty override falls back to the Uid.
                    var baseName = obj.TryGetProperty("FileNameOverride", out var overrideName) ? overrideName.GetString() ?? uid : uid;
                    if (string.IsNullOrEmpty(baseName)) baseName = uid;
                    var extension = obj.TryGetProperty("Extension", out var extValue) ? extValue.GetString() ?? string.Empty : string.Empty;
                    // For example, Uid "abc" with Extension "PNG" gives ".files/abc.png".
                    var relative = ".files/" + Path.ChangeExtension(baseName, extension).Replace('\\', '/').ToLowerInvariant();
                    if (!entries.Contains(relative))
                        throw new InvalidDataException($"JPRES object '{uid}' references a missing resource '{relative}'.");
                }
    }

    /// <summary>
    /// Builds the storage-key-to-resource map and the list of distinct files to emit, walking
    /// slides in order. Each slide's background key comes before its elements' keys.
    /// </summary>
    private static (Dictionary<string, JpresResource> Map, List<JpresFile> Files) LayOutResources(
        Presentation presentation, IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements,
        IReadOnlyDictionary<string, byte[]> resources, IImportDiagnostics? log, CancellationToken ct)
    {
        var map = new Dictionary<string, JpresResource>(StringComparer.Ordinal);
        var files = new List<JpresFile>();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Register(string? key)
        {
            // Null or empty keys and keys already mapped are ignored. A key repeated across slides
            // is hashed and emitted once.
            if (string.IsNullOrEmpty(key) || map.ContainsKey(key)) return;
            if (!resources.TryGetValue(key, out var data))
            {
                // A missing payload only logs a warning. The key stays unmapped, and the logged
                // message says the object will be skipped.
                log?.LogWarning("Экспорт .jpres: ресурс {ResourceKey} не найден — объект будет пропущен.", key);
                return;
            }
            // For example, "img/Photo.JPG" gives "jpg", and a key without an extension gives an
            // empty string that is not in the supported set.
            var lower = Path.GetExtension(key).TrimStart('.').ToLowerInvariant();
            // SVG text is decoded as strict UTF-8 (or per its byte order mark) and checked before
            // the extension test. Parse, format and unsupported-content failures become
            // InvalidDataException and abort the whole export.
            if (lower == "svg") {
                try {
                    using var stream = new MemoryStream(data, writable: false);
                    using var reader = new StreamReader(stream, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true);
                    JpresSvgRasterizer.ValidateIntrinsicForExport(reader.ReadToEnd(), ct);
                } catch (Exception ex) when (ex is System.Xml.XmlException or NotSupportedException or FormatException) {
                    throw new InvalidDataException("SVG resource is invalid or cannot be exported safely.", ex);
                }
            }
            if (!SupportedExtensions.Contains(lower))
            {
                log?.LogWarning("Экспорт .jpres: ресурс {ResourceKey} пропущен — расширение .{Extension} не поддерживается.", key, lower);
                return;
            }
            // Naming files by content hash lets two keys with identical bytes and extension share
            // a single entry while each keeps its own map entry.
            var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            var relativePath = $".files/{hash}.{lower}";
            map[key] = new JpresResource(hash, lower);
            if (emitted.Add(relativePath))
                files.Add(new JpresFile(relativePath, data));
        }

        foreach (var slide in presentation.Slides)
        {
            Register(slide.BackgroundImageKey);
            if (effectiveElements.TryGetValue(slide.Id, out var slideElements))
                foreach (var element in slideElements)
                    Register(ExportResources.ElementStorageKey(element));
        }

        return (map, files);
    }

    /// <summary>
    /// One archive entry to write: its `.files/` path and the payload bytes.
    /// </summary>
    private sealed record JpresFile(string RelativePath, byte[] Data);
}
