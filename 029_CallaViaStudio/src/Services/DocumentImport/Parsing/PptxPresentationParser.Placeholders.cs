/*
 * Works out where placeholder shapes sit on a slide and imports the decoration that a slide
 * inherits from its master and layout. It also flattens group shapes into imported elements and
 * copies image crop insets into a property bag. Placeholder bounds come from a placeholder with
 * the same index or type, searched first in the slide's layout and then in its master, with fixed
 * boxes as the last resort. Decoration and group processing hand each child to ProcessShape,
 * ProcessPicture, ProcessTable or ImportConnectorAsync. A running z-index is passed along so each
 * returned element takes the next slot, and cancellation is checked before every child.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed partial class PptxPresentationParser
{
    /// <summary>
    /// Простой прямоугольник без своей геометрии, без заливки рисунком или градиентом
    /// и без контура.
    /// </summary>
    private bool UsesTextBackground(Shape shape)
    {
        // A shape with no preset geometry still counts as a rectangle here; only a preset other
        // than rect rejects it.
        var geometry = shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.PresetGeometry>()?.Preset?.Value;
        if (geometry != null && geometry != DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle)
            return false;
        if (shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.CustomGeometry>() != null)
            return false;
        if (shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.BlipFill>() != null)
            return false;
        if (shape.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.GradientFill>() != null)
            return false;
        // The last test passes only when ExtractOutlineColor finds no outline colour in the shape
        // properties.
        return ExtractOutlineColor(shape.ShapeProperties) == null;
    }

    private ElementBounds GetPlaceholderBounds(Shape shape, SlidePart slidePart, long slideWidth, long slideHeight)
    {
        // Only shapes carrying a placeholder marker under their non-visual properties get bounds;
        // for any other shape the caller receives null.
        var ph = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<PlaceholderShape>();
        if (ph == null) return null;
        return FindPlaceholderBounds(ph, slidePart, slideWidth, slideHeight);
    }

    private static Shape MatchPlaceholder(ShapeTree tree, PlaceholderValues? type, uint? idx)
    {
        // With neither type nor index there is nothing to match on, so no shape is returned.
        if (tree == null || (type == null && idx == null)) return null;
        Shape fallback = null;
        foreach (var shape in tree.Descendants<Shape>())
        {
            var candidate = shape.NonVisualShapeProperties?
                .ApplicationNonVisualDrawingProperties?
                .GetFirstChild<PlaceholderShape>();
            if (candidate == null) continue;
            // An index match returns at once, while a type match is only remembered. For a request
            // with idx 2 and type body, a tree holding body placeholders idx 1 then idx 2 yields
            // the idx 2 shape, not the first body.
            if (idx != null && candidate.Index?.Value == idx) return shape;
            // Only the first shape of the requested type is kept as the fallback, so later shapes
            // of the same type never replace it.
            if (fallback == null && type != null && candidate.Type?.Value == type) fallback = shape;
        }
        return fallback;
    }

    private ElementBounds FindPlaceholderBounds(PlaceholderShape ph, SlidePart slidePart, long slideWidth, long slideHeight)
    {
        var placeholderType = ph.Type?.Value;
        var placeholderIndex = ph.Index?.Value;
        var layout = slidePart.SlideLayoutPart;
        // The layout is searched before the master, and the first Transform2D inside the matched
        // shape supplies the position.
        var layoutTransform = MatchPlaceholder(layout?.SlideLayout?.CommonSlideData?.ShapeTree,
                placeholderType, placeholderIndex)?.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>().FirstOrDefault();
        // Both offset and extents must be present; a transform missing either falls through to the
        // master, then to the fixed boxes.
        if (layoutTransform?.Offset != null && layoutTransform.Extents != null)
            return NormalizeBounds(layoutTransform, slideWidth, slideHeight);

        var master = layout?.SlideMasterPart?.SlideMaster;
        var masterTransform = MatchPlaceholder(master?.CommonSlideData?.ShapeTree,
                placeholderType, placeholderIndex)?.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>().FirstOrDefault();
        if (masterTransform?.Offset != null && masterTransform.Extents != null)
            return NormalizeBounds(masterTransform, slideWidth, slideHeight);

        // These are fixed boxes for when neither layout nor master positions the placeholder.
        // Title and centered title share one box, and subtitle has its own.
        if (placeholderType == PlaceholderValues.Title || placeholderType == PlaceholderValues.CenteredTitle)
            return new ElementBounds(0.05, 0.03, 0.9, 0.12);

        if (placeholderType == PlaceholderValues.SubTitle)
            return new ElementBounds(0.1, 0.55, 0.8, 0.15);

        // Every other type, including a placeholder with no type at all, gets this general content
        // box.
        return new ElementBounds(0.05, 0.18, 0.9, 0.7);
    }

    /// <summary>
    /// Прокидывает рамку кадрирования в свойства изображения.
    /// </summary>
    private static void AddCropProps(Dictionary<string, object> props, DocumentFormat.OpenXml.Presentation.BlipFill blipFill)
    {
        var source = blipFill?.GetFirstChild<DocumentFormat.OpenXml.Drawing.SourceRectangle>();
        if (source == null) return;

        // Source-rectangle insets are in thousandths of a percent, where 100000 means the full
        // side. So 25000 becomes 0.25, and negative insets clamp to 0.
        double cropLeft = Math.Clamp((source.Left?.Value ?? 0) / 100000.0, 0, 1);
        double cropTop = Math.Clamp((source.Top?.Value ?? 0) / 100000.0, 0, 1);
        double cropRight = Math.Clamp((source.Right?.Value ?? 0) / 100000.0, 0, 1);
        double cropBottom = Math.Clamp((source.Bottom?.Value ?? 0) / 100000.0, 0, 1);

        // When all four insets are zero, no crop keys are written.
        if (cropLeft <= 0 && cropTop <= 0 && cropRight <= 0 && cropBottom <= 0) return;
        // A left of 0.6 with a right of 0.4 sums to 1 and would leave nothing visible, so the
        // whole crop is dropped rather than partly applied.
        if (cropLeft + cropRight >= 1 || cropTop + cropBottom >= 1) return;

        props["cropLeft"] = cropLeft;
        props["cropTop"] = cropTop;
        props["cropRight"] = cropRight;
        props["cropBottom"] = cropBottom;
    }

    /// <summary>
    /// The z-index restarts at 0 for each call, so decoration elements number from the bottom of
    /// their own list.
    /// </summary>
    private async Task<List<ImportedElement>> ProcessLayoutDecoration(SlidePart slidePart, long slideWidth, long slideHeight, Guid organizationId, CancellationToken ct)
    {
        var result = new List<ImportedElement>();
        int zIndex = 0;
        var layoutPart = slidePart.SlideLayoutPart;
        var masterPart = layoutPart?.SlideMasterPart;
        // The master comes before the layout, so layout decoration gets higher z-indices and
        // stacks above the master's.
        var containers = new (OpenXmlPart Part, ShapeTree Tree)[]
        {
            (masterPart, masterPart?.SlideMaster?.CommonSlideData?.ShapeTree),
            (layoutPart, layoutPart?.SlideLayout?.CommonSlideData?.ShapeTree)
        };
        foreach (var (part, tree) in containers)
        {
            // A slide without a layout, or a layout without a master, simply skips that container.
            if (part == null || tree == null) continue;
            foreach (var child in tree.ChildElements)
            {
                ct.ThrowIfCancellationRequested();
                switch (child)
                {
                    // Layout/master placeholders are templates: they are not copied to the slide.
                    case Shape shape when IsPlaceholder(shape):
                        continue;
                    case Picture picture when IsPlaceholder(picture):
                        continue;
                    case Shape shape:
                        var shapeElements = await ProcessShape(
                            shape, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                        result.AddRange(shapeElements);
                        // ProcessShape can return several elements for one shape, so the z-index
                        // advances by the number returned.
                        zIndex += shapeElements.Count;
                        break;
                    case Picture picture:
                        var picElement = await ProcessPicture(
                            picture, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct, part);
                        if (picElement != null)
                        {
                            result.Add(picElement);
                            zIndex++;
                        }
                        break;
                    case ConnectionShape connShape:
                        var lineElement = await ImportConnectorAsync(
                            connShape, slideWidth, slideHeight, organizationId, zIndex, ct);
                        if (lineElement != null)
                        {
                            result.Add(lineElement);
                            zIndex++;
                        }
                        break;
                }
            }
        }
        return result;
    }

    private static bool IsPlaceholder(Shape shape) =>
        shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?
            .GetFirstChild<PlaceholderShape>() != null;

    private static bool IsPlaceholder(Picture picture) =>
        picture.NonVisualPictureProperties?.ApplicationNonVisualDrawingProperties?
            .GetFirstChild<PlaceholderShape>() != null;

    /// <summary>
    /// A picture placeholder whose first transform has no offset takes its position from elsewhere
    /// rather than from itself.
    /// </summary>
    private static bool IsLayoutInheritedPicturePlaceholder(Picture picture) =>
        IsPlaceholder(picture) &&
        picture.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>()
            .FirstOrDefault()?.Offset == null;

    /// <summary>
    /// Children are processed in document order from startZIndex, and the recursion depth is
    /// carried in depth.
    /// </summary>
    private async Task<List<ImportedElement>> ProcessGroupShape(GroupShape groupShape, SlidePart slidePart, long slideWidth, long slideHeight, Guid organizationId, int startZIndex, CancellationToken ct, int depth = 0)
    {
        var elements = new List<ImportedElement>();
        int zIndex = startZIndex;

        foreach (var child in groupShape.ChildElements)
        {
            ct.ThrowIfCancellationRequested();

            switch (child)
            {
                case ConnectionShape connShape:
                    var connEl = await ImportConnectorAsync(connShape, slideWidth, slideHeight, organizationId, zIndex, ct);
                    if (connEl != null)
                    {
                        elements.Add(connEl);
                        zIndex++;
                    }
                    break;

                case GraphicFrame graphicFrame:
                    var graphicElements = await ProcessTable(graphicFrame, slidePart, slideWidth, slideHeight, zIndex, organizationId, ct);
                    elements.AddRange(graphicElements);
                    zIndex += graphicElements.Count;
                    break;

                case Shape shape:
                    var shapeElements = await ProcessShape(shape, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                    elements.AddRange(shapeElements);
                    zIndex += shapeElements.Count;
                    break;

                case Picture picture:
                    var picElement = await ProcessPicture(picture, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct);
                    if (picElement != null)
                    {
                        // Only pictures are stamped with their source shape id at this point.
                        elements.Add(picElement with { SourceShapeId = GetSourceShapeId(picture) });
                        zIndex++;
                    }
                    break;

                case GroupShape nestedGroup:
                    // Groups nested past MaxGroupNestingDepth are skipped entirely, with a
                    // warning, and contribute no elements.
                    if (depth >= MaxGroupNestingDepth)
                    {
                        _logger.LogWarning("grpSp вложенность превысила {0} уровней — глубже пропущено", MaxGroupNestingDepth);
                        break;
                    }
                    var nested = await ProcessGroupShape(nestedGroup, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct, depth + 1);
                    elements.AddRange(nested);
                    zIndex += nested.Count;
                    break;
            }
        }

        // Nested groups have already applied their own transform in the recursive call. Their
        // elements get this outer group's transform on top, composing the chain from the inside
        // out.
        ApplyGroupTransform(elements, groupShape, slideWidth, slideHeight);

        // Связываем потомков в одну группу.
        if (elements.Count >= 2)
        {
            // Each call makes a fresh id, and the outermost group overwrites any GroupId set by
            // nested groups. A group yielding a single element is left ungrouped.
            var groupId = Guid.NewGuid().ToString("N");
            for (int i = 0; i < elements.Count; i++)
                elements[i] = elements[i] with { GroupId = groupId };
        }

        return elements;
    }

    /// <summary>
    /// The Unicode line separator (U+2028) and paragraph separator (U+2029) both become plain
    /// newlines.
    /// </summary>
    private static string NormalizeTextLineBreaks(string text) =>
        text.Replace('\u2028', '\n').Replace('\u2029', '\n');
}
