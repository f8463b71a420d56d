/*
 * Turns a ZIP presentation archive into a list of imported slides. ParseAsync makes the input
 * seekable (a non-seekable stream is copied to a temp file opened with DeleteOnClose), enforces
 * size, entry-count and duplicate-path limits, indexes the .files/ entries, reads the root
 * manifest and passes each slide to ParseSlideAsync. ParseSlideAsync walks the slide's groups and
 * objects and sends each object to ParseObjectAsync, which picks a builder by the object's $type.
 * An object whose builder returns null is kept as an opaque preserved element instead. Builders
 * that need media find it through ResolveFileEntry against the indexes and upload it through the
 * sink. The indexes, the upload map and the theme-warning flag are reset at the start of every
 * ParseAsync call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Парсит .jpres/.jpng — ZIP-архив Jalinga Presenter.
/// Манифест лежит в корне архива: <c>presentation.json</c>, иначе <c>presentation.xml</c>
/// (XML приводится к JSON-документу через <see cref="JpresXmlManifestReader"/>).
/// Объекты слайда сопоставляются с существующими примитивами:
/// <list type="bullet">
///   <item><description><c>TextSlideObject</c> → <c>Text</c> (Bounds from X/Y/Width/Height).</description></item>
///   <item><description><c>ImageSlideObject</c>/<c>MapWidgetSlideObject</c> → <c>Image</c>; медиа из ZIP <c>".files/"</c> кладётся
///   в object-store через переданный <see cref="IImportImageSink"/>.</description></item>
///   <item><description><c>GifSlideObject</c>/<c>VideoSlideObject</c>/<c>SoundSlideObject</c> → <c>Media</c>.</description></item>
///   <item><description><c>BrowserWidgetSlideObject</c>, <c>ScreenCaptureSlideObject</c>, <c>FigureSlideObject</c>,
///   3D-объекты — отдельными построителями.</description></item>
/// </list>
/// Прочие объекты не воспроизводятся: их исходные данные сохраняются в <c>PreservedElements</c> слайда.
/// </summary>
internal sealed class JpresPresentationParser
{
    // zip-bomb лимиты: архив ограничен целиком и на каждую запись.
    private const long MaxArchiveBytes = 2L * 1024L * 1024L * 1024L;
    // manifest читается целиком — гигантский presentation.json отвергается до чтения.
    private const long MaxPresentationJsonBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Per-entry cap for one media resource. A larger entry is skipped with a warning, not
    /// rejected, so the rest of the presentation still imports.
    /// </summary>
    private const long MaxMediaEntryBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Receives every uploaded object (media bytes and rasterized SVG), keyed by the storage keys
    /// built in this class.
    /// </summary>
    private readonly IImportImageSink _sink;
    /// <summary>
    /// Target for all warnings; most unsupported content is logged here and preserved instead of
    /// throwing.
    /// </summary>
    private readonly IImportDiagnostics _log;
    /// <summary>
    /// The manifest's ColorTheme value, assigned once per parse before any slide is read. BuildText
    /// uses it to choose the colour for runs that have none.
    /// </summary>
    private string? _textThemeHint;
    /// <summary>
    /// Makes the theme-colour warning appear at most once per ParseAsync call, however many text
    /// objects need the fallback.
    /// </summary>
    private bool _textThemeWarningIssued;

    /// <summary>Телепромптер презентации верхнего уровня.</summary>
    public string? TeleprompterText { get; private set; }

    /// <summary>
    /// Maps a normalized ZIP entry path to the storage key it was already uploaded under. A second
    /// object that points at the same file then reuses that key instead of uploading the bytes
    /// again.
    /// </summary>
    private readonly Dictionary<string, string> _sourceResourceKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both dependencies are mandatory; a null argument fails here and not halfway through an
    /// import.
    /// </summary>
    public JpresPresentationParser(IImportImageSink sink, IImportDiagnostics log)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// Lookup по пути записи в .files/ (без учёта регистра) — для
    /// сопоставления ссылок <c>".files/abc.png"</c> с ZIP-записями.
    private readonly Dictionary<string, ZipArchiveEntry> _filesByName =
        new(StringComparer.OrdinalIgnoreCase);
    // References without Extension resolve by base name only when exactly one
    // entry matches; duplicates are marked ambiguous instead of choosing by ZIP order.
    private readonly Dictionary<string, ZipArchiveEntry?> _legacyFilesByBase =
        new(StringComparer.OrdinalIgnoreCase);

    /// <param name="stream">Несикабельный поток копируется во временный файл;
    /// поток не закрывается методом.</param>
    /// <param name="organizationId">Для key-prefix media.</param>
    /// <param name="ct">CT.</param>
    public async Task<List<ImportedSlide>> ParseAsync(System.IO.Stream stream, Guid organizationId, CancellationToken ct)
    {
        // Per-parse state is cleared first, so one call's indexes and upload keys cannot resolve
        // references in a later call on the same instance.
        _sourceResourceKeys.Clear();
        _filesByName.Clear();
        _legacyFilesByBase.Clear();
        _textThemeWarningIssued = false;
        // This early rejection works only when the length is known. A non-seekable stream is
        // measured while it is copied below.
        if (stream.CanSeek && stream.Length > MaxArchiveBytes)
        {
            throw new InvalidOperationException(
                $"Файл .jpres больше {MaxArchiveBytes / (1024.0 * 1024.0):F0} МБ — импорт отклонён");
        }
        // ZipArchive needs random access. A non-seekable input is spooled into a uniquely named
        // temp file that the OS deletes when the handle closes; a seekable input is read in place.
        FileStream? seekableCopy = stream.CanSeek ? null
            : new FileStream(
                Path.Combine(Path.GetTempPath(), $"CallaVia.Jpres.{Guid.NewGuid():N}.jpres"),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 81920,
                options: FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        // The try/finally spans everything after the temp file is created, so an exception
        // anywhere still disposes it and so deletes it.
        try
        {
        if (seekableCopy is not null)
        {
            // Chunks of 81,920 bytes, matching the FileStream buffer size.
            var chunk = new byte[81920];
            int r;
            while ((r = await stream.ReadAsync(chunk, ct)) != 0)
            {
                // The check is written as a subtraction from the cap so the sum cannot overflow.
                // For example, with 2 GiB minus 100 bytes already written, a 200-byte chunk fails
                // because 200 > 100.
                if (r > MaxArchiveBytes - seekableCopy.Length)
                {
                    throw new InvalidDataException("JPRES archive exceeds the import size limit.");
                }
                await seekableCopy.WriteAsync(chunk.AsMemory(0, r), ct);
            }
            // The copy is rewound because ZipArchive reads the central directory from the end and
            // the entries from their offsets.
            seekableCopy.Position = 0;
        }
        // leaveOpen keeps the caller's stream open as the parameter doc promises. The same stream
        // is also passed again to the resource capture after the slides are parsed.
        using var zip = new ZipArchive(seekableCopy ?? stream, ZipArchiveMode.Read, leaveOpen: true);
        // The entry count is bounded before any entry is enumerated in depth.
        if (zip.Entries.Count > 100_000)
        {
            throw new InvalidDataException("JPRES archive exceeds the entry count limit.");
        }
        // Paths are compared after turning backslashes into slashes and ignoring case, so
        // "A\b.png" and "a/B.png" count as one path.
        var archivePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        // Each entry is checked here for duplicates and size and, when it lives under .files/,
        // added to the indexes that resource lookup uses.
        foreach (ZipArchiveEntry archiveEntry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // A second entry with the same normalized path aborts the import. This also keeps the
            // _filesByName.Add below from ever meeting a duplicate key.
            if (!archivePaths.Add(archiveEntry.FullName.Replace('\\', '/')))
            {
                throw new InvalidDataException("JPRES archive contains ambiguous duplicate entries.");
            }
            // The declared uncompressed sizes are summed against the same 2 GiB cap, again as a
            // subtraction to avoid overflow. Many small entries that together expand past the cap
            // are rejected before any is read.
            if (archiveEntry.Length > MaxArchiveBytes - expanded)
            {
                throw new InvalidDataException("JPRES expanded archive exceeds the import size limit.");
            }
            expanded += archiveEntry.Length;
            // Index .files/* by path and by base name so references resolve deterministically.
            string normalized = archiveEntry.FullName.Replace('\\', '/');
            // An empty Name marks a directory entry, so folders under .files/ are not indexed as
            // resources.
            if (archiveEntry.Name.Length > 0 &&
                normalized.StartsWith(".files/", StringComparison.OrdinalIgnoreCase))
            {
                _filesByName.Add(normalized, archiveEntry);
                // Strips the seven-character ".files/" prefix. For example, ".files/img/logo.png"
                // gives "img/logo.png".
                string fileName = normalized[7..];
                // The key keeps any sub-path but drops the extension, so "img/logo.png" registers
                // as "img/logo".
                RegisterLegacyFileReference(
                    Path.ChangeExtension(fileName, null), archiveEntry);
                // The bare file name without folders is registered too when it differs, so
                // "img/logo.png" can also be found as "logo". This second key makes collisions
                // between folders more likely, and those collisions turn the key into an ambiguous
                // marker.
                string baseName = Path.GetFileNameWithoutExtension(archiveEntry.Name);
                if (baseName != Path.ChangeExtension(fileName, null))
                {
                    RegisterLegacyFileReference(baseName, archiveEntry);
                }
            }
        }

        // Манифест: presentation.json, иначе presentation.xml в корне архива.
        ZipArchiveEntry? presentationEntry = zip.GetEntry("presentation.json")
            ?? zip.GetEntry("presentation.xml");
        // With no manifest the archive is rejected. A project.json at the root gets its own
        // message because it indicates a different format.
        if (presentationEntry is null)
        {
            if (zip.GetEntry("project.json") is not null)
            {
                throw new InvalidOperationException(
                    "В архиве project.json вместо presentation.json. Это не формат JPRES.");
            }
            throw new InvalidOperationException(
                "Архив .jpres не содержит presentation.json или presentation.xml в корне");
        }
        // The declared size is checked before reading, and the same cap is passed to the reader,
        // which receives the limit for the actual read.
        if (presentationEntry.Length > MaxPresentationJsonBytes)
        {
            throw new InvalidOperationException(
                "presentation.json аномально велик — файл повреждён или вредоносен");
        }
        // The XML reader returns a JsonDocument, so everything after this point sees one model
        // whichever manifest kind was found.
        JsonDocument doc;
        string manifestText = await JpresManifestReader.ReadTextAsync(
            presentationEntry, MaxPresentationJsonBytes, ct);
        // GetEntry tries presentation.json first, so when an archive has both files the JSON one
        // is parsed.
        doc = presentationEntry.Name.Equals("presentation.xml", StringComparison.Ordinal)
            ? JpresXmlManifestReader.Parse(manifestText, _log)
            : JsonDocument.Parse(manifestText);
        // Disposing the document at method exit returns its pooled buffers. Every JsonElement
        // taken from it must be used before then, which is why all slides are parsed inside this
        // method.
        using var _ = doc;

        JsonElement root = doc.RootElement;
        // Later lookups such as TryGetProperty throw on a non-object root, so a clear error is
        // raised here instead.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("JPRES manifest root must be an object.");
        }
        // Version may be a number or a string; only 2 and 3 are accepted.
        // A manifest without Version is not rejected.
        bool versionOk =
            !root.TryGetProperty("Version", out JsonElement ver)
            || (ver.ValueKind == JsonValueKind.String
                && ver.GetString() is "2" or "3")
            || (ver.ValueKind == JsonValueKind.Number
                && ver.TryGetInt32(out int verInt)
                && verInt is >= 2 and <= 3);
        // A string Version must be exactly "2" or "3", so "2.0" or " 3" fail. A numeric Version
        // must fit an Int32 within 2..3.
        if (!versionOk)
        {
            throw new InvalidDataException("JPRES manifest version is not supported.");
        }
        // Per-slide режим телепромптера — текст суфлёра на слайде; общий текст сбрасывается.
        TeleprompterText = !GetBool(root, "PerSlideTeleprompter")
            ? GetString(root, "TeleprompterText")
            : null;
        // ColorTheme — подсказка светлой/тёмной темы для текста без явного цвета.
        _textThemeHint = GetString(root, "ColorTheme");

        // Слайды всегда под верхним уровнем "Slides".
        var slides = new List<ImportedSlide>();
        // Ordinal comparison, so slide Uids that differ only in case are separate slides.
        var slideIds = new HashSet<string>(StringComparer.Ordinal);
        // A missing or non-array Slides value gives an empty result with a warning. No resources
        // are captured in that case, because the capture step below runs only when slides exist.
        if (!root.TryGetProperty("Slides", out JsonElement slidesEl) ||
            slidesEl.ValueKind != JsonValueKind.Array)
        {
            _log.LogWarning("presentation.json без массива Slides — пустая презентация");
            return slides;
        }
        // Slides are parsed one at a time in manifest order. ParseSlideAsync awaits uploads, and
        // the upload map is not synchronized.
        foreach (JsonElement slideEl in slidesEl.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            // ParseSlideAsync returns a slide even when every object on it is unsupported; those
            // objects end up in PreservedElements.
            ImportedSlide slide = await ParseSlideAsync(slideEl, zip, organizationId, ct);
            string? sourceId = slide.SourceId;
            // A blank Uid, or one that an earlier slide already used, gets a fresh GUID so every
            // returned SourceId is unique within this import.
            if (string.IsNullOrWhiteSpace(sourceId) || !slideIds.Add(sourceId))
            {
                _log.LogWarning(
                    "JPRES слайд {0}: отсутствующий или повторный Uid {1}; назначен новый идентификатор.",
                    slides.Count + 1, sourceId);
                // The slide record is copied with only the identifier replaced; elements,
                // animations and extension data stay the same.
                slide = slide with { SourceId = Guid.NewGuid().ToString("N") };
                // The generated id is registered so that a later slide carrying the same text is
                // also treated as a repeat.
                slideIds.Add(slide.SourceId);
            }
            slides.Add(slide);
        }
        _log.LogInformation($"Распарсен .jpres: {slides.Count} слайдов");
        // Resource capture needs at least one slide to attach to, so an archive with no slides
        // stores nothing here.
        if (slides.Count > 0)
        {
            // The filter is the same as the one used to build the .files/ index: non-directory
            // entries whose normalized path starts with ".files/".
            bool hasFilesResources = zip.Entries.Any(entry =>
                entry.Name.Length > 0 &&
                entry.FullName.Replace('\\', '/').StartsWith(".files/", StringComparison.OrdinalIgnoreCase));
            // This uses the same seekable source the ZipArchive reads. That is possible only
            // because the archive was opened with leaveOpen.
            SceneElementDto dataResource = await JpresSourceResources.CaptureAsync(
                root,
                seekableCopy ?? stream,
                hasFilesResources,
                slides.Count,
                organizationId,
                _sink,
                ct);
            // Every slide gets its own copy of the captured resource element. Each copy has a new
            // Id and a new Properties dictionary, so no two slides share a dictionary instance.
            for (int index = 0; index < slides.Count; index++)
            {
                slides[index] = slides[index] with
                {
                    PreservedElements = [
                        ..slides[index].PreservedElements,
                        dataResource with
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            Properties = new Dictionary<string, object?>(dataResource.Properties),
                        },
                    ],
                };
            }
        }
        // The slides are returned inside the try block, so the temp copy is disposed only after
        // resource capture has finished using it.
        return slides;
        }
        finally
        {
            // Disposing the temp FileStream deletes the file because of DeleteOnClose; for a
            // seekable input there is nothing to dispose.
            seekableCopy?.Dispose();
        }
    }

    /// <summary>
    /// Builds one slide. Groups are walked in order, each group's objects are converted or
    /// preserved, and group membership and the set of imported object ids are collected. The
    /// animation reader then uses them to bind animations to the right targets.
    /// </summary>
    private async Task<ImportedSlide> ParseSlideAsync(
        JsonElement slideEl, ZipArchive zip, Guid organizationId, CancellationToken ct)
    {
        // zIndexCounter растёт для каждого объекта — и созданного, и сохранённого
        // без воспроизведения, — чтобы не сдвигать позиции соседей.
        var elements = new List<ImportedElement>();
        // Collects objects that no builder could convert; they keep their original JSON and their
        // stacking slot.
        var preservedElements = new List<SceneElementDto>();
        // The fallback z-order starts at 1 and counts every object in manifest order. For example,
        // objects text, unknown, image get 1, 2 and 3 unless they carry their own ZIndex.
        int zIndexCounter = 1;
        // Maps a group Uid to the source ids of its converted members; the animation reader looks
        // groups up here.
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var seenGroupIds = new HashSet<string>(StringComparer.Ordinal);
        // seenObjectIds detects repeats, ambiguousObjectIds remembers the repeated values, and
        // importedObjectIds holds the ids animations may target.
        var seenObjectIds = new HashSet<string>(StringComparer.Ordinal);
        var ambiguousObjectIds = new HashSet<string>(StringComparer.Ordinal);
        var importedObjectIds = new HashSet<string>(StringComparer.Ordinal);
        // A slide without a Groups array produces no elements but still gets its animations,
        // transition and speaker read below.
        if (slideEl.TryGetProperty("Groups", out JsonElement groupsEl) &&
            groupsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement groupEl in groupsEl.EnumerateArray())
            {
                if (groupEl.TryGetProperty("Objects", out JsonElement objectsEl) &&
                    objectsEl.ValueKind == JsonValueKind.Array)
                {
                    // IsLocked and IsVisible are group-level flags copied onto every member.
                    bool groupLocked = GetBool(groupEl, "IsLocked");
                    // Visibility defaults to true. Only an explicit JSON false hides the group.
                    bool groupVisible = !groupEl.TryGetProperty("IsVisible", out JsonElement visibleEl)
                        || visibleEl.ValueKind != JsonValueKind.False;
                    string? groupSourceId = GetString(groupEl, "Uid");
                    // A group without a Uid gets a generated id only when it has two or more
                    // objects. A single-object group without a Uid gets no GroupId.
                    string? groupId = !string.IsNullOrWhiteSpace(groupSourceId)
                        ? groupSourceId
                        : objectsEl.GetArrayLength() >= 2 ? Guid.NewGuid().ToString("N") : null;
                    var members = new List<string>();
                    // A repeated group Uid is ambiguous; guessing would attach animations
                    // to the wrong group. Leave such a group unresolved.
                    if (!string.IsNullOrWhiteSpace(groupSourceId))
                    {
                        // The first group with a given Uid is registered with its members list.
                        if (seenGroupIds.Add(groupSourceId))
                        {
                            groups[groupSourceId] = members;
                        }
                        else
                        {
                            // A later group with the same Uid removes the entry, and because the
                            // Uid stays in seenGroupIds every further repeat also stays removed.
                            // Animations naming that Uid then find no group.
                            groups.Remove(groupSourceId);
                            _log.LogWarning(
                                "JPRES слайд {0}: повторный Uid группы {1}; её анимации не привязываются к случайной группе.",
                                GetString(slideEl, "Uid"), groupSourceId);
                        }
                    }
                    // Every object consumes one z-order slot whether or not it is converted.
                    foreach (JsonElement objEl in objectsEl.EnumerateArray())
                    {
                        ct.ThrowIfCancellationRequested();
                        string? sourceId = GetString(objEl, "Uid");
                        // Missing and repeated object Uids are both replaced with a GUID. Only a
                        // real repeated value is recorded as ambiguous; a blank one has nothing to
                        // match.
                        if (string.IsNullOrWhiteSpace(sourceId) || !seenObjectIds.Add(sourceId))
                        {
                            if (!string.IsNullOrWhiteSpace(sourceId))
                            {
                                // The ambiguous value is later removed from importedObjectIds too.
                                // That also covers the first object that legitimately used it, so
                                // animations naming it bind to neither copy.
                                ambiguousObjectIds.Add(sourceId);
                            }
                            _log.LogWarning(
                                "JPRES слайд {0}: отсутствующий или повторный Uid объекта {1}; назначен новый идентификатор.",
                                GetString(slideEl, "Uid"), sourceId);
                            sourceId = Guid.NewGuid().ToString("N");
                        }
                        // fallbackZIndex is the running counter; the object's own ZIndex, when it
                        // is an Int32 number, takes precedence inside ParseObjectAsync.
                        ImportedElement? element = await ParseObjectAsync(
                            objEl, zip, organizationId, zIndexCounter, ct);
                        if (element is not null)
                        {
                            // The builder's JSON is reopened so the common source metadata can be
                            // added without every builder handling it.
                            JsonObject elementProperties = JsonNode.Parse(element.PropertiesJson)!.AsObject();
                            elementProperties["showInteractiveControls"] = GetBool(objEl, "ShowControls");
                            // The full source object is embedded, so its original data travels
                            // with the converted element.
                            elementProperties["jpresSourceObject"] = JsonNode.Parse(objEl.GetRawText());
                            if (!string.IsNullOrWhiteSpace(groupSourceId))
                            {
                                elementProperties["jpresSourceGroupUid"] = groupSourceId;
                            }
                            var path = new List<string>();
                            // The nesting path comes from the group's Structure object, whose key
                            // is this object's Uid and whose value is an array of enclosing group
                            // ids. It runs only when the object has a string Uid, even if that Uid
                            // was replaced above as a repeat.
                            if (objEl.TryGetProperty("Uid", out JsonElement objSourceUid)
                                && objSourceUid.ValueKind == JsonValueKind.String
                                && groupEl.TryGetProperty("Structure", out JsonElement structure)
                                && structure.ValueKind == JsonValueKind.Object
                                && structure.TryGetProperty(objSourceUid.GetString()!, out JsonElement children)
                                && children.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement child in children.EnumerateArray())
                                {
                                    // Any non-string or blank entry aborts the whole import
                                    // instead of producing a partial path.
                                    if (child.ValueKind != JsonValueKind.String
                                        || string.IsNullOrWhiteSpace(child.GetString()))
                                    {
                                        throw new InvalidDataException("JPRES group structure contains an invalid identifier.");
                                    }
                                    // The depth check runs before deduplication, so once 64
                                    // distinct ids are held, any further entry, even a repeat,
                                    // throws.
                                    if (path.Count >= 64)
                                    {
                                        throw new InvalidDataException("JPRES group structure exceeds the nesting limit.");
                                    }
                                    // Repeats are dropped while the first-seen order is kept. For
                                    // example, ["g2","g2","g3"] becomes ["g2","g3"].
                                    if (!path.Contains(child.GetString()!, StringComparer.Ordinal))
                                    {
                                        path.Add(child.GetString()!);
                                    }
                                }
                            }
                            // The object's own group id goes last unless Structure already listed
                            // it. For example, Structure {"o1":["g2","g3"]} with groupId "g1"
                            // gives ["g2","g3","g1"].
                            if (groupId is not null && !path.Contains(groupId, StringComparer.Ordinal))
                            {
                                path.Add(groupId);
                            }
                            if (path.Count > 0)
                            {
                                elementProperties["_groupPath"] = System.Text.Json.JsonSerializer
                                    .SerializeToNode(path);
                            }
                            // TextInCanvasUnits is set only for text elements. The group flags
                            // override whatever the builder produced.
                            elements.Add(element with
                            {
                                PropertiesJson = elementProperties.ToJsonString(),
                                TextInCanvasUnits = element.Type == ElementType.Text,
                                GroupId = groupId, IsLocked = groupLocked, IsVisible = groupVisible,
                                SourceId = sourceId,
                            });
                            // members and importedObjectIds receive the possibly regenerated id,
                            // the same value stored as the element's SourceId.
                            members.Add(sourceId);
                            importedObjectIds.Add(sourceId);
                            zIndexCounter++;
                        }
                        else
                        {
                            // A preserved object keeps its group, lock and visibility data and the
                            // current z-order slot, but it is not added to members or
                            // importedObjectIds, so it is never an animation target.
                            SceneElementDto opaque = JpresSourceData.CaptureOpaque(
                                objEl, sourceId, groupId, groupLocked, groupVisible, zIndexCounter);
                            preservedElements.Add(opaque);
                            zIndexCounter++;
                            _log.LogWarning(
                                "JPRES объект {0} ({1}) сохранён в документе без воспроизведения; исходные данные останутся при сохранении.",
                                sourceId, GetString(objEl, "$type"));
                        }
                    }
                }
            }
        }
        // Removing ambiguous ids here, after all groups are read, catches a repeat that appears in
        // a later group than the first use.
        importedObjectIds.ExceptWith(ambiguousObjectIds);
        // The animation and transition readers receive only resolved groups and unambiguous
        // converted object ids.
        var animations = JpresAnimationReader.Read(
            slideEl, groups, importedObjectIds, _log);
        var transition = JpresAnimationReader.ReadTransition(slideEl, _log);
        SceneSpeakerSettings? speaker = ReadSpeaker(slideEl);

        // The background fields are left null; the raw slide JSON is kept in ExtensionData under
        // "jpresSource".
        return new ImportedSlide(
            Name: GetString(slideEl, "Name"),
            BackgroundColor: null,
            BackgroundImageKey: null,
            Elements: elements,
            PresetAnimations: animations,
            // per-slide режим телепромптера (свойство слайда)
            PrompterText: GetString(slideEl, "TeleprompterText"),
            SourceId: GetString(slideEl, "Uid"),
            Transition: transition,
            Speaker: speaker)
        {
            ExtensionData = new Dictionary<string, JsonElement>
            {
                ["jpresSource"] = JpresSourceData.CaptureSlide(slideEl),
            },
            PreservedElements = preservedElements,
        };
    }

    /// <summary>
    /// Положение спикера слайда: объект <c>speakerGuide</c> (null — спикера нет)
    /// или строка <c>LectorPosition</c> (Left/Center/Right/NoSpeaker).
    /// Без обоих свойств — Left.
    /// </summary>
    private static SceneSpeakerSettings? ReadSpeaker(JsonElement slide)
    {
        // When speakerGuide is present it wins over LectorPosition even if both exist. Its JSON
        // null means no speaker, and any other value is deserialized as-is.
        if (slide.TryGetProperty("speakerGuide", out JsonElement speaker))
        {
            return speaker.ValueKind == JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize<SceneSpeakerSettings>(speaker);
        }
        // Without speakerGuide and without LectorPosition the speaker defaults to the left
        // position.
        string position = GetString(slide, "LectorPosition") ?? "Left";
        // Matching is ordinal and case-sensitive, so "left" or an unknown value throws a
        // JsonException that aborts the import.
        return position switch
        {
            "Left" => SceneSpeakerSettings.Default.WithPosition(SceneSpeakerPosition.Left),
            "Center" => SceneSpeakerSettings.Default.WithPosition(SceneSpeakerPosition.Center),
            "Right" => SceneSpeakerSettings.Default.WithPosition(SceneSpeakerPosition.Right),
            "NoSpeaker" => SceneSpeakerSettings.Default.WithVisibility(false),
            _ => throw new JsonException("Неизвестное положение спикера JPRES: " + position),
        };
    }

    /// <summary>
    /// Picks a builder by ordinal substring tests on $type, checked in a fixed order with the first
    /// match winning. null means the caller should preserve the object.
    /// </summary>
    private async Task<ImportedElement?> ParseObjectAsync(
        JsonElement objEl, ZipArchive zip, Guid organizationId, int fallbackZIndex, CancellationToken ct)
    {
        // Тип объекта определяется по вхождению имени в `$type`.
        string type = GetString(objEl, "$type") ?? string.Empty;

        // Bounds come from top-level X/Y/Width/Height numbers; a missing value reads as 0 and
        // rotation is always 0.
        ElementBounds b = ReadBounds(objEl);
        // ZIndex — JSON-число; без него — порядковый номер объекта на слайде.
        int zIndex = GetInt(objEl, "ZIndex") ?? fallbackZIndex;

        if (type.Contains("TextSlideObject", StringComparison.Ordinal))
        {
            return BuildText(objEl, b, zIndex);
        }
        if (type.Contains("ImageSlideObject", StringComparison.Ordinal)
            || type.Contains("MapWidgetSlideObject", StringComparison.Ordinal))
        {
            return await BuildFileBackedAsync(objEl, b, zIndex, zip, organizationId, ElementType.Image, ct);
        }
        if (type.Contains("GifSlideObject", StringComparison.Ordinal))
        {
            return await BuildFileBackedAsync(
                objEl, b, zIndex, zip, organizationId, ElementType.Media, ct, mediaKind: "gif");
        }
        if (type.Contains("VideoSlideObject", StringComparison.Ordinal))
        {
            return await BuildFileBackedAsync(
                objEl, b, zIndex, zip, organizationId, ElementType.Media, ct, mediaKind: "video");
        }
        if (type.Contains("SoundSlideObject", StringComparison.Ordinal))
        {
            return await BuildFileBackedAsync(
                objEl, b, zIndex, zip, organizationId, ElementType.Media, ct, mediaKind: "audio");
        }
        if (type.Contains("BrowserWidgetSlideObject", StringComparison.Ordinal))
        {
            return BuildBrowser(objEl, b, zIndex);
        }
        if (type.Contains("ScreenCaptureSlideObject", StringComparison.Ordinal))
        {
            return BuildScreenCapture(objEl, b, zIndex);
        }
        // FigureSlideObject хранит SVG-тело в свойстве Body; без Body фигура строится
        // по FigureType и Params.
        if (type.Contains("FigureSlideObject", StringComparison.Ordinal))
        {
            return await BuildFigureAsync(objEl, b, zIndex, organizationId, ct);
        }
        // 3D-объекты читаются отдельным читателем; неподдерживаемые данные оставляют
        // объект сохранённым без воспроизведения.
        if (type.Contains("Surface3DSlideObject", StringComparison.Ordinal))
        {
            // Surface objects fail softly: only NotSupportedException and InvalidDataException are
            // caught, and they turn into a warning and a null result. Other exceptions propagate.
            try
            {
                ImportedElement image = await JpresAdditionalObjectReader.ReadSurfaceAsync(
                    objEl, b, zIndex, organizationId, _sink, _log, ct, GetOpacity(objEl));
                return image;
            }
            catch (Exception ex) when (ex is
                NotSupportedException or InvalidDataException)
            {
                _log.LogWarning(ex, "JPRES 3D: поверхность сохранена без воспроизведения.");
                return null;
            }
        }
        if (type.Contains("Model3DSlideObject", StringComparison.Ordinal))
        {
            // The model file is found the same way as other media: FileNameOverride when
            // non-blank, otherwise Uid, plus the optional Extension.
            string modelBase = NonEmpty(GetString(objEl, "FileNameOverride"))
                ?? GetString(objEl, "Uid") ?? string.Empty;
            ZipArchiveEntry? modelEntry = ResolveFileEntry(
                modelBase, GetString(objEl, "Extension"));
            // A missing file or a caught reader failure does not return here. Control falls
            // through to the final return null, so the object is preserved.
            if (modelEntry is null)
            {
                _log.LogWarning(
                    "JPRES 3D {0}: ресурс отсутствует; исходный объект сохранён без воспроизведения.",
                    modelBase);
            }
            else
            {
                try
                {
                    return await JpresAdditionalObjectReader.ReadModelAsync(
                        objEl, b, zIndex, zip, modelEntry, organizationId,
                        _sink, _log, ct, GetOpacity(objEl));
                }
                catch (Exception ex) when (ex is
                    NotSupportedException or InvalidDataException or DllNotFoundException
                    or EntryPointNotFoundException or BadImageFormatException)
                {
                    _log.LogWarning(ex,
                        "JPRES 3D: модель и её исходные ресурсы сохранены без воспроизведения.");
                }
            }
        }
        // The call-object type is only logged; it still returns null below and is preserved.
        if (type.Contains("JalingaCallSlideObject", StringComparison.Ordinal))
        {
            _log.LogWarning(
                "JPRES JalingaCall: файл не содержит hardware/session context; для подключения требуется исходная сессия Jalinga. Объект сохраняется без выдуманного URL.");
        }
        // Прочие типы — null; вызывающий сохраняет их исходные данные.
        return null;
    }

    /// <summary>
    /// Converts an HTML text object into a Text element. Body styles give the defaults, the decoded
    /// runs give per-run formatting, and properties shared by all runs are promoted to element
    /// level.
    /// </summary>
    private ImportedElement? BuildText(JsonElement objEl, ElementBounds bounds, int zIndex)
    {
        // A missing Text becomes an empty string, which still yields a Text element with no runs.
        string rawText = GetString(objEl, "Text") ?? string.Empty;
        // Стили <body> собираются в bodyStyles и задают параметры объекта по умолчанию.
        var bodyStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Resolving styles fills bodyStyles as a side effect; the sizes, padding and line-height
        // below are read from it.
        rawText = JpresHtmlStyles.Resolve(
            rawText, _log, maxHtmlLength: 64 * 1024 * 1024, bodyStyles,
            isBlackBackground: null);
        var paragraphs = new List<CallaVia.Studio.Domain.Elements.TextParagraph>();
        (IReadOnlyList<CallaVia.Studio.Domain.Elements.TextRun> runs,
         IReadOnlyList<int>? paragraphListTypesOut,
         IReadOnlyList<int>? paragraphListLevelsOut) parsed;
        try
        {
            // The first attempt keeps list structure; the paragraph alignments are collected into
            // paragraphs.
            parsed = VlspRichTextParser.ParseDocument(
                rawText, 1f, true, 64 * 1024 * 1024, 10000,
                null, false, false, false, true, paragraphs);
        }
        catch (InvalidDataException ex)
        {
            // When list structure cannot be represented, the text is parsed again without list
            // output, so the list types and levels stay null while text and styling survive.
            _log.LogWarning(ex, "JPRES: структура списка не представима; сохранены текст и оформление без маркеров.");
            parsed = (VlspRichTextParser.Parse(
                rawText, 1f, true, 64 * 1024 * 1024, 10000,
                null, false, false, false, paragraphs), null, null);
        }
        IReadOnlyList<CallaVia.Studio.Domain.Elements.TextRun> decodedRuns = parsed.runs;
        if (decodedRuns.Any(run => run.ColorHex is null))
        {
            // Без явного CSS цвет зависит от темы приложения Jalinga, которой в .jpres нет.
            // ColorTheme — единственная подсказка: Dark → белый, иначе чёрный.
            string fallback = _textThemeHint == "Dark" ? "#FFFFFF" : "#000000";
            if (!_textThemeWarningIssued)
            {
                _textThemeWarningIssued = true;
                _log.LogWarning(
                    "JPRES: цвет текста без явного CSS зависит от темы приложения Jalinga, которой нет в файле. "
                    + "Использована подсказка ColorTheme (Dark → белый, иначе начальный браузерный чёрный); проверьте такие блоки.");
            }
            decodedRuns = decodedRuns
                .Select(run => run.ColorHex is null ? run with { ColorHex = fallback } : run)
                .ToArray();
        }
        // The element text is the concatenation of run texts, so run boundaries line up with
        // character offsets in "text".
        string decodedText = string.Concat(decodedRuns.Select(run => run.Text));
        var props = new Dictionary<string, object>
        {
            ["text"] = decodedText,
            ["fontSize"] = ReadBodyPixels(bodyStyles, "font-size", 16),
            ["fontFamily"] = bodyStyles.GetValueOrDefault("font-family") ?? "Arial",
            ["runs"] = decodedRuns.Select(run =>
            {
                // Each run records its resolved weight, italic, slant, underline and strike with
                // explicit defaults. Size, spacing, family and colour are added only when the run
                // sets them.
                var manifestRun = new Dictionary<string, object>
                {
                    ["text"] = run.Text,
                    ["fontWeight"] = run.ResolveWeight(400),
                    ["italic"] = run.ResolveItalic(false),
                    ["fontSlant"] = (double)(int)run.ResolveSlant(),
                    ["underline"] = run.ResolveUnderline(false),
                    ["strikethrough"] = run.ResolveStrikethrough(false),
                };
                if (run.FontSize is { } runSize)
                {
                    manifestRun["fontSize"] = runSize;
                }
                if (run.LetterSpacing is { } runTracking)
                {
                    manifestRun["letterSpacing"] = runTracking;
                }
                if (run.FontFamily is { } family)
                {
                    manifestRun["fontFamily"] = family;
                }
                if (run.ColorHex is { } hex)
                {
                    manifestRun["color"] = hex;
                }
                if (run.BaselineShift != 0)
                {
                    // A baseline shift is written in em units, so superscript and subscript scale
                    // with the font size.
                    manifestRun["baseline"] = (double)run.BaselineShift;
                    manifestRun["baselineUnit"] = "em";
                }
                return manifestRun;
            }).ToArray(),
            ["opacity"] = GetOpacity(objEl),
        };
        // Коробка текста: CSS-паддинги <body> дают отступы, line-height — типографику строк.
        double padLeft = ReadBodyPixels(bodyStyles, "padding-left", 10);
        // Stays 0 unless line-height is given in pixels; 0 is then written as the per-paragraph
        // lineHeight.
        double bodyLinePixels = 0;
        if (bodyStyles.TryGetValue("line-height", out string? lineHeight) && lineHeight != "normal")
        {
            // px — высота строки в пикселях; число без единицы — множитель; прочее не представимо.
            bool pixels = lineHeight.EndsWith("px", StringComparison.Ordinal);
            string numeric = pixels ? lineHeight[..^2] : lineHeight;
            // Accepted values lie in (0, 10000]; zero, negatives, infinities and larger values
            // fall into the warning branch.
            if (double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out double lineValue)
                && double.IsFinite(lineValue) && lineValue > 0 && lineValue <= 10_000)
            {
                if (pixels)
                {
                    // Body line metric for every paragraph.
                    bodyLinePixels = lineValue;
                }
                else
                {
                    props["lineHeight"] = lineValue;
                }
            }
            else
            {
                _log.LogWarning("JPRES: line-height {0} не представим в нативной типографике; исходный HTML сохранён.", lineHeight);
            }
        }
        // The paddings default to 10 px each. Unlike line-height, a malformed or out-of-range
        // padding throws through ReadBodyPixels.
        double padRight = ReadBodyPixels(bodyStyles, "padding-right", 10);
        double padTop = ReadBodyPixels(bodyStyles, "padding-top", 10);
        double padBottom = ReadBodyPixels(bodyStyles, "padding-bottom", 10);
        // The paddings are stored as a half-sum plus an offset. For example, left 20 and right 10
        // give insetX 15 and insetOffsetX 5; with the defaults the offsets are 0.
        props["insetX"] = (padLeft + padRight) / 2;
        props["insetY"] = (padTop + padBottom) / 2;
        props["insetOffsetX"] = (padLeft - padRight) / 2;
        props["insetOffsetY"] = (padTop - padBottom) / 2;
        props["clipOverflow"] = true;
        // Scrollable as a literal true maps to scrollbar mode 1; anything else gives 0.
        props["scrollbarMode"] = GetBool(objEl, "Scrollable") ? 1 : 0;
        if (parsed.paragraphListTypesOut is { } paragraphListTypesValue)
        {
            props["paragraphListTypes"] = paragraphListTypesValue;
        }
        if (parsed.paragraphListLevelsOut is { } paragraphListLevelsValue)
        {
            props["paragraphListLevels"] = paragraphListLevelsValue;
        }
        // Element-level values are set only when every run agrees. An empty run list leaves
        // fontSize and fontFamily at their body-style defaults and sets no bold, italic or fill.
        if (decodedRuns.Count > 0)
        {
            // A uniform run size replaces the body font-size default written earlier.
            if (decodedRuns[0].FontSize is { } size &&
                decodedRuns.All(run => run.FontSize == size))
            {
                props["fontSize"] = size;
            }
            if (decodedRuns[0].FontFamily is { } family &&
                decodedRuns.All(run => run.FontFamily == family))
            {
                props["fontFamily"] = family;
            }
            // A uniform colour becomes the element fill: plain #RRGGBB when fully opaque,
            // otherwise an invariant rgba() with a round-trip opacity. For example, half alpha
            // gives "rgba(255,0,0,0.5)".
            if (decodedRuns[0].ColorHex is { } color
                && decodedRuns.All(run => run.ColorHex == color)
                && ExportColor.TryParse(
                    color, out byte red, out byte green, out byte blue, out double opacity))
            {
                props["fill"] = opacity == 1.0
                    ? $"#{red:X2}{green:X2}{blue:X2}"
                    : FormattableString.Invariant(
                        $"rgba({red},{green},{blue},{opacity:R})");
            }
            int weight = decodedRuns[0].ResolveWeight();
            if (decodedRuns.All(run => run.ResolveWeight() == weight))
            {
                props["fontWeight"] = weight;
            }
            // bold means every run resolves to weight 700 or more; one lighter run makes it false.
            props["bold"] = decodedRuns.All(run => run.ResolveWeight() >= 700);
            props["italic"] = decodedRuns.All(run => run.ResolveItalic());
            TextFontSlant manifestSlant = decodedRuns[0].ResolveSlant();
            if (decodedRuns.All(run => run.ResolveSlant() == manifestSlant))
            {
                props["fontSlant"] = (double)(int)manifestSlant;
            }
            props["underline"] = decodedRuns.All(run => run.ResolveUnderline());
            props["strikethrough"] = decodedRuns.All(run => run.ResolveStrikethrough());
        }
        if (paragraphs.Count > 0)
        {
            int alignment = paragraphs[0].Alignment;
            bool uniform = paragraphs.All(paragraph => paragraph.Alignment == alignment);
            // Above 10,000 paragraphs the per-paragraph map is dropped. The import continues only
            // if alignment is uniform and there is no pixel line height, because both need the map
            // to be represented.
            if (paragraphs.Count > 10000)
            {
                // A shared horizontal alignment is a safe weaker form of a complete map.
                if (!uniform || bodyLinePixels > 0)
                {
                    throw new InvalidDataException("JPRES text exceeds the paragraph formatting limit.");
                }
            }
            else
            {
                // Each paragraph entry carries its character range, its alignment code and the
                // shared pixel line height.
                props["paragraphs"] = paragraphs.Select(paragraph => new
                {
                    start = paragraph.Start,
                    length = paragraph.Length,
                    alignment = paragraph.Alignment,
                    lineHeight = bodyLinePixels,
                }).ToArray();
            }
            if (uniform)
            {
                // Alignment codes map as 1 center, 2 right, 3 justify; 0 and any other code give
                // left.
                props["textAlign"] = alignment switch
                {
                    1 => "center",
                    2 => "right",
                    3 => "justify",
                    _ => "left",
                };
            }
        }
        return new ImportedElement(
            Type: ElementType.Text,
            Bounds: bounds,
            PropertiesJson: System.Text.Json.JsonSerializer.Serialize(props),
            ZIndex: zIndex);
    }

    /// <summary>
    /// Builds Image or Media elements backed by a file in .files/. It resolves the entry, enforces
    /// size caps, converts SVG images separately, uploads other bytes once per entry path, then
    /// adds map or media settings.
    /// </summary>
    private async Task<ImportedElement?> BuildFileBackedAsync(
        JsonElement objEl, ElementBounds bounds, int zIndex, ZipArchive zip, Guid organizationId,
        ElementType targetType, CancellationToken ct, string? mediaKind = null)
    {
        // Имя ресурса — FileNameOverride, иначе Uid.
        string? fileBase = NonEmpty(GetString(objEl, "FileNameOverride")) ?? GetString(objEl, "Uid");
        // A blank FileNameOverride falls back to Uid; when both are blank the object is skipped
        // and then preserved by the caller.
        if (string.IsNullOrWhiteSpace(fileBase))
        {
            _log.LogWarning("Объект .jpres без Uid/FileNameOverride — пропуск");
            return null;
        }
        ZipArchiveEntry? entry = ResolveFileEntry(fileBase, GetString(objEl, "Extension"));
        if (entry is null)
        {
            _log.LogWarning("Файл .jpres не найден в .files/ для '" + fileBase + "' — пропуск");
            return null;
        }

        // Расширение берётся из имени ZIP-записи; без него — по типу элемента.
        string ext = Path.GetExtension(entry.Name);
        if (string.IsNullOrEmpty(ext))
        {
            // Only an extension-less entry gets this default: ".mp4" for media and ".png" for
            // images.
            ext = targetType == ElementType.Media ? ".mp4" : ".png";
        }

        // Storage-ключ не зависит от имени внутри ZIP.
        string storageKey = $"import/{organizationId}/{Guid.NewGuid()}{ext}";
        if (entry.Length > MaxMediaEntryBytes)
        {
            _log.LogWarning(
                $"Файл .jpres '{entry.Name}' больше {MaxMediaEntryBytes / (1024.0 * 1024.0):F0} МБ — пропуск (zip-bomb cap)");
            return null;
        }
        bool isMap = (GetString(objEl, "$type") ?? string.Empty)
            .Contains("MapWidgetSlideObject", StringComparison.Ordinal);
        // SVG is handled only for Image targets. An SVG referenced by a media object goes through
        // the generic upload branch with content type image/svg+xml.
        if (targetType == ElementType.Image
            && ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // Inline SVG is read fully into memory, so it has its own 1 MiB cap, far below the
            // general media cap.
            const int SvgMaxBytes = 1024 * 1024;
            if (entry.Length > SvgMaxBytes)
            {
                _log.LogWarning(
                    "JPRES SVG {0}: превышен предел размера SVG; ресурс пропущен.", entry.Name);
                return null;
            }
            using var source = entry.Open();
            using var reader = new StreamReader(source);
            string svg = await reader.ReadToEndAsync(ct);
            // A map SVG keeps its intrinsic size and uses the storage key returned by the
            // converter, then continues to the map properties below. A failed conversion aborts
            // the import.
            if (isMap)
            {
                JpresSvgIntrinsicResult intrinsic = await JpresSvgRasterizer.ConvertIntrinsicAsync(
                    svg, organizationId, _sink, _log, ct)
                    ?? throw new InvalidDataException("JPRES map SVG cannot be imported safely.");
                storageKey = intrinsic.StorageKey;
            }
            else
            {
            // Other SVG images are converted against the object bounds with opacity 1 and returned
            // directly, skipping the props below. BuildSvgElement applies the object's opacity to
            // the resulting element.
            JpresSvgResult? converted = await JpresSvgRasterizer.ConvertAsync(
                svg,
                parameters: null,
                bounds,
                organizationId,
                _sink,
                _log,
                ct,
                preferNativeFigure: false,
                // The whole figure opacity lives on the generated element.
                objectOpacity: 1);
            return converted is null ? null : BuildSvgElement(converted, GetOpacity(objEl), zIndex);
            }
        }
        else
        {
            string sourceName = entry.FullName.Replace('\\', '/');
            // A repeat reference to the same entry reuses the first upload's key; the fresh key
            // built above is then left unused.
            if (_sourceResourceKeys.TryGetValue(sourceName, out string? resourceKey))
            {
                storageKey = resourceKey;
            }
            else
            {
                using Stream stream = entry.Open();
                await _sink.UploadObjectAsync(storageKey, stream, ContentTypeForExtension(ext), ct);
                // The key is recorded only after the upload completes, so a failed upload leaves
                // no mapping behind.
                _sourceResourceKeys.Add(sourceName, storageKey);
            }
        }

        var props = new Dictionary<string, object>
        {
            ["storageKey"] = storageKey,
            ["opacity"] = GetOpacity(objEl),
        };
        if (isMap)
        {
            // ZoomFactor defaults to 1. Values outside [0.000001, 1,000,000], or non-finite ones,
            // abort the import instead of being clamped.
            double map = GetDouble(objEl, "ZoomFactor", defaultValue: 1d);
            if (!double.IsFinite(map) || map < 0.000001d || map > 1_000_000d)
            {
                throw new InvalidDataException(
                    "JPRES map zoom exceeds the supported finite range.");
            }
            props["enableImageMap"] = true;
            props["imageMapUseSourceScale"] = true;
            props["imageMapAutoWidgetChrome"] = true;
            props["imageMapShowControls"] = GetBool(objEl, "ShowControls");
            props["currentZoom"] = map;
            // The viewport offsets default to 0 when absent or non-numeric.
            props["offsetX"] = GetDouble(objEl, "ViewportX", defaultValue: 0d);
            props["offsetY"] = GetDouble(objEl, "ViewportY", defaultValue: 0d);
        }
        if (mediaKind is not null)
        {
            props["kind"] = mediaKind;
            props["autoplay"] = GetBool(objEl, "AutoPlay");
            // GIFs carry only loop; video and audio instead get the overlay, name and sound-icon
            // settings.
            if (mediaKind == "gif")
            {
                props["loop"] = GetBool(objEl, "Repeat");
            }
            else
            {
                props["hideOverlay"] = GetBool(objEl, "HideOverlay");
                // Имя источника показывается только у аудио, если ShowName не false.
                props["showName"] = mediaKind == "audio"
                    && (!objEl.TryGetProperty("ShowName", out JsonElement showName)
                        || showName.ValueKind != JsonValueKind.False);
                props["sourceName"] = GetString(objEl, "Name") ?? string.Empty;
                props["showSoundIcon"] = mediaKind == "audio";
            }
        }
        return new ImportedElement(
            Type: targetType,
            Bounds: bounds,
            PropertiesJson: System.Text.Json.JsonSerializer.Serialize(props),
            ZIndex: zIndex);
    }

    /// <summary>
    /// A browser object needs a non-blank Url, otherwise it is skipped and then preserved by the
    /// caller.
    /// </summary>
    private ImportedElement? BuildBrowser(JsonElement objEl, ElementBounds bounds, int zIndex)
    {
        string? url = GetString(objEl, "Url");
        if (string.IsNullOrWhiteSpace(url))
        {
            _log.LogInformation("Browser-объект .jpres без Url — пропуск");
            return null;
        }

        var props = new Dictionary<string, object>
        {
            ["url"] = url,
            ["opacity"] = GetOpacity(objEl),
            ["zoomFactor"] = GetDouble(objEl, "ZoomFactor", defaultValue: 1),
            ["showUrl"] = GetBool(objEl, "ShowUrl"),
            ["useIsolatedSession"] = true,
        };
        // The zoom is read back from the dictionary so the checked value is exactly the stored
        // one; 0, negatives, values above 100 and non-finite values throw.
        double zoom = (double)props["zoomFactor"];
        if (!double.IsFinite(zoom) || zoom <= 0d || zoom > 100d)
        {
            throw new InvalidDataException("JPRES browser zoom exceeds the supported finite range.");
        }
        return new ImportedElement(
            Type: ElementType.Browser,
            Bounds: bounds,
            PropertiesJson: System.Text.Json.JsonSerializer.Serialize(props),
            ZIndex: zIndex);
    }

    /// <summary>
    /// Only opacity carries over. A target window name is logged because the capture target must be
    /// chosen again.
    /// </summary>
    private ImportedElement? BuildScreenCapture(JsonElement objEl, ElementBounds bounds, int zIndex)
    {
        string? windowName = GetString(objEl, "WindowName");
        if (!string.IsNullOrWhiteSpace(windowName))
        {
            _log.LogWarning(
                "ScreenCapture .jpres: привязка окна «" + windowName + "» не переносится — выберите цель заново");
        }

        var props = new Dictionary<string, object>
        {
            ["opacity"] = GetOpacity(objEl)
        };
        return new ImportedElement(
            Type: ElementType.ScreenCapture,
            Bounds: bounds,
            PropertiesJson: System.Text.Json.JsonSerializer.Serialize(props),
            ZIndex: zIndex);
    }

    /// <summary>
    /// A figure with a non-blank SVG Body is converted from that SVG; otherwise a native shape is
    /// built from FigureType and Params. Unknown types without Body are skipped.
    /// </summary>
    private async Task<ImportedElement?> BuildFigureAsync(
        JsonElement objEl, ElementBounds bounds, int zIndex, Guid organizationId, CancellationToken ct)
    {
        string? body = GetString(objEl, "Body");
        if (!string.IsNullOrWhiteSpace(body))
        {
            // Params is passed only when it is a JSON object; any other kind passes null.
            JsonElement? parameters = objEl.TryGetProperty("Params", out JsonElement prm)
                && prm.ValueKind == JsonValueKind.Object
                ? prm
                : null;
            JpresSvgResult? converted = await JpresSvgRasterizer.ConvertAsync(
                body, parameters, bounds, organizationId, _sink, _log, ct,
                preferNativeFigure: true,
                objectOpacity: GetOpacity(objEl));
            if (converted is null)
            {
                _log.LogWarning("JPRES фигура {0}: SVG Body не удалось перенести; объект пропущен.",
                    GetString(objEl, "Uid"));
            }
            return converted is null ? null : BuildSvgElement(converted, GetOpacity(objEl), zIndex);
        }
        // A missing FigureType is treated as "rectangle", so a bare figure still becomes a rect
        // shape.
        string figureType = GetString(objEl, "FigureType") ?? "rectangle";
        string? shapeType = MapFigureTypeToShape(figureType);
        if (shapeType is null)
        {
            _log.LogWarning("JPRES фигура {0}: тип {1} без SVG Body не поддерживается; объект пропущен.",
                GetString(objEl, "Uid"), figureType);
            return null;
        }

        var props = new Dictionary<string, object>
        {
            ["shape"] = shapeType,
            ["opacity"] = GetOpacity(objEl)
        };
        // Цвета фигуры из Params.
        if (objEl.TryGetProperty("Params", out JsonElement figParams)
            && figParams.ValueKind == JsonValueKind.Object)
        {
            string? fillType = GetString(figParams, "backgroundFillType");
            // Gradients, dashed or dotted borders and reflections are only warned about; the plain
            // colours below are still applied.
            if (fillType == "gradient"
                || GetString(figParams, "borderType") is "dashed" or "dots"
                || GetString(figParams, "reflectionType") is "horizontal" or "vertical" or "double")
            {
                _log.LogWarning(
                    "JPRES фигура {0}: SVG Body отсутствует; сложное оформление Params не может быть восстановлено точно.",
                    GetString(objEl, "Uid"));
            }
            // Fill is set unless backgroundFillType is "none" in any casing; a missing fill type
            // still allows a fill.
            if (!string.Equals(fillType, "none", StringComparison.OrdinalIgnoreCase))
            {
                string? fill = GetString(figParams, "backgroundColor1");
                if (!string.IsNullOrWhiteSpace(fill)) props["fill"] = fill;
            }
            if (!string.Equals(GetString(figParams, "borderType"), "none", StringComparison.OrdinalIgnoreCase))
            {
                string? stroke = GetString(figParams, "borderColor");
                if (!string.IsNullOrWhiteSpace(stroke)) props["stroke"] = stroke;
                int? width = GetInt(figParams, "borderWidth");
                // A missing or non-integer borderWidth gives null, and the lifted comparison with
                // 0 is false, so no stroke width is written.
                if (width > 0) props["strokeWidth"] = (double)width.Value;
            }
        }

        return new ImportedElement(
            Type: ElementType.Shape,
            Bounds: bounds,
            PropertiesJson: System.Text.Json.JsonSerializer.Serialize(props),
            ZIndex: zIndex);
    }

    /// <summary>
    /// Only three figure types have a native shape; the match is exact and case-sensitive.
    /// </summary>
    private static string? MapFigureTypeToShape(string figureType) => figureType switch
    {
        "circle" => "ellipse",
        "triangleIsosceles" => "triangle",
        "rectangle" => "rect",
        _ => null
    };

    /// <summary>
    /// Wraps an SVG conversion result. A shape result becomes a Shape element using its own bounds
    /// and properties; any other result is treated as a raster stored image.
    /// </summary>
    private static ImportedElement BuildSvgElement(JpresSvgResult result, double opacity, int zIndex)
    {
        if (result is JpresSvgShapeResult shape)
        {
            // Opacity is written into the shape result's own dictionary, which mutates the object
            // the converter returned.
            shape.Properties["opacity"] = opacity;
            return new ImportedElement(
                ElementType.Shape, shape.Bounds,
                System.Text.Json.JsonSerializer.Serialize(shape.Properties), zIndex);
        }
        var raster = (JpresSvgRasterResult)result;
        // The raster image uses objectFit "fill", so it stretches to the bounds the converter
        // chose.
        var props = new Dictionary<string, object>
        {
            ["storageKey"] = raster.StorageKey,
            ["objectFit"] = "fill",
            ["opacity"] = opacity,
        };
        return new ImportedElement(ElementType.Image, raster.Bounds,
            System.Text.Json.JsonSerializer.Serialize(props), zIndex);
    }

    /// <summary>
    /// Имя файла в ZIP → entry.
    /// 1) С Extension: только <c>".files/" + fileBase</c> с этим расширением.
    /// 2) Без Extension: точный путь <c>".files/" + fileBase</c>.
    /// 3) Иначе — единственная запись с тем же базовым именем (case-insensitive);
    ///    при нескольких кандидатах — <see cref="InvalidDataException"/>.
    /// 4) Иначе — null (не извлекать).
    /// </summary>
    private ZipArchiveEntry? ResolveFileEntry(string fileBase, string? extension)
    {
        // Backslashes are normalized to match how the index keys were built.
        string normalizedFileBase = fileBase.Replace('\\', '/');
        if (!string.IsNullOrEmpty(extension))
        {
            // Path.ChangeExtension accepts the extension with or without a dot and replaces any
            // existing suffix. For example, "abc" with "png" gives "abc.png", and "photo.v2" with
            // ".png" gives "photo.png". No fallback is tried when this lookup fails.
            string withExt = Path.ChangeExtension(normalizedFileBase, extension);
            return _filesByName.GetValueOrDefault(".files/" + withExt);
        }
        // Without an Extension the exact path is tried first, so a file stored with no extension
        // wins over base-name matching.
        if (_filesByName.TryGetValue(".files/" + normalizedFileBase, out ZipArchiveEntry? extensionLess))
        {
            return extensionLess;
        }
        // Fallback: ссылка без Extension — по базовому имени.
        if (!_legacyFilesByBase.TryGetValue(normalizedFileBase, out ZipArchiveEntry? fallback))
        {
            return null;
        }
        // A null value is the marker RegisterLegacyFileReference leaves for a key shared by
        // several entries. Such a reference aborts the import instead of picking one.
        if (fallback is null)
        {
            throw new InvalidDataException(
                "JPRES resource reference has no extension and is ambiguous.");
        }
        _log.LogWarning(
            "JPRES: у ресурса {0} нет Extension; использован единственный подходящий файл {1}.",
            fileBase, fallback.Name);
        return fallback;
    }

    /// <summary>
    /// The content type is chosen case-insensitively from the extension; anything unlisted is
    /// uploaded as application/octet-stream.
    /// </summary>
    private static string ContentTypeForExtension(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".apng" => "image/apng",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".mov" => "video/quicktime",
        ".avi" => "video/x-msvideo",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Returns null for a missing property or any non-string kind, so a numeric Uid reads as
    /// absent.
    /// </summary>
    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Only numbers that fit an Int32 count; fractional or oversized values read as null.
    /// </summary>
    private static int? GetInt(JsonElement el, string name) =>
        el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n : null;

    /// <summary>
    /// Only a literal JSON true counts; the string "true", 1 or a missing property are all false.
    /// </summary>
    private static bool GetBool(JsonElement el, string name) =>
        el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    private static double GetDouble(JsonElement el, string name, double defaultValue = 0) =>
        el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
            ? d : defaultValue;

    /// <summary>
    /// Opacity defaults to 1 and is clamped into [0, 1]. For example, 1.7 becomes 1 and -0.2
    /// becomes 0.
    /// </summary>
    private static double GetOpacity(JsonElement el) =>
        Math.Clamp(GetDouble(el, "Opacity", defaultValue: 1), 0, 1);

    private static ElementBounds ReadBounds(JsonElement el) =>
        new(
            X: GetDouble(el, "X"),
            Y: GetDouble(el, "Y"),
            Width: GetDouble(el, "Width"),
            Height: GetDouble(el, "Height"),
            Rotation: 0);

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Reads a body CSS length as pixels. A "px" suffix in any case is stripped, a bare number is
    /// taken as-is, and a missing style returns the fallback.
    /// </summary>
    private static double ReadBodyPixels(
        IReadOnlyDictionary<string, string> styles,
        string name,
        double fallback)
    {
        if (!styles.TryGetValue(name, out string? raw))
        {
            return fallback;
        }
        string numeric = raw.EndsWith("px", StringComparison.OrdinalIgnoreCase)
            ? raw[..^2]
            : raw;
        // Anything unparsable or outside [0, 10000] throws. For example, "12pt" or "1.5em" abort
        // the import instead of falling back.
        if (!double.TryParse(numeric, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value) || value < 0 || value > 10_000)
        {
            throw new InvalidDataException(
                "JPRES text " + name + " exceeds the supported pixel range.");
        }
        return value;
    }

    /// <summary>
    /// The first entry for a key is stored. Every later entry with the same key replaces it with
    /// null, and TryAdd keeps failing, so the key stays ambiguous however many more collide.
    /// </summary>
    private void RegisterLegacyFileReference(string key, ZipArchiveEntry entry)
    {
        // A duplicate without Extension is intentionally unusable.
        if (!_legacyFilesByBase.TryAdd(key, entry))
        {
            _legacyFilesByBase[key] = null;
        }
    }
}
