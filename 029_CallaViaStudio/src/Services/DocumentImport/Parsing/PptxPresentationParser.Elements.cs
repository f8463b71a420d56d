/*
 * Converts the table and picture content of slide graphic frames into positioned ImportedElement
 * records whose bounds are fractions of the slide size. ProcessTable walks the table grid row by
 * row, accumulating EMU offsets from the frame origin. For each cell it can emit a background
 * rectangle, border elements and a text element, numbering z-indices upward from the caller's
 * start value. A frame without a table is handed to ProcessSmartArtDiagram. ProcessPicture
 * resolves bounds, tries to export a masked image, and otherwise uploads the raw image bytes to
 * storage, while the ProcessShape overload returns only the first element of the list-returning
 * ProcessShape.
 */
using DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Parser for PPTX presentation files.
/// </summary>
public sealed partial class PptxPresentationParser : IPptxPresentationParser
{
    /// <summary>
    /// Returns an empty list when the frame lacks a complete transform, when the grid has no
    /// columns, or when the column widths do not sum to a positive value.
    /// </summary>
    private async Task<List<ImportedElement>> ProcessTable(
        GraphicFrame frame, SlidePart slidePart,
        long slideWidth, long slideHeight, int startZIndex,
        Guid organizationId, CancellationToken ct)
    {
        var elements = new List<ImportedElement>();

        // Page coordinates come from the graphic frame, while native table geometry comes from
        // GridColumn and TableRow.
        var transform = frame.Transform;
        // All four of offset X/Y and extents Cx/Cy must be present, because every cell position is
        // derived from the frame origin.
        if (transform?.Offset?.X == null || transform.Offset.Y == null ||
            transform.Extents?.Cx == null || transform.Extents.Cy == null) return elements;
        long frameX = transform.Offset.X.Value;
        long frameY = transform.Offset.Y.Value;
        long frameWidth = transform.Extents.Cx.Value;
        long frameHeight = transform.Extents.Cy.Value;

        var table = frame.Graphic?.GraphicData?.GetFirstChild<Drawing.Table>();
        if (table == null) return ProcessSmartArtDiagram(frame, slidePart, frameX, frameY, frameWidth, frameHeight, slideWidth, slideHeight, startZIndex);

        // A grid column without a width counts as 0; the sum is only used to reject grids whose
        // total width is not positive.
        var columnWidths = table.TableGrid?.Elements<Drawing.GridColumn>()
            .Select(c => c.Width?.Value ?? 0L)
            .ToList() ?? [];
        if (columnWidths.Count == 0) return elements;
        var nativeWidth = columnWidths.Sum();
        if (nativeWidth <= 0L) return elements;

        var rows = table.Elements<Drawing.TableRow>().ToList();
        var presentationPart = slidePart.GetParentParts().OfType<PresentationPart>().FirstOrDefault();
        var styles = presentationPart?.TableStylesPart?.TableStyleList;
        // The table's own style id wins; otherwise the "def" attribute of the presentation's table
        // style list is used, and the entry is then matched case-insensitively by StyleId.
        var styleId = table.TableProperties?.GetFirstChild<Drawing.TableStyleId>()?.Text
            ?? styles?.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "def").Value;
        var style = styles?.Elements<Drawing.TableStyleEntry>()
            .FirstOrDefault(item => string.Equals(item.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
        // Missing or non-positive row heights become 0, so such rows add nothing to y and produce
        // cells with zero height.
        var rowHeights = rows
            .Select(row => row.Height is { } h && h.Value > 0 ? h.Value : 0L)
            .ToArray();

        // cellZ rises once per emitted element, so within a cell the background sits below the
        // borders and the borders sit below the text.
        int cellZ = startZIndex;
        long y = frameY;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var row = rows[rowIndex];
            var rowHeight = rowHeights[rowIndex];
            long x = frameX;
            int gridCol = 0;

            foreach (var cell in row.Elements<Drawing.TableCell>())
            {
                // Cell elements beyond the number of grid columns are ignored.
                if (gridCol >= columnWidths.Count) break;

                // Hidden merge targets are represented by their origin cell rather than imported
                // as independent transparent text boxes.
                var coveredByMerge = cell.HorizontalMerge?.Value == true || cell.VerticalMerge?.Value == true;
                // Spans are forced to at least 1, and the summing loops stop at the grid edge; for
                // example, gridSpan 2 starting at column 2 of a three-column grid adds only column
                // 2's width.
                var colSpan = Math.Max(1, cell.GridSpan?.Value ?? 1);
                long cellW = 0;
                for (var i = 0; i < colSpan && gridCol + i < columnWidths.Count; i++) cellW += columnWidths[gridCol + i];
                var rowSpan = Math.Max(1, cell.RowSpan?.Value ?? 1);
                long cellH = 0;
                for (var i = 0; i < rowSpan && rowIndex + i < rows.Count; i++) cellH += rowHeights[rowIndex + i];

                // Merge-covered cells emit nothing but still advance x, which keeps later cells in
                // the row aligned to their grid columns.
                if (!coveredByMerge && cellW > 0)
                {
                    // Each value is divided by the slide size and clamped to 0..1; for example, x
                    // = 4572000 on a 9144000-wide slide gives 0.5. Rotation is 0.
                    var cellBounds = new ElementBounds(
                        Math.Clamp((double)x / slideWidth, 0, 1),
                        Math.Clamp((double)y / slideHeight, 0, 1),
                        Math.Clamp((double)cellW / slideWidth, 0, 1),
                        Math.Clamp((double)cellH / slideHeight, 0, 1),
                        0);
                    // The span's last row and column indexes are clamped to the table, so the
                    // resolver never sees an index past the grid.
                    var cellProps = ResolveTableCellProperties(
                        cell.TableCellProperties, style, table.TableProperties, rowIndex, gridCol,
                        Math.Min(rows.Count - 1, rowIndex + rowSpan - 1),
                        Math.Min(columnWidths.Count - 1, gridCol + colSpan - 1),
                        rows.Count, columnWidths.Count);
                    var fillHex = ExtractColorFromFill(cellProps?.GetFirstChild<Drawing.SolidFill>());
                    // A cell counts as bordered when its resolved properties hold any of the left,
                    // right, top or bottom line children.
                    var hasBorder = cellProps?.ChildElements.Any(c => c.LocalName is "lnL" or "lnR" or "lnT" or "lnB") == true;

                    // Import borders and text as independent native objects. A cell background is
                    // emitted separately only when a fill exists or the cell has no borders of its own.
                    var rectContent = new Dictionary<string, object> { ["shape"] = "rect" };
                    // The light grey outline is used only when the cell has no borders of its own,
                    // so explicit borders are not doubled.
                    if (!hasBorder)
                    {
                        rectContent["stroke"] = "#bbbbbb";
                        rectContent["strokeWidth"] = 1;
                    }

                    if (fillHex is not null) rectContent["fill"] = fillHex;
                    // Fill plus borders gives a filled rectangle plus borders; borders without
                    // fill give borders only; no borders gives a grey-outlined rectangle, filled
                    // if a fill exists.
                    if (fillHex is not null || !hasBorder)
                    {
                        elements.Add(new ImportedElement(ElementType.Shape, cellBounds, JsonSerializer.Serialize(rectContent), cellZ++));
                    }
                    if (hasBorder)
                    {
                        var borders = await CreateTableCellBorders(cellProps!, cellBounds, slideWidth, slideHeight, organizationId, cellZ, ct);
                        elements.AddRange(borders);
                        cellZ += borders.Count;
                    }

                    var textBody = cell.TextBody;
                    // Text is emitted only when at least one run holds non-whitespace text, so
                    // empty cells produce no text box.
                    if (textBody != null && textBody.Descendants<Drawing.Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)))
                    {
                        // The children are deep-cloned so that setting insets and anchor does not
                        // alter the source table.
                        var pptxTextBody = new TextBody(textBody.ChildElements.Select(child => child.CloneNode(true)));
                        pptxTextBody.BodyProperties ??= new Drawing.BodyProperties();
                        // The fallback margins are 91440 EMU (0.1 inch) horizontally and 45720 EMU
                        // (0.05 inch) vertically; the anchor falls back to top.
                        pptxTextBody.BodyProperties.LeftInset = cellProps?.LeftMargin?.Value ?? 91440;
                        pptxTextBody.BodyProperties.RightInset = cellProps?.RightMargin?.Value ?? 91440;
                        pptxTextBody.BodyProperties.TopInset = cellProps?.TopMargin?.Value ?? 45720;
                        pptxTextBody.BodyProperties.BottomInset = cellProps?.BottomMargin?.Value ?? 45720;
                        pptxTextBody.BodyProperties.Anchor = cellProps?.Anchor?.Value ?? Drawing.TextAnchoringTypeValues.Top;

                        var textProps = ExtractTextPropertiesFromPresentationTextBody(pptxTextBody, slidePart);
                        elements.Add(new ImportedElement(
                            ElementType.Text,
                            cellBounds,
                            JsonSerializer.Serialize(textProps),
                            cellZ++));
                    }
                }

                // x moves by one grid column per cell element; a span's remaining columns are
                // passed by the merge-covered cells that follow it.
                x += columnWidths[gridCol];
                gridCol++;
            }
            // y moves by this row's height only, so a row-spanning cell does not push later rows
            // down.
            y += rowHeight;
        }

        return elements;
    }

    /// <summary>
    /// imageSource, when given, replaces the slide part as the part whose relationships resolve the
    /// blip's embed id.
    /// </summary>
    private async Task<ImportedElement?> ProcessPicture(
        Picture picture,
        SlidePart slidePart,
        long slideWidth, long slideHeight,
        Guid organizationId, int zIndex, CancellationToken ct,
        OpenXmlPart? imageSource = null)
    {
        var xfrm = picture.Descendants<Drawing.Transform2D>().FirstOrDefault();
        ElementBounds bounds;
        if (xfrm?.Offset != null && xfrm.Extents != null)
        {
            bounds = NormalizeBounds(xfrm, slideWidth, slideHeight);
        }
        else
        {
            // Without a usable transform, bounds come from the matching placeholder, or else cover
            // the whole slide.
            var ph = picture.NonVisualPictureProperties?.ApplicationNonVisualDrawingProperties
                ?.GetFirstChild<PlaceholderShape>();
            bounds = ph != null
                ? FindPlaceholderBounds(ph, slidePart, slideWidth, slideHeight)
                  ?? new ElementBounds(0, 0, 1, 1, 0)
                : new ElementBounds(0, 0, 1, 1, 0);
        }

        var blipFill = picture.BlipFill;
        var blip = blipFill?.Blip;
        // A picture with no embedded image relationship yields no element.
        if (blip?.Embed?.Value == null) return null;

        try
        {
            var contentPartContainer = imageSource ?? slidePart;

            // If the id resolves to a part that is not an ImagePart, the cast throws and the outer
            // catch logs a warning and returns null.
            var imagePart = (ImagePart)contentPartContainer.GetPartById(blip.Embed.Value!);

            var contentType = imagePart.ContentType ?? "image/png";
            var isVectorEmf = contentType.Contains("emf", StringComparison.OrdinalIgnoreCase);
            var isVectorWmf = contentType.Contains("wmf", StringComparison.OrdinalIgnoreCase);
            // EMF is tested before WMF; for example, "image/jpeg" maps to jpg and any unrecognised
            // type falls back to png.
            var ext = isVectorEmf ? "emf"
                : isVectorWmf ? "wmf"
                : contentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase) ? "gif"
                : contentType.Contains("jpeg") || contentType.Contains("jpg") ? "jpg"
                : "png";

            // Extract the DrawingML <a:prstGeom prst="ellipse"> mask before the image bytes reach
            // the raster decoder. A clipped image is stored by ImportPictureClip itself.
            string? maskedStorageKey = null;
            var importMaskedImage = false;
            // The same stream is passed to the export attempt and, when no masked key results,
            // reused for the upload.
            using var rawStream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
            try
            {
                var maskedImage = await ExportDecoratedPictureAsync(
                    picture, contentType, bounds, slideHeight, slideWidth, rawStream, organizationId, ct);
                if (maskedImage is { } masked)
                {
                    maskedStorageKey = masked.ObjectKey;
                    bounds = masked.Bounds;
                }
            }
            catch (InvalidDataException ex)
            {
                // An unsupported clip falls back to uploading the unmasked image from a freshly
                // opened stream, because the export attempt may already have read from rawStream.
                importMaskedImage = true;
                _logger.LogWarning(ex, "PPTX picture clip is unsupported; retaining the original image");
            }

            // An unmasked image gets a new key under the organization's import prefix, with the
            // extension chosen above.
            var storageKey = maskedStorageKey ?? $"import/{organizationId}/{Guid.NewGuid()}.{ext}";
            if (maskedStorageKey is null)
            {
                using var uploadStream = importMaskedImage ? imagePart.GetStream(FileMode.Open, FileAccess.Read) : null;
                await _storage.UploadObjectAsync(
                    storageKey, uploadStream ?? rawStream, contentType, ct);
            }

            // Opacity is the alphaModFix amount divided by 100000, so 50000 gives 0.5 and a
            // missing amount gives 1; masked images always get 1.0.
            var props = new Dictionary<string, object>
            {
                ["_frontType"] = "Image",
                ["storageKey"] = storageKey,
                ["url"]        = string.Empty,
                ["flipX"]      = xfrm?.HorizontalFlip?.Value ?? false,
                ["flipY"]      = xfrm?.VerticalFlip?.Value ?? false,
                ["opacity"] = maskedStorageKey is null
                    ? Math.Clamp((blip.GetFirstChild<Drawing.AlphaModulationFixed>()?.Amount?.Value ?? 100_000) / 100_000.0, 0, 1)
                    : 1.0
            };
            // Masked images and pictures with a stretch fill are marked "Fill".
            if (maskedStorageKey is not null ||
                blipFill?.GetFirstChild<Drawing.Stretch>() is not null)
            {
                props["stretch"] = "Fill";
            }
            if (isVectorEmf || isVectorWmf)
            {
                props["sourceFormat"] = isVectorEmf ? "emf" : "wmf";
            }
            // Crop properties apply only to the unmasked image, since the masked export already
            // produced its own bounds.
            if (maskedStorageKey is null) AddCropProps(props, blipFill);
            return new ImportedElement(
                ElementType.Image,
                bounds,
                JsonSerializer.Serialize(props),
                zIndex);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation has already been rethrown above; every other failure is logged and the
            // picture is skipped.
            _logger.LogWarning(ex, "Ошибка извлечения изображения из PPTX");
            return null;
        }
    }

    private async Task<ImportedElement?> ProcessShape(
        Shape shape,
        long slideWidth, long slideHeight,
        SlidePart slidePart,
        int zIndex,
        Guid organizationId, CancellationToken ct)
    {
        // Adapts the argument order to the list-returning overload and keeps only its first
        // element, or null when the list is empty.
        return (await ProcessShape(
            shape, slidePart, slideWidth, slideHeight, organizationId, zIndex, ct)).FirstOrDefault();
    }
}
