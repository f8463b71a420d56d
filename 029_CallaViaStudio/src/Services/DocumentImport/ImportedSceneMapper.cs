/*
 * Converts parsed slides from imported documents into editor scenes. Map walks the slides and
 * MapSlide builds each scene's metadata and background. MapElement sends every imported element,
 * by type, to a mapper that turns its JSON properties into a property bag for ElementTypeRegistry,
 * and the animation importers then attach entries to elements already in the scene. Positions
 * arrive as fractions of the slide and are scaled to a 1920-pixel-wide canvas whose height keeps
 * the source aspect ratio; point sizes use PtToCanvasPx and HTML design sizes use DesignToCanvas.
 * Across one Map call the instance shares a font-substitution log and a cache of PDF shaping
 * typefaces that Map disposes when it finishes.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

using ElementType = CallaVia.Studio.Services.DocumentImport.Parsing.ElementType;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// The canvas scale is fixed per instance at construction, so one instance maps documents of a
/// single page size. Map can still be called again, because it clears the substitution log at the
/// start and releases the typeface cache at the end.
/// </summary>
internal sealed class ImportedSceneMapper
{
    // Дизайн HTML → пиксели холста редактора.
    private const double DesignToCanvas = 1.5;
    /// <summary>
    /// Canvas pixels per source point. With the default 960-point source width this is 1920 / 960 =
    /// 2; for a 720-point 4:3 source it is about 2.667. Used for shape stroke widths, shadows and
    /// pen thickness.
    /// </summary>
    private readonly double PtToCanvasPx;
    private const double CanvasWidth = 1920;
    /// <summary>
    /// Derived so that width over height matches the source: 960×540 gives 1080 and 720×540 gives
    /// 1440. Vertical bounds fractions and normalized line points are multiplied by this height.
    /// </summary>
    private readonly double CanvasHeight;

    /// <summary>
    /// Resolves storage keys from the parsed document to extracted files on disk; image, media,
    /// model, font and PDF fragment lookups all go through it.
    /// </summary>
    private readonly FolderImageSink _sink;
    /// <summary>
    /// Receives non-fatal problems. Mappers log a warning and skip rather than throw, except where
    /// a required stored resource is missing.
    /// </summary>
    private readonly IImportDiagnostics _log;
    /// <summary>
    /// Chooses between scene IDs derived from source IDs and fresh random ones.
    /// </summary>
    private readonly ImportedIdentity _identity;
    // Embedded fonts from the source document.
    private readonly IReadOnlyList<TextFontResource> _embeddedFonts;

    /// <summary>
    /// Maps an original first family name to the face used instead. ResolveImportedFontFamily fills
    /// it, and it reflects only the latest Map call because Map clears it first.
    /// </summary>
    internal IReadOnlyDictionary<string, string> FontSubstitutions => _fontSubstitutions;

    /// <summary>
    /// Case-insensitive, so a family logs once however its case is spelled in the source.
    /// </summary>
    private readonly Dictionary<string, string> _fontSubstitutions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shaping resources for PDF baseline text, keyed by family, weight and italic flag. The flag
    /// records whether the typeface was loaded here from an embedded file and must therefore be
    /// disposed together with the shaper.
    /// </summary>
    private readonly Dictionary<(string Family, int Weight, bool Italic), (SKTypeface Typeface, SKShaper Shaper, bool OwnsTypeface)> _pdfTypefaces = new();

    public ImportedSceneMapper(
        FolderImageSink sink,
        IImportDiagnostics log,
        Size2D? sourceSizePoints = null,
        IReadOnlyList<TextFontResource>? embeddedFonts = null,
        ImportedIdentity identity = ImportedIdentity.Fresh)
    {
        // Rejects values cast from integers outside the enum. MapSlide checks only for
        // PreserveSource and would otherwise treat any other value as fresh.
        if (!Enum.IsDefined(identity))
            throw new ArgumentOutOfRangeException(nameof(identity));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _identity = identity;
        _embeddedFonts = embeddedFonts ?? [];
        // Without a source size the mapper assumes a 960×540-point page, which is 16:9.
        var source = sourceSizePoints ?? new Size2D(960, 540);
        // A zero, negative, NaN or infinite side would make both scale factors meaningless or
        // divide by zero, so construction fails instead.
        if (!double.IsFinite(source.Width) || !double.IsFinite(source.Height) || source.Width <= 0 || source.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceSizePoints));
        // Preserve the imported document's aspect ratio. The widescreen 1920×1080
        // default otherwise squashes 4:3 slide geometry back to 16:9 before it
        // reaches the canvas; JPRES and PPTX elements use the same inch/point basis.
        PtToCanvasPx = CanvasWidth / source.Width;
        CanvasHeight = CanvasWidth * source.Height / source.Width;
    }

    /// <summary>
    /// Maps slides in order, numbering them from 1 for titles and log messages, and keeps scene IDs
    /// unique within the result. Cancellation is checked once per slide, so a slide already being
    /// mapped finishes before the token is honored.
    /// </summary>
    public List<Scene> Map(List<ImportedSlide> slides, CancellationToken ct = default)
    {
        try
        {
            // Substitutions are recorded per run; clearing here keeps FontSubstitutions from
            // reporting families seen in an earlier document.
            _fontSubstitutions.Clear();
            var result = new List<Scene>(slides.Count);
            var number = 0;
            var usedSceneIds = new HashSet<Guid>(slides.Count);
            foreach (var slide in slides)
            {
                ct.ThrowIfCancellationRequested();
                number++;
                var scene = MapSlide(slide, number);
                var originalId = scene.Metadata.Id;
                var collision = 0;
                // HashSet.Add returns false on a repeat, so a duplicate receives an ID derived
                // from the original plus a counter. A second slide with ID X gets the GUID for
                // "duplicate-slide:X:1"; if that is taken too, the counter moves on to 2.
                while (!usedSceneIds.Add(scene.Metadata.Id))
                {
                    scene.Metadata.Id = StableSerializedIdentity.ToInternalGuid(
                        $"duplicate-slide:{originalId:N}:{++collision}");
                }
                // Logs once per renamed slide and cites the original ID, after the loop has found
                // a free one.
                if (scene.Metadata.Id != originalId)
                    _log.LogWarning("слайд {0}: ID {1} повторяется в файле — слайду дан новый ID.",
                        number, originalId);
                result.Add(scene);
            }
            return result;
        }
        finally
        {
            // Runs even when mapping throws or is cancelled. Every cached shaper is disposed, but
            // a typeface only when this class loaded it itself; faces obtained from
            // SharedTypefaceCache are not disposed here.
            foreach (var entry in _pdfTypefaces.Values)
            {
                entry.Shaper.Dispose();
                if (entry.OwnsTypeface)
                    entry.Typeface.Dispose();
            }
            // Clearing lets the next Map call rebuild the cache instead of reaching disposed
            // objects.
            _pdfTypefaces.Clear();
        }
    }

    /// <summary>
    /// Builds one scene in a fixed order: metadata, then elements, then the two animation imports
    /// that need the element ID maps, then preserved opaque elements and source data. Elements must
    /// be added before animations, because both importers look their targets up in the scene.
    /// </summary>
    private Scene MapSlide(ImportedSlide slide, int slideNo)
    {
        // PreserveSource derives the ID from the slide's source ID, or from its number and name
        // when it has none, instead of generating a random GUID as Fresh does. Untitled slides are
        // named "Слайд" followed by their number.
        var metadata = new SceneMetadata
        {
            Id = _identity == ImportedIdentity.PreserveSource
                ? StableSerializedIdentity.ToInternalGuid(slide.SourceId ?? $"imported-slide:{slideNo}:{slide.Name}")
                : Guid.NewGuid(),
            Title = string.IsNullOrWhiteSpace(slide.Name) ? $"Слайд {slideNo}" : slide.Name!,
            Size = new Size2D(CanvasWidth, CanvasHeight),
            Transition = slide.Transition,
            Speaker = slide.Speaker,
        };
        // For slides carrying JPRES source data the default background color is cleared. An
        // explicit background color parsed just below still overrides this.
        if (slide.ExtensionData?.ContainsKey("jpresSource") == true)
        {
            // Source bytes are the fidelity mechanism; explicit editor resources
            // below preserve adaptive layers and desktop timelines individually.
            metadata.BackgroundColor = null;
        }

        // Цвет фона: у HTML-слайдов class="bg-..." CSS-классом, а не цветом элемента.
        if (TryParseCssColor(slide.BackgroundColor, out var bg))
            metadata.BackgroundColor = bg;
        else if (!string.IsNullOrEmpty(slide.BackgroundColor))
            _log.LogWarning("слайд {0}: цвет фона «{1}» не распознан — взят фон по умолчанию.", slideNo, slide.BackgroundColor);

        // Текст читки автора — в сценарий слайда (и в сайдкар отдельно).
        if (!string.IsNullOrWhiteSpace(slide.PrompterText))
            metadata.TeleprompterText = slide.PrompterText;

        // PPTX: картинка фона слайда ложится фоновым ресурсом сцены.
        var bgImage = _sink.TryGetPath(slide.BackgroundImageKey);
        // The sink returns a path only when it holds the extracted file, so an unknown or missing
        // key just means no background image.
        if (bgImage != null)
        {
            // Without an explicit slide color the default fill is removed so the image is not
            // drawn over it. A color parsed above is kept underneath the image.
            if (string.IsNullOrWhiteSpace(slide.BackgroundColor))
                metadata.BackgroundColor = null;   // картинка перекрывает дефолт
            // SVG backgrounds are rasterized to PNG first; other formats are referenced as they
            // are.
            metadata.BackgroundResource = ResourceReference.Image(PrepareBackgroundImage(bgImage));
        }

        var scene = new Scene(metadata);
        // Two maps are built: parser Guid to scene element ID for the PPTX animation JSON, and
        // source ID string to scene element ID for HTML-runtime presets. Empty Guids and empty
        // source IDs are not recorded, so animations aimed at them are skipped as unmapped.
        var idMap = new Dictionary<Guid, string>();
        var sourceIdMap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in slide.Elements)
        {
            // A null result means the element was skipped and already logged, so it gets no ID
            // mapping.
            var mapped = MapElement(element, slideNo);
            if (mapped is not null)
            {
                scene.AddElement(mapped);
                if (element.Id != Guid.Empty)
                    idMap[element.Id] = mapped.Id;
                if (!string.IsNullOrEmpty(element.SourceId))
                    sourceIdMap[element.SourceId!] = mapped.Id;
            }
        }
        // PPTX animations are imported before preset animations, so their entries enter the store
        // first.
        ImportAnimationsInto(scene, slide, idMap, slideNo);
        ImportPresetAnimationsInto(scene, slide, sourceIdMap, slideNo);
        // Semantic elements with no editor-owned controls are preserved by the
        // serializer, not flattened into images and not exposed as empty controls.
        foreach (var preserved in slide.PreservedElements)
            scene.AddPreservedOpaqueElement(JpresSourceResources.Resolve(preserved, _sink));
        // Slide-level source extension data is attached last, once elements and animations exist.
        JpresSourceData.AttachScene(scene, slide.ExtensionData);
        return scene;
    }

    /// <summary>PPTX-SVG background is vector geometry, not an importable raster.</summary>
    private static string PrepareBackgroundImage(string path)
    {
        // Non-SVG paths come back unchanged and no file is written.
        if (!SvgImageDocument.IsSvgPath(path))
            return path;

        using var file = File.OpenRead(path);
        using var document = SvgImageDocument.Load(file);
        // The SVG is rendered through SvgImageDocument.Rasterize with 4096 as its argument and
        // then encoded to PNG. A failed encode aborts the import with InvalidDataException.
        using var rasterSlide = document.Rasterize(4096);
        using var image = SKImage.FromBitmap(rasterSlide);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("Cannot encode imported slide background.");
        // The PNG is written next to the source under a GUID name. FileMode.CreateNew makes the
        // write fail rather than overwrite if such a file already exists.
        var target = Path.Combine(Path.GetDirectoryName(path)!, $"background_{Guid.NewGuid():N}.png");
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        data.SaveTo(output);
        return target;
    }

    /// <summary>
    /// Анимации PPTX (<see cref="ImportedSlide.Animations"/> — JSON из pptx-служки) → сцена.
    /// </summary>
    private void ImportAnimationsInto(Scene scene, ImportedSlide slide, Dictionary<Guid, string> idMap, int slideNo)
    {
        // Blank JSON means the slide has no PPTX animations. Only JsonException is caught below,
        // so malformed JSON drops this slide's animations with a warning while other failures
        // propagate.
        if (string.IsNullOrWhiteSpace(slide.Animations))
            return;
        IReadOnlyList<PptxAnimationDto> dtos;
        try { dtos = PptxAnimationJson.Deserialize(slide.Animations); }
        catch (JsonException ex) { _log.LogWarning(ex, "PPTX слайд {Index}: битый JSON анимаций — пропущены.", slideNo); return; }

        // Постановка батчем: расписание пересчитывается один раз.
        bool motionPath = dtos.Any(dto => dto.Timing is not null);
        var batch = new List<AnimationEntry>();
        // Lookup by scene element ID, built once. It holds the IDs after the SourceId override in
        // MapElement, which are the values idMap stores.
        var elementsById = scene.Elements.ToDictionary(element => element.Id, StringComparer.Ordinal);
        // Each distinct source entry ID gets one new GUID string, so ReferenceEntryId links
        // between entries survive the renaming. Duplicate IDs in the JSON share the same new ID.
        var entryIds = dtos
            .Select(dto => dto.Id)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        // Interaction sequences are renamed the same way, so entries that share a source sequence
        // ID still share one after import.
        var sequenceIds = dtos
            .Where(dto => dto.Interaction is not null)
            .Select(dto => dto.Interaction!.SequenceId)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        // Processed in source order, and the batch keeps that order when it is added to the store.
        foreach (var dto in dtos.OrderBy(d => d.Order))
        {
            // The pseudo-element "slide" describes a slide transition, which this path does not
            // import; only "slide-cut" passes without a warning.
            if (dto.ElementId == "slide")
            {
                if (dto.Effect != "slide-cut")   // cut — дефолт десктопа; прочее этим путём не переносится
                    _log.LogWarning("PPTX слайд {Index}: переход слайда «{Effect}» не переносится этим путём импорта.", slideNo, dto.Effect);
                continue;
            }
            // The element ID must parse as a Guid that idMap knows, meaning an element that
            // MapElement did not skip.
            if (!Guid.TryParse(dto.ElementId, out var jprId)
                || !idMap.TryGetValue(jprId, out var elementId))
            {
                _log.LogWarning("PPTX слайд {Index}: анимация «{Effect}» ссылается на непереносённый элемент — пропущена.", slideNo, dto.Effect);
                continue;
            }
            // An effect is imported only if MapAnimationPreset finds an ID and the catalog knows
            // that ID. The kind comes from the DTO's type string either way.
            var presetId = MapAnimationPreset(dto.Effect, dto.Type, out var kind);
            if (presetId is null || AnimationPresetCatalog.FindById(presetId) is not { } preset)
            {
                _log.LogWarning("PPTX слайд {Index}: эффект «{Effect}» ({Type}) без аналога в Studio — пропущен.", slideNo, dto.Effect, dto.Type);
                continue;
            }
            var element = elementsById[elementId];
            // An interaction keeps its renamed sequence. Its source element is translated through
            // idMap and becomes null when that element was not imported.
            AnimationInteractionOptions? interaction = dto.Interaction is null ? null
                : new AnimationInteractionOptions(
                    sequenceIds[dto.Interaction.SequenceId],
                    Guid.TryParse(dto.Interaction.SourceElementId, out var sourceDocumentId)
                        && idMap.TryGetValue(sourceDocumentId, out var sourceElementId)
                        ? sourceElementId : null,
                    dto.Interaction.Restart);
            // The two animation-relative trigger strings are matched here; everything else goes
            // through MapTrigger, which falls back to Simple for unknown text. Delay is clamped at
            // zero. A duration of 0 becomes 500 ms without motion paths and stays 0 with them.
            var entry = new AnimationEntry(
                elementId,
                preset.Id,
                kind,
                TimeSpan.FromMilliseconds(motionPath ? Math.Max(0, dto.Duration) : (dto.Duration > 0 ? dto.Duration : 500)),
                TimeSpan.FromMilliseconds(Math.Max(0, dto.Delay)),
                dto.Trigger switch
                {
                    "with-animation" => AnimationTrigger.WithAnimation,
                    "after-animation" => AnimationTrigger.AfterAnimation,
                    _ => MapTrigger(dto.Trigger),
                },
                null,
                entryIds[dto.Id],
                motionPath ? EasingType.Linear : null,
                motionPath ? AnimationPlaybackMode.OneShot : AnimationPlaybackMode.Main)
            {
                // Missing timing falls back to the defaults. A reference to an entry that is not
                // in this slide's JSON is kept as its raw source string.
                Timing = dto.Timing ?? AnimationTimingOptions.Default,
                Interaction = interaction,
                ReferenceEntryId = dto.ReferenceEntryId is null ? null
                    : entryIds.GetValueOrDefault(dto.ReferenceEntryId, dto.ReferenceEntryId),
            };
            // The preset's tracks are materialized against the target element first, so the
            // imported rotation or scale tracks set below replace the preset's tracks on the same
            // properties.
            PresetMaterializer.Apply(entry, preset, element);
            if (dto.Rotation is { } rotation)
                ApplyImportedRotation(entry, rotation);
            if (dto.Scale is { } scale)
                ApplyImportedScale(entry, element.Bounds, scale);
            batch.Add(entry);
        }
        using (scene.AnimationStore.DeferScheduleUpdates())
        {
            foreach (var entry in batch)
                scene.AnimationStore.AddEntry(entry);
        }
    }

    /// <summary>
    /// Rotation is written to the RotationOffset timeline as a straight from-to keyframe pair.
    /// </summary>
    private static void ApplyImportedRotation(AnimationEntry entry, PptxRotationAnimation rotation)
        => SetImportedTransformTrack(entry, "RotationOffset", rotation.From, rotation.To);

    /// <summary>
    /// Scales about the element's center by animating size and position together. Example: X 100,
    /// width 200, FromX 0.5 gives width 100 and X = 100 + 200·0.5/2 = 150, so the center stays at
    /// 200; ToX 1 returns to width 200 at X 100.
    /// </summary>
    private static void ApplyImportedScale(AnimationEntry entry, Rect2D bounds, PptxScaleAnimation scale)
    {
        SetImportedTransformTrack(entry, "Bounds.Width", bounds.Width * scale.FromX, bounds.Width * scale.ToX);
        SetImportedTransformTrack(entry, "Bounds.Height", bounds.Height * scale.FromY, bounds.Height * scale.ToY);
        SetImportedTransformTrack(
            entry, "Bounds.X",
            bounds.X + bounds.Width * (1 - scale.FromX) / 2,
            bounds.X + bounds.Width * (1 - scale.ToX) / 2);
        SetImportedTransformTrack(
            entry, "Bounds.Y",
            bounds.Y + bounds.Height * (1 - scale.FromY) / 2,
            bounds.Y + bounds.Height * (1 - scale.ToY) / 2);
    }

    /// <summary>
    /// Replaces any existing keyframes on the path with a linear pair at 0 and at Duration. For a
    /// zero-duration entry a single keyframe at time 0 carries the end value, so two keys never
    /// share an instant.
    /// </summary>
    private static void SetImportedTransformTrack(AnimationEntry entry, string path, double from, double to)
    {
        var track = entry.GetOrCreateTimeline<double>(path);
        track.Clear();
        if (entry.Duration > TimeSpan.Zero)
            track.Add(new KeyFrame<double>(TimeSpan.Zero, from, BuiltInEasing.Linear));
        track.Add(new KeyFrame<double>(entry.Duration, to, BuiltInEasing.Linear));
    }

    /// <summary>Generic HTML-runtime library animations that are valid in the editor.</summary>
    private void ImportPresetAnimationsInto(
        Scene scene, ImportedSlide slide, Dictionary<string, string> sourceIdMap, int slideNo)
    {
        // A null or empty preset list means there is nothing to import.
        if (slide.PresetAnimations is not { Count: > 0 } presetAnimations)
            return;
        // Presets address elements by source ID string through sourceIdMap, unlike PPTX effects,
        // which use Guids.
        foreach (var animation in presetAnimations.OrderBy(a => a.Order))
        {
            if (!sourceIdMap.TryGetValue(animation.ElementId, out var elementId))
            {
                _log.LogWarning("слайд {0}: анимация «{1}» ссылается на непереносённый элемент — пропущена.", slideNo, animation.Preset);
                continue;
            }
            // Preset IDs must exist in the catalog verbatim; no name mapping happens here.
            var preset = AnimationPresetCatalog.FindById(animation.Preset);
            if (preset is null)
            {
                _log.LogWarning("слайд {0}: пресет «{1}» неизвестен десктопу — анимация пропущена.", slideNo, animation.Preset);
                continue;
            }
            // The values in sourceIdMap are IDs of elements that MapSlide added to this scene.
            var element = scene.Elements.First(e => e.Id == elementId);
            // Loop and ping-pong entries keep a zero duration, because there it is the cycle
            // period; other modes replace zero or negative durations with 500 ms. Delay is clamped
            // at zero, and easing and playback mode come straight from the source.
            var entry = new AnimationEntry(
                elementId, preset.Id, preset.Kind,
                // For continuous presets HTML duration is meaningful only as the
                // period of one cycle.
                TimeSpan.FromMilliseconds(animation.PlaybackMode is AnimationPlaybackMode.Loop or AnimationPlaybackMode.PingPong
                    ? Math.Max(0, animation.DurationMs)
                    : (animation.DurationMs > 0 ? animation.DurationMs : 500)),
                TimeSpan.FromMilliseconds(Math.Max(0, animation.DelayMs)),
                MapTrigger(animation.Trigger),
                easingOverride: animation.Easing,
                playbackMode: animation.PlaybackMode);
            PresetMaterializer.Apply(entry, preset, element);
            // Added one at a time, without the schedule deferral used for the PPTX batch.
            scene.AnimationStore.AddEntry(entry);
            // Unrecognized source fields are stored on the scene under the new entry's ID.
            if (animation.ExtensionData is { Count: > 0 })
                scene.PreserveImportedAnimationMetadata(entry.Id, animation.ExtensionData);
        }
    }

    /// <summary>PPTX-эффект и его тип (вход/выход/выделение) → ID пресета десктопа.</summary>
    internal static string? MapAnimationPreset(string effect, string type, out AnimationPresetKind kind)
    {
        // Type strings are matched loosely. Any type containing "emphasis" gives Emphasis; exactly
        // "out" or a type containing "exit" gives Exit; anything else, including an empty string,
        // gives Entrance.
        kind = type.Contains("emphasis", StringComparison.OrdinalIgnoreCase)
            ? AnimationPresetKind.Emphasis
            : type.Equals("out", StringComparison.OrdinalIgnoreCase) || type.Contains("exit", StringComparison.OrdinalIgnoreCase)
                ? AnimationPresetKind.Exit
                : AnimationPresetKind.Entrance;
        // Emphasis has no direction, so every directional case below fails for it and yields null.
        string? direction = kind switch
        {
            AnimationPresetKind.Entrance => "in",
            AnimationPresetKind.Exit => "out",
            AnimationPresetKind.Emphasis => null,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
        var emphasis = kind == AnimationPresetKind.Emphasis;
        // Examples: ("fly-in-up", "entr") gives "slide.in.bottom"; ("fly-in-up", "exit") gives
        // "slide.out.bottom"; ("wipe", "entr") gives "fade.in"; ("pulse", "entr") gives null
        // because pulse maps only as emphasis; ("fade", "emphasis") gives null. Unknown effects
        // also give null, and the caller skips them.
        return effect switch
        {
            "pulse" when emphasis => "pulse.emphasis",
            "spin" when emphasis => "spin.emphasis",
            "grow-shrink" when emphasis => "grow-shrink.emphasis",
            "fade" or "wipe" when direction is not null => "fade." + direction,
            "zoom" when direction is not null => "zoom." + direction,
            "fly-in-left" when direction is not null => "slide." + direction + ".left",
            "fly-in-right" when direction is not null => "slide." + direction + ".right",
            "fly-in-up" when direction is not null => "slide." + direction + ".bottom",
            "fly-in-down" when direction is not null => "slide." + direction + ".top",
            _ => null,
        };
    }

    /// <summary>Onclick/AfterPrevious/WithPrevious — текстовый триггер → триггер анимации.</summary>
    internal static AnimationTrigger MapTrigger(string trigger)
        => trigger.ToLowerInvariant() switch
        {
            "onclick" or "click" => AnimationTrigger.OnClick,
            "afterprevious" or "after-previous" => AnimationTrigger.AfterPreviousAnimation,
            "withprevious" or "with-previous" => AnimationTrigger.WithPreviousAnimation,
            _ => AnimationTrigger.Simple,
        };

    /// <summary>
    /// Post-processing shared by all element types. It parses the JSON properties once, converts
    /// fractional bounds to canvas pixels and dispatches by type. It then applies ID, stacking,
    /// opacity, visibility, grouping, locking, control visibility and rotation. The JsonDocument is
    /// disposed on return, so mappers copy every value they need into their bags.
    /// </summary>
    private SceneElement? MapElement(ImportedElement element, int slideNo)
    {
        using var doc = JsonDocument.Parse(element.PropertiesJson);
        var props = doc.RootElement;
        // Bounds arrive as fractions of the slide: X 0.25 and Width 0.5 on the 1920-wide canvas
        // give X 480 and width 960. Y and height use CanvasHeight.
        var bounds = new Rect2D(
            element.Bounds.X * CanvasWidth,
            element.Bounds.Y * CanvasHeight,
            element.Bounds.Width * CanvasWidth,
            element.Bounds.Height * CanvasHeight);

        // Each mapper logs and returns null when it cannot build an element; types without a
        // mapper are skipped the same way.
        SceneElement? mapped = element.Type switch
        {
            ElementType.Text => MapText(props, bounds, element, slideNo),
            ElementType.Image => MapImage(props, bounds, element, slideNo),
            ElementType.Shape => MapShape(props, bounds, element, slideNo),
            ElementType.Path => MapStroke(props, bounds, slideNo),
            ElementType.Media => MapMedia(props, bounds, element, slideNo),
            ElementType.Model3D => MapModel3D(props, bounds, slideNo),
            ElementType.Camera => MapCamera(props, bounds),
            ElementType.Browser => MapBrowser(props, bounds, slideNo),
            ElementType.ScreenCapture => MapScreenCapture(props, bounds),
            _ => Skip(slideNo, $"тип {element.Type} (парсеры его не порождают)"),
        };
        if (mapped is null)
            return null;

        // A non-blank source ID replaces the registry-generated element ID, and MapSlide then
        // records this final ID in its maps.
        if (!string.IsNullOrWhiteSpace(element.SourceId))
            mapped.Id = element.SourceId!;
        if (element.ZIndex != 0)     // проставляет PPTX; у HTML-слайдов z — порядок в файле
            mapped.ZIndex = element.ZIndex;
        // Альфу трогаем только если задана не дефолтом.
        var opacity = GetDouble(props, "opacity", 1);
        // Values below 1 are applied, with negatives clamped to 0; values of 1 or more are ignored
        // and leave the element default.
        if (opacity < 1)
            mapped.Opacity = (float)Math.Max(0, opacity);
        // Hidden state can come from either the JSON flag or the parsed element, and neither can
        // make an element visible again.
        if (props.TryGetProperty("isVisible", out var isVisible) && isVisible.ValueKind == JsonValueKind.False)
            mapped.IsVisible = false;
        if (!element.IsVisible)
            mapped.IsVisible = false;
        // Group membership is copied only when a group ID exists, so a group name without an ID is
        // dropped.
        if (!string.IsNullOrEmpty(element.GroupId))
        {
            mapped.GroupId = element.GroupId;
            mapped.GroupName = element.GroupName;     // null → дефолт десктопа
        }
        if (element.IsLocked)
            mapped.IsLocked = true;
        // JPRES writes `false` only when a web control is explicitly hidden. PPTX
        // parsers do not report such a flag, so their elements retain their own
        // desktop default.
        if (props.TryGetProperty("showInteractiveControls", out var controlsVisibility)
            && controlsVisibility.ValueKind is JsonValueKind.True or JsonValueKind.False)
            mapped.ShowInteractiveControls = controlsVisibility.GetBoolean();
        // Rotations within ±0.01 count as zero and leave the default untouched.
        if (Math.Abs(element.Bounds.Rotation) > 0.01)
            mapped.Rotation = (float)element.Bounds.Rotation;
        // Source data from the properties is attached after every other setting on the element.
        JpresSourceData.AttachElement(mapped, props);

        return mapped;
    }

    /// <summary>
    /// Media needs an extracted file or a URL, and both are stored when both exist. The kind string
    /// picks the element type: "gif" becomes an image element, "audio" an audio element, and
    /// anything else, including no kind, a video element.
    /// </summary>
    private SceneElement? MapMedia(JsonElement props, Rect2D bounds, ImportedElement element, int slideNo)
    {
        var file = _sink.TryGetPath(GetString(props, "storageKey"));
        var url = GetString(props, "sourceUrl") ?? GetString(props, "url");
        if (file is null && string.IsNullOrWhiteSpace(url))
            return Skip(slideNo, "медиа без извлечённого файла и sourceUrl");
        var kind = GetString(props, "kind");
        // loop defaults to true and is false only when the JSON holds an explicit false. Volume is
        // clamped to 0..1 and written under two keys with the same value, so 1.4 becomes 1.
        var bag = new Dictionary<string, object?>
        {
            ["autoplay"] = GetBool(props, "autoplay"),
            ["loop"] = !props.TryGetProperty("loop", out var loop)
                || loop.ValueKind is JsonValueKind.True or JsonValueKind.False ? loop.ValueKind != JsonValueKind.False : true,
            ["volume"] = Math.Clamp(GetDouble(props, "volume", 1), 0, 1),
            ["audioVolume"] = Math.Clamp(GetDouble(props, "volume", 1), 0, 1),
        };
        if (file is not null)
            bag["sourcePath"] = file;
        if (!string.IsNullOrWhiteSpace(url))
            bag["directUrl"] = url;
        // Optional flags are copied only when the JSON holds a real boolean, so absent flags keep
        // the element defaults.
        foreach (var key in new[] { "hideOverlay", "showName", "showSoundIcon" })
            if (props.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                bag[key] = value.GetBoolean();
        CopyString(props, bag, "sourceName");
        string typeName = kind switch { "gif" => "image", "audio" => "audio", _ => "video" };
        return ElementTypeRegistry.Instance.CreateElement(typeName, bag, bounds);
    }

    private SceneElement? MapModel3D(JsonElement props, Rect2D bounds, int slideNo)
    {
        // A native model needs its stored file. A missing resource throws and stops the import
        // rather than creating a placeholder.
        if (GetBool(props, "nativeModel3d"))
        {
            var nativePath = _sink.TryGetPath(GetString(props, "storageKey"))
                ?? throw new InvalidDataException("JPRES native model resource is missing.");
            return ElementTypeRegistry.Instance.CreateElement(
                "native_model3d",
                JpresAdditionalObjectReader.ReadNativeProperties(props, nativePath),
                bounds);
        }
        // For editable models, kind selects the content (surface 0, primitive 1, anything else 2)
        // and shape selects the primitive (sphere 1 to torus 4, otherwise 0). Numeric fields fall
        // back to the defaults shown when absent or non-finite, and the source's segments value
        // becomes gridResolution.
        var jprKind = GetString(props, "kind");
        var bag = new Dictionary<string, object?>
        {
            ["contentKindIndex"] = jprKind switch { "surface" => 0d, "primitive" => 1d, _ => 2d },
            ["primitiveShapeIndex"] = GetString(props, "shape") switch
            {
                "sphere" => 1d,
                "cylinder" => 2d,
                "cone" => 3d,
                "torus" => 4d,
                _ => 0d,
            },
            ["autoRotate"] = GetBool(props, "autoRotate"),
            ["autoRotateSpeed"] = GetDouble(props, "autoRotateSpeed", 3),
            ["transparentBackground"] = true,
            ["functionExpression"] = GetString(props, "formula") ?? "sin(x) + cos(y)",
            ["xMin"] = GetDouble(props, "xMin", -4),
            ["xMax"] = GetDouble(props, "xMax", 4),
            ["yMin"] = GetDouble(props, "yMin", -4),
            ["yMax"] = GetDouble(props, "yMax", 4),
            ["gridResolution"] = GetDouble(props, "segments", 64),
            ["surfaceColorFrom"] = GetString(props, "colorFrom") ?? "#e2e8f0",
            ["surfaceColorTo"] = GetString(props, "colorTo") ?? "#3b82f6",
            ["showAxes"] = GetBool(props, "showAxes"),
            ["showGrid"] = GetBool(props, "showGrid"),
            ["showTicks"] = GetBool(props, "showTicks"),
            ["metalness"] = GetDouble(props, "metalness", 0.1),
            ["roughness"] = GetDouble(props, "roughness", 0.6),
            ["wireframe"] = GetBool(props, "wireframe"),
        };
        // A missing model file is reported only for kind "model"; surfaces and primitives do not
        // need a file.
        var modelPath = _sink.TryGetPath(GetString(props, "storageKey"));
        if (modelPath is not null)
            bag["sourcePath"] = modelPath;
        else if (jprKind == "model")
            _log.LogWarning("слайд {0}: файл 3D-модели не найден — создана редактируемая заготовка.", slideNo);
        // In JPRES each object is its own viewport. Preserve a generated/external
        // model's embedded background as the editable mesh color so several
        // imported models do not receive one hidden shared clear color.
        if (TryParseCssColor(GetString(props, "color"), out var objectColor))
        {
            bag["meshColorR"] = (double)objectColor.R;
            bag["meshColorG"] = (double)objectColor.G;
            bag["meshColorB"] = (double)objectColor.B;
            bag["meshColorA"] = (double)objectColor.A;
        }
        return ElementTypeRegistry.Instance.CreateElement("model3d", bag, bounds);
    }

    /// <summary>
    /// Only the device fields present in the JSON are copied; everything else keeps the camera
    /// element's defaults.
    /// </summary>
    private static SceneElement? MapCamera(JsonElement props, Rect2D bounds)
    {
        var bag = new Dictionary<string, object?>();
        CopyString(props, bag, "deviceId");
        CopyString(props, bag, "friendlyName");
        CopyNumber(props, bag, "formatWidth");
        CopyNumber(props, bag, "formatHeight");
        CopyNumber(props, bag, "formatFps");
        return ElementTypeRegistry.Instance.CreateElement("camera", bag, bounds);
    }

    /// <summary>
    /// Blank strings count as absent, so they never override element defaults.
    /// </summary>
    private static void CopyString(JsonElement props, Dictionary<string, object?> bag, string key)
    {
        var value = GetString(props, key);
        if (!string.IsNullOrWhiteSpace(value))
            bag[key] = value;
    }

    /// <summary>
    /// Only JSON numbers that convert to double are copied; a string such as "30" is ignored.
    /// </summary>
    private static void CopyNumber(JsonElement props, Dictionary<string, object?> bag, string key)
    {
        if (props.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number))
        {
            bag[key] = number;
        }
    }

    /// <summary>
    /// A blank or missing URL becomes about:blank, so the address key is set in every case.
    /// </summary>
    private SceneElement? MapBrowser(JsonElement props, Rect2D bounds, int slideNo)
    {
        var url = GetString(props, "url");
        var bag = new Dictionary<string, object?>
        {
            ["address"] = string.IsNullOrWhiteSpace(url) ? "about:blank" : url,
        };
        CopyNumber(props, bag, "zoomFactor");
        foreach (var key in new[] { "showUrl", "useIsolatedSession" })
            if (props.TryGetProperty(key, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                bag[key] = value.GetBoolean();
        return ElementTypeRegistry.Instance.CreateElement("browser", bag, bounds);
    }

    /// <summary>
    /// The properties are not read, so every screen-capture element starts from the registry
    /// defaults.
    /// </summary>
    private SceneElement? MapScreenCapture(JsonElement props, Rect2D bounds)
    {
        // Portable JPRES stores only editable module settings. Display ids,
        // timestamps and runtime state must never become authored project data.
        return ElementTypeRegistry.Instance.CreateElement(
            "screen_capture",
            new Dictionary<string, object?>(), bounds);
    }

    /// <summary>
    /// Builds the text bag in stages, and each stage may overwrite earlier keys: block style, PDF
    /// baseline fitting, explicit runs, paragraph lists, HTML rich text, paragraph metrics and PDF
    /// appearance. Sizes are multiplied by fromPx, which is 1 when the parser already produced
    /// canvas units and 1.5 otherwise, so the default 18 becomes 27.
    /// </summary>
    private SceneElement? MapText(JsonElement props, Rect2D bounds, ImportedElement element, int slideNo)
    {
        var fromPx = element.TextInCanvasUnits ? 1.0 : DesignToCanvas;
        // Every font listed on this element must be in the sink, or the import aborts with
        // InvalidDataException. Each path is validated as an archive path before lookup and is
        // replaced by the extracted file path.
        var embeddedFonts = VlspEmbeddedFonts.Read(props);
        var availableFonts = new List<TextFontResource>(embeddedFonts.Count);
        foreach (var font in embeddedFonts)
        {
            VlspEmbeddedFonts.ValidateArchivePath(font.Path);
            var resolved = _sink.TryGetPath(font.Path)
                           ?? throw new InvalidDataException($"Вложенный шрифт «{font.Family}» отсутствует в карте ресурсов.");
            availableFonts.Add(font with { Path = resolved });
        }
        // An element with its own font list uses it; otherwise the document's
        // embedded fonts apply.
        var availableFontFamilies = props.TryGetProperty("embeddedFonts", out _)
            ? availableFonts
            : _embeddedFonts;
        // Defaults: size 18 (at least 1 after scaling) and weight 700 if bold, else 400, clamped
        // to 100..900. Letter spacing is clamped to -100..500 after scaling and insets are never
        // negative. Wrapping stays on unless wrapEnabled is literally false.
        var bag = new Dictionary<string, object?>
        {
            // Canonical block geometry is stored in source points; desktop works in
            // 1920-wide canvas pixels. The inverse scale is applied only on import.
            ["text"] = GetString(props, "text") ?? string.Empty,
            ["fontSize"] = Math.Max(1, GetDouble(props, "fontSize", 18) * fromPx),
            ["letterSpacing"] = Math.Clamp(GetDouble(props, "letterSpacing", 0) * fromPx, -100, 500),
            ["fontWeight"] = Math.Clamp(GetDouble(props, "fontWeight", GetBool(props, "bold") ? 700 : 400), 100, 900),
            ["isItalic"] = GetBool(props, "italic"),
            ["isUnderline"] = GetBool(props, "underline"),
            ["isStrikethrough"] = GetBool(props, "strikethrough"),
            ["hAlign"] = (double)MapHAlign(GetString(props, "textAlign")),
            ["vAlign"] = (double)MapVAlign(GetString(props, "verticalAlign")),
            ["wrapEnabled"] = !props.TryGetProperty("wrapEnabled", out var wrap) || wrap.ValueKind != JsonValueKind.False,
            ["insetX"] = Math.Max(0, GetDouble(props, "insetX", 0) * fromPx),
            ["insetY"] = Math.Max(0, GetDouble(props, "insetY", 0) * fromPx),
            ["insetOffsetX"] = GetDouble(props, "insetOffsetX", 0) * fromPx,
            ["insetOffsetY"] = GetDouble(props, "insetOffsetY", 0) * fromPx,
            ["clipOverflow"] = GetBool(props, "clipOverflow"),
            ["scrollbarMode"] = GetDouble(props, "scrollbarMode", 0),
            ["naturalLineHeightMultiplier"] = GetDouble(props, "naturalLineHeightMultiplier", 1),
            // HTML/PPTX runs use explicit line-breaks; multi-line must not be the
            // editor's single-line Enter/Ctrl+Enter heuristic on a round-tripped scene.
            ["acceptsReturn"] = true,
        };
        // Slant is kept only for the codes 0, 1 and 2; the -1 fallback marks it absent.
        var slant = GetDouble(props, "fontSlant", -1);
        if (slant is 0 or 1 or 2)
            bag["fontSlant"] = slant;
        // A whole-number weight in range replaces the value written above. For example, 600 is
        // stored as given, while 950 fails this test and keeps the 900 clamped above.
        var weight = GetDouble(props, "fontWeight", 0);
        if (weight is >= 100 and <= 900 && weight == Math.Truncate(weight))
            bag["fontWeight"] = weight;
        // PDF adapter models explain their visual text as fragments; the text
        // remains searchable/editable through `text`. A CSS stack named by that
        // adapter is metadata, not permission to replace embedded glyphs with a
        // fallback face during render/export.
        var fontFamily = GetBool(props, "pdfTextAppearance")
            ? GetString(props, "fontFamily")
            : ResolveImportedFontFamily(GetString(props, "fontFamily"), availableFontFamilies);
        // A null or blank family leaves the element default in place.
        if (!string.IsNullOrWhiteSpace(fontFamily))
            bag["fontFamily"] = fontFamily;
        // Only a finite, non-negative threshold is kept, scaled to canvas units.
        if (props.TryGetProperty("kerningMinimumSize", out var kerningLimit)
            && kerningLimit.TryGetDouble(out var limit)
            && double.IsFinite(limit)
            && limit >= 0)
        {
            bag["kerningMinimumSize"] = limit * fromPx;
        }
        // The advance quantum must be finite and positive to be kept.
        if (props.TryGetProperty("glyphAdvanceQuantum", out var quantum)
            && quantum.TryGetDouble(out var quantumValue)
            && double.IsFinite(quantumValue) && quantumValue > 0)
        {
            bag["glyphAdvanceQuantum"] = quantumValue * fromPx;
        }
        // With a PDF baseline, the text is placed and spaced to match the PDF. The font is shaped
        // with HarfBuzz to read its ascent and natural width, and insetOffsetY and letter spacing
        // are derived from those.
        if (props.TryGetProperty("pdfBaseline", out var baselineY)
            && baselineY.TryGetDouble(out var baseline)
            && double.IsFinite(baseline))
        {
            // Cache key: the family (or Skia's default family when none was resolved), weight 700
            // or 400 from the bold flag only, and the italic flag. Entries live until Map's
            // finally block.
            var key = (fontFamily ?? SKTypeface.Default.FamilyName,
                GetBool(props, "bold") ? 700 : 400, GetBool(props, "italic"));
            if (!_pdfTypefaces.TryGetValue(key, out var typefaceData))
            {
                // A document-embedded face is loaded from its own file; any other
                // family comes from the shared typeface cache.
                var embedded = _embeddedFonts.FirstOrDefault(f => f.Family == fontFamily);
                // Only the document-level embedded fonts are consulted here, not the element's own
                // list. A family match loads the face from its file and marks it owned.
                var ownedTypeface = embedded is null ? null : SKTypeface.FromFile(embedded.Path);
                var typeface = ownedTypeface ?? SharedTypefaceCache.Get(key.Item1, key.Item2, key.Item3);
                // If creating the shaper throws, a typeface loaded here is disposed before
                // rethrowing, because it is not yet in the cache where Map would dispose it.
                try
                {
                    typefaceData = (typeface, new SKShaper(typeface), ownedTypeface is not null);
                }
                catch
                {
                    ownedTypeface?.Dispose();
                    throw;
                }
                _pdfTypefaces.Add(key, typefaceData);
            }
            // The size is read from the bag, so it is already scaled and at least 1. The font is
            // disposed at the end of this block, while the typeface and shaper stay cached.
            using var font = new SKFont(typefaceData.Typeface, (float)(double)bag["fontSize"]!, 1, 0);
            // An embedded face is shaped without hinting; shared faces keep the default.
            if (typefaceData.OwnsTypeface)
                font.Hinting = SKFontHinting.None;
            var text = (string)bag["text"]!;
            // Skia reports Ascent as a negative distance above the baseline, so adding it moves
            // the offset from the baseline up to the top of the line. Example: baseline 20, fromPx
            // 1.5, ascent -24 gives 30 − 24 = 6.
            font.GetFontMetrics(out var metrics);
            bag["insetOffsetY"] = baseline * fromPx + metrics.Ascent;
            var result = typefaceData.Shaper.Shape(text, font);
            // The pattern variables always match, so only the last three checks filter. The gap
            // between the PDF advance and the shaped width is spread over the gaps between
            // codepoints: target 300, shaped width 290 and 11 codepoints give 10 / 10 = 1 per gap.
            if (GetDouble(props, "pdfAdvance", 0) is var pdfAdvance
                && pdfAdvance * fromPx is var targetAdvance
                && result.Codepoints.Length > 1 && double.IsFinite(targetAdvance) && targetAdvance > 0)
            {
                var spacing = (targetAdvance - result.Width) / (result.Codepoints.Length - 1);
                // The spacing is applied only when its magnitude is under 40% of the font size
                // (under 9.6 at size 24); a larger correction leaves the earlier letterSpacing in
                // place.
                if (Math.Abs(spacing) < font.Size * 0.4)
                    bag["letterSpacing"] = spacing;   // glyphs and typographic origins remain PDF text geometry
            }
        }
        // A positive lineHeight is passed through unscaled as a factor.
        var lineHeight = GetDouble(props, "lineHeight", 0);
        if (lineHeight > 0)
            bag["lineHeightFactor"] = lineHeight;

        // Color components are stored as doubles in 0..255. An unparseable fill leaves the default
        // color, with no warning.
        if (TryParseCssColor(GetString(props, "fill"), out var fill))
        {
            bag["colorR"] = (double)fill.R;
            bag["colorG"] = (double)fill.G;
            bag["colorB"] = (double)fill.B;
            bag["colorA"] = (double)fill.A;
        }
        if (TryParseCssColor(GetString(props, "backgroundColor"), out var background))
        {
            bag["backgroundColorR"] = (double)background.R;
            bag["backgroundColorG"] = (double)background.G;
            bag["backgroundColorB"] = (double)background.B;
            bag["backgroundColorA"] = (double)background.A;
        }
        // autoFit is written as 1.0, and only when it is true.
        if (GetBool(props, "autoFit"))
            bag["autoFit"] = 1.0;
        // Explicit runs: each object with non-empty text becomes a span holding only the fields
        // that differ from defaults. Non-object items and runs without text are skipped.
        if (props.TryGetProperty("runs", out var rawRuns) && rawRuns.ValueKind == JsonValueKind.Array)
        {
            var runList = new List<object?>();
            foreach (var r in rawRuns.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var t = GetString(r, "text");
                if (string.IsNullOrEmpty(t)) continue;
                var span = new Dictionary<string, object?> { ["text"] = t };
                if (GetBool(r, "bold"))      span["bold"] = true;
                if (GetBool(r, "italic"))    span["italic"] = true;
                // Reuses the slant variable from the block; the same 0..2 rule applies per run.
                slant = GetDouble(r, "fontSlant", -1);
                if (slant is 0 or 1 or 2)
                    span["fontSlant"] = slant;
                if (GetBool(r, "underline")) span["underline"] = true;
                // Unlike the block weight, any value in range is accepted here, including
                // non-integers.
                var runWeight = GetDouble(r, "fontWeight", 0);
                if (runWeight is >= 100 and <= 900)
                    span["fontWeight"] = runWeight;
                // An explicit false is recorded as an override, so a run can switch off italic or
                // underline taken from the block; absence records nothing.
                if (r.TryGetProperty("italic", out var italicProperty)
                    && italicProperty.ValueKind == JsonValueKind.False)
                    span["italicOverride"] = false;
                if (r.TryGetProperty("underline", out var underlineProperty)
                    && underlineProperty.ValueKind == JsonValueKind.False)
                    span["underlineOverride"] = false;
                if (r.TryGetProperty("strikethrough", out var strikeProperty)
                    && strikeProperty.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    span["strikethrough"] = strikeProperty.GetBoolean();
                var runColor = GetString(r, "color");
                // If ExportColor yields channels 255, 0, 0 with alpha 0.5, the span gets #FF000080
                // (0.5 × 255 = 127.5, rounded to 128); an opaque color gets six hex digits.
                if (runColor is { Length: > 0 })
                {
                    // rgb()/rgba() приводится к hex; нераспознанное значение сохраняется как есть.
                    if (ExportColor.TryParse(runColor, out var red, out var green, out var blue, out var alpha))
                        span["color"] = alpha == 1 ? $"#{red:X2}{green:X2}{blue:X2}" : $"#{red:X2}{green:X2}{blue:X2}{(byte)Math.Round(alpha * 255):X2}";
                    else
                        span["color"] = runColor;
                }
                // Each run's family goes through the same substitution logic as the block, so run
                // fonts can add substitution records too.
                var runFamily = ResolveImportedFontFamily(GetString(r, "fontFamily"), availableFontFamilies);
                if (runFamily is { Length: > 0 }) span["fontFamily"] = runFamily;
                // The run size is scaled like the block size; a zero or missing size stores
                // nothing and leaves the block size in effect.
                var runSize = GetDouble(r, "fontSize", 0);
                if (runSize > 0) span["fontSize"] = runSize * fromPx;
                if (r.TryGetProperty("kerningMinimumSize", out var runKerningLimit)
                    && runKerningLimit.TryGetDouble(out var runLimit)
                    && double.IsFinite(runLimit) && runLimit >= 0)
                {
                    span["kerningMinimumSize"] = runLimit * fromPx;
                }
                // Run letter spacing is clamped to -100..500 after scaling, the same rule as the
                // block.
                if (r.TryGetProperty("letterSpacing", out var spacing)
                    && spacing.ValueKind == JsonValueKind.Number
                    && spacing.TryGetDouble(out var spacingValue)
                    && double.IsFinite(spacingValue))
                    span["letterSpacing"] = Math.Clamp(spacingValue * fromPx, -100, 500);
                // A percent baseline is stored as a fraction, so 33 becomes 0.33; other units are
                // stored as given, and a zero shift is omitted.
                var runBaseline = GetDouble(r, "baseline", 0);
                if (GetString(r, "baselineUnit") == "percent")
                    runBaseline /= 100;
                if (runBaseline != 0) span["baseline"] = runBaseline;
                runList.Add(span);
            }
            // Above 10,000 runs only a warning is logged, and all runs are still passed on.
            if (runList.Count > 10000)
                _log.LogWarning("слайд {0}: rich-runs {1} > {2}; форматирование хвоста будет объединено без потери текста",
                    slideNo, runList.Count, 10000);
            // Runs are stored only when they add something: more than one run, or a single run
            // with styling keys or with text that differs from the block text. A single bare run
            // equal to the text is omitted.
            if (runList.Count > 1 || (runList.Count == 1 &&
                    (((Dictionary<string, object?>)runList[0]!).Count > 1
                        || !Equals(((Dictionary<string, object?>)runList[0]!).GetValueOrDefault("text"), bag["text"]))))
                bag["runs"] = runList;
        }
        // List handling reads the bag's text to count paragraphs, so it must follow the text and
        // run setup above.
        MapParagraphLists(props, bag, slideNo);
        if (GetBool(props, "htmlParagraphLists"))
            bag["htmlParagraphLists"] = true;

        // HTML rich text, when present, may replace the runs, list types and levels written above.
        // When its plain text does not match, the bag is left unchanged, and the returned opacity
        // is ignored here.
        var html = GetString(props, "html");
        if (html is { Length: > 0 })
        {
            ApplyRichTextHtml(bag, html, (float)fromPx, _log, $"слайд {slideNo}", out _);
        }

        // PPTX paragraphs[] — список параграфов с горизонтальным выравниванием.
        if (props.TryGetProperty("paragraphs", out var paragraphs)
            && paragraphs.ValueKind == JsonValueKind.Array)
        {
            var list = new List<object?>();
            foreach (var p in paragraphs.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                var d = new Dictionary<string, object?>();
                foreach (var jp in p.EnumerateObject())
                {
                    // String values are copied as they are. Numbers are scaled by fromPx except
                    // start, length, alignment and lineMultiplier, which are copied unscaled.
                    // Booleans, nulls and nested values are dropped.
                    if (jp.Value.ValueKind == JsonValueKind.String)
                        d[jp.Name] = jp.Value.GetString();
                    else if (jp.Value.ValueKind == JsonValueKind.Number && jp.Value.TryGetDouble(out var n))
                        d[jp.Name] = n * (jp.Name is "start" or "length" or "alignment" or "lineMultiplier" ? 1 : fromPx);
                }
                list.Add(d);
            }
            bag["paragraphs"] = list;
        }

        // PDF appearance text needs both its stored image and its fragment source, and either one
        // missing aborts the import. Absent or non-finite fragment geometry is stored as NaN.
        if (GetBool(props, "pdfTextAppearance"))
        {
            bag["pdfTextImagePath"] = _sink.TryGetPath(GetString(props, "storageKey") ?? string.Empty)
                ?? throw new InvalidDataException("PDF text appearance was not stored.");
            bag["pdfFragmentSourcePath"] = _sink.TryGetPath(GetString(props, "pdfFragmentStorageKey") ?? string.Empty)
                ?? throw new InvalidDataException("PDF text source was not stored.");
            foreach (var key in new[]
            {
                "pdfFragmentPage", "pdfFragmentX", "pdfFragmentY",
                "pdfFragmentWidth", "pdfFragmentHeight",
            })
            {
                bag[key] = GetDouble(props, key, double.NaN);
            }
        }
        // CreateElement may return null; the checks below are written to tolerate that.
        var created = ElementTypeRegistry.Instance.CreateElement("text", bag, bounds);
        // When the JSON had no runs key but the created element ended up with one run that matches
        // the block style, for instance one produced from HTML, that run is removed as redundant.
        if (!props.TryGetProperty("runs", out _)
            && created?.Properties is TextProperties { Runs: { Count: 1 } runs } block
            && MatchesBlockStyle(runs[0], block))
        {
            block.SetRuns(null);
        }
        // Embedded fonts are attached only when some are available. The element's own fonts are
        // attached in full; otherwise only document fonts whose family is used by the block or a
        // run, compared case-insensitively.
        if (created?.Properties is TextProperties typed && availableFontFamilies.Count > 0)
        {
            var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { typed.FontFamily };
            if (typed.Runs is not null)
            {
                foreach (var run in typed.Runs)
                    if (run.FontFamily is not null)
                        families.Add(run.FontFamily);
            }
            typed.SetEmbeddedFonts(embeddedFonts.Count > 0
                ? availableFonts
                : availableFontFamilies.Where(font => families.Contains(font.Family)));
        }
        return created;
    }

    /// <summary>
    /// Validates list metadata against the paragraph count of the text. Invalid data is logged and
    /// ignored, and levels are considered afterwards on every path, whatever happened to the types.
    /// </summary>
    private void MapParagraphLists(JsonElement props, Dictionary<string, object?> bag, int slideNo)
    {
        // Absent means ordinary no-list paragraphs. A recognized block type remains
        // the default for a sparse list-level override below.
        if (props.TryGetProperty("listType", out var listTypeValue)
            && TryReadListType(listTypeValue, out var listType))
        {
            bag["listType"] = listType;
        }
        else if (props.TryGetProperty("listType", out _))
        {
            _log.LogWarning("слайд {0}: некорректный listType проигнорирован; текст сохранён", slideNo);
        }

        if (!props.TryGetProperty("paragraphListTypes", out var paragraphTypes))
        {
            MapParagraphListLevels(props, bag, slideNo);
            return;
        }

        // The count comes from a throwaway TextProperties built from the bag, so paragraphs are
        // split by TextProperties.EnumerateParagraphs. The array must match that count exactly and
        // every item must be 0, 1 or 2; the first bad item stops the loop and then fails the
        // length check.
        if (paragraphTypes.ValueKind == JsonValueKind.Array)
        {
            var parser = new TextProperties();
            parser.ImportProperties(bag);
            var paragraphCount = TextProperties.EnumerateParagraphs(parser.Text).Count();
            if (paragraphTypes.GetArrayLength() == paragraphCount)
            {
                var list = new List<object?>(paragraphCount);
                foreach (var item in paragraphTypes.EnumerateArray())
                {
                    if (!TryReadListType(item, out var type))
                        break;
                    list.Add(type);
                }
                if (list.Count == paragraphCount)
                {
                    bag["paragraphListTypes"] = list;
                    MapParagraphListLevels(props, bag, slideNo);
                    return;
                }
            }
        }

        _log.LogWarning("слайд {0}: некорректный paragraphListTypes проигнорирован; сохранены текст и общий тип списка", slideNo);
        MapParagraphListLevels(props, bag, slideNo);
    }

    /// <summary>
    /// Levels must be whole numbers 0..8, one per paragraph, and must pass AreValidListLevels
    /// against the list types already in the bag; otherwise a warning is logged and no levels are
    /// stored. An absent key is silent.
    /// </summary>
    private void MapParagraphListLevels(JsonElement props, Dictionary<string, object?> bag, int slideNo)
    {
        if (!props.TryGetProperty("paragraphListLevels", out var paragraphLevels))
            return;

        var parser = new TextProperties();
        parser.ImportProperties(bag);
        var paragraphCount = TextProperties.EnumerateParagraphs(parser.Text).Count();
        if (paragraphLevels.ValueKind == JsonValueKind.Array
            && paragraphLevels.GetArrayLength() == paragraphCount)
        {
            var list = new List<int>(paragraphCount);
            foreach (var item in paragraphLevels.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Number
                    || !item.TryGetDouble(out var value)
                    || !double.IsFinite(value)
                    || value is < 0 or > 8
                    || value != Math.Truncate(value))
                {
                    break;
                }
                list.Add((int)value);
            }
            // Captures the block list type and the per-paragraph types from the bag, which may
            // include the paragraphListTypes that MapParagraphLists has just stored.
            var current = parser.CaptureParagraphLists();
            if (list.Count == paragraphCount && TextProperties.AreValidListLevels(
                paragraphCount, current.Type, current.Types, list))
            {
                // Stored as doubles, like the other numeric bag values.
                bag["paragraphListLevels"] = list.Select(level => (object?)(double)level).ToList();
                return;
            }
        }
        _log.LogWarning(
            "слайд {0}: некорректный paragraphListLevels проигнорирован; текст и маркеры сохранены",
            slideNo);
    }

    /// <summary>
    /// Accepts only the whole numbers 0, 1 and 2, so 1.5 or 3 fail. A rejected value can remain in
    /// type after TryGetDouble, so callers use it only when the result is true.
    /// </summary>
    internal static bool TryReadListType(JsonElement value, out double type)
    {
        type = 0;
        return value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out type)
            && type is >= 0 and <= 2
            && type == Math.Truncate(type);
    }

    /// <summary>
    /// Decides whether a lone run only repeats the block's own style (in which case
    /// it is dropped as redundant) or carries genuine run-level styling.
    /// </summary>
    private static bool MatchesBlockStyle(TextRun run, TextProperties block) =>
        (run.FontFamily ?? block.FontFamily) == block.FontFamily &&
        (run.FontSize ?? block.FontSize) == block.FontSize &&
        run.ResolveWeight(block.FontWeight) == block.FontWeight &&
        run.ResolveSlant(block.FontSlant) == block.FontSlant &&
        run.ResolveUnderline(block.IsUnderline) == block.IsUnderline &&
        run.ResolveStrikethrough(block.IsStrikethrough) == block.IsStrikethrough &&
        (run.LetterSpacing ?? block.LetterSpacing) == block.LetterSpacing &&
        run.BaselineShift == 0 &&
        (run.ColorHex is null || ExportColor.TryParse(run.ColorHex, out var r, out var g, out var b, out var a) &&
            r == block.ColorR && g == block.ColorG && b == block.ColorB &&
            Math.Round(a * 255) == block.ColorA);

    /// <summary>
    /// Reconciles HTML rich text with the bag's canonical text. The HTML is parsed into runs and
    /// list data; if its concatenated text equals the bag text, runs and lists are written back,
    /// otherwise the bag is kept and a warning may be logged. Returns the uniform opacity taken out
    /// in canonical mode, otherwise 1, and sets applied only when the bag is updated.
    /// </summary>
    internal static float ApplyRichTextHtml(
        Dictionary<string, object?> bag,
        string html,
        float designToCanvas,
        IImportDiagnostics log,
        string context,
        out bool applied,
        bool canonical = false)
    {
        applied = false;
        // The bag is imported into a TextProperties to read the existing font size, runs and
        // paragraph list types for later comparison.
        var text = bag.GetValueOrDefault("text") as string ?? string.Empty;
        var native = new TextProperties();
        native.ImportProperties(bag);
        var fontSize = native.FontSize;
        // A non-finite size is passed to the parser as a null minimum size.
        var minimumFontSize = float.IsFinite(fontSize) ? fontSize : (float?)null;
        var hadRuns = native.HasRuns;
        var opacity = 1f;
        IReadOnlyList<TextRun> parsedRuns;
        IReadOnlyList<int>? types;
        IReadOnlyList<int>? levels;
        try
        {
            // In canonical mode a uniform opacity is stripped from the HTML first and returned to
            // the caller; the stripped HTML is the version stored back.
            if (canonical)
                html = VlspRichTextParser.ExtractUniformOpacity(html, out opacity);
            (parsedRuns, types, levels) = VlspRichTextParser.ParseDocument(
                html, designToCanvas, false, 100000, 500,
                minimumFontSize, hadRuns, true, canonical, true, null);
            // When the first parse does not reproduce the text, the document is parsed again with
            // the third argument set to true, and the second result is kept whatever it gives.
            if (string.Concat(parsedRuns.Select(run => run.Text)) != text)
            {
                // If literal parsing reproduces the canonical text, the equality
                // check is structural HTML/plain-text agreement, not shaping.
                (parsedRuns, types, levels) = VlspRichTextParser.ParseDocument(
                    html, designToCanvas, true, 100000, 500,
                    minimumFontSize, hadRuns, true, canonical, true, null);
            }
        }
        catch (InvalidDataException ex)
        {
            // A parser rejection leaves the bag untouched and reports opacity 1.
            log.LogWarning("{0}: HTML rich-text отброшен, сохранены исходные текст и фрагменты: {1}",
                context, ex.Message);
            return 1f;
        }

        var plainText = string.Concat(parsedRuns.Select(run => run.Text));
        // When the source asked for HTML paragraph lists but the HTML produced none, every
        // paragraph gets type 0 (three paragraphs give [0, 0, 0]), so the list fields below are
        // still reconciled.
        if (types is null && bag.GetValueOrDefault("htmlParagraphLists") is true)
            types = TextProperties.EnumerateParagraphs(plainText).Select(_ => 0).ToArray();
        // Kerning thresholds from the bag's runs are copied onto the parsed runs only when all
        // three texts agree, because the copy walks both run lists by character offset.
        if (plainText == text && native.HasRuns && native.Text == text)
            parsedRuns = PreserveNativeKerning(parsedRuns, native.GetRunsRange(0, text.Length));
        // Runs whose formatting the editor cannot show force the runs to be kept below.
        var hasDiscardedEffects = parsedRuns.Any(VlspRichTextParser.RequiresUnsupportedRichFormatting);

        if (parsedRuns.Count > 0 || types is not null)
        {
            // Nothing is written unless the parsed text equals the canonical text.
            if (plainText == text)
            {
                // Canonical mode carries foreign fields from the existing runs onto the parsed
                // ones; a null result means the two could not be aligned.
                var runs = canonical
                    ? BuildCanonicalRunBag(parsedRuns, bag.GetValueOrDefault("runs"), text)
                    : BuildRunBag(parsedRuns);
                if (runs is null)
                {
                    log.LogWarning(
                        "{0}: HTML rich-text отброшен — неизвестные поля runs нельзя сопоставить с текстом.",
                        context);
                    return 1f;
                }
                // In canonical mode, list-only HTML over a bag without runs, where every parsed
                // run matches the block style, contributes no run formatting.
                var redundantRuns = canonical && types is not null && !native.HasRuns
                    && parsedRuns.All(run => MatchesBlockStyle(run, native));
                // Runs are stored when they carry unsupported formatting or fields outside the
                // known set; otherwise the runs key is removed.
                if (!redundantRuns && (hasDiscardedEffects || runs.Cast<Dictionary<string, object?>>()
                        .Any(run => run.Keys.Any(key => !IsKnownRunField(key)))))
                {
                    bag["runs"] = runs;
                }
                else
                {
                    bag.Remove("runs");
                }
                if (types is not null && types.Count > 0)
                {
                    // List types are rewritten only when they differ from the bag's current
                    // per-paragraph types. Uniform types become a single listType, and mixed ones
                    // are stored per paragraph with listType 0: [1, 1, 1] gives listType 1, while
                    // [0, 1, 0] gives paragraphListTypes plus listType 0.
                    if (types.Where((type, index) => type != native.GetParagraphListType(index)).Any())
                    {
                        var common = types[0];
                        var uniform = types.All(type => type == common);
                        if (uniform)
                            bag.Remove("paragraphListTypes");
                        else
                            bag["paragraphListTypes"] = types.Select(type => (object?)(double)type).ToList();
                        bag["listType"] = uniform ? (double)common : 0d;
                    }
                }
                // Whenever the HTML defined list types, its levels replace the bag's; if it had no
                // levels, the old ones are removed so they cannot disagree with the new types.
                if (types is not null)
                {
                    if (levels is not null)
                    {
                        bag["paragraphListLevels"] = levels.Select(level => (object?)(double)level).ToList();
                    }
                    else
                    {
                        bag.Remove("paragraphListLevels");
                    }
                }
                // Canonical mode stores the HTML with its uniform opacity already removed.
                if (canonical)
                    bag["html"] = html;
                applied = true;
                return opacity;
            }
        }
        // The warning is logged only when the HTML carried more than plain text; a bare text
        // mismatch is silent.
        if ((hasDiscardedEffects || types is not null)
            && plainText != text)
        {
            log.LogWarning(
                "{0}: HTML rich-text отброшен — его plain-текст не совпадает с каноническим text.",
                context);
        }
        return 1f;
    }

    /// <summary>
    /// The run keys this mapper understands; any other key is treated as foreign data to be carried
    /// through.
    /// </summary>
    private static bool IsKnownRunField(string key) => key is
        "text" or "bold" or "italic" or "underline" or "fontSlant" or "fontWeight" or
        "fontFamily" or "italicOverride" or "underlineOverride" or "strikethrough" or
        "letterSpacing" or "color" or "fontSize" or "baseline" or "kerningMinimumSize";

    /// <summary>
    /// Builds runs from parsed HTML while carrying over unknown fields of the source
    /// runs onto the text ranges they covered. Null when the source runs cannot be
    /// aligned with the text.
    /// </summary>
    private static List<object?>? BuildCanonicalRunBag(IReadOnlyList<TextRun> parsed, object? source, string text)
    {
        // Source runs are read from the bag's runs list; any other value counts as no runs.
        var sourceRuns = source is List<object?> sourceList
            ? sourceList.OfType<Dictionary<string, object?>>().ToArray()
            : Array.Empty<Dictionary<string, object?>>();
        // A run without text cannot be placed on the text, so if it also carries unknown fields
        // the alignment fails.
        if (sourceRuns.Any(run => run.GetValueOrDefault("text") is not string { Length: > 0 }
                && run.Keys.Any(key => !IsKnownRunField(key))))
            return null;
        var textRuns = sourceRuns
            .Where(run => run.GetValueOrDefault("text") is string { Length: > 0 })
            .ToArray();
        // With no foreign fields to carry, the parsed runs are used directly.
        if (!textRuns.Any(run => run.Keys.Any(key => !IsKnownRunField(key))))
            return BuildRunBag(parsed);
        // The text-bearing source runs must spell the canonical text exactly. The caller has
        // already checked that the parsed runs do too, which keeps sourceIndex in range below.
        if (string.Concat(textRuns.Select(run => (string)run["text"]!)) != text)
            return null;

        var result = new List<object?>();
        var sourceIndex = 0;
        var sourceOffset = 0;
        // Walks parsed and source runs together and cuts at every boundary of either list.
        // Example: parsed "Hello"(bold) and " world", with source "Hel"{x:1} and "lo world"{x:2},
        // give "Hel"{bold,x:1}, "lo"{bold,x:2} and " world"{x:2}.
        foreach (var run in parsed)
        {
            var consumed = 0;
            while (consumed < run.Text.Length)
            {
                // Reaching 10,000 output runs gives up and returns null, which the caller logs as
                // discarded HTML.
                if (result.Count == 10000)
                    return null;
                var sourceRun = textRuns[sourceIndex];
                var sourceLength = ((string)sourceRun["text"]!).Length;
                var chunk = Math.Min(run.Text.Length - consumed, sourceLength - sourceOffset);
                var bag = (Dictionary<string, object?>)BuildRunBag(
                    [run with { Text = run.Text.Substring(consumed, chunk) }])[0]!;
                foreach (var (key, value) in sourceRun)
                    if (!IsKnownRunField(key))
                        bag.Add(key, value);
                result.Add(bag);
                consumed += chunk;
                sourceOffset += chunk;
                if (sourceOffset == sourceLength)
                {
                    sourceIndex++;
                    sourceOffset = 0;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Splits parsed runs at the original runs' boundaries so that each piece takes the original
    /// kerning threshold, including null where the original had none. Both lists must spell the
    /// same text; the caller checks this before calling.
    /// </summary>
    private static IReadOnlyList<TextRun> PreserveNativeKerning(
        IReadOnlyList<TextRun> parsedRuns,
        IReadOnlyList<TextRun> originals)
    {
        // With no original threshold there is nothing to carry over, and the parsed runs are
        // returned as they are.
        if (!originals.Any(run => run.KerningMinimumSize is not null))
            return parsedRuns;
        var result = new List<TextRun>(parsedRuns.Count);
        var originalIndex = 0;
        var originalOffset = 0;
        foreach (var parsed in parsedRuns)
        {
            var remaining = 0;
            while (remaining < parsed.Text.Length)
            {
                var original = originals[originalIndex];
                var chunk = Math.Min(parsed.Text.Length - remaining,
                    original.Text.Length - originalOffset);
                result.Add(parsed with
                {
                    Text = parsed.Text.Substring(remaining, chunk),
                    KerningMinimumSize = original.KerningMinimumSize,
                });
                remaining += chunk;
                originalOffset += chunk;
                if (originalOffset == original.Text.Length)
                {
                    originalIndex++;
                    originalOffset = 0;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Turns TextRun records into bag dictionaries, writing a key only when its value differs from
    /// the default (false, null or zero shift). The text key is written for every run.
    /// </summary>
    private static List<object?> BuildRunBag(IReadOnlyList<TextRun> runs)
    {
        var result = new List<object?>(runs.Count);
        foreach (var parsed in runs)
        {
            var bag = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["text"] = parsed.Text,
            };
            if (parsed.Bold) bag["bold"] = true;
            if (parsed.Italic) bag["italic"] = true;
            if (parsed.Underline) bag["underline"] = true;
            if (parsed.ColorHex is not null) bag["color"] = parsed.ColorHex;
            if (parsed.FontSize is { } fontSize) bag["fontSize"] = (double)fontSize;
            if (parsed.FontFamily is { } fontFamily) bag["fontFamily"] = fontFamily;
            if (parsed.FontWeight is { } fontWeight) bag["fontWeight"] = (double)fontWeight;
            if (parsed.ItalicOverride is { } italicOverride) bag["italicOverride"] = italicOverride;
            if (parsed.FontSlant is { } fontSlant) bag["fontSlant"] = (double)fontSlant;
            if (parsed.UnderlineOverride is { } underlineOverride) bag["underlineOverride"] = underlineOverride;
            if (parsed.Strikethrough is { } strikethrough) bag["strikethrough"] = strikethrough;
            if (parsed.BaselineShift != 0) bag["baseline"] = (double)parsed.BaselineShift;
            if (parsed.LetterSpacing is { } letterSpacing) bag["letterSpacing"] = (double)letterSpacing;
            if (parsed.KerningMinimumSize is { } kerningMinimum)
                bag["kerningMinimumSize"] = (double)kerningMinimum;
            result.Add(bag);
        }
        return result;
    }

    /// <summary>If the imported CSS font stack names a face Skia cannot load, compatible
    /// aliases are tried before the text is laid out. An original family with no alias,
    /// or with no safe platform equivalent, remains authoritative.</summary>
    private string? ResolveImportedFontFamily(string? source, IReadOnlyList<TextFontResource> availableFonts)
    {
        // Embedded fonts are tried first, in stack order, until the stack reaches an installed
        // face, so an embedded family listed after an installed one is not chosen. With Brand
        // embedded and Arial installed, "Brand, Arial" returns Brand, while "Arial, Brand" stops
        // at Arial and falls through to PickFontFamily.
        if (availableFonts.Count > 0 && !string.IsNullOrWhiteSpace(source))
            foreach (var candidate in source.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                         .Select(name => name.Trim('\'', '"', ' ')))
            {
                if (availableFonts.Any(font => string.Equals(font.Family, candidate, StringComparison.OrdinalIgnoreCase)))
                    return candidate;
                if (SharedTypefaceCache.IsInstalledFamilyOrFace(candidate))
                    break;
            }
        var resolved = PickFontFamily(source);
        // PickFontFamily hands back the raw name when no level produced a match,
        // which then ships to the editor as a request for a face that won't load.
        // Surface the substitution once per original family so users can spot it.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(resolved))
            return resolved;
        // An embedded match found by the fallback resolution needs no substitution record.
        if (availableFonts.Any(font => string.Equals(font.Family, resolved, StringComparison.OrdinalIgnoreCase)))
            return resolved;
        // Only the first named family decides whether a substitution happened. A generic or
        // installed first name means nothing was replaced, so nothing is logged.
        var firstName = source.Split(',', 2)[0].Trim('\'', '"', ' ');
        if (firstName.Length == 0
            || IsGenericFamily(firstName)
            || SharedTypefaceCache.IsInstalledFamilyOrFace(firstName))
            return resolved;
        // The logged replacement is the resolved family if it is installed, otherwise Skia's
        // default family name.
        var installedReplacement = InstalledFontFamilies.Contains(resolved)
            ? resolved : SKTypeface.Default.FamilyName;
        // TryAdd keeps the first replacement for a name and limits the warning to once per Map
        // call.
        if (_fontSubstitutions.TryAdd(firstName, installedReplacement))
            _log.LogWarning(
                "Шрифт '{0}' недоступен; используется '{1}'. Метрики текста могут отличаться.",
                firstName, installedReplacement);
        // A single-name stack returns the unavailable name itself, so the element keeps asking for
        // the original face; a multi-name stack returns the resolved family. If
        // ResolveOfficeFontFallback offers nothing for Foo, "Foo" returns "Foo" with a record, and
        // "Foo, Arial" with Arial installed returns "Arial".
        return source.Contains(',') ? resolved : firstName;
    }

    /// <summary>
    /// Built once when the type initializes, from the default font manager; fonts installed later
    /// are not seen.
    /// </summary>
    private static readonly HashSet<string> InstalledFontFamilies
        = new(SKFontManager.Default.GetFontFamilies(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Overload used by the mapper: availability also accepts faces known to SharedTypefaceCache,
    /// while generic fallbacks check the installed family set.
    /// </summary>
    internal static string? PickFontFamily(string? cssFontStack)
        => PickFontFamily(cssFontStack, InstalledFontFamilies,
            SharedTypefaceCache.IsInstalledFamilyOrFace);

    /// <summary>
    /// Overload that takes an explicit family set and uses it for both checks.
    /// </summary>
    internal static string? PickFontFamily(string? cssFontStack, IReadOnlySet<string> installedFamilies)
        => PickFontFamily(cssFontStack, installedFamilies, installedFamilies.Contains);

    /// <summary>
    /// Picks from a CSS font-family list. The first available named family wins outright; failing
    /// that, the first generic keyword's candidate list; then ResolveOfficeFontFallback for the
    /// first named family; then the first named family unchanged. Blank input returns null. With
    /// Calibri missing, Segoe UI missing and Arial installed, "'Calibri', sans-serif" returns
    /// Arial.
    /// </summary>
    private static string? PickFontFamily(
        string? cssFontStack, IReadOnlySet<string> installedFamilies,
        Func<string, bool> isAvailable)
    {
        if (string.IsNullOrWhiteSpace(cssFontStack))
            return null;

        string? firstNamed = null;
        string? chosenGeneric = null;
        foreach (var raw in cssFontStack.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes and spaces are trimmed, so a quoted 'Times New Roman' matches Times New
            // Roman.
            var name = raw.Trim('\'', '"', ' ');
            if (name.Length == 0) continue;

            if (IsGenericFamily(name))
            {
                // Only the first generic keyword counts, lowercased; later ones are ignored.
                chosenGeneric ??= name.ToLowerInvariant();
                continue;
            }

            firstNamed ??= name;
            if (isAvailable(name))
                return name;
        }

        // The generic keyword wins only when no named family is loadable.
        return ResolveGenericFamily(chosenGeneric, installedFamilies)
               // Metric-compatible alias for Office font names.
               ?? SharedTypefaceCache.ResolveOfficeFontFallback(firstNamed, installedFamilies)
               ?? firstNamed;
    }

    /// <summary>
    /// Maps CSS generic family keywords to a concrete family. These keywords
    /// (<c>sans-serif</c>, <c>serif</c>, <c>monospace</c>, etc.) are defined by
    /// CSS Generic Font Families: <see href="https://drafts.csswg.org/css2/#generic-font-families"/>,
    /// and a conforming user agent is required to resolve them to a font of the corresponding category.
    /// We walk a curated fallback list to find the first installed match.
    /// </summary>
    private static string? ResolveGenericFamily(string? genericClass, IReadOnlySet<string> installedFamilies)
    {
        // Each keyword group tries its candidates in order and returns null when none are
        // installed; other generics such as cursive or emoji resolve to nothing here.
        return genericClass switch
        {
            "serif" or "ui-serif" => FirstInstalled(installedFamilies,
                "Georgia", "Times New Roman", "Liberation Serif", "DejaVu Serif", "Noto Serif"),
            "sans-serif" or "ui-sans-serif" or "ui-rounded" or "system-ui" => FirstInstalled(installedFamilies,
                "Segoe UI", "Arial", "Helvetica Neue", "Liberation Sans", "DejaVu Sans", "Noto Sans"),
            "monospace" or "ui-monospace" => FirstInstalled(installedFamilies,
                "Consolas", "Courier New", "Liberation Mono", "DejaVu Sans Mono", "Noto Sans Mono"),
            _ => null,
        };
    }

    /// <summary>
    /// Returns the first candidate present in the set, in the order given.
    /// </summary>
    private static string? FirstInstalled(IReadOnlySet<string> installedFamilies, params string[] candidates)
    {
        foreach (var candidate in candidates)
            if (installedFamilies.Contains(candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// CSS generic font families plus the keywords current Chromium emits for
    /// non-Latin platform scripts. These are concrete resolution targets, not
    /// fonts supplied by a source document.
    /// </summary>
    private static bool IsGenericFamily(string name) =>
        name.ToLowerInvariant() is
            "serif" or "sans-serif" or "monospace" or "cursive" or "fantasy"
            or "system-ui" or "ui-serif" or "ui-sans-serif" or "ui-monospace" or "ui-rounded"
            or "emoji" or "math" or "fangsong" or "inherit" or "initial";

    /// <summary>
    /// Missing or unrecognised alignment, including "left", "start" and "justify", maps to 0.
    /// </summary>
    private static int MapHAlign(string? textAlign) => textAlign switch
    {
        "center" => 1,
        "right" or "end" => 2,
        _ => 0,
    };

    /// <summary>
    /// "top", a missing value or anything unrecognised maps to 0.
    /// </summary>
    private static int MapVAlign(string? verticalAlign) => verticalAlign switch
    {
        "middle" => 1,
        "bottom" => 2,
        _ => 0,
    };

    /// <summary>
    /// Images pass through optional crop, mirror and formula repair, and each step may swap path
    /// for a newly written file; the final path is the one the element stores.
    /// </summary>
    private SceneElement? MapImage(JsonElement props, Rect2D bounds, ImportedElement element, int slideNo)
    {
        var sourceFormat = GetString(props, "sourceFormat");
        // Metafiles are skipped outright.
        if (sourceFormat is "emf" or "wmf")
            return Skip(slideNo, $"картинка {sourceFormat.ToUpperInvariant()} (конверсия метафайлов — вне v1)");
        var path = _sink.TryGetPath(GetString(props, "storageKey"));
        if (path is null)
            return Skip(slideNo, "картинка без извлечённого файла (storageKey не найден)");

        // Кроп запекается в копию файла; запечённый кроп растягивается на весь кадр (Fill).
        var stretch = MapStretchValue(props);
        // Crop edges are per-side fractions of the image size. Only positive values trigger
        // baking, and a failed bake keeps the original file and stretch.
        var l = GetDouble(props, "cropLeft", 0);
        var t = GetDouble(props, "cropTop", 0);
        var r = GetDouble(props, "cropRight", 0);
        var b = GetDouble(props, "cropBottom", 0);
        if (l > 0 || t > 0 || r > 0 || b > 0)
        {
            var cropped = TryBakeCrop(path, l, t, r, b, slideNo);
            if (cropped is not null)
            {
                path = cropped;
                // A baked crop already holds exactly the visible region, so the element stretches
                // it to fill its frame.
                stretch = 1;
            }
        }
        // PPTX flipH/flipV: the parser reports the flags but the renderer cannot
        // mirror a static image in place. Apply the reflection to the copied file
        // here, after cropping, before any formula-repair replacement.
        var animated = AnimatedImageFormatDetector.IsAnimatedImage(path);
        if (GetBool(props, "flipX") || GetBool(props, "flipY"))
        {
            if (animated)
                _log.LogWarning(
                    "PPTX слайд {Index}: отражение анимированного изображения пока не поддерживается.",
                    slideNo);
            else
                path = BakeImageReflection(path, GetBool(props, "flipX"), GetBool(props, "flipY"));
        }
        // Rotation is written into the image properties as well as onto the element in MapElement.
        var bag = new Dictionary<string, object?>
        {
            ["imagePath"] = path,
            ["stretch"] = (double)stretch,
            ["rotation"] = element.Bounds.Rotation,
        };
        // Image-map settings are copied only when the map is enabled; zoom defaults to 1, and
        // offsets and insets default to 0.
        if (GetBool(props, "enableImageMap"))
        {
            bag["enableImageMap"] = true;
            bag["imageMapUseSourceScale"] = GetBool(props, "imageMapUseSourceScale");
            bag["imageMapAutoWidgetChrome"] = GetBool(props, "imageMapAutoWidgetChrome");
            bag["imageMapShowControls"] = GetBool(props, "imageMapShowControls");
            foreach (var key in new[] { "currentZoom", "offsetX", "offsetY", "imageMapInsetLeft", "imageMapInsetRight" })
                bag[key] = GetDouble(props, key, key == "currentZoom" ? 1 : 0);
        }
        var latex = GetString(props, "latex");
        var pdfImageSource = GetString(props, "pdfFragmentStorageKey");
        // A named PDF fragment source must be in the sink or the import fails; its geometry
        // defaults to NaN, as in the text case.
        if (pdfImageSource is { Length: > 0 })
        {
            bag["pdfFragmentSourcePath"] = _sink.TryGetPath(pdfImageSource)
                ?? throw new InvalidDataException("PDF fragment source was not stored.");
            foreach (var key in new[]
            {
                "pdfFragmentPage", "pdfFragmentX", "pdfFragmentY",
                "pdfFragmentWidth", "pdfFragmentHeight",
            })
            {
                bag[key] = GetDouble(props, key, double.NaN);
            }
        }
        // A fractional version is truncated, and version 0 or a missing version means the image is
        // not treated as a formula.
        var formulaVersion = (int)GetDouble(props, "callaviaFormulaVersion", 0);
        // Formulas on animated images are left as plain images.
        if (!animated && formulaVersion > 0 && !string.IsNullOrWhiteSpace(latex))
        {
            bag["formulaLatex"] = latex;
            bag["formulaVersion"] = (double)formulaVersion;
            var colorCss = GetString(props, "color");
            if (!string.IsNullOrWhiteSpace(colorCss))
                bag["formulaColor"] = colorCss;
            // Repair uses the formula color or black; the returned path may be a new file, and it
            // replaces imagePath.
            var colorForRepair = TryParseCssColor(colorCss, out var parsed)
                ? parsed
                : ColorRgba.Black;
            path = FormulaSnapshotRenderer.RepairIfTransparent(path, latex, colorForRepair, slideNo, _log);
            bag["imagePath"] = path;
        }
        return ElementTypeRegistry.Instance.CreateElement(
            "image", bag, bounds);
    }

    /// <summary>
    /// PPTX <c>stretch</c> — либо числовой код (0 none, 1 fill, 2 uniform,
    /// 3 uniformToFill), либо его строковое имя; иначе — по CSS <c>object-fit</c>.
    /// </summary>
    private static int MapStretchValue(JsonElement props)
    {
        // A recognised stretch string or an integer 0..3 wins; anything else, including an unknown
        // string or 4, falls back to objectFit.
        if (props.TryGetProperty("stretch", out var sv))
        {
            if (sv.ValueKind == JsonValueKind.String)
            {
                var s = sv.GetString();
                if (string.Equals(s, "None", StringComparison.OrdinalIgnoreCase)) return 0;
                if (string.Equals(s, "Fill", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(s, "Uniform", StringComparison.OrdinalIgnoreCase)) return 2;
                if (string.Equals(s, "UniformToFill", StringComparison.OrdinalIgnoreCase)) return 3;
            }
            else if (sv.ValueKind == JsonValueKind.Number && sv.TryGetInt32(out var n) && n is >= 0 and <= 3)
            {
                return n;
            }
        }
        return MapStretch(GetString(props, "objectFit"));
    }

    /// <summary>
    /// A missing or unknown object-fit, including "contain" and "scale-down", maps to Uniform (2).
    /// </summary>
    private static int MapStretch(string? objectFit) => objectFit switch
    {
        "cover" => 3,          // UniformToFill, как в PPTX «заполнить»
        "fill" => 1,
        "none" => 0,
        _ => 2,
    };

    /// <summary>Кроп картинки — копия файла с обрезанными краями по долям.</summary>
    private string? TryBakeCrop(string path, double l, double t, double r, double b, int slideNo)
    {
        // Any failure is logged and becomes null, so the caller keeps the uncropped image.
        try
        {
            using var bitmap = SKBitmap.Decode(path);
            if (bitmap is null)
                return null;
            // Example: width 1000, left 0.1 and right 0.2 give left 100 and width 1000 − 100 − 200
            // = 700. Fractions are clamped to 0..1, and crops that meet or cross leave no pixels
            // and return null.
            int left = (int)Math.Round(bitmap.Width * Math.Clamp(l, 0, 1));
            int top = (int)Math.Round(bitmap.Height * Math.Clamp(t, 0, 1));
            int width = bitmap.Width - left - (int)Math.Round(bitmap.Width * Math.Clamp(r, 0, 1));
            int height = bitmap.Height - top - (int)Math.Round(bitmap.Height * Math.Clamp(b, 0, 1));
            if (width <= 0 || height <= 0)
                return null;
            using var sub = new SKBitmap(width, height, false);
            if (!bitmap.ExtractSubset(sub, new SKRectI(left, top, left + width, top + height)))
                return null;
            // Written beside the source as PNG with a GUID suffix, so the extracted original is
            // not modified.
            var target = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}_crop_{Guid.NewGuid():N}.png");
            using var image = SKImage.FromBitmap(sub);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var outFs = File.Create(target);
            data.SaveTo(outFs);
            return target;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PPTX слайд {Index}: не удалось применить кроп картинки — импортирована без кропа.", slideNo);
            return null;
        }
    }

    /// <summary>
    /// Writes a mirrored copy beside the source and returns its path. SVG stays vector; any other
    /// format is decoded and re-encoded as PNG.
    /// </summary>
    private static string BakeImageReflection(string path, bool horizontal, bool vertical)
    {
        var target = Path.Combine(
            Path.GetDirectoryName(path)!,
            $"reflected_{Guid.NewGuid():N}{Path.GetExtension(path)}");
        if (SvgImageDocument.IsSvgPath(path))
        {
            // Keep the vector contract: declarative SVG stays SVG.
            using var input = File.OpenRead(path);
            // The document is loaded once to read its size, and then the stream is rewound so the
            // same bytes can be parsed as XML.
            using var document = SvgImageDocument.Load(input);
            input.Position = 0;
            // While reading the SVG, DTDs are refused, external resolution is disabled and
            // documents over 16,777,216 characters are rejected.
            using var reader = XmlReader.Create(input, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16 * 1024 * 1024,
            });
            var source = XElement.Load(reader);
            XNamespace svg = "http://www.w3.org/2000/svg";
            var width = document.Width.ToString("R", CultureInfo.InvariantCulture);
            var height = document.Height.ToString("R", CultureInfo.InvariantCulture);
            // The original root is nested unchanged inside a new svg element of the same size. For
            // a horizontal flip of width 200 the group gets translate(200 0) scale(-1 1), which
            // maps x to 200 − x.
            var root = new XElement(svg + "svg",
                new XAttribute("width", width),
                new XAttribute("height", height),
                new XAttribute("viewBox", "0 0 " + width + " " + height),
                new XElement(svg + "g",
                    new XAttribute("transform",
                        $"translate({(horizontal ? width : "0")} {(vertical ? height : "0")}) " +
                        $"scale({(horizontal ? -1 : 1)} {(vertical ? -1 : 1)})"),
                    source));
            // The target keeps the source file's extension in this branch.
            root.Save(target);
            return target;
        }

        // Reject oversized images before decoding them.
        PptxSlideRasterizer.ValidateEncodedImageSize(path);
        using var bitmap = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("Cannot decode reflected PPTX image.");
        using var output = new SKBitmap(bitmap.Width, bitmap.Height, false);
        // Translating by the full size before scaling by −1 keeps the mirrored pixels inside the
        // canvas.
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Translate(horizontal ? bitmap.Width : 0, vertical ? bitmap.Height : 0);
            canvas.Scale(horizontal ? -1 : 1, vertical ? -1 : 1);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        // Raster output is PNG whatever the source format, so the extension is switched to match.
        target = Path.ChangeExtension(target, ".png");
        using var image = SKImage.FromBitmap(output);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(target);
        data.SaveTo(file);
        return target;
    }

    /// <summary>
    /// Maps shapes onto rectangle, circle, line or arrow elements, with the detailed outline
    /// carried in shapeKind. A shape needs a parseable stroke or fill, and unknown custom geometry
    /// is skipped.
    /// </summary>
    private SceneElement? MapShape(JsonElement props, Rect2D bounds, ImportedElement element, int slideNo)
    {
        var kind = GetString(props, "shape");
        // When present, shapeKind takes precedence over shape for both the element type and the
        // geometry.
        var presetGeometry = GetString(props, "shapeKind") ?? kind;
        var geometry = MapShapeKind(presetGeometry);
        var hasExplicitStartArrow = props.TryGetProperty("startArrow", out var startArrow);
        var hasExplicitEndArrow = props.TryGetProperty("endArrow", out var endArrow);
        var startHasArrow = hasExplicitStartArrow && startArrow.ValueKind == JsonValueKind.True;
        var endHasArrow = hasExplicitEndArrow && endArrow.ValueKind == JsonValueKind.True;
        // An arrow is implied by the arrow flag, by shape "arrow", or by an explicit true start or
        // end arrow.
        var hasArrow = (GetBool(props, "arrow") || kind == "arrow") || startHasArrow || endHasArrow;
        // Without any geometry name the shape becomes a line, or an arrow when one is implied.
        var presetType = presetGeometry ?? (hasArrow ? "arrow" : "line");
        // Many preset outlines map to the rectangle element type, with the outline carried in
        // shapeKind; an empty name also counts as a rectangle.
        var kindName = presetType switch
        {
            "rect" or "roundRect" or "" => "rectangle",
            "ellipse" or "circle" => "circle",
            "line" => hasArrow ? "arrow" : "line",
            "arrow" => "arrow",
            "message" or "chevron" or "bullet" or "sliver" or "ring" or "plus"
                or "donut" or "triangle" or "parallelogram" or "trapezoid"
                or "diagStripe" => "rectangle",
            _ => null,
        };
        if (kindName is null)
            return Skip(slideNo, $"фигура «{kind}» (custom-geometry не поддерживается)");

        var stroke = GetString(props, "stroke");
        var fill = GetString(props, "fill");
        var hasStroke = TryParseCssColor(stroke, out var strokeColor);
        if (!hasStroke && !string.IsNullOrEmpty(stroke))
            _log.LogWarning("PPTX слайд {Index}: обводка «{Css}» не распознана — отброшена.", slideNo, stroke);
        var hasFill = TryParseCssColor(fill, out var fillColor);
        if (!hasFill && !string.IsNullOrEmpty(fill))
            _log.LogWarning("PPTX слайд {Index}: заливка «{Css}» не распознана — отброшена.", slideNo, fill);
        if (!hasStroke && !hasFill)
            return Skip(slideNo, "фигура без заливки и обводки");

        var line = kindName is "line" or "arrow";
        // For straight lines the edited endpoints are the layout authority.  They
        // may be outside `bounds`; do not let a flip override their XY orientation.
        var color = hasStroke ? strokeColor : fillColor;
        double startX = 0, startY = 0, endX = 0, endY = 0;
        // Normalized endpoints are used only for lines, and only when both points are objects with
        // finite x and y.
        var normalized = line && TryReadNormalizedPoint(props, "startPoint", out startX, out startY)
                         && TryReadNormalizedPoint(props, "endPoint", out endX, out endY);
        // Without normalized points a line runs corner to corner of bounds, and flips swap its
        // ends: with flipX and bounds X 100, width 200, the start is X 300 and the end X 100.
        // Non-line shapes ignore flips here. Stroke width is in points, so 1 pt on a 960-point
        // source becomes 2 px.
        var bag = new Dictionary<string, object?>
        {
            // For PPTX lines, bounds are raw Off+Ext and ignore XFRM flip bits.
            // startPoint/endPoint already describe the editable endpoints.
            ["startX"] = normalized ? startX * CanvasWidth
                : bounds.X + (line && GetBool(props, "flipX") ? bounds.Width : 0),
            ["startY"] = normalized ? startY * CanvasHeight
                : bounds.Y + (line && GetBool(props, "flipY") ? bounds.Height : 0),
            ["endX"] = normalized ? endX * CanvasWidth
                : bounds.X + (line && GetBool(props, "flipX") ? 0 : bounds.Width),
            ["endY"] = normalized ? endY * CanvasHeight
                : bounds.Y + (line && GetBool(props, "flipY") ? 0 : bounds.Height),
            ["colorR"] = (double)color.R,
            ["colorG"] = (double)color.G,
            ["colorB"] = (double)color.B,
            ["colorA"] = (double)color.A,
            // A shape with fill only gets no stroke width.
            ["thickness"] = hasStroke || line
                ? Math.Max(0, GetDouble(props, "strokeWidth", 1) * PtToCanvasPx)
                : 0,
            ["shapeKind"] = (double)geometry,
        };
        // Arrow ends take an explicit boolean when given; otherwise both ends follow the implied
        // arrow flag, so shape "arrow" alone puts heads on both ends.
        if (line)
        {
            bag["startArrow"] = startArrow.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? startArrow.GetBoolean() : hasArrow;
            bag["endArrow"] = endArrow.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? endArrow.GetBoolean() : hasArrow;
            bag["lineStyle"] = (double)MapLineStyle(GetString(props, "lineStyle"));
        }
        // Lines never get a fill.
        if (hasFill && !line)
        {
            bag["fillR"] = (double)fillColor.R;
            bag["fillG"] = (double)fillColor.G;
            bag["fillB"] = (double)fillColor.B;
            bag["fillA"] = (double)fillColor.A;
        }
        // cornerRadius is a fraction clamped to 0..0.5.
        var cornerRadius = GetDouble(props, "cornerRadius", 0);
        if (cornerRadius > 0)
            bag["cornerRadius"] = Math.Clamp(cornerRadius, 0, 0.5);
        // A CSS border-radius, read in design units with DesignToCanvas, sets all four corners
        // individually.
        if (TryParseBorderRadius(GetString(props, "borderRadius"), bounds.Width, bounds.Height, out var radii))
        {
            bag["cornerTopLeftX"] = radii.TopLeftX;
            bag["cornerTopLeftY"] = radii.TopLeftY;
            bag["cornerTopRightX"] = radii.TopRightX;
            bag["cornerTopRightY"] = radii.TopRightY;
            bag["cornerBottomRightX"] = radii.BottomRightX;
            bag["cornerBottomRightY"] = radii.BottomRightY;
            bag["cornerBottomLeftX"] = radii.BottomLeftX;
            bag["cornerBottomLeftY"] = radii.BottomLeftY;
        }
        var shadow = GetString(props, "shadowColor");
        var hasShadow = TryParseCssColor(shadow, out var shadowColor);
        if (!hasShadow && !string.IsNullOrEmpty(shadow))
            _log.LogWarning("PPTX слайд {Index}: цвет тени «{Css}» не распознан — тень отброшена.", slideNo, shadow);
        if (hasShadow)
        {
            bag["shadowR"] = (double)shadowColor.R;
            bag["shadowG"] = (double)shadowColor.G;
            bag["shadowB"] = (double)shadowColor.B;
            bag["shadowA"] = (double)shadowColor.A;
            // Shadow blur and offsets are in points; a negative blur is clamped to 0 before
            // scaling.
            bag["shadowBlur"] = Math.Max(0, GetDouble(props, "shadowBlur", 0)) * PtToCanvasPx;
            bag["shadowDx"] = GetDouble(props, "shadowDx", 0) * PtToCanvasPx;
            bag["shadowDy"] = GetDouble(props, "shadowDy", 0) * PtToCanvasPx;
        }
        return ElementTypeRegistry.Instance.CreateElement(kindName, bag, bounds);
    }

    /// <summary>
    /// "rect", "line", "arrow" and unknown names all give Rectangle.
    /// </summary>
    private static GeometricShapeKind MapShapeKind(string? kind) => kind switch
    {
        "roundRect" => GeometricShapeKind.RoundedRectangle,
        "ellipse" or "circle" => GeometricShapeKind.Ellipse,
        "triangle" => GeometricShapeKind.Triangle,
        "parallelogram" => GeometricShapeKind.Parallelogram,
        "trapezoid" => GeometricShapeKind.Trapezoid,
        "message" => GeometricShapeKind.Message,
        "bullet" => GeometricShapeKind.Bullet,
        "donut" => GeometricShapeKind.Donut,
        "ring" => GeometricShapeKind.Ring,
        "diagStripe" => GeometricShapeKind.DiagonalStripe,
        "plus" => GeometricShapeKind.Plus,
        "chevron" => GeometricShapeKind.Chevron,
        "sliver" => GeometricShapeKind.Sliver,
        _ => GeometricShapeKind.Rectangle,
    };

    /// <summary>
    /// Anything other than dashed or dotted, including none, is solid.
    /// </summary>
    private static GeometricLineStyle MapLineStyle(string? style) => style switch
    {
        "dashed" => GeometricLineStyle.Dashed,
        "dotted" => GeometricLineStyle.Dotted,
        _ => GeometricLineStyle.Solid,
    };

    /// <summary>
    /// CSS <c>border-radius</c> → четыре нормализованные оси углов относительно
    /// ширины и высоты элемента.
    /// </summary>
    private static bool TryParseBorderRadius(
        string? css, double width, double height, out NormalizedCornerRadii radii)
        => CssCornerRadius.TryParse(css, width, height, DesignToCanvas, out radii);

    /// <summary>
    /// Points are fractions of the canvas. x and y are reset to 0 first, and NaN marks a missing or
    /// non-numeric coordinate.
    /// </summary>
    private static bool TryReadNormalizedPoint(JsonElement props, string key, out double x, out double y)
    {
        x = y = 0;
        if (!props.TryGetProperty(key, out var point) || point.ValueKind != JsonValueKind.Object)
            return false;
        x = GetDouble(point, "x", double.NaN);
        y = GetDouble(point, "y", double.NaN);
        return double.IsFinite(x) && double.IsFinite(y);
    }

    /// <summary>
    /// Freehand pens need points to be an array; items that are not objects with finite x and y are
    /// skipped rather than rejected.
    /// </summary>
    private SceneElement? MapStroke(JsonElement props, Rect2D bounds, int slideNo)
    {
        if (!props.TryGetProperty("points", out var pointsEl) || pointsEl.ValueKind != JsonValueKind.Array)
            return Skip(slideNo, "перо без points[]");

        var coords = new List<double>(pointsEl.GetArrayLength() * 2);
        foreach (var p in pointsEl.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.Object)
                continue;
            var x = GetDouble(p, "x", double.NaN);
            var y = GetDouble(p, "y", double.NaN);
            if (double.IsFinite(x) && double.IsFinite(y))
            {
                coords.Add(x);
                coords.Add(y);
            }
        }
        // Fewer than two usable points means the pen is skipped.
        if (coords.Count < 4)
            return Skip(slideNo, "перо с вырожденным контуром (меньше 2 точек)");
        // Above 4000 points the rest is cut off, keeping the first 4000 (8000 numbers), and the
        // original count is logged.
        if (coords.Count > 8000)
        {
            _log.LogWarning("слайд {0}: перо {1} точек усечено до {2} (анти-DoS)", slideNo, coords.Count / 2, 4000);
            coords.RemoveRange(8000, coords.Count - 8000);
        }

        // Thickness is the stroke width in points scaled to canvas pixels, with a minimum of 1.
        var bag = new Dictionary<string, object?>
        {
            ["points"] = coords.ToArray(),
            ["thickness"] = Math.Max(1, GetDouble(props, "strokeWidth", 1) * PtToCanvasPx),
        };
        if (TryParseCssColor(GetString(props, "color"), out var color))
        {
            bag["colorR"] = (double)color.R;
            bag["colorG"] = (double)color.G;
            bag["colorB"] = (double)color.B;
            bag["colorA"] = (double)color.A;
        }
        else
        {
            var raw = GetString(props, "color");
            if (!string.IsNullOrEmpty(raw))
                _log.LogWarning("слайд {0}: цвет пера «{1}» не распознан — взят цвет по умолчанию.", slideNo, raw);
        }

        // The pen is created with the canvas size, passed alongside its bounds.
        return ElementTypeRegistry.Instance.CreateElement(
            "stroke", bag, bounds, new Size2D(CanvasWidth, CanvasHeight));
    }

    /// <summary>
    /// Logs the reason and returns null, so a mapper's switch arm can skip an element in one
    /// expression.
    /// </summary>
    private SceneElement? Skip(int slideNo, string what)
    {
        _log.LogWarning("PPTX слайд {Index}: пропущено — {What}.", slideNo, what);
        return null;
    }

    /// <summary>CSS-цвет формата: #rrggbb, #rgb, #rrggbbaa или rgb(a)(r, g, b[, a]).</summary>
    internal static bool TryParseCssColor(string? css, out ColorRgba color)
    {
        // Accepts rgb()/rgba() with integer 0..255 channels and an optional alpha, or hex.
        // rgba(255, 0, 0, 0.5) gives alpha round(127.5) = 128, and an alpha of 2 clamps to 255.
        // Percent channels, or fewer than three or more than four parts, fail.
        color = default;
        if (string.IsNullOrWhiteSpace(css))
            return false;
        var s = css.Trim();

        // The prefix test covers both rgb and rgba, and the text between the first "(" and the
        // first ")" is split on commas.
        if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            var open = s.IndexOf('(');
            var close = s.IndexOf(')');
            if (open < 0 || close <= open)
                return false;
            var parts = s[(open + 1)..close].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length is < 3 or > 4)
                return false;
            if (!byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
                || !byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)
                || !byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
                return false;
            byte a = 255;
            if (parts.Length == 4)
            {
                if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var af) || !double.IsFinite(af))
                    return false;
                a = (byte)Math.Clamp(Math.Round(af * 255), 0, 255);
            }
            color = new ColorRgba(r, g, b, a);
            return true;
        }

        // Everything else, including named colors such as red, is tried as hex and fails.
        return TryParseHexColor(s, out color);
    }

    /// <summary>
    /// Leading "#" characters are optional. Three digits expand by doubling, so f80 becomes ff8800;
    /// eight digits are read as RRGGBBAA, so 00000080 is black at alpha 128.
    /// </summary>
    internal static bool TryParseHexColor(string? hex, out ColorRgba color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex))
            return false;
        var h = hex.TrimStart('#');
        if (h.Length == 3)
            h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if (h.Length == 6 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            color = new ColorRgba((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            return true;
        }
        if (h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgba))
        {
            color = new ColorRgba((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only JSON strings count; a number or boolean under the key gives null.
    /// </summary>
    private static string? GetString(JsonElement props, string key) =>
        props.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only finite JSON numbers count; strings, nulls and non-finite values give the fallback.
    /// </summary>
    private static double GetDouble(JsonElement props, string key, double fallback) =>
        props.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.GetDouble() is var d && double.IsFinite(d) ? d : fallback;

    /// <summary>
    /// True only for a JSON true literal; the string "true" gives false.
    /// </summary>
    private static bool GetBool(JsonElement props, string key) =>
        props.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
}
