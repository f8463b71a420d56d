/*
 * Inspects one sampled scene pose by pairing each scene item with its native renderer, resolving
 * its animated bounds, rotation and opacity, and mapping them into document canvas coordinates.
 * Text items reuse the text renderer's own layout to measure ink, line flow, autofit scale and
 * font resolution. Warnings carry a JSON path naming the element's index in the result, and
 * content evidence findings are added for text elements. Combine merges several inspections and
 * rebases those indices so they point into the merged element list.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Mcp;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>Inspects native motion bounds and text layout of a sampled scene pose.</summary>
internal static class McpMotionPreviewInspection
{
    /// <summary>
    /// Slack shared by both Outside overloads and the line-overflow check, so an edge at width +
    /// 0.005 still counts as inside.
    /// </summary>
    private const double GeometryTolerance = 0.01;
    /// <summary>
    /// Aspects this inspection does not judge; Inspect attaches this list to its result, and
    /// Combine unions the lists from all inputs.
    /// </summary>
    private static readonly ImmutableArray<string> Unassessed = ImmutableCollectionsMarshal.AsImmutableArray(["factuality", "narrativeQuality", "timelineContinuity", "overallVisualQuality", "contrast", "occlusion", "textDecorations", "textBackground", "transitionFrameClipping"]);

    /// <summary>Inspects the given native renderer set and emits evidence findings.</summary>
    public static McpMotionInspection Inspect(Scene scene, SceneItemRenderContext context,
        IReadOnlyList<(SceneItem Item, IDirectCanvasRenderer Renderer)> items, string role,
        int outputWidth = 0, int outputHeight = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        cancellationToken.ThrowIfCancellationRequested();
        // Output dimensions must be both zero (no output scaling) or both positive, so width 1920
        // with height 0 throws.
        if (outputWidth < 0 || outputHeight < 0 || (outputWidth == 0) != (outputHeight == 0))
            throw new ArgumentOutOfRangeException(nameof(outputWidth), "Specify both positive output dimensions or neither.");
        Size2D size = scene.Metadata.Size;
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0)
            throw new ArgumentException("Inspection requires a finite positive canvas.", nameof(scene));
        // Canvas-to-output factors, e.g. a 960-wide canvas rendered at 1920 gives 2; they are 1
        // when no output size is given.
        double outputScaleX = outputWidth == 0 ? 1 : outputWidth / size.Width;
        double outputScaleY = outputHeight == 0 ? 1 : outputHeight / size.Height;
        var elements = ImmutableArray.CreateBuilder<McpMotionElementInspection>(items.Count);
        var findings = ImmutableArray.CreateBuilder<MotionFinding>();
        // ToDictionary throws if two scene elements share an id.
        var byId = scene.Elements.ToDictionary(element => element.Id, StringComparer.Ordinal);
        foreach (var pair in items)
        {
            SceneItem item = pair.Item;
            cancellationToken.ThrowIfCancellationRequested();
            // An item with no element id, or an id absent from the scene, rejects the whole call
            // rather than being skipped.
            if (item.ElementId is not string id || !byId.TryGetValue(id, out SceneElement? element))
                throw new ArgumentException("Inspection item must belong to the sampled scene.", nameof(items));
            RectF source = item.Bounds;
            ResolvedSceneItemProperties resolved = SceneItemAnimationResolver.Resolve(
                item, context, source, item.Rotation, size);
            // Bounds are replaced with a result computed from the output scale factors; Map later
            // rotates about the centre of these bounds.
            resolved = resolved with
            {
                Bounds = resolved.CenteredRotationBounds(outputScaleX, outputScaleY)
            };
            // Checked after resolution, so animated values that become non-finite or zero-sized
            // are caught too.
            if (!FinitePositive(source) || !FinitePositive(resolved.Bounds) ||
                !float.IsFinite(resolved.Rotation) || !float.IsFinite(resolved.Opacity))
                throw new ArgumentException("Inspection requires finite native geometry.", nameof(items));
            // Off-canvas and text-layout warnings below fire only when the flag is set and opacity
            // is above zero.
            bool visible = resolved.Visible && resolved.Opacity > 0;
            // Mapping the whole local rectangle from the origin gives the element's axis-aligned
            // box after resolved bounds, rotation and item transform.
            McpMotionInspectionRect bounds = Map(SKRect.Create(source.Width, source.Height), item.Transform, source, resolved,
                outputScaleX, outputScaleY);
            McpMotionInspectionRect? ink = null;
            McpMotionTextInspection? text = null;
            // The index equals the element count before this element is added, which is its final
            // position; Combine parses exactly this prefix.
            string path = $"$.inspection.elements[{elements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}]";
            // Only text renderers over text properties with no PDF appearance get text inspection;
            // other items keep ink and text null.
            if (pair.Renderer is TextCanvasRenderer textRenderer && element.Properties is TextProperties { PdfAppearance: null } textProperties)
            {
                // Reuse the exact typesetter/font resolution used by presentation, without drawing.
                textRenderer.UpdateLayout(context);
                CanvasTextContent authored = textRenderer.GetContentKey(ref context).Text;
                SKRect measured = textRenderer.MeasuredInkBounds;
                Size2D layout = textRenderer.LayoutSize;
                double viewportScroll = textRenderer.ScrollGeometry.Offset;
                SKRect viewportInk = measured;
                // Moves measured ink into viewport coordinates: a top of 40 with a scroll offset
                // of 30 becomes 10.
                viewportInk.Offset(0f, (float)-viewportScroll);
                // Autofit mode is treated as clipping even when ClipOverflow is off.
                bool clip = textProperties.ClipOverflow || textProperties.AutoFit == TextAutoFit.AutoFit;
                // Empty ink never counts as overflowing.
                bool inkOverflow = !measured.IsEmpty && Outside(viewportInk, layout.Width, layout.Height);
                bool lineOverflow = textRenderer.MeasuredContentHeight > layout.Height + GeometryTolerance;
                SKRect? paintedViewport = measured.IsEmpty ? null
                    : viewportInk as SKRect?;
                // Clipping intersects the ink with the layout box: ink (-5,10)-(120,50) in a
                // 100x40 box becomes (0,10)-(100,40); no overlap leaves no painted ink.
                if (clip && paintedViewport is { } unclipped)
                {
                    float clippedLeft = Math.Max(unclipped.Left, 0f);
                    float clippedTop = Math.Max(unclipped.Top, 0f);
                    float clippedRight = Math.Min(unclipped.Right, (float)layout.Width);
                    float clippedBottom = Math.Min(unclipped.Bottom, (float)layout.Height);
                    paintedViewport = clippedRight > clippedLeft && clippedBottom > clippedTop
                        ? new SKRect(clippedLeft, clippedTop, clippedRight, clippedBottom)
                        : null;
                }
                // Painted ink goes through the same mapping as the element bounds, so both share
                // one coordinate space.
                if (paintedViewport is { } mappedInk)
                    ink = Map(mappedInk, item.Transform, source, resolved,
                        outputScaleX, outputScaleY);
                // Ratio of effective to authored size, e.g. 36 / 48 = 0.75; it falls back to 1
                // when either size is not positive.
                double scale = authored.FontSize > 0 && textRenderer.EffectiveFontSize > 0
                    ? textRenderer.EffectiveFontSize / authored.FontSize : 1f;
                text = new McpMotionTextInspection(authored.Text ?? "", authored.FontFamily ?? "",
                    authored.FontSize, textRenderer.EffectiveFontSize, scale, textProperties.AutoFit.ToString(),
                    clip, layout.Width, layout.Height, textRenderer.MeasuredContentWidth, textRenderer.MeasuredContentHeight,
                    Rect(measured), viewportScroll,
                    paintedViewport is { } paintedRect ? Rect(paintedRect) : null,
                    ink, inkOverflow, lineOverflow, textRenderer.EffectiveLineHeight, textRenderer.EffectiveAscent)
                {
                    Fonts = [.. textRenderer.GetFontUsage().Select(font => new McpMotionFontUsage(
                        font.Start, font.Length, font.RequestedFamily, font.ResolvedFamily,
                        font.ResolvedWeight, font.ResolvedSlant, font.GlyphFallback,
                        font.MissingGlyphs, font.RequestedWeight, font.RequestedSlant))]
                };
                // The three font warnings are raised whether or not the element is visible.
                if (text.Fonts.Any(font => font.MissingGlyphs > 0))
                    Warn("TEXT_MISSING_GLYPHS", "The resolved native font has missing glyphs", "glyph coverage for the authored text", "unresolved Unicode code points", "Choose a font covering the text; inspect the actual native font ranges in text.fonts.");
                if (text.Fonts.Any(font => font.RequestedWeight != font.ResolvedWeight))
                    Warn("TEXT_FONT_WEIGHT_SUBSTITUTION", "The resolved physical face has a different font weight", "intended physical font weight", "requested and resolved font weights differ", "Review requestedWeight/resolvedWeight in text.fonts and the rendered result.");
                // The requested family list is split on commas with whitespace and quotes trimmed,
                // so "'Inter', Arial" resolved as "arial" matches; any glyph fallback warns
                // regardless.
                if (text.Fonts.Any(font => font.GlyphFallback || !font.RequestedFamily.Split(',').Any(
                    candidate => candidate.Trim().Trim('\'', '"').Equals(font.ResolvedFamily, StringComparison.OrdinalIgnoreCase))))
                    Warn("TEXT_FONT_SUBSTITUTION", "Native rendering resolved a different font family", "intended resolved font families", "font-family or glyph fallback", "Review text.fonts UTF-16 ranges and resolved families; use motion_list_fonts for available fonts.");
                // Layout warnings need a visible element with non-empty ink.
                if (visible && !measured.IsEmpty)
                {
                    // Under autofit either overflow kind gives the residual code; otherwise only
                    // ink overflow warns, so line overflow alone without autofit raises nothing
                    // here.
                    if (textProperties.AutoFit == TextAutoFit.AutoFit && (inkOverflow || lineOverflow))
                        Warn("TEXT_AUTOFIT_RESIDUAL_OVERFLOW", "Native autofit leaves ink or line-flow bounds outside the text viewport", "text fitting its authored viewport",
                            $"inkOverflow={inkOverflow}, contentHeight={Number(textRenderer.MeasuredContentHeight)}",
                            "Increase the text box or shorten the text; inspect the sampled pose.");
                    else if (inkOverflow)
                        Warn(clip ? "TEXT_VIEWPORT_CLIPPING" : "TEXT_INK_OVERFLOW",
                            clip ? "Native ink bounds cross the clipping viewport" : "Native ink bounds extend outside the unclipped text viewport",
                            "intended text bounds", "native ink bounding rectangle exceeds viewport", "Review wrapping, box size and intentional overflow at this timestamp.");
                    // A scale of 0.75 warns, while 0.995 does not.
                    if (textProperties.AutoFit == TextAutoFit.AutoFit && scale < 0.99)
                        Warn("TEXT_AUTOFIT_SHRINK", "Native autofit reduced the requested base font size", "intentional readable size",
                            Number(textRenderer.EffectiveFontSize) + " (scale " + Number(scale) + ")", "Review the rendered size; enlarge the text box or reduce content if needed.");
                }
            }
            // Text elements test painted ink instead of their box, so a text whose ink is fully
            // clipped away is never reported off canvas.
            McpMotionInspectionRect? geometry = text is null ? bounds : ink;
            bool clipped = geometry is not null && Outside(geometry, size.Width, size.Height);
            if (visible && clipped)
                Warn("ELEMENT_OFF_CANVAS", "Sampled pose bounds extend outside the document canvas", "intended placement inside the canvas", "transformed bounds exceed canvas", "Review animated position and rotation; an entrance or exit pose may intentionally leave the canvas.");
            // Content evidence covers every text-property element, including PDF-appearance text;
            // it prefers the renderer's authored text and falls back to the property text.
            MotionContentEvidenceInspection? contentEvidence = element.Properties is TextProperties textContent
                ? MotionContentEvidence.Inspect(element, text?.Text ?? textContent.Text, path + ".contentEvidence") : null;
            if (contentEvidence is not null)
                findings.AddRange(contentEvidence.Findings);
            elements.Add(new(role, scene.Metadata.Id, id, element.Type.ToString(), Rect(source), Rect(resolved.Bounds),
                bounds, resolved.Rotation, resolved.Opacity, visible, clipped, text, contentEvidence));
            // Captures this element's path, so every finding it adds points at the element and is
            // a warning.
            void Warn(string code, string message, string expected, string actual, string repair)
                => findings.Add(new(code, "warning", path, message, expected, actual, repair));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The click ordinal is 0 when the context has no schedule or playback state.
        var sample = new McpMotionInspectionSample(role, scene.Metadata.Id, context.Time.TotalMilliseconds,
            context.Phase.ToString().ToLowerInvariant(),
            context.Schedule?.PlaybackState?.ReleasedClickOrdinal ?? 0,
            size.Width, size.Height, "scenePose",
            "documentCanvas");
        // A single inspection always holds exactly one sample.
        return new McpMotionInspection([sample], elements.ToImmutable(), findings.ToImmutable(), Unassessed);
    }

    /// <summary>Combines per-frame inspections, rebasing element indices in finding paths.</summary>
    public static McpMotionInspection Combine(params McpMotionInspection[] inspections)
    {
        ArgumentNullException.ThrowIfNull(inspections);
        var samples = ImmutableArray.CreateBuilder<McpMotionInspectionSample>();
        var elements = ImmutableArray.CreateBuilder<McpMotionElementInspection>();
        var findings = ImmutableArray.CreateBuilder<MotionFinding>();
        // Inputs are appended in argument order, and the offset is the number of elements already
        // merged.
        foreach (McpMotionInspection inspection in inspections)
        {
            ArgumentNullException.ThrowIfNull(inspection);
            int offset = elements.Count;
            samples.AddRange(inspection.Samples);
            // Findings nested in content evidence are rebased as well as the top-level findings.
            elements.AddRange(inspection.Elements.Select(element =>
            {
                MotionContentEvidenceInspection? evidence = element.ContentEvidence;
                return evidence is null ? element : element with
                {
                    ContentEvidence = evidence with
                    {
                        Findings = [.. evidence.Findings.Select(RebaseFinding)]
                    }
                };
            }));
            findings.AddRange(inspection.Findings.Select(RebaseFinding));
            MotionFinding RebaseContent(MotionFinding finding)
            {
                // Parses the digits between the prefix and the first ']':
                // "$.inspection.elements[2].text" at offset 5 becomes
                // "$.inspection.elements[7].text".
                const string elementsRoot = "$.inspection.elements[";
                int index = finding.JsonPath.StartsWith(elementsRoot, StringComparison.Ordinal)
                    ? finding.JsonPath.IndexOf(']', elementsRoot.Length) : -1;
                // NumberStyles.None rejects signs and spaces, so a path without the prefix or with
                // a non-numeric index passes through unchanged.
                return index >= 0 && int.TryParse(
                    finding.JsonPath.AsSpan(elementsRoot.Length, index - elementsRoot.Length),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int local)
                    ? finding with
                    {
                        JsonPath = elementsRoot
                            + (local + offset).ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + finding.JsonPath[index..]
                    }
                    : finding;
            }
            MotionFinding RebaseFinding(MotionFinding finding) => RebaseContent(finding);
        }
        // Distinct keeps the first occurrence of each aspect in input order.
        return new([.. samples], elements.ToImmutable(), findings.ToImmutable(),
            [.. inspections.SelectMany(inspection => inspection.UnassessedAspects).Distinct(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// For each local corner: scale it from the source size into the resolved bounds, rotate about
    /// their centre in output-scaled space, undo the scale, then apply the item's affine transform.
    /// The axis-aligned box of the four results is returned.
    /// </summary>
    private static McpMotionInspectionRect Map(SKRect local, Matrix3x2 transform, RectF source,
        ResolvedSceneItemProperties resolved, double outputScaleX, double outputScaleY)
    {
        RectF b = resolved.Bounds;
        double cx = b.X + b.Width / 2, cy = b.Y + b.Height / 2;
        // Resolved rotation is in degrees.
        double radians = resolved.Rotation * Math.PI / 180;
        double sin = Math.Sin(radians), cos = Math.Cos(radians);
        (double X, double Y)[] corners =
        [
            (local.Left, local.Top), (local.Right, local.Top),
            (local.Right, local.Bottom), (local.Left, local.Bottom)
        ];
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach ((double x, double y) in corners)
        {
            // Example with identity transform and no rotation: local (0,0)-(100,50), source 100x50
            // and bounds (10,20,200,100) give a result of (10,20,200,100).
            double sx = b.X + x * b.Width / source.Width;
            double sy = b.Y + y * b.Height / source.Height;
            // Rotating in output-pixel units keeps angles correct when the output scales X and Y
            // by different factors.
            double dx = (sx - cx) * outputScaleX;
            double dy = (sy - cy) * outputScaleY;
            double rx = cx + (dx * cos - dy * sin) / outputScaleX;
            double ry = cy + (dx * sin + dy * cos) / outputScaleY;
            // Row-vector convention: M31 and M32 carry the translation.
            double ox = rx * transform.M11 + ry * transform.M21 + transform.M31;
            double oy = rx * transform.M12 + ry * transform.M22 + transform.M32;
            // A singular or overflowing transform throws instead of producing a NaN box.
            if (!double.IsFinite(ox) || !double.IsFinite(oy))
                throw new ArgumentException("Inspection transform must be finite.", nameof(transform));
            minX = Math.Min(minX, ox);
            maxX = Math.Max(maxX, ox);
            minY = Math.Min(minY, oy);
            maxY = Math.Max(maxY, oy);
        }
        return new(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Positive size also prevents the division by source width and height in Map from dividing by
    /// zero.
    /// </summary>
    private static bool FinitePositive(RectF bounds)
        => float.IsFinite(bounds.X) && float.IsFinite(bounds.Y) && float.IsFinite(bounds.Width) &&
           float.IsFinite(bounds.Height) && bounds.Width > 0 && bounds.Height > 0;

    /// <summary>
    /// Overload for renderer-space ink measured against the text layout box.
    /// </summary>
    private static bool Outside(SKRect rect, double width, double height)
        => rect.Left < -GeometryTolerance || rect.Top < -GeometryTolerance ||
           rect.Right > width + GeometryTolerance || rect.Bottom > height + GeometryTolerance;

    /// <summary>
    /// Overload for mapped rectangles measured against the document canvas.
    /// </summary>
    private static bool Outside(McpMotionInspectionRect rect, double width, double height)
        => rect.X < -GeometryTolerance || rect.Y < -GeometryTolerance ||
           rect.X + rect.Width > width + GeometryTolerance || rect.Y + rect.Height > height + GeometryTolerance;

    private static McpMotionInspectionRect Rect(SKRect rect) => new(rect.Left, rect.Top, rect.Width, rect.Height);

    private static McpMotionInspectionRect Rect(RectF rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Invariant six-significant-digit text keeps warning strings stable across cultures, e.g. 0.75
    /// prints as "0.75".
    /// </summary>
    private static string Number(double value) => value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
}
