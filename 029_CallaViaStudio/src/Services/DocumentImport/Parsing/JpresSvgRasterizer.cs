/*
 * Turns a restricted SVG subset into slide content. ConvertAsync records the drawing with
 * SkiaSharp on a 1920×1080 canvas at the element's normalized bounds, crops the rendered pixels to
 * their visible box and uploads a PNG. It returns a native shape instead when
 * NativeFigureCandidate matches the single drawn path. Validate whitelists elements and attributes
 * before anything is drawn; DrawNode then walks the tree, merging inherited style and transforms,
 * and builds geometry and paint through BuildPath, CreatePaint and Gradient.
 * PrepareIntrinsicPayload sizes the SVG from its own attributes and emits normalised SVG or, for
 * fractional sizes, a PNG; unsupported input throws NotSupportedException or FormatException.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>Статические SVG-фильтры/mask/pattern/animation/content/foreignObject отвергаются атомарно.</summary>
internal static class JpresSvgRasterizer
{
    /// <summary>
    /// Upper limit on the SVG text length in characters. It is also passed to XmlReader as
    /// MaxCharactersInDocument, so a document that grows past it while being read fails during
    /// loading.
    /// </summary>
    internal const int MaxSvgChars = 262_144;
    /// <summary>
    /// Normalized ElementBounds are multiplied by these sizes to get canvas pixels, and result
    /// bounds are divided by them again; for example X 0.25 becomes 480 px.
    /// </summary>
    private const int CanvasWidth = 1920, CanvasHeight = 1080;
    private const string SvgNamespace = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Largest accepted intrinsic width or height in whole pixels.
    /// </summary>
    private const int MaxIntrinsicDimension = 8192;
    /// <summary>
    /// Pixel budget, 8192 × 4096, checked against the area alone in ReadIntrinsicSize and against
    /// area times layer count in ValidateIntrinsicRasterBudget.
    /// </summary>
    private const long MaxIntrinsicPixels = 33_554_432;
    /// <summary>
    /// Space-separated presentation properties. Validate accepts them as attributes on every
    /// element. Style copies them from attributes and accepts them, plus stop-color and
    /// stop-opacity, inside style declarations.
    /// </summary>
    private const string PaintAttributes = "fill stroke fill-opacity stroke-opacity opacity fill-rule stroke-width stroke-linecap stroke-linejoin stroke-miterlimit stroke-dasharray stroke-dashoffset display visibility overflow color";

    /// <summary>
    /// Renders body into the box given by bounds and returns either an uploaded raster or a shape
    /// style, or null after logging a warning. parameters restyles the element with id "figure"
    /// through ApplyParameters. allowOverflow keeps the visible box without clamping it to the
    /// canvas. Native figure matching runs only with preferNativeFigure, objectOpacity 1 and no
    /// parameters.
    /// </summary>
    public static async Task<JpresSvgResult?> ConvertAsync(string body, JsonElement? parameters, ElementBounds bounds,
        Guid organizationId, IImportImageSink sink, IImportDiagnostics log, CancellationToken ct, bool allowOverflow = false,
        bool preferNativeFigure = false, double objectOpacity = 1)
    {
        ct.ThrowIfCancellationRequested();
        // Empty or oversized input is rejected before any XML parsing, with a warning and a null
        // result rather than an exception.
        if (string.IsNullOrWhiteSpace(body) || body.Length > MaxSvgChars) { log.LogWarning("JPRES: fill_svg пуст или длиннее {0} символов", MaxSvgChars); return null; }
        // Bounds that are not finite or out of range are refused here, so the pixel arithmetic
        // below never sees NaN or zero sizes.
        if (!ValidBounds(bounds)) { log.LogWarning("JPRES: fill_svg имеет некорректные bounds"); return null; }
        try
        {
            // DTDs are prohibited and no resolver is set, so entity declarations and external
            // references cannot be loaded while parsing.
            using var reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxSvgChars });
            var root = XDocument.Load(reader).Root ?? throw new NotSupportedException("SVG без корневого элемента");
            // The whole tree is validated before drawing starts, so one unsupported element
            // rejects the import instead of producing a partial picture.
            Validate(root, ct);
            // Bounds are fractions of the canvas; a Width of 0.5 gives 960 px and a Height of 0.25
            // gives 270 px.
            var width = (float)(bounds.Width * CanvasWidth); var height = (float)(bounds.Height * CanvasHeight);
            var x = (float)(bounds.X * CanvasWidth); var y = (float)(bounds.Y * CanvasHeight);
            using var picture = new SKPictureRecorder();
            // Drawing is recorded over the full canvas area and replayed into a bitmap afterwards,
            // so coordinates below are canvas pixels.
            using var canvas = picture.BeginRecording(new SKRect(0, 0, CanvasWidth, CanvasHeight));
            var box = SKRect.Create(x, y, width, height);
            // The clip is set in canvas coordinates before the translate, so anything drawn
            // outside the element's box is cut off; after the translate, SVG user space starts at
            // the box's top-left corner.
            canvas.ClipRect(box);
            canvas.Translate(x, y);
            // Adds the viewBox scale and offset to the canvas and returns the viewBox rectangle,
            // which later serves as the reference for percentage lengths.
            var viewport = ApplyViewport(canvas, root, width, height);

            // Validate has already required a non-blank, unique id on every linearGradient, so
            // ToDictionary cannot meet a duplicate key here.
            var gradients = root.Descendants().Where(e => e.Name.LocalName == "linearGradient")
                .ToDictionary(e => (string?)e.Attribute("id") ?? string.Empty, StringComparer.Ordinal);
            // The candidate's clip is the element box intersected with the canvas, then widened by
            // 1/256 px on each side. Passing null disables shape matching entirely.
            var native = preferNativeFigure && objectOpacity == 1 && parameters == null ? new NativeFigureCandidate(objectOpacity, SKRect.Inflate(SKRect.Intersect(box, new SKRect(0, 0, CanvasWidth, CanvasHeight)), 1f / 256, 1f / 256)) : null;
            // Traversal starts from the root with an empty inherited style.
            DrawNode(canvas, root, new Dictionary<string, string>(), gradients, parameters, viewport, ct, native);
            using var pictureData = picture.EndRecording();
            // A premultiplied RGBA bitmap of the whole canvas; VisibleBounds reads the alpha of
            // its pixels.
            using var bitmap = new SKBitmap(CanvasWidth, CanvasHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var bitmapCanvas = new SKCanvas(bitmap);
            // Clearing to transparent makes every pixel the picture does not touch have alpha 0,
            // which is what VisibleBounds treats as empty.
            bitmapCanvas.Clear(SKColors.Transparent);
            bitmapCanvas.DrawPicture(pictureData);
            bitmapCanvas.Flush();
            // A null box means nothing visible was drawn, for example when every element has fill
            // and stroke set to none.
            var visible = VisibleBounds(bitmap, ct);
            if (visible is null) { log.LogWarning("JPRES: fill_svg после validation не даёт видимого пикселя"); return null; }

            Rectangle final;
            // With allowOverflow, or when the box lies entirely outside the canvas, the box is
            // used as found; otherwise each edge is clamped to the 0..1920 and 0..1080 ranges.
            if (allowOverflow || visible.Value.Right <= 0 || visible.Value.Bottom <= 0 || visible.Value.Left >= CanvasWidth || visible.Value.Top >= CanvasHeight)
                final = new Rectangle(visible.Value.Left, visible.Value.Top, visible.Value.Width, visible.Value.Height);
            else
            {
                var left = Math.Max(0, visible.Value.Left); var top = Math.Max(0, visible.Value.Top);
                var right = Math.Min(CanvasWidth, visible.Value.Right); var bottom = Math.Min(CanvasHeight, visible.Value.Bottom);
                final = new Rectangle(left, top, right - left, bottom - top);
            }
            // A clamped box with no width or height has nothing left to upload.
            if (final.Width <= 0 || final.Height <= 0) { log.LogWarning("JPRES: fill_svg не попал в canvas"); return null; }
            ct.ThrowIfCancellationRequested();
            // Storage key under the organization's import prefix; the N format gives 32 hex digits
            // without hyphens.
            var key = $"import/{organizationId}/{Guid.NewGuid():N}.png";
            using var visibleBitmap = new SKBitmap();
            // Takes only the visible rectangle, so the uploaded PNG is cropped to the drawn pixels
            // and its position is carried by the returned bounds.
            bitmap.ExtractSubset(visibleBitmap, SKRectI.Create(final.Left, final.Top, final.Width, final.Height));
            using var stream = new MemoryStream(Encode(visibleBitmap));
            // The upload happens before the native check, so a PNG is stored even when a shape
            // result is returned.
            await sink.UploadObjectAsync(key, stream, "image/png", ct);
            // The flag is true whenever the visible box is anything other than the whole canvas.
            // A figure recognised as a native shape is returned as that shape; otherwise the
            // uploaded raster, placed at its visible box.
            return native?.Result is { } shape
                ? shape
                : new JpresSvgRasterResult(key, new ElementBounds((double)final.Left / CanvasWidth, (double)final.Top / CanvasHeight, (double)final.Width / CanvasWidth, (double)final.Height / CanvasHeight, bounds.Rotation));
        }
        catch (Exception e) when (e is XmlException or NotSupportedException or FormatException) { log.LogWarning(e, "JPRES: fill_svg не перенесён: {0}", e.Message); return null; }
        catch (InvalidDataException e) { log.LogWarning(e, "JPRES: fill_svg не перенесён: {0}", e.Message); return null; }
    }

    /// <summary>
    /// Watches the paths DrawNode draws and records a shape style when the whole SVG is exactly one
    /// path equal in area to one of ShapeKinds. Any second path, opacity layer, gradient, dash,
    /// rotation or skew, or failed comparison rejects it for good. DrawNode calls Reject itself for
    /// opacity layers.
    /// </summary>
    private sealed class NativeFigureCandidate(double objectOpacity, SKRect clip)
    {
        /// <summary>
        /// Stays null until a path matches; a later Reject clears it, so only a single-path drawing
        /// keeps a result.
        /// </summary>
        public JpresSvgShapeResult? Result { get; private set; }
        /// <summary>
        /// Once set, every later Observe returns at once; there is no way back to accepting.
        /// </summary>
        private bool _rejected;
        /// <summary>
        /// Counts Observe calls; any call after the first rejects, because the count is checked
        /// before anything else.
        /// </summary>
        private int _pathCount;
        public void Reject()
        {
            _rejected = true;
            Result = null;
        }
        /// <summary>
        /// Called once per drawn path with the paints actually used. It checks the path in device
        /// pixels against each candidate shape placed in the same bounds, and for strokes also
        /// compares the stroked outline.
        /// </summary>
        public void Observe(SKCanvas canvas, SKPath source, SKPaint? fill, SKPaint? stroke)
        {
            // A path is accepted only if it is the first one, has at most 128 points and has a
            // fill or a stroke. Neither paint may use a shader (gradient), and the stroke may not
            // use a dash effect. When objectOpacity is not 1, it may not have both fill and
            // stroke.
            if (_rejected || ++_pathCount != 1 || source.PointCount > 128 || (fill is null && stroke is null) ||
                fill?.Shader is not null || stroke?.Shader is not null || stroke?.PathEffect is not null || objectOpacity != 1 && fill is not null && stroke is not null)
            {
                Reject();
                return;
            }

            // TotalMatrix combines the box translate, the viewBox scale and every element
            // transform, so it maps the path straight to canvas pixels.
            var transform = canvas.TotalMatrix;
            // Only scale and translate are allowed; any rotation produces non-zero skew entries
            // and is rejected, as is perspective.
            if (transform.SkewX != 0 || transform.SkewY != 0 || transform.Persp0 != 0 ||
                transform.Persp1 != 0 || transform.Persp2 != 1)
            {
                Reject();
                return;
            }
            // With a stroke, X and Y scale must have the same magnitude so one device width
            // describes the stroke; e.g. stroke-width 2 at scale 0.4 gives 0.8 px, which is
            // rejected for being below 1.
            float maxScale = Math.Abs(transform.ScaleX);
            float strokeWidthDevice = (stroke?.StrokeWidth ?? 0) * maxScale;
            if (stroke is not null && (maxScale != Math.Abs(transform.ScaleY) || strokeWidthDevice < 1))
            {
                Reject();
                return;
            }

            // The path is moved into canvas pixels; a zero-area result such as a straight line
            // cannot match any shape kind.
            using var transformed = new SKPath();
            source.Transform(in transform, transformed);
            if (!transformed.GetTightBounds(out var bounds) || bounds.Width <= 0 || bounds.Height <= 0)
            {
                Reject();
                return;
            }
            // The stroke outline is computed in source space with the real paint, caps and joins,
            // then moved to pixels like the path itself.
            using var expected = new SKPath();
            if (stroke is not null && !stroke.GetFillPath(source, expected))
            {
                Reject();
                return;
            }
            if (stroke is not null)
                expected.Transform(in transform);

            // With a stroke, the area to fit inside the clip includes the outline, which reaches
            // half the stroke width beyond the path.
            var included = stroke is null ? bounds : SKRect.Union(bounds, expected.Bounds);
            // The shape and its stroke must lie inside the figure's box within the canvas, otherwise
            // the native figure would show parts the image hides; the box has 1/256 px of slack for
            // the float rounding of the viewBox scale.
            if (included.Left < clip.Left || included.Top < clip.Top ||
                included.Right > clip.Right || included.Bottom > clip.Bottom)
            {
                Reject();
                return;
            }

            // Two paths cover the same area when their XOR is empty, as Skia's path operations
            // compute it; a failed operation counts as different.
            static bool SameRegion(SKPath source, SKPath expected)
            {
                using var residual = source.Op(expected, SKPathOp.Xor);
                return residual is not null && residual.IsEmpty;
            }
            // Formats with the invariant culture; for example opaque red gives "rgba(255,0,0,1)".
            static string CssColor(SKColor color)
                => FormattableString.Invariant($"rgba({color.Red},{color.Green},{color.Blue},{color.Alpha / 255d:R})");

            // Rebuilt for every kind in the loop, placed in the path's own device bounds, so each
            // comparison is shape against shape in the same rectangle.
            using var shapePath = new CallaVia.Studio.Engine.Rendering.GeometricShapePath();
            // The candidate shape is stroked with this round-capped, round-joined probe at the
            // device stroke width; the result must cover the same area as the real stroke outline.
            using var probe = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidthDevice, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            using var strokeRegion = new SKPath();
            // Used for the RoundRect kind, which is tried only when this value is not null; its
            // radii give the corner sizes.
            using var rounded = transformed.GetRoundRect();
            // Kinds are tried in ShapeKinds order and the first match wins, so a plain rectangle
            // is reported as Rectangle before RoundRect is reached.
            foreach (var (kind, shape) in ShapeKinds)
            {
                var properties = new CallaVia.Studio.Domain.Elements.GeometricProperties { ShapeKind = kind, CornerRadius = 0 };
                if (kind == CallaVia.Studio.Domain.Elements.GeometricShapeKind.RoundRect)
                {
                    if (rounded is null) continue;
                    var radii = rounded.Radii;
                    // Each corner radius is divided by the box size; a 20 px radius on a 200 px
                    // wide box gives 0.1 horizontally.
                    properties.CornerRadii = new CallaVia.Studio.Domain.Elements.NormalizedCornerRadii(radii[0].X / bounds.Width, radii[0].Y / bounds.Height,
                        radii[1].X / bounds.Width, radii[1].Y / bounds.Height, radii[2].X / bounds.Width, radii[2].Y / bounds.Height,
                        radii[3].X / bounds.Width, radii[3].Y / bounds.Height);
                }
                shapePath.Update(bounds, properties);
                // Kinds whose area differs from the drawn path are skipped.
                if (!SameRegion(transformed, shapePath.Path)) continue;
                // An oval source matched as Ellipse skips the stroke comparison that follows.
                bool switchableStroke = source.IsOval && kind == CallaVia.Studio.Domain.Elements.GeometricShapeKind.Ellipse;
                // Any other kind must reproduce the real stroke outline when stroked with the
                // round probe, otherwise the next kind is tried.
                if (stroke is not null && !switchableStroke && (!probe.GetFillPath(shapePath.Path, strokeRegion) || !SameRegion(expected, strokeRegion))) continue;

                // The "shape" entry holds the token paired with the kind in ShapeKinds.
                var style = new Dictionary<string, object?> { ["shape"] = shape };
                if (fill is not null) style["fill"] = CssColor(fill.Color);
                if (stroke is not null)
                {
                    style["stroke"] = CssColor(stroke.Color);
                    // Stored as half the device stroke width; a 4 px outline is written as 2.
                    style["strokeWidth"] = strokeWidthDevice / 2d;
                }
                if (kind == CallaVia.Studio.Domain.Elements.GeometricShapeKind.RoundRect)
                {
                    var radii = rounded!.Radii;
                    // CSS form "h1 h2 h3 h4 / v1 v2 v3 v4" in percent of the box; a 20 px radius
                    // on a 200 × 100 box gives 10% horizontally and 20% vertically.
                    style["borderRadius"] = string.Join(" ", radii.Select(p => FormattableString.Invariant($"{p.X / bounds.Width * 100:R}%"))) +
                        " / " + string.Join(" ", radii.Select(p => FormattableString.Invariant($"{p.Y / bounds.Height * 100:R}%")));
                }
                // Bounds are the path's device box converted back to canvas fractions, with
                // rotation fixed at 0 since rotated paths were rejected above.
                Result = new JpresSvgShapeResult(style, new ElementBounds((double)bounds.Left / CanvasWidth, (double)bounds.Top / CanvasHeight, (double)bounds.Width / CanvasWidth, (double)bounds.Height / CanvasHeight, 0));
                return;
            }
            // No kind matched this path.
            Reject();
        }

        /// <summary>
        /// Order matters because Observe stops at the first match; the token is what is written to
        /// the style's "shape" entry.
        /// </summary>
        private static readonly (CallaVia.Studio.Domain.Elements.GeometricShapeKind Kind, string Token)[] ShapeKinds =
        [
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Rectangle, "rect"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Ellipse, "ellipse"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.RoundRect, "roundRect"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Triangle, "triangle"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Parallelogram, "parallelogram"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Trapezoid, "trapezoid"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Message, "message"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Donut, "donut"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.DiagStripe, "diagStripe"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Cross, "plus"),
            (CallaVia.Studio.Domain.Elements.GeometricShapeKind.Chevron, "chevron")];
    }

    /// <summary>
    /// Bounds are canvas fractions: every part must be finite, X and Y within ±100, and width and
    /// height greater than 0 and at most 100.
    /// </summary>
    private static bool ValidBounds(ElementBounds b)
        => double.IsFinite(b.X) && double.IsFinite(b.Y) && double.IsFinite(b.Width) && double.IsFinite(b.Height) && double.IsFinite(b.Rotation)
            && Math.Abs(b.X) <= 100 && Math.Abs(b.Y) <= 100 && b.Width is > 0 and <= 100 && b.Height is > 0 and <= 100;

    /// <summary>
    /// Walks the whole tree and throws on anything outside the whitelist: foreign namespaces,
    /// unknown elements or attributes, non-root svg, children under shapes, duplicate ids and text
    /// outside title or desc. Also caps at 1024 elements and 32 ancestors per element.
    /// </summary>
    private static void Validate(XElement root, CancellationToken ct)
    {
        if (root.Name.LocalName != "svg") throw new NotSupportedException("Корень документа не svg");
        // ids catches repeated id values across the whole document; nodes counts elements for the
        // complexity limit.
        var ids = new HashSet<string>(StringComparer.Ordinal); var nodes = 0;
        foreach (var e in root.DescendantsAndSelf())
        {
            ct.ThrowIfCancellationRequested();
            // Both limits bound the work of the recursive DrawNode walk.
            if (++nodes > 1024 || e.Ancestors().Count() > 32) throw new NotSupportedException("Сложность SVG превышает лимит");
            // Elements must be unqualified or in the SVG namespace.
            if (e.Name.NamespaceName is not "" and not SvgNamespace) throw new NotSupportedException("Постороннее пространство имён SVG");
            // Only container elements and linearGradient, which holds stops, may have child
            // elements.
            if (e.HasElements && e.Name.LocalName is not ("svg" or "g" or "defs" or "linearGradient")) throw new NotSupportedException("Вложенное содержимое SVG " + e.Name.LocalName);
            // A gradient without an id could never be referenced and would break the id-keyed
            // dictionaries built from the tree.
            if (e.Name.LocalName == "linearGradient" && string.IsNullOrWhiteSpace((string?)e.Attribute("id"))) throw new NotSupportedException("SVG gradient без id");
            // Each element type has its own attribute list; an svg element that is not the root
            // falls to the default arm and is rejected.
            var valid = e.Name.LocalName switch
            {
                "svg" when e == root => "viewBox preserveAspectRatio width height version",
                "g" or "defs" => string.Empty,
                "rect" => "x y width height rx ry",
                "circle" => "cx cy r",
                "ellipse" => "cx cy rx ry",
                "path" => "d",
                "polygon" or "polyline" => "points",
                "line" => "x1 x2 y1 y2",
                "linearGradient" => "x1 x2 y1 y2 gradientUnits spreadMethod",
                "stop" => "offset stop-color stop-opacity",
                "desc" or "title" => string.Empty,
                _ => throw new NotSupportedException("Элемент SVG " + e.Name.LocalName)
            };
            // Every element may also carry id, style, transform and the paint attributes, on top
            // of its own list.
            var allowed = new HashSet<string>((valid + " id style transform " + PaintAttributes).Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // Namespace declarations are ignored here, but any other namespaced attribute, such as
            // an xlink one, is rejected.
            foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
                if (a.Name.NamespaceName != "" || !allowed.Contains(a.Name.LocalName)) throw new NotSupportedException($"Атрибут SVG {a.Name}");
            // Duplicate ids are rejected, which keeps later id lookups unambiguous.
            var id = e.Attribute("id"); if (id is not null && !ids.Add(id.Value)) throw new NotSupportedException("Повтор id SVG " + id.Value);
            // Only title and desc may hold non-whitespace text, since text elements are not
            // rendered.
            if (e.Name.LocalName is not ("title" or "desc") && e.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new NotSupportedException("Текст SVG не поддержан");
        }
    }

    /// <summary>
    /// Scans every pixel for non-zero alpha and returns the tight box with exclusive right and
    /// bottom edges; one pixel at (10, 20) gives (10, 20, 11, 21).
    /// </summary>
    private static SKRectI? VisibleBounds(SKBitmap bitmap, CancellationToken ct)
    {
        // Indexing by y * CanvasWidth + x relies on the bitmap being exactly canvas-sized, as
        // ConvertAsync creates it.
        var pixels = bitmap.Pixels;
        int left = CanvasWidth, top = CanvasHeight, right = -1, bottom = -1;
        for (int y = 0; y < CanvasHeight; y++)
        {
            // Cancellation is checked once per row of 1920 pixels.
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < CanvasWidth; x++)
            {
                if (pixels[y * CanvasWidth + x].Alpha == 0) continue;
                left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
        }
        // right stays -1 only when no pixel had alpha, which becomes null.
        return right < 0 ? null : new SKRectI(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// Encodes as PNG; a null encoder result throws InvalidOperationException.
    /// </summary>
    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray() ?? throw new InvalidOperationException("Не удалось кодировать SVG в PNG");
    }

    /// <summary>
    /// Draws one element and, for svg and g, its children recursively with the merged style as
    /// their inherited style. The canvas state is saved first and restored in finally, so a node's
    /// transform and opacity layer do not leak to siblings.
    /// </summary>
    private static void DrawNode(SKCanvas canvas, XElement node, Dictionary<string, string> inherited,
        Dictionary<string, XElement> gradients, JsonElement? parameters, SKRect viewport, CancellationToken ct, NativeFigureCandidate? native = null)
    {
        ct.ThrowIfCancellationRequested();
        // Gradient definitions are read through the gradients dictionary, and these elements draw
        // nothing themselves.
        if (node.Name.LocalName is "defs" or "linearGradient" or "stop" or "title" or "desc") return;
        // Parameters replace paint only on the element whose id is exactly "figure", after its own
        // style is merged.
        var style = Style(node, inherited); if (parameters is not null && (string?)node.Attribute("id") == "figure") ApplyParameters(style, parameters.Value);
        var display = Value(style, "display", "inline"); var visibility = Value(style, "visibility", "visible");
        // Only inline and none, and visible and hidden, are accepted; any other value rejects the
        // SVG.
        if (!(display is "inline" or "none") || !(visibility is "visible" or "hidden")) throw new NotSupportedException("display/visibility SVG");
        if (display == "none") return;
        // RestoreToCount in finally also pops the SaveLayer opened for opacity below.
        var saved = canvas.Save();
        try
        {
            ApplyTransform(canvas, (string?)node.Attribute("transform"));
            // Checked after every element transform, so oversized or non-finite matrices fail
            // before drawing.
            ValidateMatrix(canvas.TotalMatrix);
            // Style removes opacity from inherited values, so each element's own opacity opens a
            // layer that fades it and everything it contains.
            var opacity = Unit(Value(style, "opacity", "1"));
            if (opacity < 1)
            {
                // A faded layer cannot be turned into a plain shape, so the native candidate is
                // rejected.
                native?.Reject();
                using var paint = new SKPaint { Color = SKColors.White.WithAlpha(Alpha(opacity)) };
                canvas.SaveLayer(paint);
            }

            // Containers recurse even when hidden, because a child may set visibility back to
            // visible.
            if (node.Name.LocalName is "svg" or "g")
            {
                foreach (var child in node.Elements()) DrawNode(canvas, child, style, gradients, parameters, viewport, ct, native);
                return;
            }

            // A hidden shape is neither drawn nor observed.
            if (visibility == "hidden") return;
            using var path = BuildPath(node, viewport);
            // nonzero maps to winding fill and evenodd to even-odd; other values reject.
            path.FillType = Value(style, "fill-rule", "nonzero") switch { "nonzero" => SKPathFillType.Winding, "evenodd" => SKPathFillType.EvenOdd, var v => throw new NotSupportedException("fill-rule=" + v) };
            // Fill is drawn before stroke so the stroke sits on top; path.Bounds in user space is
            // the box for objectBoundingBox gradients.
            using var fill = CreatePaint(style, false, path.Bounds, gradients, parameters, viewport);
            if (fill is not null) canvas.DrawPath(path, fill);
            using var stroke = CreatePaint(style, true, path.Bounds, gradients, parameters, viewport);
            if (stroke is not null) canvas.DrawPath(path, stroke);
            // Observe must run after drawing, while the node transform is still on the canvas,
            // because it reads TotalMatrix.
            native?.Observe(canvas, path, fill, stroke);
        }
        finally { canvas.RestoreToCount(saved); }
    }

    /// <summary>
    /// Builds the element's geometry in user space; percentage lengths refer to the viewBox width,
    /// height or normalized diagonal. The caller owns and disposes the returned path.
    /// </summary>
    private static SKPath BuildPath(XElement node, SKRect viewport)
    {
        // Horizontal lengths resolve percentages against the viewBox width and vertical ones
        // against its height.
        float Horizontal(string key, float fallback = 0) => Length((string?)node.Attribute(key), viewport.Width, fallback);
        float Vertical(string key, float fallback = 0) => Length((string?)node.Attribute(key), viewport.Height, fallback);
        if (node.Name.LocalName == "path")
        {
            var d = (string?)node.Attribute("d") ?? string.Empty;
            // Caps path text at 131,072 characters and 8192 letters before any number is parsed.
            if (d.Length > 131_072 || d.Count(char.IsLetter) > 8192) throw new NotSupportedException("Контур SVG превышает лимит");
            // An empty d gives an empty path, which draws nothing.
            if (string.IsNullOrWhiteSpace(d)) return new SKPath();
            // Every number in the path text is passed through Number first, so values that are not
            // finite or exceed 1,000,000 fail before Skia parses the data.
            var coordinates = Regex.Matches(d, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?");
            if (coordinates.Count > 16_384) throw new NotSupportedException("Контур SVG превышает лимит чисел");
            foreach (Match coordinate in coordinates) Number(coordinate.Value);
            // Skia returns null for path data it cannot parse, which becomes a FormatException.
            return SKPath.ParseSvgPathData(d) ?? throw new FormatException("Некорректный SVG path");
        }

        // If any attribute fails to parse, the catch below disposes this path before rethrowing.
        var path = new SKPath();
        try
        {
        switch (node.Name.LocalName)
        {
            case "rect":
                // Width and height must not be negative; x and y may be.
                var rect = SKRect.Create(Horizontal("x"), Vertical("y"), Nonnegative(Horizontal("width")), Nonnegative(Vertical("height")));
                // A missing rx takes ry and a missing ry takes rx, so only rx="10" gives 10 for
                // both; each radius is then capped at half the rectangle's side.
                var radius = Nonnegative(Horizontal("rx", node.Attribute("ry") is null ? 0 : Vertical("ry")));
                var radiusY = Nonnegative(Vertical("ry", node.Attribute("rx") is null ? 0 : Horizontal("rx")));
                path.AddRoundRect(rect, Math.Min(radius, rect.Width / 2), Math.Min(radiusY, rect.Height / 2));
                break;
            case "circle":
                // Percent radii refer to sqrt((w² + h²) / 2) of the viewBox; a 100 × 100 viewBox
                // gives 100, so r="10%" is 10.
                var diagonal = MathF.Sqrt((viewport.Width * viewport.Width + viewport.Height * viewport.Height) / 2);
                path.AddCircle(Horizontal("cx"), Vertical("cy"), Nonnegative(Length((string?)node.Attribute("r"), diagonal)));
                break;
            case "ellipse":
                var rx = Nonnegative(Horizontal("rx"));
                var ry = Nonnegative(Vertical("ry"));
                // The oval spans cx ± rx and cy ± ry.
                path.AddOval(new SKRect(Horizontal("cx") - rx, Vertical("cy") - ry, Horizontal("cx") + rx, Vertical("cy") + ry));
                break;
            // A line encloses no area, so only its stroke shows.
            case "line":
                path.MoveTo(Horizontal("x1"), Vertical("y1"));
                path.LineTo(Horizontal("x2"), Vertical("y2"));
                break;
            case "polygon":
            case "polyline":
                // Points are x, y pairs; an odd count or more than 16,384 numbers throws.
                var points = Numbers((string?)node.Attribute("points") ?? string.Empty);
                if (points.Length % 2 != 0 || points.Length > 16_384) throw new FormatException("Некорректные точки SVG");
                if (points.Length >= 2) path.MoveTo(points[0], points[1]);
                for (int i = 2; i < points.Length; i += 2) path.LineTo(points[i], points[i + 1]);
                // polygon closes back to the first point, polyline stays open.
                if (node.Name.LocalName == "polygon") path.Close();
                break;
        }
            return path;
        }
        catch { path.Dispose(); throw; }
    }

    /// <summary>
    /// Maps the viewBox, or 0 0 width height when it is missing, onto the width × height box
    /// following preserveAspectRatio. Example: viewBox 0 0 100 50 in a 400 × 400 box with xMidYMid
    /// meet scales by min(4, 8) = 4 and shifts down by (400 − 200) / 2 = 100.
    /// </summary>
    private static SKRect ApplyViewport(SKCanvas canvas, XElement root, float width, float height)
    {
        var rawViewBox = (string?)root.Attribute("viewBox");
        float[] values = rawViewBox is null
            ? [0, 0, Length((string?)root.Attribute("width"), width, width), Length((string?)root.Attribute("height"), height, height)]
            : Numbers(rawViewBox);
        // The viewBox needs exactly four numbers with positive width and height.
        if (values.Length != 4 || values[2] <= 0 || values[3] <= 0) throw new FormatException("Некорректный viewBox SVG");
        var viewBox = SKRect.Create(values[0], values[1], values[2], values[3]);
        // Defaults to xMidYMid meet; tokens are split on whitespace.
        var aspect = ((string?)root.Attribute("preserveAspectRatio") ?? "xMidYMid meet").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var scaleX = width / viewBox.Width; var scaleY = height / viewBox.Height;
        // "none" stretches each axis on its own.
        if (aspect.Length == 1 && aspect[0] == "none") canvas.Scale(scaleX, scaleY);
        else
        {
            // The alignment must be one of the nine x/Y combinations, optionally followed by meet
            // or slice.
            if (aspect.Length is < 1 or > 2 || !Regex.IsMatch(aspect[0], "^x(Min|Mid|Max)Y(Min|Mid|Max)$") ||
                aspect.Length == 2 && aspect[1] is not ("meet" or "slice")) throw new NotSupportedException("preserveAspectRatio SVG");
            // slice takes the larger scale so the content covers the box, with the clip cutting
            // the overflow; meet takes the smaller so it fits.
            float scale = aspect.Length == 2 && aspect[1] == "slice" ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
            var xSlack = width - viewBox.Width * scale; var ySlack = height - viewBox.Height * scale;
            canvas.Translate(aspect[0].StartsWith("xMin", StringComparison.Ordinal) ? 0 : aspect[0].StartsWith("xMax", StringComparison.Ordinal) ? xSlack : xSlack / 2,
                aspect[0].EndsWith("YMin", StringComparison.Ordinal) ? 0 : aspect[0].EndsWith("YMax", StringComparison.Ordinal) ? ySlack : ySlack / 2);
            canvas.Scale(scale);
        }
        // Moves the viewBox origin to the box corner, then checks the resulting matrix against
        // ValidateMatrix.
        canvas.Translate(-viewBox.Left, -viewBox.Top); ValidateMatrix(canvas.TotalMatrix);
        return viewBox;
    }

    /// <summary>
    /// Applies SVG transform functions to the canvas in the order written, so "translate(10)
    /// scale(2)" maps a point by the scale first and then by the translate. Text between functions
    /// may only be whitespace or commas.
    /// </summary>
    private static void ApplyTransform(SKCanvas canvas, string? transform)
    {
        if (string.IsNullOrWhiteSpace(transform)) return;
        int offset = 0;
        foreach (Match match in Regex.Matches(transform, @"([A-Za-z]+)\s*\(([^()]*)\)"))
        {
            // Any stray text before a function makes the whole list invalid.
            if (transform[offset..match.Index].Trim(' ', '\t', '\r', '\n', ',').Length != 0) throw new FormatException("Некорректный transform SVG");
            offset = match.Index + match.Length;
            var args = Numbers(match.Groups[2].Value);
            switch (match.Groups[1].Value)
            {
                case "translate" when args.Length is 1 or 2: canvas.Translate(args[0], args.Length == 2 ? args[1] : 0); break;
                case "scale" when args.Length is 1 or 2: canvas.Scale(args[0], args.Length == 2 ? args[1] : args[0]); break;
                case "rotate" when args.Length == 1: canvas.RotateDegrees(args[0]); break;
                case "rotate" when args.Length == 3: canvas.RotateDegrees(args[0], args[1], args[2]); break;
                // matrix(a b c d e f) becomes ScaleX a, SkewX c, TransX e, SkewY b, ScaleY d,
                // TransY f.
                case "matrix" when args.Length == 6: canvas.Concat(new SKMatrix(args[0], args[2], args[4], args[1], args[3], args[5], 0, 0, 1)); break;
                default: throw new NotSupportedException("transform SVG " + match.Groups[1].Value);
            }
        }
        // Anything left after the last function is invalid.
        if (transform[offset..].Trim().Length != 0) throw new FormatException("Некорректный transform SVG");
    }

    /// <summary>
    /// Strict number-list parser: separators may only be whitespace or commas, so "1,2 3" gives [1,
    /// 2, 3], "1-2" gives [1, -2], and "1 px" throws.
    /// </summary>
    private static float[] Numbers(string text)
    {
        var values = new List<float>(); int offset = 0;
        foreach (Match match in Regex.Matches(text, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?"))
        {
            if (text[offset..match.Index].Trim(' ', '\t', '\r', '\n', ',').Length != 0) throw new FormatException("Некорректное число SVG");
            values.Add(Number(match.Value)); offset = match.Index + match.Length;
        }
        if (text[offset..].Trim().Length != 0) throw new FormatException("Некорректное число SVG");
        return values.ToArray();
    }

    /// <summary>
    /// Parses with the invariant culture and rejects values that are not finite or whose magnitude
    /// exceeds 1,000,000.
    /// </summary>
    private static float Number(string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value) || Math.Abs(value) > 1_000_000)
            throw new FormatException("Число SVG не является конечным или превышает лимит");
        return value;
    }

    /// <summary>
    /// A missing value returns fallback, "50%" of a 200 reference gives 100, and a px suffix is
    /// dropped; any other unit reaches Number and throws.
    /// </summary>
    private static float Length(string? text, float reference, float fallback = 0)
    {
        if (text is null) return fallback;
        text = text.Trim();
        if (text.EndsWith('%')) return Number(text[..^1]) * reference / 100f;
        if (text.EndsWith("px", StringComparison.Ordinal)) text = text[..^2];
        return Number(text);
    }

    /// <summary>
    /// Rejects negative sizes with a FormatException and passes everything else through.
    /// </summary>
    private static float Nonnegative(float value) => value >= 0 ? value : throw new FormatException("Отрицательный размер SVG");
    /// <summary>
    /// Each matrix entry must be finite and at most 1e9 in magnitude.
    /// </summary>
    private static void ValidateMatrix(SKMatrix matrix)
    {
        if (!float.IsFinite(matrix.ScaleX) || !float.IsFinite(matrix.ScaleY) || !float.IsFinite(matrix.SkewX) || !float.IsFinite(matrix.SkewY) || !float.IsFinite(matrix.TransX) || !float.IsFinite(matrix.TransY) || Math.Abs(matrix.ScaleX) > 1_000_000_000 || Math.Abs(matrix.ScaleY) > 1_000_000_000 || Math.Abs(matrix.SkewX) > 1_000_000_000 || Math.Abs(matrix.SkewY) > 1_000_000_000 || Math.Abs(matrix.TransX) > 1_000_000_000 || Math.Abs(matrix.TransY) > 1_000_000_000)
            throw new NotSupportedException("Преобразование SVG превышает лимит");
    }

    /// <summary>
    /// Uploads the SVG at its own size, either as normalised SVG text or as PNG when the size is
    /// fractional. It returns the key and pixel size, or null after a warning.
    /// </summary>
    internal static async Task<JpresSvgIntrinsicResult?> ConvertIntrinsicAsync(string body, Guid organizationId,
        IImportImageSink sink, IImportDiagnostics log, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        IntrinsicPayload image;
        // Only preparation failures are caught here; upload failures propagate to the caller.
        try { image = PrepareIntrinsicPayload(body, ct); }
        catch (Exception e) when (e is XmlException or NotSupportedException or FormatException or InvalidDataException)
        { log.LogWarning(e, "JPRES: intrinsic SVG не перенесён: {0}", e.Message); return null; }
        ct.ThrowIfCancellationRequested();
        // The extension is .svg or .png, matching the content type sent with the upload.
        var key = $"import/{organizationId}/{Guid.NewGuid():N}{image.Extension}";
        using var stream = new MemoryStream(image.Data, writable: false);
        await sink.UploadObjectAsync(key, stream, image.IsRasterized ? "image/png" : "image/svg+xml", ct);
        // Rasterizing loses vector sharpness, which the warning records together with the pixel
        // size.
        if (image.IsRasterized) log.LogWarning("JPRES: SVG с дробными intrinsic размерами сохранён PNG {0}×{1}; векторная резкость при увеличении не сохраняется.",
            image.Size.PixelWidth, image.Size.PixelHeight);
        return new JpresSvgIntrinsicResult(key, image.Size.PixelWidth, image.Size.PixelHeight, image.IsRasterized);
    }

    /// <summary>Проверяет intrinsic SVG той же подготовкой, что и ConvertIntrinsicAsync, без загрузки.</summary>
    internal static void ValidateIntrinsicForExport(string body, CancellationToken ct)
        => PrepareIntrinsicPayload(body, ct);

    /// <summary>
    /// Parses, validates, sizes and checks the budget, then normalises namespaces, width, height
    /// and overflow. The SVG is then recorded with DrawNode even when text output is chosen, so any
    /// value that fails while drawing also rejects the SVG. A PNG is produced only when the size is
    /// fractional.
    /// </summary>
    private static IntrinsicPayload PrepareIntrinsicPayload(string body, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(body) || body.Length > MaxSvgChars) throw new NotSupportedException($"SVG пуст или длиннее {MaxSvgChars} символов");
        using var reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxSvgChars });
        var root = XDocument.Load(reader).Root ?? throw new NotSupportedException("SVG без корневого элемента");
        Validate(root, ct);
        ValidateIntrinsicReferences(root, ct);
        var size = ReadIntrinsicSize(root);
        // A size such as 100.5 rounds to 101 px, which differs from the CSS size and forces
        // rasterization.
        bool needsRaster = size.Width != size.PixelWidth || size.Height != size.PixelHeight;
        ValidateIntrinsicRasterBudget(root, size, needsRaster, ct);
        // Moves every element into the SVG namespace and removes all namespace declarations, so
        // the output carries one default namespace.
        foreach (var element in root.DescendantsAndSelf())
        {
            element.Name = XName.Get(element.Name.LocalName, SvgNamespace);
            foreach (var declaration in element.Attributes().Where(attribute => attribute.IsNamespaceDeclaration).ToArray())
                declaration.Remove();
        }
        root.SetAttributeValue("xmlns", SvgNamespace);
        // The "R" format keeps the full double, including fractions.
        root.SetAttributeValue("width", size.Width.ToString("R", CultureInfo.InvariantCulture));
        root.SetAttributeValue("height", size.Height.ToString("R", CultureInfo.InvariantCulture));
        // Only visible or hidden may be declared; either way the output gets overflow="hidden" as
        // an attribute, and any overflow declaration is removed from its style.
        var overflow = Value(Style(root, new Dictionary<string, string>()), "overflow", "hidden");
        if (overflow is not ("visible" or "hidden")) throw new NotSupportedException("overflow SVG");
        var declarations = ((string?)root.Attribute("style") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(value => !value.Split(':', 2)[0].Trim().Equals("overflow", StringComparison.Ordinal));
        root.SetAttributeValue("style", string.Join(';', declarations));
        root.SetAttributeValue("overflow", "hidden");
        var gradients = root.Descendants().Where(element => element.Name.LocalName == "linearGradient")
            .ToDictionary(element => (string?)element.Attribute("id") ?? string.Empty, StringComparer.Ordinal);
        using var picture = new SKPictureRecorder();
        var canvas = picture.BeginRecording(SKRect.Create(size.PixelWidth, size.PixelHeight));
        // The drawing is clipped to the whole-pixel area without antialiasing.
        canvas.ClipRect(SKRect.Create(size.PixelWidth, size.PixelHeight), SKClipOperation.Intersect, antialias: false);
        if (needsRaster)
        {
            // Scales up so the CSS size covers the pixel box and centres it; 100.4 × 50 into 100 ×
            // 50 takes scale max(0.996, 1) = 1 and shifts x by −0.2.
            var scale = Math.Max(size.PixelWidth / size.Width, size.PixelHeight / size.Height);
            canvas.Translate((float)((size.PixelWidth - size.Width * scale) / 2), (float)((size.PixelHeight - size.Height * scale) / 2));
            canvas.Scale((float)scale);
        }
        // The viewport uses the CSS size, so the viewBox maps to exactly the declared width and
        // height.
        var viewport = ApplyViewport(canvas, root, (float)size.Width, (float)size.Height);
        // No parameters and no native candidate apply to intrinsic SVGs.
        DrawNode(canvas, root, new Dictionary<string, string>(), gradients, null, viewport, ct);
        using var data = picture.EndRecording();
        if (needsRaster)
        {
            using var bitmap = new SKBitmap(size.PixelWidth, size.PixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
            // A zero pixel pointer means the bitmap could not be allocated; InvalidDataException
            // is one of the types ConvertIntrinsicAsync catches.
            if (bitmap.GetPixels() == IntPtr.Zero) throw new InvalidDataException("Не удалось выделить растр SVG");
            using var target = new SKCanvas(bitmap);
            target.Clear(SKColors.Transparent);
            target.DrawPicture(data);
            target.Flush();
            return new IntrinsicPayload(Encode(bitmap), ".png", size, true);
        }
        // The normalised tree is written without indentation as UTF-8.
        return new IntrinsicPayload(System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting)), ".svg", size, false);
    }

    /// <summary>
    /// Width and Height are CSS pixels and may be fractional; the pixel fields are their rounded
    /// values.
    /// </summary>
    private readonly record struct IntrinsicSize(double Width, double Height, int PixelWidth, int PixelHeight);
    /// <summary>
    /// Data holds PNG or SVG bytes as Extension and IsRasterized say.
    /// </summary>
    private readonly record struct IntrinsicPayload(byte[] Data, string Extension, IntrinsicSize Size, bool IsRasterized);

    /// <summary>
    /// Follows the SVG default size rules: with neither width nor height, width is min(300, ratio ×
    /// 150) and height is width / ratio, using ratio 2 without a viewBox. A viewBox of 0 0 400 100
    /// therefore gives 300 × 75. With only height 200 and that viewBox, width is 800.
    /// </summary>
    private static IntrinsicSize ReadIntrinsicSize(XElement root)
    {
        var rawWidth = IntrinsicLength((string?)root.Attribute("width"));
        var rawHeight = IntrinsicLength((string?)root.Attribute("height"));
        var rawViewBox = root.Attribute("viewBox") is { } viewBoxAttribute ? Numbers(viewBoxAttribute.Value) : null;
        if (rawViewBox is not null && (rawViewBox.Length != 4 || rawViewBox[2] <= 0 || rawViewBox[3] <= 0)) throw new FormatException("Некорректный viewBox SVG");
        var aspectText = ((string?)root.Attribute("preserveAspectRatio") ?? string.Empty).Trim();
        // A preserveAspectRatio starting with "none" leaves no ratio, so a missing side falls back
        // to 300 or 150.
        double? viewBoxRatio = rawViewBox is null || aspectText.StartsWith("none", StringComparison.Ordinal)
            ? null : rawViewBox[2] / (double)rawViewBox[3];
        if (rawWidth is null && rawHeight is null)
        {
            rawWidth = Math.Min(300, (viewBoxRatio ?? 2) * 150);
            rawHeight = rawWidth.Value / (viewBoxRatio ?? 2);
        }
        else if (rawWidth is null) rawWidth = viewBoxRatio is { } widthRatio ? rawHeight!.Value * widthRatio : 300;
        else if (rawHeight is null) rawHeight = viewBoxRatio is { } heightRatio ? rawWidth.Value / heightRatio : 150;
        // Midpoints round away from zero, so 100.5 becomes 101.
        var pixelWidth = Math.Round(rawWidth!.Value, MidpointRounding.AwayFromZero); var pixelHeight = Math.Round(rawHeight!.Value, MidpointRounding.AwayFromZero);
        // Each side must round to 1..8192 px and the area must stay within MaxIntrinsicPixels.
        if (!double.IsFinite(rawWidth.Value) || !double.IsFinite(rawHeight.Value) || pixelWidth is < 1 or > MaxIntrinsicDimension || pixelHeight is < 1 or > MaxIntrinsicDimension || pixelWidth * pixelHeight > MaxIntrinsicPixels)
            throw new NotSupportedException("Intrinsic размеры SVG превышают предел изображения");
        return new IntrinsicSize(rawWidth.Value, rawHeight.Value, (int)pixelWidth, (int)pixelHeight);
    }

    /// <summary>
    /// Converts one width or height to CSS pixels at 96 per inch. Missing, auto and non-negative
    /// percentages return null so the default rules apply.
    /// </summary>
    private static double? IntrinsicLength(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase)) return null;
        value = value.Trim();
        if (value.EndsWith('%'))
        {
            if (Number(value[..^1]) < 0) throw new FormatException("Отрицательный intrinsic размер SVG");
            return null;
        }
        var unit = 1d;
        // Factors follow 96 px per inch: pt 4/3, pc 16, cm 96/2.54 ≈ 37.8 and so on, with em and
        // rem fixed at 16. rem is listed before em, so "2rem" is not read as "2r" plus em.
        foreach (var candidate in new (string Unit, double Factor)[] { ("px", 1), ("pt", 4d / 3), ("pc", 16), ("cm", 96d / 2.54), ("mm", 96d / 25.4), ("in", 96), ("q", 96d / 101.6), ("rem", 16), ("em", 16) })
            if (value.EndsWith(candidate.Unit, StringComparison.OrdinalIgnoreCase))
            {
                value = value[..^candidate.Unit.Length]; unit = candidate.Factor; break;
            }

        var result = Number(value) * unit;
        // A zero or negative length is rejected instead of falling back to the defaults.
        if (result <= 0 || !double.IsFinite(result)) throw new FormatException("Некорректный intrinsic размер SVG");
        return result;
    }

    /// <summary>
    /// Rejects processing instructions and style values that contain backslashes, comments,
    /// "expression", "@" or control characters. Any value mentioning url passes only as a fill or
    /// stroke of url(#id) naming a linearGradient in this document.
    /// </summary>
    private static void ValidateIntrinsicReferences(XElement root, CancellationToken ct)
    {
        // The set holds ids of linearGradient elements only, so url(#id) pointing at any other
        // element is rejected.
        var gradientIds = root.Descendants().Where(element => element.Name.LocalName == "linearGradient")
            .Select(element => (string?)element.Attribute("id")).ToHashSet(StringComparer.Ordinal);
        foreach (var node in root.DescendantNodesAndSelf())
        {
            ct.ThrowIfCancellationRequested();
            if (node is XProcessingInstruction) throw new NotSupportedException("Processing instruction SVG");
            if (node is not XElement element) continue;
            foreach (var (property, rawValue) in Style(element, new Dictionary<string, string>()))
            {
                var value = rawValue.Trim();
                if (value.Contains('\\') || value.Contains("/*", StringComparison.Ordinal) || value.Contains("expression", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains('@') || value.Any(character => char.IsControl(character) && !char.IsWhiteSpace(character))) throw new NotSupportedException("Небезопасный стиль SVG");
                if (!value.Contains("url", StringComparison.OrdinalIgnoreCase)) continue;
                if (property is "fill" or "stroke" && value.StartsWith("url(#", StringComparison.Ordinal) &&
                    value.EndsWith(')') && gradientIds.Contains(value[5..^1])) continue;
                throw new NotSupportedException("Внешняя или неизвестная ссылка SVG");
            }
        }
    }

    /// <summary>Учитывает вложенные opacity-слои ancestors, чтобы group opacity не обходила лимит pixel-работы.</summary>
    private static void ValidateIntrinsicRasterBudget(XElement root, IntrinsicSize size, bool rasterized, CancellationToken ct)
    {
        // Per element, the number of faded layers from the root down to it: the parent's depth
        // plus one if its own opacity is below 1.
        var layerDepth = new Dictionary<XElement, int>();
        int maxDepth = 0;
        foreach (var element in root.DescendantsAndSelf())
        {
            ct.ThrowIfCancellationRequested();
            // Nested g elements each with opacity 0.5 give depth 2 at the inner one.
            int depth = (element.Parent is { } parent ? layerDepth.GetValueOrDefault(parent) : 0) +
                (Unit(Value(Style(element, new Dictionary<string, string>()), "opacity", "1")) < 1 ? 1 : 0);
            layerDepth.Add(element, depth);
            maxDepth = Math.Max(maxDepth, depth);
        }
        // Area times the deepest layer count plus the base surface, and one more surface when
        // rasterizing, must fit the budget; 1000 × 1000 at depth 2 rasterized costs 4,000,000.
        if ((long)size.PixelWidth * size.PixelHeight * (maxDepth + (rasterized ? 2 : 1)) > MaxIntrinsicPixels)
            throw new NotSupportedException("Intrinsic SVG raster/layer budget превышен");
    }


    /// <summary>
    /// Builds the effective style: inherited values minus opacity and overflow, then paint
    /// attributes, then style declarations, which win; fill="red" with style="fill:blue" gives
    /// blue. Unknown declarations throw.
    /// </summary>
    private static Dictionary<string, string> Style(XElement node, Dictionary<string, string> inherited)
    {
        var result = new Dictionary<string, string>(inherited, StringComparer.Ordinal);
        result.Remove("opacity"); result.Remove("overflow");
        foreach (var a in PaintAttributes.Split(' '))
            if (node.Attribute(a) is { } value) result[a] = value.Value;
        foreach (var item in ((string?)node.Attribute("style") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split(':', 2, StringSplitOptions.TrimEntries);
            // Both the key and the list are padded with spaces, so only whole property names match
            // and a prefix such as "fill-op" is refused.
            if (parts.Length != 2 || ((" " + PaintAttributes + " stop-color stop-opacity ").Contains(" " + parts[0] + " ", StringComparison.Ordinal) is false))
                throw new NotSupportedException("Стиль SVG " + item);
            result[parts[0]] = parts[1];
        }
        return result;
    }

    /// <summary>
    /// Translates JSON parameters into paint values: fill from backgroundFillType and colors, and
    /// stroke from border settings. A dashed border of width 3 becomes "6 3", and dots become "0 6"
    /// with round caps, which draws dots.
    /// </summary>
    private static void ApplyParameters(Dictionary<string, string> style, JsonElement parameters)
    {
        var background = Parameter(parameters, "backgroundFillType") ?? "single";
        // "gradient" stores the marker value "jpres-gradient", which CreatePaint and Gradient
        // resolve from the same parameters.
        string fill = background switch { "none" => "none", "single" or "solid" => Parameter(parameters, "backgroundColor1") ?? "#000000", "gradient" => "jpres-gradient", var v => throw new NotSupportedException("backgroundFillType=" + v) };
        style["fill"] = fill;
        var borderType = Parameter(parameters, "borderType") ?? "none"; var borderWidth = Parameter(parameters, "borderWidth") ?? "0";
        style["stroke-width"] = borderType == "none" ? "0" : borderWidth;
        style["stroke"] = borderType == "none" ? "none" : Parameter(parameters, "borderColor") ?? "#000000";
        style["stroke-linecap"] = borderType == "dots" ? "round" : "butt";
        // borderWidth is parsed and must be non-negative even when the border type is none.
        var width = Nonnegative(Number(borderWidth));
        style["stroke-dasharray"] = borderType switch
        {
            "none" or "solid" => "none",
            "dashed" => FormattableString.Invariant($"{width * 2} {width}"),
            "dots" => FormattableString.Invariant($"0 {width * 2}"),
            var value => throw new NotSupportedException("borderType=" + value)
        };
    }

    /// <summary>
    /// Builds the fill or stroke paint from the style, or returns null when it is none or the
    /// stroke width is 0. The caller disposes the result; a failure disposes it here and rethrows.
    /// </summary>
    private static SKPaint? CreatePaint(Dictionary<string, string> style, bool stroke, SKRect bounds,
        Dictionary<string, XElement> gradients, JsonElement? parameters, SKRect viewport)
    {
        // Fill defaults to black and stroke to none, as in SVG.
        var paint = Value(style, stroke ? "stroke" : "fill", stroke ? "none" : "black");
        if (paint == "none") return null;
        var result = new SKPaint { IsAntialias = true, Style = stroke ? SKPaintStyle.Stroke : SKPaintStyle.Fill };
        try
        {
            var opacity = Unit(Value(style, stroke ? "stroke-opacity" : "fill-opacity", "1"));
            // Gradients are used for url(...) references and the parameter gradient marker; their
            // opacity goes into the paint alpha, which Skia applies to the shader.
            SKShader? shader = paint == "jpres-gradient" || paint.StartsWith("url(", StringComparison.Ordinal)
                ? Gradient(paint, bounds, gradients, parameters, viewport) : null;
            using (shader)
            {
                if (shader is not null) { result.Shader = shader; result.Color = SKColors.White.WithAlpha(Alpha(opacity)); }
                else
                {
                    // currentColor takes the inherited color property, default black.
                    var colorText = paint == "currentColor" ? Value(style, "color", "black") : paint;
                    var color = Color(colorText);
                    // Color alpha and opacity multiply: rgba alpha 0.5 with fill-opacity 0.5 gives
                    // 0.25, stored as 64.
                    result.Color = color.WithAlpha(Alpha((color.Alpha / 255f) * opacity));
                }
            }

            if (stroke)
            {
                // Percentage stroke widths refer to the normalized viewBox diagonal, as for circle
                // radii.
                result.StrokeWidth = Nonnegative(Length(Value(style, "stroke-width", "1"), MathF.Sqrt((viewport.Width * viewport.Width + viewport.Height * viewport.Height) / 2), 0));
                result.StrokeCap = Value(style, "stroke-linecap", "butt") switch { "butt" => SKStrokeCap.Butt, "round" => SKStrokeCap.Round, "square" => SKStrokeCap.Square, _ => throw new NotSupportedException("stroke-linecap SVG") };
                result.StrokeJoin = Value(style, "stroke-linejoin", "miter") switch { "miter" => SKStrokeJoin.Miter, "round" => SKStrokeJoin.Round, "bevel" => SKStrokeJoin.Bevel, _ => throw new NotSupportedException("stroke-linejoin SVG") };
                // Miter limit defaults to 4 and must not be negative.
                result.StrokeMiter = Nonnegative(Number(Value(style, "stroke-miterlimit", "4")));
                var dash = Value(style, "stroke-dasharray", "none");
                if (dash != "none")
                {
                    var values = Numbers(dash);
                    // A dash list must be non-empty and free of negative values.
                    if (values.Length == 0 || values.Any(x => x < 0)) throw new FormatException("Некорректная штриховка SVG");
                    // An all-zero dash list draws a solid stroke.
                    if (values.Sum() > 0)
                    {
                        // Odd lists are doubled as SVG requires: [3 1 2] becomes [3 1 2 3 1 2].
                        if (values.Length % 2 != 0) values = [.. values, .. values];
                        using var effect = SKPathEffect.CreateDash(values, Number(Value(style, "stroke-dashoffset", "0")));
                        result.PathEffect = effect;
                    }
                }
                // A zero stroke width draws nothing, so no paint is returned.
                if (result.StrokeWidth == 0) { result.Dispose(); return null; }
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Creates a linear shader, either from the parameter gradient marker or from a referenced
    /// linearGradient element; stops are read directly from its children.
    /// </summary>
    private static SKShader Gradient(string value, SKRect bounds, Dictionary<string, XElement> gradients,
        JsonElement? parameters, SKRect viewport)
    {
        var mode = SKShaderTileMode.Clamp;
        SKPoint start, end; SKColor[] colors; float[]? positions;
        if (value == "jpres-gradient")
        {
            // Parameter gradients run across the path's bounds in the given direction, default "to
            // right", from backgroundColor1 at 0 to backgroundColor2 at 1.
            var direction = Parameter(parameters, "gradientDirection") ?? "to right";
            (start, end) = direction switch
            {
                "to right" => (new SKPoint(bounds.Left, bounds.Top), new SKPoint(bounds.Right, bounds.Top)),
                "to left" => (new SKPoint(bounds.Right, bounds.Top), new SKPoint(bounds.Left, bounds.Top)),
                "to bottom" => (new SKPoint(bounds.Left, bounds.Top), new SKPoint(bounds.Left, bounds.Bottom)),
                "to top" => (new SKPoint(bounds.Left, bounds.Bottom), new SKPoint(bounds.Left, bounds.Top)),
                var v => throw new NotSupportedException("gradientDirection=" + v)
            };
            colors = [Color(Parameter(parameters, "backgroundColor1") ?? "black"), Color(Parameter(parameters, "backgroundColor2") ?? "black")];
            positions = [0f, 1f];
        }
        else
        {
            // Only url(#id) naming a gradient in this document is accepted.
            if (!value.StartsWith("url(#", StringComparison.Ordinal) || !value.EndsWith(')') || !gradients.TryGetValue(value[5..^1], out var gradient))
                throw new NotSupportedException("Внешний или неизвестный SVG gradient");
            var gradientUnits = (string?)gradient.Attribute("gradientUnits") ?? "objectBoundingBox";
            if (gradientUnits is not ("objectBoundingBox" or "userSpaceOnUse")) throw new NotSupportedException("gradientUnits SVG");
            // objectBoundingBox measures against the path's bounds, and userSpaceOnUse against the
            // viewBox size.
            bool objectBounds = gradientUnits == "objectBoundingBox"; var reference = objectBounds ? bounds : viewport;
            float Coordinate(string name, bool horizontal, string fallback)
            {
                var raw = (string?)gradient.Attribute(name) ?? fallback;
                var length = horizontal ? reference.Width : reference.Height;
                // With bounds left 10 and width 200, x1="0.25" and x1="25%" both give 10 + 50 =
                // 60; in userSpaceOnUse, "25%" of a 400-wide viewBox gives 100 and a plain number
                // is used as is.
                var offset = objectBounds && !raw.EndsWith('%') ? Number(raw) * length : Length(raw, length);
                return (objectBounds ? horizontal ? bounds.Left : bounds.Top : 0) + offset;
            }
            start = new SKPoint(Coordinate("x1", true, "0%"), Coordinate("y1", false, "0%"));
            // Defaults run horizontally from 0% to 100%.
            end = new SKPoint(Coordinate("x2", true, "100%"), Coordinate("y2", false, "0%"));
            mode = ((string?)gradient.Attribute("spreadMethod") ?? "pad") switch { "pad" => SKShaderTileMode.Clamp, "repeat" => SKShaderTileMode.Repeat, "reflect" => SKShaderTileMode.Mirror, _ => throw new NotSupportedException("spreadMethod SVG") };
            var stops = gradient.Elements().ToArray();
            // Between 1 and 256 children, all of them stop elements.
            if (stops.Length is < 1 or > 256 || stops.Any(s => s.Name.LocalName != "stop")) throw new NotSupportedException("Некорректные остановки SVG gradient");
            colors = new SKColor[stops.Length]; positions = new float[stops.Length];
            for (int i = 0; i < stops.Length; i++)
            {
                var stopStyle = Style(stops[i], new Dictionary<string, string>());
                // stop-color from the style attribute takes precedence over the attribute of the
                // same name.
                var color = Color(Value(stopStyle, "stop-color", (string?)stops[i].Attribute("stop-color") ?? "black"));
                var opacity = Unit(Value(stopStyle, "stop-opacity", (string?)stops[i].Attribute("stop-opacity") ?? "1"));
                colors[i] = color.WithAlpha(Alpha((color.Alpha / 255f) * opacity));
                // Offsets are clamped to 0..1 and never go back: offsets 0.6 then 0.4 become 0.6
                // and 0.6.
                positions[i] = Math.Max(i == 0 ? 0 : positions[i - 1], Unit((string?)stops[i].Attribute("offset") ?? "0"));
            }
            // A single stop becomes a flat two-stop gradient.
            if (colors.Length == 1) { colors = [colors[0], colors[0]]; positions = [0, 1]; }
        }
        return SKShader.CreateLinearGradient(start, end, colors, positions, mode) ?? throw new FormatException("Не удалось построить SVG gradient");
    }

    /// <summary>
    /// Reads a color as #RRGGBBAA or #RGBA hex, rgb()/rgba(), then through ExportColor.TryParse,
    /// then a short list of names; anything else throws.
    /// </summary>
    private static SKColor Color(string value)
    {
        value = value.Trim();
        // Only 4 or 8 hex digits are handled here; #f00a expands to ff0000aa and the bytes are
        // read as red, green, blue, alpha.
        if (value.StartsWith('#') && value.Length is 5 or 9)
        {
            var hex = value[1..]; if (hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba)) throw new FormatException("Некорректный SVG цвет");
            return new SKColor((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }
        // Channels may be numbers or percentages of 255; "50%" is 127.5, which Alpha rounds to
        // 128.
        if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            int open = value.IndexOf('('); if (open < 0 || !value.EndsWith(')')) throw new FormatException("Некорректный SVG цвет");
            var parts = value[(open + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
            int channels = value[..open].Equals("rgba", StringComparison.OrdinalIgnoreCase) ? 4 : 3;
            if (parts.Length != channels) throw new FormatException("Некорректный SVG цвет");
            // The fourth channel of rgba goes through Unit, so it is clamped to 0..1.
            return new SKColor(Alpha(Length(parts[0], 255, 0) / 255f), Alpha(Length(parts[1], 255, 0) / 255f), Alpha(Length(parts[2], 255, 0) / 255f), channels == 4 ? Alpha(Unit(parts[3])) : (byte)255);
        }
        // Forms not matched above are tried with ExportColor.TryParse before the name list.
        if (ExportColor.TryParse(value, out var red, out var green, out var blue, out var alpha))
            return new SKColor(red, green, blue, Alpha((float)alpha));
        // Names are matched without regard to case.
        return value.ToLowerInvariant() switch
        {
            "transparent" => SKColors.Transparent,
            "black" => SKColors.Black,
            "white" => SKColors.White,
            "red" => SKColors.Red,
            "green" => SKColors.Green,
            "blue" => SKColors.Blue,
            "yellow" => SKColors.Yellow,
            "orange" => SKColors.Orange,
            "purple" => SKColors.Purple,
            "gray" or "grey" => SKColors.Gray,
            "silver" => SKColors.Silver,
            "lime" => SKColors.Lime,
            "aqua" or "cyan" => SKColors.Cyan,
            "fuchsia" or "magenta" => SKColors.Magenta,
            "navy" => SKColors.Navy,
            "teal" => SKColors.Teal,
            "maroon" => SKColors.Maroon,
            "olive" => SKColors.Olive,
            _ => throw new NotSupportedException("SVG цвет " + value)
        };
    }

    /// <summary>
    /// Returns the style value for key or the given fallback when it is absent.
    /// </summary>
    private static string Value(Dictionary<string, string> style, string key, string fallback)
        => style.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// Reads a top-level property as text: strings as their value, numbers as their raw JSON text.
    /// Absent properties or non-object parameters give null, and other kinds throw.
    /// </summary>
    private static string? Parameter(JsonElement? parameters, string key)
    {
        if (parameters?.ValueKind != JsonValueKind.Object || !parameters.Value.TryGetProperty(key, out var value)) return null;
        return value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => throw new FormatException("Некорректный JPRES Params." + key) };
    }
    /// <summary>
    /// A number or percentage clamped to 0..1: "50%" gives 0.5 and "1.5" gives 1.
    /// </summary>
    private static float Unit(string value) => Math.Clamp(Length(value, 1), 0, 1);
    /// <summary>
    /// Rounds to the nearest even integer at midpoints, so 0.5 × 255 = 127.5 becomes 128, then
    /// clamps to a byte.
    /// </summary>
    private static byte Alpha(float value) => (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);
}
