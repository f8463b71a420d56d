/*
 * Turns a .pptx stream into a list of imported slides. ParseAsync walks the slides in presentation
 * order and, for each one, builds the background, layout decoration and native elements from back
 * to front. It then collects the slide transition and the element animations into one JSON string.
 * BuildTransitionDto maps a PowerPoint transition to a family through MapTransitionFamily and to a
 * duration through SpeedToDuration. AddConnectorMarker and MarkerDimension draw connector line
 * ends as SVG shapes sized in multiples of the line thickness. Several fields hold per-call state
 * that each ParseAsync call resets or overwrites, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Парсит .pptx через OpenXml SDK. Каждый слайд превращается в ImportedSlide
/// с элементами нативного формата (Shape/Text/Image/Chart/Table).
/// Подгружает layouts и masters для фонов/декораций.
/// </summary>
public sealed partial class PptxPresentationParser
{
    /// <summary>Дефолтный размер слайда PowerPoint (стандарт 16:9).</summary>
    private const long DefaultSlideWidth = 12192000L;
    private const long DefaultSlideHeight = 6858000L;
    /// <summary>
    /// 12700 EMU make one typographic point in OOXML, so a 12 pt length is 152400 EMU.
    /// </summary>
    private const long EmuPerPoint = 12700L;

    private IImportImageSink _storage;
    private IImportDiagnostics _logger;
    private bool _preserveCenterPivot;
    private PptxColorContext _colorCtx;
    /// <summary>
    /// Cleared at the start of every ParseAsync, so each parse keeps its own record of slides
    /// already warned about animations.
    /// </summary>
    private readonly HashSet<int> _animationWarningSlides = new();
    /// <summary>
    /// Ratio that depends on the slide width; ParseAsync recomputes it for each presentation.
    /// </summary>
    private double _ptToDesignPx;
    private const double FaithfulAutoFitMinScale = 0.1;
    private const int MaxGroupNestingDepth = 32;

    public PptxPresentationParser(IImportImageSink storage, IImportDiagnostics logger, bool preserveCenterPivot = false)
    {
        _storage = storage;
        _logger = logger;
        _preserveCenterPivot = preserveCenterPivot;
        // Starts from the default width, so 16256000 / 12192000 ≈ 1.333 until ParseAsync reads the
        // real slide size.
        _ptToDesignPx = 16256000d / DefaultSlideWidth;
    }

    /// <summary>
    /// maxSlides caps the number of slides returned, not the number read, and firstSlide is
    /// 1-based; both must be at least 1 or an ArgumentOutOfRangeException is thrown.
    /// </summary>
    public async Task<List<ImportedSlide>> ParseAsync(Stream stream, Guid organizationId, CancellationToken ct, IProgress<(int current, int total)> progress = null, int maxSlides = int.MaxValue, int firstSlide = 1)
    {
        _animationWarningSlides.Clear();
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSlides, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstSlide, 1);

        // Opened read-only; the package is disposed when the method returns, so all parts are read
        // inside this call.
        using var doc = PresentationDocument.Open(stream, false);
        // A package without a presentation part yields an empty list rather than an error.
        if (doc.PresentationPart == null) return new List<ImportedSlide>();

        var (slideWidth, slideHeight) = GetSlideSize(doc.PresentationPart);
        // Recomputed from the real slide width so later scaling follows this file; a slide twice
        // the default width halves the ratio.
        _ptToDesignPx = 16256000d / slideWidth;
        var slides = GetOrderedSlideParts(doc.PresentationPart);

        var result = new List<ImportedSlide>();
        int slideIndex = 0;
        int totalSlides = slides.Count;
        foreach (var slidePart in slides)
        {
            // Checked before reading each slide, so with maxSlides = 2 the loop stops as soon as
            // two slides have been emitted.
            if (result.Count >= maxSlides) break;
            ct.ThrowIfCancellationRequested();
            // Counts skipped slides too, so numbering follows the source file: with firstSlide = 3
            // the first emitted slide is named "Слайд 3".
            int position = slideIndex++;
            if (position + 1 >= firstSlide)
            {
                var sourceSlide = position + 1;
                var transitionDto = BuildTransitionDto(slidePart, sourceSlide);
                var slideData = slidePart.Slide?.CommonSlideData;
                // A slide with no shape tree is still emitted, with no background and no elements,
                // but it keeps its transition so slide numbering and timing stay aligned.
                if (slideData?.ShapeTree == null)
                {
                    string transitionJson = transitionDto is null
                        ? null
                        : PptxAnimationJson.Serialize(new[] { transitionDto });
                    result.Add(new ImportedSlide($"Слайд {sourceSlide}", null, null, new List<ImportedElement>(), transitionJson));
                    progress?.Report((sourceSlide, totalSlides));
                    continue;
                }
                // Rebuilt per slide before any color is read, because the theme and color mapping
                // can differ between slides.
                _colorCtx = PptxColorContext.Build(slidePart);

                string bgColor = ExtractBackgroundColor(slidePart);
                string bgImageKey = await ExtractBackgroundImage(slidePart, organizationId, ct);

                var elements = new List<ImportedElement>();
                var shapeTree = slideData.ShapeTree;
                int zIndex = 0;

                // 1) Картинки-плейсхолдеры, унаследованные от layout, ложатся
                //    под контент слайда.
                foreach (var el in shapeTree.ChildElements)
                {
                    // First pass: picture placeholders inherited from the layout go to the bottom
                    // of the stack, starting at z-index 0.
                    if (el is Picture pic && IsLayoutInheritedPicturePlaceholder(pic))
                    {
                        var background = await ProcessPicture(pic, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                        if (background != null)
                        {
                            elements.Add(background);
                            zIndex++;
                        }
                    }
                }
                // Layout and master decoration is drawn unless the slide sets showMasterShapes to
                // false; a missing attribute counts as true.
                if (slidePart.Slide.ShowMasterShapes?.Value ?? true)
                {
                    foreach (var deco in await ProcessLayoutDecoration(
                        slidePart, slideWidth, slideHeight, organizationId, ct))
                    {
                        // SourceShapeId 0 keeps decoration out of the shape-id map, so slide
                        // animations never target it.
                        elements.Add(deco with { ZIndex = zIndex, SourceShapeId = 0 });
                        zIndex++;
                    }
                }

                // 2) Сами элементы слайда — поверх уже размещённого фона и декора.
                foreach (var element in shapeTree.ChildElements)
                {
                    // Second pass in document order; z-index grows by the number of elements each
                    // handler returns, so shapes and groups that expand into several elements keep
                    // their relative order.
                    switch (element)
                    {
                        case Shape shape:
                            var shapeElements = await ProcessShape(shape, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                            elements.AddRange(shapeElements);
                            zIndex += shapeElements.Count;
                            break;

                        // Inherited placeholders were already placed in the first pass and are
                        // skipped here to avoid duplicates.
                        case Picture pic when !IsLayoutInheritedPicturePlaceholder(pic):
                            var picElement = await ProcessPicture(pic, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                            if (picElement != null)
                            {
                                elements.Add(picElement with { SourceShapeId = GetSourceShapeId(pic) });
                                zIndex++;
                            }
                            break;

                        case GroupShape group:
                            var groupElements = await ProcessGroupShape(group, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct, 0);
                            elements.AddRange(groupElements);
                            zIndex += groupElements.Count;
                            break;

                        case ConnectionShape conn:
                            var connElement = await ImportConnectorAsync(conn, slideWidth, slideHeight, organizationId, zIndex, ct);
                            if (connElement != null)
                            {
                                elements.Add(connElement);
                                zIndex++;
                            }
                            break;

                        case GraphicFrame frame:
                            var frameElements = await ProcessTable(frame, slidePart, slideWidth, slideHeight, zIndex, organizationId, ct);
                            elements.AddRange(frameElements);
                            zIndex += frameElements.Count;
                            break;
                    }
                }

                // 3) Назначаем ключи элементам и сопоставляем source shape id → Id;
                //    неоднозначные shape id к timing не привязываются.
                var sourceToElement = new Dictionary<int, Guid>();

                // Elements that come back without an Id get a fresh Guid; only elements with a
                // nonzero SourceShapeId become animation targets, and for a repeated id the last
                // one written wins for now.
                for (int i = 0; i < elements.Count; i++)
                {
                    if (elements[i].Id == Guid.Empty)
                        elements[i] = elements[i] with { Id = Guid.NewGuid() };
                    if (elements[i].SourceShapeId != 0)
                        sourceToElement[elements[i].SourceShapeId] = elements[i].Id;
                }
                // Any shape id that occurs more than once in the tree (for example two shapes both
                // with id 5) is removed from the map entirely, so timing is never bound to an
                // arbitrary one of them.
                foreach (var group in shapeTree.Descendants<NonVisualDrawingProperties>()
                    .Where(n => TryReadTimeNodeId(n.Id?.InnerText, out _))
                    .GroupBy(n => uint.Parse(n.Id!.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture))
                    .Where(g => g.Count() > 1))
                {
                    sourceToElement.Remove((int)group.Key);
                    _logger.LogWarning(
                        "PPTX слайд {Index}: неоднозначный shape id {ShapeId} — timing к нему не привязывается.",
                        sourceSlide,
                        group.Key);
                }

                var slideAnimations = new List<PptxAnimationDto>();
                // The transition goes first, ahead of the element animations, in the serialized
                // list.
                if (transitionDto is not null) slideAnimations.Add(transitionDto);
                slideAnimations.AddRange(ExtractElementAnimations(slidePart, sourceToElement, sourceSlide));

                // null rather than an empty array when the slide has no transition and no
                // animations.
                string animJson = slideAnimations.Count > 0 ? PptxAnimationJson.Serialize(slideAnimations) : null;

                result.Add(new ImportedSlide($"Слайд {sourceSlide}", bgColor, bgImageKey, elements, animJson));
                progress?.Report((sourceSlide, totalSlides));
                _logger.LogInformation("PPTX слайд {Index}: {Count} элементов, фон-цвет={Bg}, фон-картинка={BgImg}",
                    sourceSlide, elements.Count, bgColor ?? "none", bgImageKey ?? "none");
            }
        }
        return result;
    }

    /// <summary>Рисует маркер конца соединителя (стрелка, ромб, овал, stealth) в SVG-группу.</summary>
    private static void AddConnectorMarker(XElement parent, OpenXmlElement ending, double x, double y, double angle, double thickness, string color)
    {
        // A missing ending element or type attribute gives null, and "none" also means no marker,
        // so nothing is drawn.
        var type = ending?.GetAttributes().FirstOrDefault(a => a.LocalName == "type").Value;
        if (type is null or "none") return;

        // Only "arrow" is drawn as an open, stroked polyline; every other type is a filled shape.
        bool open = type == "arrow";
        // With the default "med" size and thickness 2, an arrow is 4.5 × 2 = 9 units long and 9
        // wide, while a filled triangle is 3 × 2 = 6 by 6.
        double length = MarkerDimension(ending, "len", open) * thickness;
        double width = MarkerDimension(ending, "w", open) * thickness;
        // The marker uses the parent's namespace, so it stays inside the SVG namespace of the
        // group it joins.
        XNamespace ns = parent.Name.Namespace;
        XElement marker;
        if (type == "oval")
        {
            marker = new XElement(ns + "ellipse",
                new XAttribute("rx", Number(length / 2d)),
                new XAttribute("ry", Number(width / 2d)));
        }
        else
        {
            // Points are built with the tip at the origin and the body along negative x; diamond
            // and oval are centered on the origin. Any type not listed, such as "triangle", takes
            // the default filled triangle shape.
            string points = type switch
            {
                "diamond" => $"{Number(length / 2d)},0 0,{Number(width / 2d)} {Number(-length / 2d)},0 0,{Number(-width / 2d)}",
                "stealth" => $"0,0 {Number(-length)},{Number(width / 2d)} {Number(-length * 0.6)},0 {Number(-length)},{Number(-width / 2d)}",
                _ => $"{Number(-length)},{Number(width / 2d)} 0,0 {Number(-length)},{Number(-width / 2d)}"
            };
            marker = new XElement(ns + (open ? "polyline" : "polygon"), new XAttribute("points", points));
            if (open)
            {
                marker.SetAttributeValue("fill", "none");
                marker.SetAttributeValue("stroke", color);
                marker.SetAttributeValue("stroke-width", Number(thickness));
            }
        }
        // Filled markers take the line color as fill; the open arrow was already given a stroke
        // and no fill.
        if (!open)
            marker.SetAttributeValue("fill", color);
        // Translating to (x, y) puts the tip on the line end, and the rotation (in SVG degrees)
        // points the marker along the line.
        marker.SetAttributeValue("transform", $"translate({Number(x)} {Number(y)}) rotate({Number(angle)})");
        parent.Add(marker);
    }

    /// <summary>Размер маркера в толщинах линии по атрибуту <c>len</c>/<c>w</c> (sm/med/lg).</summary>
    private static double MarkerDimension(OpenXmlElement ending, string attribute, bool open)
    {
        // A missing attribute reads as null and falls to the medium size, like "med".
        return ending.GetAttributes().FirstOrDefault(value => value.LocalName == attribute).Value switch
        {
            "sm" => open ? 3.5 : 2d,
            "lg" => open ? 6d : 5d,
            _ => open ? 4.5 : 3d
        };
    }

    /// <summary>Переход слайда (<c>p:transition</c>) — в пресет перехода сцены.</summary>
    private PptxAnimationDto BuildTransitionDto(SlidePart slidePart, int slideIndex)
    {
        var t = slidePart.Slide?.Transition;
        // A slide without <p:transition> has no transition animation.
        if (t is null) return null;
        // Эффект — первый дочерний элемент, кроме <p:sndAc>/<p:extLst>.
            var effect = t.ChildElements.FirstOrDefault(
                c => c.LocalName is not ("sndAc" or "extLst"));
        // "cut" is an instant change with no visual effect, so, like an empty transition, it
        // yields no animation.
        if (effect is null || effect.LocalName == "cut") return null;
        var preset = AnimationPresets.SnapTransitionByFamily(
            MapTransitionFamily(effect.LocalName, slideIndex));
        var speed = SpeedToDuration(t.Speed?.Value);
        // Each transition gets a new random id, so parsing the same file twice gives different
        // ids.
        return new PptxAnimationDto(Guid.NewGuid().ToString(), "slide", preset.Id,
            "in", speed, 0, 0, "with-previous");
    }

    /// <summary>Эффект перехода PowerPoint — в семейство переходов;
    /// неизвестный эффект сводится к <c>fade</c> с предупреждением.</summary>
    private string MapTransitionFamily(string localName, int slideIndex)
    {
        var family = localName switch
        {
            "fade" or "dissolve" or "fadeThrough" => "fade",
            "push" or "pull" or "cover" or "uncover" => "push",
            "wipe" or "comb" or "wedge" or "wheel" or "split" or "checker"
                or "strips" or "blinds" or "randomBar" => "wipe",
            "zoom" or "plus" or "diamond" or "circle" or "newsflash" or "box" => "zoom",
            _ => string.Empty
        };
        // An empty string marks an unmapped effect; every listed effect returns its family
        // directly.
        if (family.Length > 0) return family;
        // Any other effect name is logged with the slide number and replaced by fade, so an import
        // never fails on an unknown transition.
        _logger.LogWarning(
            "PPTX слайд {Index}: неизвестный переход <p:{Effect}> — снапнут к fade.",
            slideIndex, localName);
        return "fade";
    }

    /// <summary>Скорость перехода слайда → длительность в мс:
    /// <c>slow</c> → 1000, <c>med</c>/<c>null</c> → 500, <c>fast</c> → 250.</summary>
    private static double SpeedToDuration(TransitionSpeedValues? speed)
    {
        // Any value other than fast or slow, including a missing speed, gives 500 ms.
        if (speed == TransitionSpeedValues.Fast) return 250;
        if (speed == TransitionSpeedValues.Slow) return 1000;
        return 500;
    }

    private static int GetSourceShapeId(OpenXmlElement shape)
    {
        // Takes the id of the first non-visual drawing properties found under the element; 0 means
        // no id and keeps the element out of the animation map.
        return (int?)(shape.Descendants<NonVisualDrawingProperties>().FirstOrDefault()?.Id?.Value) ?? 0;
    }
}
