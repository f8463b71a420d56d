/*
 * Turns one slide of a PPTX package into imported data: animation DTOs tied to imported element
 * ids, slide size and order, background colour or image, and per-shape elements. Animation
 * extraction walks every CommonTimeNode of the slide's timing tree. FindBehavior picks each node's
 * driving behavior, the behavior's family is snapped to an engine preset, and rotation and scale
 * get extra readers. If anything could not be mapped directly, durations are re-read and the whole
 * set goes through NormalizeAnimationTiming. Backgrounds are looked up slide, then layout, then
 * master, and images are uploaded through the shared _storage, with failures logged via _logger.
 */
using System.Globalization;
using System.Xml.Linq;
using System.Drawing;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using CallaVia.Studio.Domain.Animations;
using DocNonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using DocShape = DocumentFormat.OpenXml.Presentation.Shape;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    // ================= Слайд =================

    private List<PptxAnimationDto> ExtractElementAnimations(SlidePart slidePart, IReadOnlyDictionary<int, Guid> shapeIdToElementId, int slideIndex)
    {
        var result = new List<PptxAnimationDto>();
        var timing = slidePart.Slide?.Timing;
        if (timing is null) return result;

        var nodes = timing.Descendants<CommonTimeNode>().ToArray();
        // Every node gets a fresh random id, not only effect nodes, so ids differ between two
        // imports of the same file and the normalization pass can refer to any node.
        var idMap = nodes.ToDictionary(n => n, _ => Guid.NewGuid().ToString("N"));
        var supported = new Dictionary<CommonTimeNode, PptxAnimationDto>();
        // Counts rotation behaviors per numeric shape id, dropping unparsable ids. For example,
        // shape 5 targeted by two AnimateRotation elements gives 5→2, which later tells
        // TryReadRotation that the shape has several rotations.
        var rotationTargetCounts = timing.Descendants<CommonBehavior>()
            .Where(static behavior => behavior.Parent is AnimateRotation)
            .Select(static behavior => behavior.TargetElement?.GetFirstChild<ShapeTarget>()?.ShapeId?.Value)
            .Select(static id => int.TryParse(id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var shapeId) ? shapeId : (int?)null)
            .Where(static id => id.HasValue)
            .Select(static id => id!.Value)
            .GroupBy(static id => id)
            .ToDictionary(static group => group.Key, static group => group.Count());
        // Shape ids whose behaviors animate position or size; a scale on one of these shapes is
        // rejected further down.
        var boundedTargets = timing.Descendants<CommonBehavior>()
            .Where(HasAnimatedBounds)
            .Select(static behavior => behavior.TargetElement?.GetFirstChild<ShapeTarget>()?.ShapeId?.Value)
            .Select(static id => int.TryParse(id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var shapeId) ? shapeId : (int?)null)
            .Where(static id => id.HasValue)
            .Select(static id => id!.Value)
            .ToHashSet();
        // Set once here and only ever raised below; any true value routes the result through
        // normalization.
        var unsupported = nodes.Any(RequiresExtendedTiming);
        var order = 0;

        foreach (var node in nodes)
        {
            // Only click, after-previous and with-previous nodes become animations, so container
            // and sequence nodes fall through to the continue.
            var trigger = node.NodeType?.InnerText switch
            {
                "clickEffect" => "click",
                "afterEffect" => "after-previous",
                "withEffect" => "with-previous",
                _ => null,
            };
            if (trigger is null) continue;

            var behavior = FindBehavior(node);
            var target = behavior?.Descendants<ShapeTarget>().FirstOrDefault();
            var shapeId = target?.ShapeId?.Value;
            // The target must be a numeric shape id that the caller mapped to an imported element;
            // otherwise the node is logged as unsupported and skipped.
            if (shapeId is null
                || !int.TryParse(shapeId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var shapeIdNumber)
                || !shapeIdToElementId.TryGetValue(shapeIdNumber, out var elementId))
            {
                UnsupportedTiming(slideIndex, "нет однозначного целевого элемента");
                continue;
            }
            // A ShapeTarget with children points at a text range or sub-part, which has no element
            // of its own.
            if (target!.HasChildren) { UnsupportedTiming(slideIndex, "анимация части текста или вложенной части объекта"); continue; }
            // The first reader creates timingSpec and the second adjusts it by ref; if either
            // fails, the node produces nothing.
            if (!TryReadExtendedAnimationTiming(node, slideIndex, out var timingSpec)
                || !TryReadBehaviorTiming(node, behavior, slideIndex, ref timingSpec)) continue;

            PptxRotationAnimation? rotation = null;
            PptxScaleAnimation? scale = null;
            if (behavior is AnimateRotation rotationBehavior)
            {
                // The flag is true when this shape has more than one rotation behavior on the
                // slide.
                if (!TryReadRotation(node, rotationBehavior,
                        rotationTargetCounts.GetValueOrDefault(shapeIdNumber) > 1,
                        slideIndex, out rotation))
                    continue;
                // Explicit rotation data is only honoured on the normalized path.
                unsupported = true;
            }
            if (behavior is AnimateScale scaleBehavior)
            {
                // Emphasis-пульс PowerPoint заменяется пресетом pulse движка.
                if (!IsLegacyPulseTiming(scaleBehavior.CommonBehavior?.CommonTimeNode))
                {
                    // Explicit scale is not combined with bounds animation on the same shape.
                    if (boundedTargets.Contains(shapeIdNumber))
                    {
                        UnsupportedTiming(slideIndex, "масштаб поверх анимированного положения или размера");
                        continue;
                    }
                    if (!TryReadScale(node, scaleBehavior, slideIndex, out scale))
                        continue;
                    unsupported = true;
                }
            }

            // The family preset is the default; a read rotation or scale overrides the id with
            // spin or grow-shrink.
            var preset = AnimationPresets.SnapElementByFamily(BehaviorToFamily(behavior, slideIndex));
            // The PowerPoint preset class wins. Without it, an animEffect whose transition is
            // "out" becomes an exit, and everything else is an entrance.
            var roleHint = node.PresetClass?.InnerText switch
            {
                "exit" => "out",
                "emph" => "emphasis",
                "entr" => "in",
                _ => behavior is AnimateEffect effect
                    ? (effect.Transition?.InnerText == "out" ? "out" : "in")
                    : "in",
            };
            // order only advances for nodes that reach this point, so skipped nodes leave no gaps.
            supported[node] = new PptxAnimationDto(
                idMap[node], elementId.ToString(), rotation is not null ? "spin" : scale is not null ? "grow-shrink" : preset.Id, roleHint,
                BehaviorDuration(behavior), ConditionDelay(node), order++, trigger)
            {
                Timing = timingSpec,
                Rotation = rotation,
                Scale = scale,
            };
        }

        // Any effect node that produced no DTO forces normalization. For example, 4 effect nodes
        // with 3 supported gives 4 != 3, so the path is taken.
        unsupported |= nodes.Count(IsAnimationEffect) != supported.Count;
        if (unsupported)
        {
            // A snapshot is iterated because entries are replaced or removed inside the loop. A
            // node whose duration cannot be re-read is dropped.
            foreach (var (node, dto) in supported.ToArray())
            {
                if (TryReadAnimationDuration(node, FindBehavior(node), slideIndex, out var duration))
                    supported[node] = dto with { Duration = duration };
                else
                    supported.Remove(node);
            }
        }

        // The normalized path gets all nodes and their ids, not just the supported ones.
        return unsupported
            ? NormalizeAnimationTiming(nodes, idMap, supported, shapeIdToElementId, slideIndex)
            : [.. supported.Values];
    }

    private static OpenXmlElement? FindBehavior(CommonTimeNode cTn)
    {
        // Priority is rotation, then scale, then the first non-set behavior, then a set. For
        // example, a node with a set and an animEffect yields the animEffect.
        var behaviors = OwnedAnimationBehaviors(cTn)
            .Where(static e => e is AnimateEffect or AnimateScale or AnimateRotation or Animate or SetBehavior)
            .ToList();
        var rotation = behaviors.OfType<AnimateRotation>().FirstOrDefault();
        if (rotation is not null)
            return rotation;
        var scale = behaviors.OfType<AnimateScale>().FirstOrDefault();
        if (scale is not null)
            return scale;
        return behaviors.FirstOrDefault(static e => e is not SetBehavior) ?? behaviors.FirstOrDefault();
    }

    /// <summary>
    /// Keeps only cBhvr elements whose nearest effect-node ancestor is this node, so behaviors of
    /// nested effects are not attributed to their container. The parent of each cBhvr is the
    /// behavior element itself.
    /// </summary>
    private static IEnumerable<OpenXmlElement> OwnedAnimationBehaviors(CommonTimeNode node) =>
        node.Descendants<CommonBehavior>()
            .Where(b => ReferenceEquals(b.Ancestors<CommonTimeNode>().FirstOrDefault(IsAnimationEffect), node))
            .Select(static b => b.Parent!);

    /// <summary>
    /// An Animate on ppt_x, ppt_y, ppt_w or ppt_h counts as motion (fly). Any other Animate, and a
    /// null or unknown behavior, becomes fade.
    /// </summary>
    private string BehaviorToFamily(OpenXmlElement? behavior, int slideIndex) => behavior switch
    {
        AnimateScale => "pulse",
        Animate { } anim when IsPositionMotion(anim) => "fly",
        AnimateEffect effect => FilterToFamily(effect.Filter?.Value, slideIndex),
        Animate => "fade",
        _ => "fade",
    };

    private static bool IsPositionMotion(Animate anim) =>
        anim.Descendants<AttributeName>().Any(a => a.InnerText is "ppt_x" or "ppt_y" or "ppt_w" or "ppt_h");

    private string FilterToFamily(string? filter, int slideIndex)
    {
        // Strips arguments, so "wipe(down)" becomes "wipe". A null filter becomes an empty name
        // and maps to fade.
        var name = filter?.Split('(')[0].Trim().ToLowerInvariant() ?? string.Empty;
        var family = name switch
        {
            "fade" or "dissolve" or "" => "fade",
            "wipe" or "comb" or "strips" or "blinds" or "checkerboard" or "checker" or "randombar"
                or "wedge" or "wheel" or "split" or "slide" => "wipe",
            "plus" or "zoom" or "circle" or "wheelreverse" or "diamond" or "box" or "dot" => "zoom",
            _ => string.Empty,
        };
        if (family.Length == 0)
        {
            // Unknown filters are not dropped; they fall back to fade with a warning.
            _logger.LogWarning("PPTX слайд {Index}: неизвестный animEffect filter '{Filter}' — снапнут к fade.", slideIndex, filter);
            return "fade";
        }
        return family;
    }

    /// <summary>
    /// Duration comes from the first nested cTn in milliseconds. A missing, non-numeric (such as
    /// "indefinite"), zero or negative value gives 500.
    /// </summary>
    private static double BehaviorDuration(OpenXmlElement? behavior) =>
        int.TryParse(behavior?.Descendants<CommonTimeNode>().FirstOrDefault()?.Duration?.Value, out var ms) && ms > 0 ? ms : 500;

    /// <summary>
    /// Only the first start condition's delay counts; a missing, unparsable or non-positive value
    /// gives 0.
    /// </summary>
    private static double ConditionDelay(CommonTimeNode cTn) =>
        int.TryParse(cTn.StartConditionList?.GetFirstChild<Condition>()?.Delay?.Value, out var ms) && ms > 0 ? ms : 0;

    private static (long Width, long Height) GetSlideSize(PresentationPart presentationPart)
    {
        var slideSize = presentationPart.Presentation?.SlideSize;
        // Both extents must be present; otherwise the class defaults are used as a pair.
        if (slideSize?.Cx is not null && slideSize.Cy is not null)
            return (slideSize.Cx.Value, slideSize.Cy.Value);

        return (DefaultSlideWidth, DefaultSlideHeight);
    }

    private static List<SlidePart> GetOrderedSlideParts(PresentationPart presentationPart)
    {
        // Slide order follows sldIdLst. Without it, the package's own SlideParts enumeration order
        // is used.
        var slideIdList = presentationPart.Presentation?.SlideIdList;
        if (slideIdList is null)
            return [.. presentationPart.SlideParts];

        return [.. slideIdList.Descendants<SlideId>()
            .Select(sid => (SlidePart)presentationPart.GetPartById(sid.RelationshipId!))];
    }

    /// <summary>Извлекает цвет фоновой заливки слайда из p:bg (сплошной цвет или ссылка на стиль фона).</summary>
    private string? ExtractBackgroundColor(SlidePart slidePart)
    {
        // The first background found in the slide → layout → master chain wins, even if a later
        // level has another fill.
        var bg = slidePart.Slide?.CommonSlideData?.Background
                 ?? slidePart.SlideLayoutPart?.SlideLayout?.CommonSlideData?.Background
                 ?? slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.Background;
        if (bg is null) return null;

        // A solid fill is tried before a theme style reference. Both return null when _colorCtx is
        // not set.
        var solid = bg.GetFirstChild<BackgroundProperties>()?.GetFirstChild<SolidFill>();
        if (solid is not null)
            return _colorCtx?.ResolveColorContainer(solid);

        // p:bgRef — фон из матрицы стилей темы.
        var bgRef = bg.GetFirstChild<BackgroundStyleReference>();
        if (bgRef is not null)
            return _colorCtx?.ResolveColorContainer(bgRef);

        return null;
    }

    private async Task<string?> ExtractBackgroundImage(SlidePart slidePart, Guid organizationId, CancellationToken ct)
    {
        var bg = slidePart.Slide?.CommonSlideData?.Background
                 ?? slidePart.SlideLayoutPart?.SlideLayout?.CommonSlideData?.Background
                 ?? slidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.Background;
        // A gradient fill is rendered as an image and takes precedence over any picture.
        var gradFill = bg?.GetFirstChild<BackgroundProperties>()?.GetFirstChild<GradientFill>();
        if (gradFill is not null)
            return await ImportGradientBackground(gradFill, organizationId, ct);

        // Фон без изображения — нечего искать в цепочке частей; blip ищется по всем потомкам фона.
        if (bg is not null && !bg.Descendants<DocumentFormat.OpenXml.Drawing.BlipFill>().Any())
            return null;

        // Each level is tried only if the previous one returned null.
        var path = await DumpSlideBackgroundAsync(slidePart, slidePart, organizationId, ct);
        if (path is not null) return path;

        var layout = slidePart.SlideLayoutPart;
        if (layout is not null)
        {
            path = await DumpLayoutBackgroundAsync(layout, organizationId, ct);
            if (path is not null) return path;

            var master = layout.SlideMasterPart;
            if (master is not null)
                path = await DumpMasterBackgroundAsync(master, organizationId, ct);
        }

        return path;
    }

    private async Task<string?> UploadPartImage(OpenXmlPart part, string relationshipId, Guid organizationId, CancellationToken ct)
    {
        try
        {
            // Any failure here, including a relationship that is not an image, is caught below and
            // yields null.
            var imagePart = (ImagePart)part.GetPartById(relationshipId);
            using var imageStream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
            var contentType = imagePart.ContentType ?? "image/png";
            // Only jpeg or jpg content types get a .jpg key; every other type is stored with .png,
            // but its real content type is kept.
            var format = contentType.Contains("jpeg") || contentType.Contains("jpg") ? "jpg" : "png";
            // A new Guid per upload, so repeated imports never overwrite each other's objects.
            var storageKey = $"import/{organizationId}/{Guid.NewGuid()}.{format}";
            await _storage.UploadObjectAsync(storageKey, imageStream, contentType, ct);
            return storageKey;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Ошибка загрузки фонового изображения в MinIO");
            return null;
        }
    }

    // ================= Фигуры =================

    private async Task<List<ImportedElement>> ProcessShape(
        DocShape shape,
        SlidePart slidePart,
        long slideWidth,
        long slideHeight,
        Guid organizationId,
        int zIndex,
        CancellationToken ct)
    {
        // Битые атрибуты формы/заливки/тени в одной фигуре не теряют слайд:
        // фигура пропускается с предупреждением.
        try
        {
            var element = await ParseShapeAsync(shape, slideWidth, slideHeight, slidePart, zIndex, organizationId, ct);
            // Shapes the parser declines produce no elements instead of an error.
            if (element is null)
                return [];
            element = element with { SourceShapeId = GetSourceShapeId(shape) };
            // Non-text shapes, and text shapes whose background the text element carries itself,
            // stay a single element.
            if (element.Type is not ElementType.Text || UsesTextBackground(shape))
                return [element];

            // Фон текстовой фигуры — отдельный элемент под текстом, сгруппированный с ним.
            var backgroundShape = (DocShape)shape.CloneNode(true);
            backgroundShape.TextBody = null;
            ImportedElement? backgroundElement;
            try
            {
                backgroundElement = await ParseShapeAsync(backgroundShape, slideWidth, slideHeight, slidePart, zIndex, organizationId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Фон фигуры не импортирован; текст сохранён");
                return [element];
            }
            if (backgroundElement is null)
                return [element];
            var groupId = Guid.NewGuid().ToString("N");
            // The background keeps zIndex and the text gets zIndex + 1, so the text draws on top;
            // the shared GroupId binds the two.
            return [backgroundElement with { GroupId = groupId }, element with { GroupId = groupId, ZIndex = zIndex + 1 }];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Фигура пропущена (битые атрибуты формы/заливки/тени)");
            return [];
        }
    }
}
