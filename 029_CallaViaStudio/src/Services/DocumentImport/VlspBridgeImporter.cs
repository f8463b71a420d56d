/*
 * Imports an editor presentation archive into Studio scenes and also offers two quick probes that
 * check or preview such an archive by its entry names. The import streams every entry under
 * resources/ into a temporary folder sink, then parses presentation.json from the entry stream and
 * checks that each referenced embedded font was uploaded. It then maps slides and elements into
 * flat ImportedSlide/ImportedElement records and hands them to the shared ImportedSceneMapper.
 * Resource upload must run before font validation and scene mapping, because both look up
 * resources in the sink by their archive path. Any failure rolls the sink back, and LimitedStream
 * enforces the byte limits on what is actually decompressed.
 */
using System.IO.Compression;
using System.Text.Json;

using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.DocumentImport.Parsing;

using ElementType = CallaVia.Studio.Services.DocumentImport.Parsing.ElementType;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Импортёр <b>editor‑.vlsp</b> — презентации редактора (slides[].elements[], presentation.json,
/// ресурсы в content‑addressed bucket'е resources/). Тот же zip‑контейнер, но схема presentation.json
/// отличается от project.json Studio, поэтому это отдельный путь.
///
/// Мост переносит текст, фигуры, изображения, штрихи пера, медиа (video/audio), 3d/browser/
/// screenCapture/camera, фон слайда (цвет/изображение), анимации элементов, настройки диктора и
/// вложенные шрифты из resources/. Неизвестные типы пропускаются с WARN.
/// Контент сцен — та же общая карта, что у других мостов (<c>ImportedSceneMapper.Map</c>).
///
/// Память: ресурсы стримятся запись‑за‑записью (<c>open → sink.UploadObjectAsync → dispose</c>),
/// presentation.json парсится через <c>JsonDocument</c> без полного string‑слепка —
/// пик ≈ максимальная запись, а не архив и не JSON‑копия.
/// </summary>
public sealed class VlspBridgeImporter
{
    /// <summary>
    /// Entry names decide the archive kind: presentation.json marks an editor file, and a root
    /// project.json marks a Studio project even when presentation.json is also present.
    /// </summary>
    private const string EditorEntryName = "presentation.json";
    private const string StudioEntryName = "project.json";
    /// <summary>
    /// Only a prefix check: a version such as "1.4" passes, while "2.0" merely logs a warning and
    /// the import continues.
    /// </summary>
    private const string SupportedManifestMajor = "1.";

    // Пределы ресурсов/записей: архив = ввод под контролем пользователя, но защита в глубину —
    // подложенный файл не должен подвесить/съесть машину.
    private const long MaxResourceBytes      = 200L * 1024 * 1024;
    /// <summary>
    /// Exceeding the total cap aborts the import, unlike the per-entry cap, which only skips that
    /// entry.
    /// </summary>
    private const long MaxTotalResourceBytes = 2048L * 1024 * 1024;
    private const long MaxPresentationJsonBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Counted over resource entries only, including the ones skipped for size.
    /// </summary>
    private const int MaxResourceEntries     = 10_000;

    private readonly IImportDiagnostics _log;

    public VlspBridgeImporter(IImportDiagnostics? log = null)
    {
        // Without an injected log, messages go to a DiagnosticsImportLog created here.
        _log = log ?? new DiagnosticsImportLog();
    }

    /// <summary>Быстрый пробник: это editor‑.vlsp? presentation.json есть, project.json нет (маркер
    /// Studio‑проекта) — решается по именам записей без парсинга JSON.</summary>
    public static bool IsEditorVlsp(string path)
    {
        // Any error, such as a missing file or an invalid zip, is logged and reported as false, so
        // the probe never throws.
        try
        {
            using var archive = ZipFile.OpenRead(path);
            return archive.GetEntry(EditorEntryName) is not null && archive.GetEntry(StudioEntryName) is null;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("DocumentImport", $"IsEditorVlsp('{path}') → false: {ex.Message}");
            return false;
        }
    }

    /// <summary>Шапка предпросмотра: (title, число слайдов) одним коротким чтением presentation.json —
    /// без ресурсов. Если presentation.json нет, есть корневой project.json или архив не читается — null.</summary>
    public static (string Title, int Slides)? TryReadEditorInfo(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.GetEntry(EditorEntryName);
            // The same naming rule as IsEditorVlsp, so the preview and the probe agree on which
            // archives count as editor files.
            if (entry is null || archive.GetEntry(StudioEntryName) is not null) return null;
            using var stream = entry.Open();
            using var doc = JsonDocument.Parse(new StreamReader(stream).ReadToEnd());
            var root = doc.RootElement;
            string? title = root.TryGetProperty("title", out var t) ? t.GetString() : null;
            // A missing or non-array slides value gives 0 rather than failing the preview.
            int slides = root.TryGetProperty("slides", out var s) && s.ValueKind == JsonValueKind.Array
                ? s.GetArrayLength() : 0;
            // A missing, null or whitespace title is shown as "Untitled".
            return (string.IsNullOrWhiteSpace(title) ? "Untitled" : title!, slides);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("DocumentImport", $"TryReadEditorInfo('{path}') failed: {ex.Message}");
            return null;
        }
    }

    public async Task<(string Title, List<Scene> Scenes)> ImportAsync(
        string vlspPath, string tempResourcesPath, CancellationToken ct = default)
    {
        // Wraps ImportPresentationAsync and drops the teleprompter text for callers that only need
        // the title and scenes.
        var result = await ImportPresentationAsync(vlspPath, tempResourcesPath, ct);
        return (result.Title, result.Scenes);
    }

    /// <summary>
    /// <c>ImportAsync</c> + текст телесуфлёра презентации (<c>teleprompterText</c>).
    /// При отмене или повреждённом файле загруженные ресурсы откатываются.
    /// </summary>
    internal async Task<(string Title, List<Scene> Scenes, string? PrompterText)> ImportPresentationAsync(
        string vlspPath, string tempResourcesPath, CancellationToken ct = default)
    {
        // The sink is created outside the try block, so an error from its constructor is neither
        // rolled back nor wrapped.
        var sink = new FolderImageSink(tempResourcesPath);
        try
        {
            return await ImportCoreAsync(vlspPath, sink, ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidDataException)
        {
            // Cancellation and data errors already carry a fitting type, so after the rollback
            // they are rethrown unchanged.
            sink.Rollback();
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure from the core import also removes the uploaded files, is logged,
            // and reaches the caller as InvalidDataException with the original as its inner
            // exception.
            sink.Rollback();
            _log.LogError(ex, "Мост editor-.vlsp упал на «{0}»", vlspPath);
            throw new InvalidDataException($"Файл editor-.vlsp повреждён или несовместим: {ex.Message}", ex);
        }
    }

    private async Task<(string Title, List<Scene> Scenes, string? PrompterText)> ImportCoreAsync(
        string vlspPath, FolderImageSink sink, CancellationToken ct)
    {
        // The archive stays open for the whole import and is disposed last, after the presentation
        // stream and the JsonDocument.
        using var zip = ZipFile.OpenRead(vlspPath);

        // ––– 1. Ресурсы: ZIP → temp‑папка ключом = имя записи (resources/<hash>.<ext>) –––
        // Стриминг запись‑за‑записью: open → upload → dispose (архив не распаковывается сплошняком).
        // Лимиты двойные (заявленные размеры И по факту распакованные байты — заявленные в
        // архиве Length могут быть занижены):
        //   • на запись — MaxResourceBytes; записи сверх лимита пропускаются с warn
        //     (честная неполнота: слой сцены останется без медиа, но проект откроется);
        //   • суммарно — MaxTotalResourceBytes; превышение → импорт прерывается (InvalidDataException),
        //     а не клиппится молча: импорт с тихо выброшенной частью презентации хуже отказа;
        //   • распакованных фактически — тот же лимит (LimitedStream): архив «заявил
        //     маленькую запись, отдал терабайты» не пройдёт.
        long declaredTotal = 0, actualTotal = 0, declaredFontTotal = 0, actualFontTotal = 0;
        // Declared totals come from entry.Length; actual totals come from LimitedStream.BytesRead
        // after each upload. Fonts are tracked in a separate pair.
        int entryCount = 0;
        // Case-insensitive, so "resources/A.png" next to "resources/a.png" counts as a duplicate
        // and rejects the archive.
        var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Only file entries under resources/ are uploaded; directory entries (ending in '/')
            // and all other entries are ignored here.
            if (!entry.FullName.StartsWith("resources/", StringComparison.Ordinal) || entry.FullName.EndsWith('/')) continue;
            if (!entryNames.Add(entry.FullName))
                throw new InvalidDataException("Архив содержит повторные пути ресурсов.");
            // Font checks come before the size-skip below, so an oversized font rejects the whole
            // archive instead of being silently dropped.
            bool isFont = VlspEmbeddedFonts.IsFontPath(entry.FullName);
            if (isFont)
            {
                VlspEmbeddedFonts.ValidateArchivePath(entry.FullName);
                declaredFontTotal += entry.Length;
                // A font must be non-empty and at most 32 MiB, and all fonts together at most 128
                // MiB of declared size.
                if (entry.Length <= 0 || entry.Length > 32L * 1024 * 1024 || declaredFontTotal > 128L * 1024 * 1024)
                    throw new InvalidDataException("Размер вложенных шрифтов превышает лимит.");
            }
            if (++entryCount > MaxResourceEntries)
                throw new InvalidDataException($"Архив содержит подозрительно много ресурсов (> {MaxResourceEntries})");
            // An oversized non-font entry is skipped before it is added to declaredTotal, so
            // skipped bytes never count toward the total cap.
            if (entry.Length > MaxResourceBytes)
            {
                _log.LogWarning("ресурс «{0}» превышает лимит ({1} МБ) — пропущен", entry.FullName, entry.Length / 1048576);
                continue;
            }
            declaredTotal += entry.Length;
            if (declaredTotal > MaxTotalResourceBytes)
                throw new InvalidDataException("Суммарный размер ресурсов архива превышает лимит — файл отклонён");
            // The actual read budget is the smaller of the per-entry cap and what is left of the
            // total cap, e.g. after 1900 MiB actually read it is min(200, 148) = 148 MiB.
            long remaining = Math.Min(MaxResourceBytes, MaxTotalResourceBytes - actualTotal);
            // Fonts get a further limit, e.g. with 120 MiB of fonts already read, the budget is
            // min(32, 8) = 8 MiB.
            if (isFont) remaining = Math.Min(remaining, Math.Min(32L * 1024 * 1024, 128L * 1024 * 1024 - actualFontTotal));
            // The key passed to the sink is the full entry path, which is also the path that
            // presentation.json references, so lookups later match.
            await using var data = new LimitedStream(entry.Open(), remaining, entry.FullName);
            await sink.UploadObjectAsync(entry.FullName, data, GuessContentType(entry.Name), ct);
            // Totals grow by the bytes actually decompressed, so an understated entry.Length
            // cannot stretch the budget for later entries.
            actualTotal += data.BytesRead;
            if (isFont) actualFontTotal += data.BytesRead;
        }

        // ––– 2. presentation.json → ImportedSlide'ы –––
        // Парсинг через JsonDocument прямо из потока записи — без полного string‑слепка.
        var presentationEntry = zip.GetEntry(EditorEntryName) ?? throw new InvalidDataException("В архиве нет presentation.json — не editor-.vlsp");
        // A cheap check on the declared size first; the LimitedStream below repeats it on the
        // bytes actually read, which makes an oversized stream fail while it is being parsed.
        if (presentationEntry.Length > MaxPresentationJsonBytes)
            throw new InvalidDataException("presentation.json подозрительно велик — файл отклонён");
        await using var presStream = new LimitedStream(presentationEntry.Open(), MaxPresentationJsonBytes, EditorEntryName);
        using var doc = await JsonDocument.ParseAsync(presStream, cancellationToken: ct);
        var root = doc.RootElement;
        // Runs after the resource loop because it asks the sink for each font path; a missing font
        // rejects the file before any slide is mapped.
        ValidateFontReferences(root, sink, ct);
        if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
        {
            var raw = v.GetString();
            if (!string.IsNullOrEmpty(raw) && !raw.StartsWith(SupportedManifestMajor, StringComparison.Ordinal))
                _log.LogWarning("presentation.json версии «{0}» — мост писался под {1}x; неизвестные поля будут пропущены",
                                raw, SupportedManifestMajor);
        }
        // Falls back to the archive file name without its extension, e.g. "deck.vlsp" gives
        // "deck", when the title is missing or blank.
        var title = root.TryGetProperty("title", out var docTitle) && !string.IsNullOrWhiteSpace(docTitle.GetString())
            ? docTitle.GetString()!
            : Path.GetFileNameWithoutExtension(vlspPath);

        // settings.enableElementAnimations = false ⟹ анимации элементов не переносятся.
        bool animationsEnabled = true;
        // Only a literal JSON boolean counts; a string such as "false" or a missing settings
        // object leaves animations enabled.
        if (root.TryGetProperty("settings", out var settings)
            && settings.ValueKind == JsonValueKind.Object
            && settings.TryGetProperty("enableElementAnimations", out var enabledEl)
            && enabledEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            animationsEnabled = enabledEl.ValueKind == JsonValueKind.True;
        }

        var imported = new List<ImportedSlide>();
        if (root.TryGetProperty("slides", out var slidesEl) && slidesEl.ValueKind == JsonValueKind.Array)
        {
            int slideNo = 0;
            foreach (var slide in slidesEl.EnumerateArray())
            {
                // Slide numbers are 1-based and are used only in warning messages.
                slideNo++;
                var mappedSlide = MapSlide(slide, slideNo, animationsEnabled, _log);
                // Слайд без собственного speakerGuide получает настройки диктора из settings презентации.
                if (mappedSlide.Speaker is null && !slide.TryGetProperty("speakerGuide", out _))
                    mappedSlide = mappedSlide with { Speaker = ProjectSpeakerConverter.ReadWebSettings(settings) };
                imported.Add(mappedSlide);
            }
        }
        if (!animationsEnabled) _log.LogInformation("editor-.vlsp: анимации элементов отключены в настройках презентации — не переносим");

        // SourceId values read from the JSON ids are passed along with the PreserveSource identity
        // mode.
        var mapper = new ImportedSceneMapper(sink, _log, identity: ImportedIdentity.PreserveSource);
        var scenes = mapper.Map(imported, ct);
        _log.LogInformation("editor-.vlsp «{0}»: слайдов {1} → сцен {2}", title, imported.Count, scenes.Count);
        // A missing or null teleprompterText gives null.
        var prompterText = root.TryGetProperty("teleprompterText", out var prompterEl) && prompterEl.ValueKind != JsonValueKind.Null ? prompterEl.GetString() : null;
        return (title, scenes, prompterText);
    }

    private static void ValidateFontReferences(JsonElement root, FolderImageSink sink, CancellationToken ct)
    {
        // Walks the same slides → elements → properties path as MapSlide and MapElement, skipping
        // any level that has the wrong JSON kind.
        if (!root.TryGetProperty("slides", out var slides) || slides.ValueKind != JsonValueKind.Array) return;
        foreach (var slide in slides.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            if (!slide.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array) continue;
            foreach (var element in elements.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                if (!element.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object) continue;
                foreach (var font in VlspEmbeddedFonts.Read(props))
                {
                    // Each referenced font path is validated and must already be a key in the
                    // sink; otherwise the import stops with the font family in the message.
                    VlspEmbeddedFonts.ValidateArchivePath(font.Path);
                    if (sink.TryGetPath(font.Path) is null)
                        throw new InvalidDataException($"Вложенный шрифт «{font.Family}» отсутствует в архиве.");
                }
            }
        }
    }

    // ––––– маппинг vlsp‑слайда/элемента в «плоскую» модель общего конвейера –––––

    private static ImportedSlide MapSlide(JsonElement slide, int slideNo, bool animationsEnabled, IImportDiagnostics log)
    {
        string? bg = null;
        string? prompterText = null;
        if (slide.TryGetProperty("properties", out var sp) && sp.ValueKind == JsonValueKind.Object)
        {
            // The colour string is passed on as written; no parsing or validation happens here.
            if (sp.TryGetProperty("backgroundColor", out var bgc)) bg = bgc.GetString();
            if (sp.TryGetProperty("prompterText", out var pt) && pt.ValueKind == JsonValueKind.String) prompterText = pt.GetString();
        }
        string? backgroundFile = null;
        if (slide.TryGetProperty("backgroundResource", out var bgr) && bgr.ValueKind == JsonValueKind.Object
            && bgr.TryGetProperty("path", out var bgPath))
            backgroundFile = bgPath.GetString(); // ключ бакета == путь записи в архиве

        var elements = new List<ImportedElement>();
        if (slide.TryGetProperty("elements", out var els) && els.ValueKind == JsonValueKind.Array)
            foreach (var el in els.EnumerateArray())
            {
                // Unsupported element types come back as null and are dropped from the slide,
                // after a warning in MapElement.
                var imported = MapElement(el, slideNo, log);
                if (imported is not null) elements.Add(imported);
            }

        // settings.enableElementAnimations = false ⟹ анимации слайда не читаются.
        var animations = animationsEnabled ? ReadAnimations(slide) : null;

        string? title = slide.TryGetProperty("title", out var st) ? st.GetString() : null;
        // Only a string id is kept as SourceId; numeric or missing ids become null.
        string? id = slide.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;
        return new ImportedSlide(title, bg, backgroundFile, elements, PresetAnimations: animations, PrompterText: prompterText, SourceId: id,
            Speaker: slide.TryGetProperty("speakerGuide", out var speaker) && speaker.ValueKind != JsonValueKind.Null
                ? JsonSerializer.Deserialize<SceneSpeakerSettings>(speaker, SpeakerJsonOptions)
                : null);
    }

    /// <summary>
    /// slides[].animations[]: {elementId, preset, trigger, duration, delay, order}. Записи без elementId
    /// или preset пропускаются; пустой результат — null.
    /// </summary>
    private static List<ImportedAnimation>? ReadAnimations(JsonElement slide)
    {
        if (!slide.TryGetProperty("animations", out var anim) || anim.ValueKind != JsonValueKind.Array) return null;
        // The capacity is the raw array length, even though invalid items are skipped.
        var list = new List<ImportedAnimation>(anim.GetArrayLength());
        foreach (var item in anim.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var target = item.TryGetProperty("elementId", out var tid) && tid.ValueKind == JsonValueKind.String ? tid.GetString() : null;
            var preset = item.TryGetProperty("preset", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // An animation needs both a target element id and a preset name; otherwise the entry
            // is dropped without a warning.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(preset)) continue;
            var rawTrigger = item.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.String
                ? trigger.GetString()
                : null;
            // Missing or non-integer duration, delay and order become 0, and a missing trigger
            // becomes an empty string.
            list.Add(new ImportedAnimation(target, preset, GetInt(item, "duration"), GetInt(item, "delay"),
                GetInt(item, "order"), rawTrigger ?? string.Empty));
        }
        // Returning null instead of an empty list means "no animations" for the slide.
        return list.Count > 0 ? list : null;
    }

    /// <summary>Один элемент vlsp (по slug type) → ImportedElement; null — тип не поддержан.</summary>
    private static ImportedElement? MapElement(JsonElement el, int slideNo, IImportDiagnostics log)
    {
        var type = el.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        // Properties are copied as raw JsonElement values, and the Inject* helpers then add or
        // override entries before everything is serialized back to JSON.
        var props = new Dictionary<string, object>();
        if (el.TryGetProperty("properties", out var pr) && pr.ValueKind == JsonValueKind.Object)
            foreach (var p in pr.EnumerateObject()) props[p.Name] = p.Value;
        // The type is resolved before the injections run, because for "stroke" it depends on the
        // untouched points property.
        var et = ParseElementType(type, props);
        if (et is null)
        {
            log.LogWarning("слайд {0}: vlsp-тип «{1}» не поддержан десктопом — пропущен", slideNo, type ?? "(нет)");
            return null;
        }
        InjectShapeSubtype(type, props);
        InjectMediaSubtype(type, props);
        InjectBaseState(el, props);
        InjectTextFitPolicy(type, props);

        // Non-finite or non-numeric coordinates become 0, and negative width or height is clamped
        // to 0, e.g. width -5 gives 0.
        var bounds = new ElementBounds(
            GetDouble(el, "x"), GetDouble(el, "y"),
            Math.Max(0, GetDouble(el, "width")), Math.Max(0, GetDouble(el, "height")),
            GetDouble(el, "rotation"));

        // element.resource.path takes priority over properties.resourcePath; either one overwrites
        // any storageKey that already existed in properties.
        if (el.TryGetProperty("resource", out var res)
            && res.ValueKind == JsonValueKind.Object
            && res.TryGetProperty("path", out var rp)
            && rp.ValueKind == JsonValueKind.String)
            props["storageKey"] = rp;
        else if (props.TryGetValue("resourcePath", out var rpv) && rpv is JsonElement repEl)
        {
            if (repEl.ValueKind == JsonValueKind.String) props["storageKey"] = repEl;
        }

        // A missing zIndex gives 0.
        int z = el.TryGetProperty("zIndex", out var zEl) && zEl.TryGetInt32(out var zv) ? zv : 0;
        string? groupId = props.TryGetValue("groupId", out var gid) && gid is JsonElement gidEl && gidEl.ValueKind == JsonValueKind.String ? gidEl.GetString() : null;
        string? groupName = props.TryGetValue("groupName", out var gn) && gn is JsonElement gnEl && gnEl.ValueKind == JsonValueKind.String ? gnEl.GetString() : null;
        // Locked only when lock is the JSON literal true; strings and numbers leave the element
        // unlocked.
        bool locked = props.TryGetValue("lock", out var lv) && lv is JsonElement { ValueKind: JsonValueKind.True };
        string? id = el.TryGetProperty("id", out var idE) && idE.ValueKind == JsonValueKind.String ? idE.GetString() : null;
        return new ImportedElement(
            et.Value,
            bounds,
            JsonSerializer.Serialize(props),
            z,
            SourceId: string.IsNullOrWhiteSpace(id) ? null : id,
            GroupId: string.IsNullOrWhiteSpace(groupId) ? null : groupId,
            IsLocked: locked){GroupName = string.IsNullOrWhiteSpace(groupId) ? null : groupName};
    }

    /// <summary>
    /// vlsp type → ElementType ядра. gif — как изображение; line/arrow/rectangle/circle — фигуры;
    /// stroke с массивом points — штрих, иначе изображение; video/audio — медиа.
    /// </summary>
    private static ElementType? ParseElementType(string? type, Dictionary<string, object> props)
    {
        // The match is case-sensitive, so "Text" or "IMAGE" fall through to null and are skipped
        // as unsupported.
        return type switch
        {
            "text" => ElementType.Text,
            "image" or "gif" => ElementType.Image,
            "line" or "arrow" or "rectangle" or "circle" => ElementType.Shape,
            "stroke" => HasPoints(props) ? ElementType.Stroke : ElementType.Image,
            "video" or "audio" => ElementType.Media,
            "3d" => ElementType.Model3D,
            "camera" => ElementType.Camera,
            "browser" => ElementType.Browser,
            "screenCapture" => ElementType.ScreenCapture,
            _ => null,
        };
    }

    /// <summary>Штрих из editor‑.vlsp: в properties есть массив points.</summary>
    private static bool HasPoints(Dictionary<string, object> props)
        => props.TryGetValue("points", out var points) && points is JsonElement { ValueKind: JsonValueKind.Array };

    /// <summary>type=video/audio переносится в свойство kind.</summary>
    private static void InjectMediaSubtype(string? type, Dictionary<string, object> props)
    {
        // Overwrites any kind already present in properties.
        if (type is "video" or "audio") props["kind"] = type;
    }

    private static void InjectShapeSubtype(string? type, Dictionary<string, object> props)
    {
        // TryAdd keeps an explicit shape from the file; for an arrow the arrow flag is always
        // forced to true.
        switch (type)
        {
            case "rectangle": props.TryAdd("shape", "rect"); break;
            case "circle": props.TryAdd("shape", "ellipse"); break;
            case "line": props.TryAdd("shape", "line"); break;
            case "arrow": props.TryAdd("shape", "line"); props["arrow"] = true; break;
        }
    }

    private static void InjectTextFitPolicy(string? type, Dictionary<string, object> props)
    {
        // Text elements get autoFit = true unless the file already sets autoFit.
        if (type == "text") props.TryAdd("autoFit", true);
    }

    private static void InjectBaseState(JsonElement el, Dictionary<string, object> props)
    {
        if (el.TryGetProperty("opacity", out var opacity)
            && opacity.ValueKind == JsonValueKind.Number)
        {
            var value = opacity.GetDouble();
            // Opacity is clamped into [0, 1], e.g. 1.7 gives 1 and -0.2 gives 0; a non-finite
            // value becomes fully opaque.
            props["opacity"] = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;
        }
        if (el.TryGetProperty("isVisible", out var visible)
            && visible.ValueKind is JsonValueKind.True or JsonValueKind.False)
            props["isVisible"] = visible.ValueKind == JsonValueKind.True;
    }

    private static int GetInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>Конечное число или 0: NaN/±∞ и нечисловые значения заменяются нулём.</summary>
    private static double GetDouble(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && double.IsFinite(v.GetDouble()) ? v.GetDouble() : 0;

    /// <summary>MIME по расширению имени ресурса.</summary>
    private static string GuessContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png"              => "image/png",
        ".jpg" or ".jpeg"   => "image/jpeg",
        ".gif"              => "image/gif",
        ".apng"             => "image/apng",
        ".bmp"              => "image/bmp",
        ".webp"             => "image/webp",
        ".flac"             => "audio/flac",
        ".mp3"              => "audio/mpeg",
        ".wav"              => "audio/wav",
        ".m4a"              => "audio/mp4",
        ".aac"              => "audio/aac",
        ".ogg" or ".oga"    => "audio/ogg",
        ".ttf"              => "font/ttf",
        ".otf"              => "font/otf",
        _                   => "application/octet-stream",
    };

    /// <summary>JSON‑настройки для speakerGuide: camelCase, имена без учёта регистра.</summary>
    private static readonly JsonSerializerOptions SpeakerJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Потоковая обёртка над записью архива с защитой по <b>фактически распакованным</b> байтам
    /// (<see cref="BytesRead"/> — то, что действительно вернулось из записи; заявленный в архиве
    /// <see cref="ZipArchiveEntry.Length"/> может расходиться с реальным). Превышение лимита
    /// (в том числе при заниженном заявленном размере) — <see cref="InvalidDataException"/>, а не молчаливый клип.
    /// </summary>
    internal sealed class LimitedStream : Stream
    {
        /// <summary>
        /// The wrapped entry stream is owned by this wrapper and disposed with it.
        /// </summary>
        private readonly Stream _inner;
        private readonly long _limit;
        private readonly string _entryName;

        public LimitedStream(Stream inner, long limitBytes, string entryName)
        {
            _inner = inner;
            // A negative budget becomes 0, so with no remaining budget the first non-empty read
            // throws.
            _limit = Math.Max(0, limitBytes);
            _entryName = entryName;
        }

        /// <summary>Фактически распакованные байты (после Read*).</summary>
        public long BytesRead { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        /// <summary>
        /// Position reports the bytes counted so far, which lets readers see progress without
        /// seeking.
        /// </summary>
        public override long Position { get => BytesRead; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) =>
            Count(_inner.Read(buffer, offset, count));
        /// <summary>
        /// Every read overload goes through Count, so all bytes are counted no matter which API the
        /// sink uses.
        /// </summary>
        public override int Read(Span<byte> buffer) => Count(_inner.Read(buffer));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await _inner.ReadAsync(buffer, cancellationToken));
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        private int Count(int read)
        {
            // End of stream (0) is passed through without touching the counter.
            if (read <= 0) return read;
            BytesRead += read;
            // The check runs after counting, so the read that crosses the limit throws instead of
            // returning its bytes, e.g. with a limit of 100, reads of 60 and then 50 throw on the
            // second read at 110.
            if (BytesRead > _limit)
                throw new InvalidDataException($"Запись «{_entryName}» при распаковке превысила лимит {_limit} байт "
                                             + "(заявленный в архиве размер занижен) — файл отклонён");
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper also closes the underlying archive entry stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
        public override async ValueTask DisposeAsync()
        {
            await _inner.DisposeAsync();
            await base.DisposeAsync();
        }
    }
}
