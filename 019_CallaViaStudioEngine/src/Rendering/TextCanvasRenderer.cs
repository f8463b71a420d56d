/*
 * Lays out one text element and paints it onto a SkiaSharp canvas. Each entry point first calls
 * BindCommittedInput. UpdateLayout then resolves the animated values into a LayoutSnapshot and
 * compares it with the stored _key* fields. Only when they differ does BuildLayout run, and it
 * picks one of three layouts. The paragraph-based presentation layout runs when paragraphs are
 * present. The rich span layout runs for runs, strikethrough, letter spacing, directional text or
 * missing glyphs. Otherwise a single-font line layout is built. Rich and presentation layouts
 * share a retained table of shaped clusters that is built lazily after BuildSpans, and drawing
 * replays the stored blobs or segments. A PDF appearance in the properties hands layout and
 * drawing to an inner image renderer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HarfBuzzSharp;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Text.Unicode;

namespace CallaVia.Studio.Engine.Rendering
{
    /// <summary>
    /// SkiaSharp text renderer.
    /// </summary>
    public sealed partial class TextCanvasRenderer : IDirectCanvasRenderer, IDisposable
    {
        /// <summary>
        /// Cache for ProjectFormatting. It holds the override key and the run and paragraph list
        /// references that were projected, plus the projected results. The results are reused only
        /// when the key is equal and both source lists are the same references.
        /// </summary>
        private TextCanvasRenderer.FormattingProjectionKey _formattingProjectionKey;
        private IReadOnlyList<TextRun>? _formattingRunSource;
        private IReadOnlyList<TextParagraph>? _formattingParagraphSource;
        private IReadOnlyList<TextRun>? _formattingRuns;
        private IReadOnlyList<TextParagraph>? _formattingParagraphs;
        /// <summary>
        /// The element and properties currently bound by BindCommittedInput. Every layout and draw
        /// step reads these, not the constructor defaults below.
        /// </summary>
        private SceneElement _element;
        private TextProperties _props;
        private readonly SceneElement _defaultElement;
        private readonly TextProperties _defaultProperties;
        /// <summary>
        /// When true, NeedsRebuild compares the wrap width and height exactly. When false, changes
        /// of up to 8 units are ignored, so small box resizes keep the existing layout.
        /// </summary>
        private readonly bool _exactLayoutBounds;
        /// <summary>
        /// Output of the single-font layout. Blobs, offsets and widths are parallel arrays indexed
        /// by line up to _lineCount, and a null blob marks an empty line.
        /// </summary>
        private SKTextBlob[]? _blobs;
        private float[]? _xOffsets;
        private float[]? _yOffsets;
        private float[]? _lineWidths;
        private int _lineCount;
        /// <summary>
        /// Half the font descent, added to a line's baseline to place the underline in the
        /// single-font path.
        /// </summary>
        private float _descentHalf;
        private float _fontSize;
        private float _effectiveLineHeight;
        private float _effectiveAscent;
        private bool _layoutInitialized;
        /// <summary>
        /// Viewport size from the last UpdateLayout, forced to 0 when not finite or not positive.
        /// Clipping, background and overflow all test it for a positive size.
        /// </summary>
        private double _viewportWidth;
        private double _viewportHeight;
        /// <summary>
        /// The _key* fields record the snapshot of the last built layout. UpdateKey writes them and
        /// NeedsRebuild compares a new snapshot against them.
        /// </summary>
        private float _keyFontSize;
        private float _keyRunFontScale;
        private float? _keyKerningMinimumSize;
        private float _keyGlyphAdvanceQuantum;
        private int _keyFontWeight;
        private TextFontSlant _keyFontSlant;
        private bool _keyIsUnderline;
        private bool _keyIsStrikethrough;
        private int _keyHAlign;
        private int _keyVAlign;
        private float _keyLineSpacing;
        private float _keyLetterSpacing;
        private float _keyLineHeightFactor;
        private int _keyListType;
        /// <summary>
        /// Paragraph list types and levels are compared by reference, not by content.
        /// </summary>
        private IReadOnlyList<int>? _keyParagraphListTypes;
        private IReadOnlyList<int>? _keyParagraphListLevels;
        private double _keyWrapWidth;
        private double _keyWrapHeight;
        private TextAutoFit _keyAutoFit;
        private float _keyNaturalLineHeightMultiplier;
        /// <summary>
        /// Doubles as a cache key. When the snapshot brings a different list reference, BuildLayout
        /// disposes every cached face, shaper and embedded typeface.
        /// </summary>
        private IReadOnlyList<TextFontResource>? _embeddedFonts;
        private float _keyInsetX;
        private float _keyInsetY;
        private float _keyInsetOffsetX;
        private float _keyInsetOffsetY;
        private bool _keyClipOverflow;
        private IReadOnlyList<TextRun>? _keyRuns;
        private IReadOnlyList<TextParagraph>? _keyParagraphs;
        /// <summary>
        /// Typeface and shaper for the single-font path, valid for the family, weight and slant
        /// stored beside them. EnsureTypeface disposes the shaper when those change.
        /// </summary>
        private SKTypeface? _typeface;
        private PresentationTextShaper? _shaper;
        private string? _typefaceFamily;
        private int _typefaceWeight;
        private TextFontSlant _typefaceSlant;
        /// <summary>
        /// Output of the rich and presentation layouts. While it holds segments, drawing uses it
        /// instead of _blobs.
        /// </summary>
        private List<RichSegment>? _richSegments;
        /// <summary>
        /// Requested weight and slant captured by BuildLayout so GetFontUsage can report what was
        /// asked for beside what was resolved.
        /// </summary>
        private int _fontInspectionRequestedWeight;
        private TextFontSlant _fontInspectionRequestedSlant;
        /// <summary>
        /// Cache for GetListRuns, keyed by the run list reference and both text strings.
        /// </summary>
        private IReadOnlyList<TextRun>? _listRunsSource;
        private IReadOnlyList<TextRun>? _listRuns;
        private string? _listRunsText;
        private string? _listRunsFormattedText;
        /// <summary>
        /// PDF appearance state. _appearanceRenderer is non-null only while the bound properties
        /// carry an appearance, and it then takes over drawing and content keys.
        /// </summary>
        private PdfTextAppearance? _appearance;
        private ImageProperties? _appearanceProperties;
        private ImageCanvasRenderer? _appearanceRenderer;
        private SceneElement? _appearanceInput;
        private SceneElement? _appearanceSourceElement;
        /// <summary>
        /// Marks _retainedClusters and _retainedAdvances as built for the current spans. BuildSpans
        /// and ClearRichLayout reset it, and EnsureRetainedText rebuilds only while it is false.
        /// </summary>
        private bool _retainedReady;
        /// <summary>
        /// True only when every resolved bidi level in the text is 0. RetainedVisualOrder then
        /// returns clusters in logical order without reordering.
        /// </summary>
        private bool _retainedIsLeftToRight;
        /// <summary>
        /// The property content version plus the appearance renderer's version, or plus 0 without
        /// one. For example, 5 and 3 give 8, so a change in either source changes the sum.
        /// </summary>
        public long RenderVersion => _props.ContentVersion + (_appearanceRenderer?.RenderVersion ?? 0);

        /// <summary>
        /// Both flags hold only while no PDF appearance is set, because an appearance ties the
        /// content to the inner image renderer.
        /// </summary>
        public bool HasOwnerIndependentContentKey => _props.PdfAppearance == null;
        public bool RecordedContentOutlivesOwner => _props.PdfAppearance == null;

        /// <summary>
        /// Binds the committed element before resolving, so the text part of the key comes from the
        /// same input that drawing will use. The image part is taken from the appearance renderer
        /// when one exists, else left empty.
        /// </summary>
        public CanvasContentKey GetContentKey(in SceneItemRenderContext context)
        {
            BindCommittedInput(context.CommittedElement);
            return new(RenderVersion, Text: ResolveContent(context),
                Image: _appearanceRenderer != null
                    ? _appearanceRenderer.GetContentKey(AppearanceContext(context)).Image
                    : new());
        }

        /// <summary>
        /// Shorthand that feeds the bound properties' own text and font values into the full
        /// overload.
        /// </summary>
        private CanvasTextContent ResolveContent(SceneItemRenderContext ctx) =>
            ResolveContent(ctx, _props.Text, _props.FontFamily, _props.FontSize, _props.FontWeight);

        /// <summary>
        /// Resolves each displayed property through the animation resolver. It also collects, in a
        /// flag set, which formatting fields an animation currently drives. The font size is
        /// multiplied by the normalized font scale, so a committed size of 20 with a normalized
        /// scale of 1.5 yields 30. The flag set is later used by ProjectFormatting to push those
        /// animated values into every run and paragraph.
        /// </summary>
        internal CanvasTextContent ResolveContent(SceneItemRenderContext ctx, string text,
            string fontFamily, float fontSize, int fontWeight)
        {
            BindCommittedInput(ctx.CommittedElement);
            var color = ResolveColor(ctx, out bool hasColorOverride);
            float fontScale = AnimatedValueResolver.Get(_element, "Properties.FontScale", 1f, ctx);
            fontScale = CallaVia.Studio.Domain.Animations.Presets.FontSizeEmphasisPreset.NormalizeScale(fontScale);
            var formatting = FormattingOverride.None;
            return new(AnimatedValueResolver.Get(_element, "Properties.Text", text, ctx),
                AnimatedValueResolver.Get(_element, "Properties.ListType", _props.ListType, ctx),
                ResolveFormattingValue(ctx, "Properties.FontFamily", fontFamily,
                    FormattingOverride.Family, ref formatting),
                ResolveFormattingValue(ctx, "Properties.FontSize", fontSize,
                        FormattingOverride.Size, ref formatting) * fontScale,
                ResolveFormattingValue(ctx, "Properties.FontWeight", fontWeight,
                    FormattingOverride.Weight, ref formatting),
                ResolveFormattingValue(ctx, "Properties.IsItalic", _props.IsItalic,
                    FormattingOverride.Italic, ref formatting),
                ResolveFormattingValue(ctx, "Properties.IsUnderline", _props.IsUnderline,
                    FormattingOverride.Underline, ref formatting),
                ResolveFormattingValue(ctx, "Properties.HAlign", _props.HAlign,
                    FormattingOverride.Alignment, ref formatting),
                AnimatedValueResolver.Get(_element, "Properties.VAlign", _props.VAlign, ctx),
                AnimatedValueResolver.Get(_element, "Properties.LineSpacing", _props.LineSpacing, ctx),
                (uint)color)
            {
                HasColorOverride = hasColorOverride,
                FontScale = fontScale,
                FormattingOverrides = (int)formatting
            };
        }

        /// <summary>
        /// Returns the animated value, or the fallback when the path is not animated. It also ORs
        /// the field's bit into fields only when the resolver reports the path as animated.
        /// </summary>
        private T ResolveFormattingValue<T>(SceneItemRenderContext context, string path,
            T fallback, FormattingOverride field, ref FormattingOverride fields)
        {
            AnimatedValueResolver.TryGetById(_element.Id, path, fallback, context,
                out T value, out bool animated);
            if (animated) fields |= field;
            return value;
        }

        /// <summary>
        /// Each channel is resolved separately first. A value on the combined color path then
        /// replaces all four at once. hasColorOverride is set from that combined lookup only, not
        /// from the per-channel lookups. The result is packed as BGRA for SKColor.
        /// </summary>
        private SKColor ResolveColor(SceneItemRenderContext ctx, out bool hasColorOverride)
        {
            var color = new ColorRgba(AnimatedValueResolver.Get(_element, "Properties.ColorR", _props.ColorR, ctx),
                AnimatedValueResolver.Get(_element, "Properties.ColorG", _props.ColorG, ctx),
                AnimatedValueResolver.Get(_element, "Properties.ColorB", _props.ColorB, ctx),
                AnimatedValueResolver.Get(_element, "Properties.ColorA", _props.ColorA, ctx));
            hasColorOverride = AnimatedValueResolver.TryGetById(_element.Id,
                "Properties.Color", color, ctx, out color);
            return new(color.ToPackedBgra());
        }

        /// <summary>
        /// Stays empty whenever the text is clipped to the viewport; UpdateOverflowInsets fills it
        /// only for unclipped layouts.
        /// </summary>
        public CanvasOverflowInsets OverflowInsets => _resolvedOverflow;
        internal Size2D LayoutSize => new(_element.Bounds.Width, _element.Bounds.Height);
        internal int LayoutBuildCount { get; private set; }

        internal float MeasuredContentWidth { get; private set; }

        internal float MeasuredContentHeight { get; private set; }

        /// <summary>
        /// When content is not clipped, the viewport height is passed as the content height and
        /// scrollbar mode 2 is used. The scroll offset then has no extra content to move through.
        /// </summary>
        internal TextScrollGeometry ScrollGeometry => TextScrollGeometry.Create(
            _viewportWidth, _viewportHeight, _clipToViewport ? MeasuredContentHeight : _viewportHeight,
            _props.ScrollOffsetY, _clipToViewport ? _props.ScrollbarMode : 2);

        internal SKRect MeasuredInkBounds { get; private set; }

        internal float EffectiveFontSize => _fontSize;

        internal float EffectiveLineHeight => _effectiveLineHeight;

        internal float EffectiveAscent => _effectiveAscent;

        /// <summary>
        /// The public constructor uses the element's own text properties and the tolerant
        /// (non-exact) wrap comparison.
        /// </summary>
        public TextCanvasRenderer(SceneElement element)
            : this(element, element.GetProperties<TextProperties>(), false)
        {
        }
        /// <summary>
        /// Recomputed by every BuildLayout from the auto-fit and clip settings. The true default
        /// applies only before the first layout.
        /// </summary>
        private bool _clipToViewport = true;
        /// <summary>
        /// How far ink and decorations reach outside the viewport, recomputed at the end of each
        /// layout.
        /// </summary>
        private CanvasOverflowInsets _resolvedOverflow = CanvasOverflowInsets.Empty;

        // Keys
        private string _keyText = "";
        private string _keyFontFamily = "";
        private string _fontResourceBasePath = string.Empty;
        /// <summary>
        /// Typefaces created from embedded font resources. They are owned here and disposed when
        /// the font resources or base path change, and on Dispose.
        /// </summary>
        private readonly Dictionary<string, SKTypeface> _embeddedFaces =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Cache for FormatListText. The formatted string is recomputed only when the source text,
        /// list type or either paragraph list reference changes.
        /// </summary>
        private string? _formattedListSource;
        private string _formattedListText = string.Empty;
        private int _formattedListType;
        private IReadOnlyList<int>? _formattedParagraphListTypes;
        private IReadOnlyList<int>? _formattedParagraphListLevels;
        /// <summary>
        /// Paints are reused across draws; their colors and stroke widths are reset before each
        /// use.
        /// </summary>
        private readonly SKPaint _backgroundPaint = new()
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };
        private readonly SKPaint _textPaint = new() { Style = SKPaintStyle.Fill, IsAntialias = true };
        private readonly SKPaint _underlinePaint = new() { Style = SKPaintStyle.Stroke, IsAntialias = true };
        /// <summary>
        /// Shared buffers returned or filled by the line breakers. Each call clears them, so the
        /// list returned by BreakTextIntoLines is overwritten by the next break. _lineIndentBuffer
        /// holds one indent per produced line in the same order.
        /// </summary>
        private readonly List<string> _lineBuffer = new();
        private readonly List<float> _lineIndentBuffer = new();
        /// <summary>
        /// Face and shaper cache for the rich and presentation paths, keyed by family, weight and
        /// slant. Keys for fallback faces start with a NUL character, which UsesFallback tests.
        /// </summary>
        private readonly Dictionary<(string Family, int Weight, TextFontSlant Slant), (SKTypeface Typeface, PresentationTextShaper Shaper)> _richFaces = new();
        /// <summary>
        /// Scratch sets used to evict faces that no current span refers to, after disposing their
        /// shapers.
        /// </summary>
        private readonly HashSet<(string Family, int Weight, TextFontSlant Slant)> _activeRichFaces = new();
        private readonly List<(string Family, int Weight, TextFontSlant Slant)> _unusedRichFaces = new();
        private readonly List<StyledSpan> _spanBuffer = new();
        private readonly List<(int Start, int End)> _richLineBuffer = new();
        private readonly List<StyledSpan> _fallbackSpanBuffer = new();
        private string _fontInspectionText = string.Empty;
        private string _fontInspectionRequestedFamily = string.Empty;
        /// <summary>
        /// Per-typeface answer of UsesTypographicMetrics, cleared at the start of each presentation
        /// layout.
        /// </summary>
        private readonly Dictionary<SKTypeface, (bool Typographic, bool Known)> _presentationTypographicMetrics = new();
        private readonly BidiResolver _bidiResolver = new();
        /// <summary>
        /// Shaped clusters of the whole text, ordered by Start. _retainedAdvances holds prefix sums
        /// of advance plus tracking, with one more entry than there are clusters.
        /// </summary>
        private readonly List<RetainedCluster> _retainedClusters = new();
        private readonly List<(int Start, int End, BidiParagraph Paragraph)> _retainedParagraphs = new();
        private double[] _retainedAdvances = Array.Empty<double>();

        /// <summary>
        /// Value equality of this record struct lets ProjectFormatting detect an unchanged override
        /// with a single comparison.
        /// </summary>
        private readonly record struct FormattingProjectionKey(FormattingOverride Fields, string Family,
            float Size, int Weight, bool Italic, bool Underline, int Alignment);

        /// <summary>
        /// The given element and properties also become the fallback pair that BindCommittedInput
        /// restores when no text input is committed.
        /// </summary>
        internal TextCanvasRenderer(SceneElement element, TextProperties properties, bool exactLayoutBounds)
        {
            _element = element;
            _props = properties;
            _defaultElement = element;
            _defaultProperties = properties;
            _exactLayoutBounds = exactLayoutBounds;
        }

        /// <summary>
        /// Accepts the committed element only when its properties are TextProperties. Any other
        /// input, including null, reverts to the defaults from the constructor. Entry points call
        /// this first so the whole call reads one consistent input.
        /// </summary>
        public void BindCommittedInput(SceneElement? input)
        {
            if (input is { Properties: TextProperties p })
            {
                _element = input;
                _props = p;
            }
            else
            {
                _element = _defaultElement;
                _props = _defaultProperties;
            }
        }

        /// <summary>
        /// Lays out at the bound element's own bounds. Binding happens before reading the bounds,
        /// so the committed element's size is used.
        /// </summary>
        public void UpdateLayout(SceneItemRenderContext ctx = default)
        {
            BindCommittedInput(ctx.CommittedElement);
            UpdateLayout(_element.Bounds.Width, _element.Bounds.Height, ctx);
        }

        /// <summary>
        /// Sanitizes the box size, and returns early when a PDF appearance handles layout.
        /// Otherwise it builds a snapshot of all animated inputs and rebuilds only when
        /// NeedsRebuild reports a difference from the stored key.
        /// </summary>
        internal void UpdateLayout(double layoutWidth, double layoutHeight,
            SceneItemRenderContext ctx = default)
        {
            BindCommittedInput(ctx.CommittedElement);
            var p = _props;
            _viewportWidth = double.IsFinite(layoutWidth) && layoutWidth > 0 ? layoutWidth : 0;
            _viewportHeight = double.IsFinite(layoutHeight) && layoutHeight > 0
                ? layoutHeight : 0;
            // With an appearance, layout is done by the image renderer and the text layout state
            // is left untouched.
            if (RefreshPdfAppearance(ctx)) return;

            // 揃え・折り返しは箱の実寸を根拠にする。WrapEnabled が false のとき折り返し幅は 0（無制限）。
            double wrapWidth = p.WrapEnabled ? _viewportWidth : 0;
            // The height always takes the box height, so vertical alignment and shrink-to-fit can
            // use it even when wrapping is off.
            double wrapHeight = _viewportHeight;

            LayoutSnapshot snapshot = ResolveAnimatedSnapshot(p, wrapWidth, wrapHeight, ctx);
            if (!NeedsRebuild(snapshot))
                return;

            // The key is written only after a successful build. If BuildLayout throws, the next
            // call compares against the old key and tries again.
            BuildLayout(snapshot, snapshot.Text, (float)snapshot.WrapWidth, (float)snapshot.WrapHeight);
            UpdateKey(snapshot);
            _layoutInitialized = true;
        }

        /// <summary>
        /// Uses the canvas's current total matrix as the raster matrix for the appearance path.
        /// </summary>
        public void DrawOnCanvas(SKCanvas canvas, float opacity,
            SceneItemRenderContext ctx = default)
        {
            DrawOnCanvas(canvas, opacity, ctx, canvas.TotalMatrix);
        }

        /// <summary>
        /// Compares the element bound before and after binding. A different committed element
        /// triggers a relayout before drawing, so stale lines are never painted for a new input.
        /// </summary>
        internal void DrawOnCanvas(SKCanvas canvas, float opacity,
            SceneItemRenderContext ctx, SKMatrix rasterMatrix)
        {
            var input = _element;
            BindCommittedInput(ctx.CommittedElement);
            if (!ReferenceEquals(input, _element)) UpdateLayout(ctx);
            if (_appearanceRenderer != null)
            {
                _appearanceRenderer.DrawOnCanvas(canvas, opacity,
                    AppearanceContext(ctx), rasterMatrix);
                return;
            }

            // Color is resolved per draw rather than stored with the layout, so color animation
            // does not need a relayout.
            var color = ResolveColor(ctx, out bool hasColorOverride);
            DrawOnCanvas(canvas, opacity, color, hasColorOverride);
        }

        /// <summary>
        /// Paints the background, then the text, inside a saved canvas state. The clip and scroll
        /// translation are undone in the finally block even if a draw call throws.
        /// </summary>
        internal void DrawOnCanvas(SKCanvas canvas, float opacity, SKColor color,
            bool overrideRunColors = false)
        {
            // A PDF appearance replaces the text drawing completely; the default context carries
            // no committed element besides the appearance input.
            if (_appearanceRenderer != null)
            {
                _appearanceRenderer.DrawOnCanvas(canvas, opacity, AppearanceContext(default));
                return;
            }
            // The background is drawn before the save and clip, so it is never affected by
            // scrolling.
            DrawBackground(canvas, opacity);
            // Nothing more to draw when neither layout produced output, for example for empty
            // text.
            if ((_richSegments == null || _richSegments.Count == 0)
                && (_blobs == null || _lineCount == 0))
                return;
            // Clips only when clipping is on and the viewport has a positive size. An unsized box
            // would otherwise clip everything away.
            bool clipped = _clipToViewport && _viewportWidth > 0 && _viewportHeight > 0;
            int restore = canvas.Save();
            try
            {
                if (clipped)
                    canvas.ClipRect(
                        new SKRect(0, 0, (float)_viewportWidth, (float)_viewportHeight),
                        SKClipOperation.Intersect, false);
                // Scrolling moves the content up by the offset; a zero or negative offset leaves
                // it in place.
                if (ScrollGeometry.Offset > 0)
                    canvas.Translate(0, (float)-ScrollGeometry.Offset);
                // Rich segments carry their own colors and decorations, so they are drawn by
                // DrawRichSegments and the single-font loop is skipped.
                if (_richSegments != null && _richSegments.Count > 0)
                {
                    DrawRichSegments(canvas, opacity, color, overrideRunColors);
                    return;
                }
                // Opacity scales the color's own alpha: alpha 200 at opacity 0.5 becomes 100.
                _textPaint.Color = opacity < 1f
                    ? color.WithAlpha((byte)(color.Alpha * opacity))
                    : color;
                for (int i = 0; i < _lineCount; i++)
                {
                    // Blob glyph positions already include the line offsets from shaping, so each
                    // blob is drawn at the origin.
                    var blob = _blobs![i];
                    if (blob != null)
                        canvas.DrawText(blob, 0, 0, _textPaint);
                    // The underline is placed half a descent below the line's baseline. Its
                    // thickness is a twentieth of the font size with a floor of 1, so size 30
                    // gives 1.5.
                    if (_keyIsUnderline && _lineWidths![i] > 0)
                    {
                        float uly = _yOffsets![i] + _descentHalf;
                        float thickness = Math.Max(1f, _fontSize / 20f);
                        _underlinePaint.Color = _textPaint.Color;
                        _underlinePaint.StrokeWidth = thickness;
                        canvas.DrawLine(_xOffsets![i], uly, _xOffsets[i] + _lineWidths[i], uly, _underlinePaint);
                    }
                }
            }
            finally { canvas.RestoreToCount(restore); }
        }

        /// <summary>背景ボックスを描く。テキストボックスのサイズで、クリップは掛けない（溢れた行は描かれたまま）。</summary>
        private void DrawBackground(SKCanvas canvas, float opacity)
        {
            // Skips fully transparent backgrounds and unsized boxes. A NaN opacity counts as 0,
            // and any other opacity is clamped to 0..1 before scaling the alpha.
            if (_props.BackgroundColorA == 0 || _viewportWidth <= 0 || _viewportHeight <= 0) return;
            float factor = float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : 0f;
            // MathF.Round uses round-half-to-even, so alpha 255 at opacity 0.5 gives 127.5, which
            // rounds to 128.
            byte alpha = (byte)MathF.Round(_props.BackgroundColorA * factor);
            if (alpha == 0) return;
            _backgroundPaint.Color = new(_props.BackgroundColorR,
                _props.BackgroundColorG, _props.BackgroundColorB, alpha);
            canvas.DrawRect(0, 0, (float)_viewportWidth, (float)_viewportHeight, _backgroundPaint);
        }

        /// <summary>
        /// A positive factor makes the natural height fontSize × factor; otherwise the font's
        /// natural gap is used. The result is scaled by the line-spacing factor and then extraPx is
        /// added. For example, a gap of 23.4, factor 0, spacing factor 0.8 and extra 2 give 20.72.
        /// </summary>
        private static float LineHeightOf(float naturalGap, float fontSize, float factor,
            float lnSpcFactor, float extraPx
        )
        {
            float natural = factor > 0 ? fontSize * factor : naturalGap;
            return natural * lnSpcFactor + extraPx;
        }

        /// <summary>
        /// Turns the committed properties plus active animations into one immutable snapshot. The
        /// committed paragraph list types and levels are reused only while the text is unanimated
        /// and the list type is not animated. Runs and paragraphs are kept only when they still
        /// line up with the text that will be laid out.
        /// </summary>
        private LayoutSnapshot ResolveAnimatedSnapshot(TextProperties p, double wrapWidth,
            double wrapHeight, SceneItemRenderContext ctx)
        {
            CanvasTextContent projected = ResolveContent(ctx);
            string text = projected.Text;
            // The committed value is immutable, but an active effect must override each independently.
            var (committedType, committedTypes, committedLevels) = p.CaptureParagraphLists();
            // String equality with the committed text means no text animation is in effect; a list
            // type animation also discards the per-paragraph lists.
            bool paragraphListsCommitted = text == p.Text
                && !AnimatedValueResolver.TryGetById(_element.Id, "Properties.ListType",
                    committedType, ctx, out _);
            int listType = paragraphListsCommitted
                ? committedType : projected.ListType;
            IReadOnlyList<int>? paragraphTypes = paragraphListsCommitted ? committedTypes : null;
            IReadOnlyList<int>? paragraphLevels = paragraphListsCommitted ? committedLevels : null;
            // FormatListText is called only when its inputs change. The lists are compared by
            // reference, matching how they were captured.
            if (_formattedListSource != text || _formattedListType != listType
                || !ReferenceEquals(_formattedParagraphListTypes, paragraphTypes)
                || !ReferenceEquals(_formattedParagraphListLevels, paragraphLevels))
            {
                _formattedListText = TextProperties.FormatListText(
                    text, listType, paragraphTypes, paragraphLevels);
                _formattedListSource = text;
                _formattedListType = listType;
                _formattedParagraphListTypes = paragraphTypes;
                _formattedParagraphListLevels = paragraphLevels;
            }
            string formattedText = _formattedListText;
            var committedRuns = p.Runs;
            // Committed runs apply directly only when list formatting added nothing, i.e. the
            // formatted text equals the committed text.
            IReadOnlyList<TextRun>? runs = committedRuns is { Count: > 0 } && formattedText == p.Text
                ? committedRuns : null;
            // When list markers were added to unchanged text, the runs are shifted and extended
            // over the markers by GetListRuns instead of being dropped.
            if (runs is null && committedRuns is { Count: > 0 } && text == p.Text
                && (listType is 1 or 2 || paragraphTypes is not null))
                runs = GetListRuns(text, formattedText, committedRuns);
            var committedParagraphs = p.Paragraphs;
            // Paragraphs are kept only if the text is unchanged after formatting and the last
            // paragraph ends within it, so later indexing into the text stays in range.
            IReadOnlyList<TextParagraph>? paragraphs = committedParagraphs is { Count: > 0 }
                && formattedText == p.Text
                && committedParagraphs[^1].Start + committedParagraphs[^1].Length
                    <= formattedText.Length
                ? committedParagraphs : null;
            // Animated formatting fields are stamped onto every run and paragraph so they win over
            // per-run styling.
            ProjectFormatting(projected, ref runs, ref paragraphs);
            return new(formattedText, projected.FontFamily, projected.FontSize, projected.FontWeight,
                projected.IsItalic
                    ? (p.FontSlant == TextFontSlant.Normal
                        ? TextFontSlant.Italic : p.FontSlant)
                    : TextFontSlant.Normal,
                projected.IsUnderline, projected.HAlign,
                projected.VAlign, projected.LineSpacing,
                listType, wrapWidth, wrapHeight, p.AutoFit, runs,
                p.LineHeightFactor, p.LetterSpacing, p.InsetX, p.InsetY, p.ClipOverflow,
                p.EmbeddedFonts, p.NaturalLineHeightMultiplier,
                p.ResourceBasePath, p.InsetOffsetX, p.InsetOffsetY, paragraphs,
                p.KerningMinimumSize, p.GlyphAdvanceQuantum, projected.FontScale, p.IsStrikethrough,
                paragraphTypes, paragraphLevels);
        }

        /// <summary>
        /// Applies animated formatting to each run and paragraph. The key stores the size with the
        /// font scale divided out, because run sizes are scaled again later by RunFontScale. Lists
        /// are copied only when at least one element changes, so unchanged inputs keep their
        /// original references and do not force a rebuild.
        /// </summary>
        private void ProjectFormatting(CanvasTextContent content,
            ref IReadOnlyList<TextRun>? runs, ref IReadOnlyList<TextParagraph>? paragraphs)
        {
            var fields = (FormattingOverride)content.FormattingOverrides;
            if (fields == FormattingOverride.None) return;
            var key = new FormattingProjectionKey(fields, content.FontFamily,
                content.FontSize / content.FontScale, content.FontWeight, content.IsItalic,
                content.IsUnderline, content.HAlign);
            // Same override and same source lists: the earlier projection is returned so the
            // reference comparison in NeedsRebuild sees no change.
            if (_formattingProjectionKey == key && ReferenceEquals(runs, _formattingRunSource)
                && ReferenceEquals(paragraphs, _formattingParagraphSource))
            {
                runs = _formattingRuns;
                paragraphs = _formattingParagraphs;
                return;
            }
            _formattingProjectionKey = key;
            _formattingRunSource = runs;
            _formattingParagraphSource = paragraphs;
            TextRun[]? projectedRuns = null;
            for (int i = 0; i < (runs?.Count ?? 0); i++)
            {
                var run = runs![i];
                // Each field is replaced only when its flag is set. Setting the weight also sets
                // Bold exactly when the weight is 700 or more.
                var projectedRun = run with
                {
                    FontFamily = fields.HasFlag(FormattingOverride.Family) ? key.Family : run.FontFamily,
                    FontSize = fields.HasFlag(FormattingOverride.Size) ? key.Size : run.FontSize,
                    FontWeight = fields.HasFlag(FormattingOverride.Weight) ? key.Weight : run.FontWeight,
                    Bold = fields.HasFlag(FormattingOverride.Weight) ? key.Weight >= 700 : run.Bold,
                    Italic = fields.HasFlag(FormattingOverride.Italic) ? key.Italic : run.Italic,
                    ItalicOverride = fields.HasFlag(FormattingOverride.Italic) ? key.Italic : run.ItalicOverride,
                    FontSlant = fields.HasFlag(FormattingOverride.Italic)
                        ? (key.Italic ? TextFontSlant.Italic : TextFontSlant.Normal) : run.FontSlant,
                    Underline = fields.HasFlag(FormattingOverride.Underline) ? key.Underline : run.Underline,
                    UnderlineOverride = fields.HasFlag(FormattingOverride.Underline)
                        ? key.Underline : run.UnderlineOverride
                };
                if (projectedRun != run)
                {
                    // Copy-on-write: the array is created at the first run that differs, and
                    // earlier runs keep their original values.
                    projectedRuns ??= runs!.ToArray();
                    projectedRuns[i] = projectedRun;
                }
            }
            TextParagraph[]? projectedParagraphs = null;
            for (int i = 0; i < (paragraphs?.Count ?? 0); i++)
            {
                var paragraph = paragraphs![i];
                // A paragraph's size is replaced only when it had an explicit size above 0.
                // Paragraphs without one keep inheriting from the box.
                var projected = paragraph with
                {
                    FontSize = fields.HasFlag(FormattingOverride.Size) && paragraph.FontSize > 0
                        ? key.Size : paragraph.FontSize,
                    Alignment = fields.HasFlag(FormattingOverride.Alignment)
                        ? key.Alignment : paragraph.Alignment
                };
                if (projected != paragraph)
                {
                    projectedParagraphs ??= paragraphs!.ToArray();
                    projectedParagraphs[i] = projected;
                }
            }
            // Stores the projection for the next call and hands it back through the ref
            // parameters.
            _formattingRuns = runs = projectedRuns ?? runs;
            _formattingParagraphs = paragraphs = projectedParagraphs ?? paragraphs;
        }

        /// <summary>
        /// Reports whether the stored layout is stale. Floats use small tolerances, and wrap sizes
        /// use 8 units unless exact bounds are requested. For example, a width change from 300 to
        /// 306 keeps the layout, while 300 to 309 rebuilds it. Lists and font resources are
        /// compared by reference, so a new list with equal contents still rebuilds.
        /// </summary>
        private bool NeedsRebuild(LayoutSnapshot s)
        {
            return !_layoutInitialized
                || _keyText != s.Text
                || _keyFontFamily != s.FontFamily
                || Math.Abs(_keyFontSize - s.FontSize) > 0.01f
                || _keyRunFontScale != s.RunFontScale
                || _keyKerningMinimumSize != s.KerningMinimumSize
                || _keyGlyphAdvanceQuantum != s.GlyphAdvanceQuantum
                || _keyFontWeight != s.FontWeight
                || _keyFontSlant != s.FontSlant
                || _keyIsUnderline != s.IsUnderline
                || _keyIsStrikethrough != s.IsStrikethrough
                || _keyHAlign != s.HAlign
                || _keyVAlign != s.VAlign
                || Math.Abs(_keyLineSpacing - s.LineSpacing) > 0.01f
                || Math.Abs(_keyLetterSpacing - s.LetterSpacing) > 0.01f
                || Math.Abs(_keyLineHeightFactor - s.LineHeightFactor) > 0.001f
                || _keyListType != s.ListType
                || !ReferenceEquals(_keyParagraphListTypes, s.ParagraphListTypes)
                || !ReferenceEquals(_keyParagraphListLevels, s.ParagraphListLevels)
                || (_exactLayoutBounds ? _keyWrapWidth != s.WrapWidth
                    : Math.Abs(_keyWrapWidth - s.WrapWidth) > 8)
                || (_exactLayoutBounds ? _keyWrapHeight != s.WrapHeight
                    : Math.Abs(_keyWrapHeight - s.WrapHeight) > 8)
                || _keyAutoFit != s.AutoFit
                || Math.Abs(_keyInsetX - s.InsetX) > 0.01f
                || Math.Abs(_keyInsetY - s.InsetY) > 0.01f
                || _keyInsetOffsetX != s.InsetOffsetX
                || _keyInsetOffsetY != s.InsetOffsetY
                || _keyClipOverflow != s.ClipOverflow
                || _keyNaturalLineHeightMultiplier != s.NaturalLineHeightMultiplier
                || !ReferenceEquals(_embeddedFonts, s.EmbeddedFonts)
                || _fontResourceBasePath != s.FontResourceBasePath
                || !ReferenceEquals(_keyParagraphs, s.Paragraphs)
                || !ReferenceEquals(_keyRuns, s.Runs);
        }

        /// <summary>
        /// Must store exactly the fields NeedsRebuild compares; the embedded font list and base
        /// path are stored by BuildLayout itself.
        /// </summary>
        private void UpdateKey(LayoutSnapshot s)
        {
            _keyText = s.Text; _keyFontFamily = s.FontFamily; _keyFontSize = s.FontSize;
            _keyRunFontScale = s.RunFontScale;
            _keyKerningMinimumSize = s.KerningMinimumSize;
            _keyGlyphAdvanceQuantum = s.GlyphAdvanceQuantum;
            _keyFontWeight = s.FontWeight; _keyFontSlant = s.FontSlant; _keyIsUnderline = s.IsUnderline;
            _keyIsStrikethrough = s.IsStrikethrough;
            _keyHAlign = s.HAlign; _keyVAlign = s.VAlign;
            _keyLineSpacing = s.LineSpacing; _keyLetterSpacing = s.LetterSpacing;
            _keyLineHeightFactor = s.LineHeightFactor; _keyListType = s.ListType;
            _keyParagraphListTypes = s.ParagraphListTypes;
            _keyParagraphListLevels = s.ParagraphListLevels;
            _keyWrapWidth = s.WrapWidth; _keyWrapHeight = s.WrapHeight;
            _keyAutoFit = s.AutoFit;
            _keyNaturalLineHeightMultiplier = s.NaturalLineHeightMultiplier;
            _keyInsetX = s.InsetX; _keyInsetY = s.InsetY;
            _keyInsetOffsetX = s.InsetOffsetX; _keyInsetOffsetY = s.InsetOffsetY;
            _keyClipOverflow = s.ClipOverflow;
            _keyRuns = s.Runs;
            _keyParagraphs = s.Paragraphs;
        }

        /// <summary>
        /// Releases the previous output, records what GetFontUsage should inspect, and then picks a
        /// layout. The paragraph-based layout runs when paragraphs exist. Empty text yields no
        /// lines. Runs, strikethrough, letter spacing, directional text or uncovered characters go
        /// to the rich layout. Everything else uses one font with shaped lines.
        /// </summary>
        private void BuildLayout(LayoutSnapshot p, string text, float maxWidth, float maxHeight)
        {
            LayoutBuildCount++;
            if (_blobs != null)
                foreach (var blob in _blobs) blob?.Dispose();
            _blobs = null;
            ClearRichLayout();
            _spanBuffer.Clear();
            _fontInspectionText = text;
            _fontInspectionRequestedFamily = p.FontFamily;
            _fontInspectionRequestedWeight = p.FontWeight;
            _fontInspectionRequestedSlant = p.FontSlant;
            // A new font resource list or base path makes every cached face stale, so faces,
            // shapers and embedded typefaces are all released.
            if (!ReferenceEquals(_embeddedFonts, p.EmbeddedFonts)
                || _fontResourceBasePath != p.FontResourceBasePath)
            {
                foreach (var face in _richFaces.Values) face.Shaper.Dispose();
                _richFaces.Clear();
                _shaper?.Dispose();
                _shaper = null;
                _typeface = null;
                foreach (var face in _embeddedFaces.Values) face?.Dispose();
                _embeddedFaces.Clear();
                _embeddedFonts = p.EmbeddedFonts;
                _fontResourceBasePath = p.FontResourceBasePath;
            }

            MeasuredContentWidth = 0f;
            MeasuredContentHeight = 0f;
            MeasuredInkBounds = SKRect.Empty;
            _fontSize = 0f;
            _effectiveLineHeight = 0f;
            _effectiveAscent = 0f;
            // Shrink-to-fit and explicit overflow clipping both clip drawing to the viewport, and
            // in that case no overflow insets are reported.
            _clipToViewport = p.AutoFit == TextAutoFit.ShrinkToFit
                || p.ClipOverflow;
            _resolvedOverflow = CanvasOverflowInsets.Empty;
            if (p.Paragraphs is { Count: > 0 })
            {
                _lineCount = 0;
                BuildPresentationLayout(p, maxWidth, maxHeight);
                return;
            }
            if (string.IsNullOrEmpty(text)) { _lineCount = 0; return; }
            // Any of these needs per-span styling, bidi reordering or per-cluster tracking, which
            // only the rich path handles.
            if ((p.Runs is { Count: > 0 }) || p.IsStrikethrough || p.LetterSpacing != 0
                || NeedsDirectionalLayout(text))
            {
                _blobs = null;
                _lineCount = 0;
                BuildRichLayout(p, maxWidth, maxHeight);
                return;
            }
            var typeface = EnsureTypeface(p.FontFamily, p.FontWeight, p.FontSlant);
            // A 12-unit probe font is enough to test glyph coverage. Any character the face cannot
            // draw sends the text to the rich path, which can assign fallback faces per grapheme.
            using (var probe = new SKFont(typeface, 12f, 1f, 0f))
                if (!CoversText(probe, text.AsSpan()))
                {
                    BuildRichLayout(p, maxWidth, maxHeight); return;
                }
            var shaper = EnsureShaper(typeface);
            // A fresh font object per build, disposed in the finally block; the cached typeface
            // itself is not disposed here.
            var font = new SKFont(typeface, p.FontSize, 1f, 0f);
            try
            {
                ApplyFontFace(font, typeface, p.FontSlant);
                // Hinting is turned off whenever embedded fonts are present.
                if (p.EmbeddedFonts is { Count: > 0 }) font.Hinting = SKFontHinting.None;
                font.Subpixel = true;
                font.Edging = SKFontEdging.SubpixelAntialias;

                float fontSize = p.FontSize;
                float lnSpcFactor = 1f;
                // Shrinking runs only when both box dimensions exceed 1 unit, so an unsized box
                // keeps the requested size.
                if (p.AutoFit == TextAutoFit.ShrinkToFit && maxWidth > 1f && maxHeight > 1f)
                    (fontSize, lnSpcFactor) = FitFontToSlot(p, text, font, maxWidth, maxHeight);

                font.Size = fontSize;
                // Kerning is decided at the final fitted size, so shrinking below the kerning
                // minimum turns it off.
                bool kerning = KerningEnabled(p.KerningMinimumSize, fontSize);
                font.GetFontMetrics(out var rawMetrics);
                // Skia reports ascent as negative, so descent minus ascent is the full natural
                // height, which is then scaled by the natural-height multiplier.
                float lineHeight = LineHeightOf(
                    (rawMetrics.Descent - rawMetrics.Ascent) * p.NaturalLineHeightMultiplier, fontSize,
                    p.LineHeightFactor, lnSpcFactor, p.LineSpacing);
                _effectiveLineHeight = lineHeight;
                float naturalAscent = -rawMetrics.Ascent; float ascent = naturalAscent;
                _effectiveAscent = ascent;
                // Half of each total inset goes to the leading side, shifted by the explicit inset
                // offset.
                float insetX = p.InsetX; float insetY = p.InsetY;
                float offsetX = insetX * 0.5f + p.InsetOffsetX;
                float offsetY = insetY * 0.5f + p.InsetOffsetY;

                // Lines are broken at the content width, which is the box width minus the
                // horizontal inset, or 0 for unlimited.
                var lines = BreakTextIntoLines(text, font, ContentWidth(maxWidth, insetX),
                    p.LetterSpacing, p.ListType, kerning, p.ParagraphListTypes,
                    p.ParagraphListLevels);
                int count = lines.Count;
                float measuredWidth = 0f;
                float[] lineWidths = new float[count];
                for (int i = 0; i < count; i++)
                {
                    lineWidths[i] = string.IsNullOrEmpty(lines[i]) ? 0f
                        : MeasureTextWithLetterSpacing(font, lines[i].AsSpan(), p.LetterSpacing, kerning);
                    // The measured width includes each line's list indent, so a hanging marker can
                    // make the measured content narrower than the text column.
                    measuredWidth = Math.Max(measuredWidth, lineWidths[i] + _lineIndentBuffer[i]);
                }
                // 折り返しあり: ボックス幅 = 枠幅（左右の余白で包む）。折り返しなし(maxWidth<=0): 内容幅。
                float layoutWidth = maxWidth > 0 ? maxWidth : measuredWidth + insetX;
                var blobs = new SKTextBlob[count];
                var xOffsets = new float[count];
                var yOffsets = new float[count];
                bool hasInkBounds = false;
                SKRect inkBounds = SKRect.Empty;
                int hAlign = p.HAlign;
                // Total height is the inset plus a uniform pitch per line: an inset of 10 and
                // three lines of 24 give 82.
                float contentHeight = insetY + count * lineHeight;
                // 縦配置はフレーム矩形と行の高さ全体の差だけで決める。
                float yOff = offsetY + naturalAscent + VerticalAnchorOffset(p.VAlign, maxHeight, contentHeight);

                for (int i = 0; i < count; i++)
                {
                    yOffsets[i] = yOff;
                    // Empty lines keep a null blob and a left offset but still consume a line
                    // pitch.
                    if (string.IsNullOrEmpty(lines[i])) { blobs[i] = null!; xOffsets[i] = offsetX; yOff += lineHeight; continue; }

                    float lineX = offsetX + _lineIndentBuffer[i];
                    // Centering uses the box width and ignores offsetX. It subtracts the width
                    // minus the indent, so a 200-wide box and an 80-wide line with no indent start
                    // at 60. Right alignment keeps offsetX from the right edge.
                    if (hAlign == 1) lineX = (layoutWidth - lineWidths[i] + _lineIndentBuffer[i]) / 2f;
                    else if (hAlign == 2) lineX = layoutWidth - lineWidths[i] - offsetX;
                    xOffsets[i] = lineX;
                    // The shaper receives the line origin, so the returned points are absolute and
                    // the blob can be drawn at 0,0.
                    var shaped = shaper.Shape(lines[i].AsSpan(), lineX, yOff, font, kerning, 0f);
                    if (shaped.Codepoints.Length > 0)
                    {
                        using var builder = new SKTextBlobBuilder();
                        var run = builder.AllocatePositionedRun(font, shaped.Codepoints.Length);
                        var glyphs = run.Glyphs;
                        var positions = run.Positions;
                        int retainedClusters = 0;
                        // Letter spacing accumulates per cluster boundary, not per glyph. The k-th
                        // new cluster moves right by k × spacing, and glyphs of one cluster move
                        // together.
                        for (int glyph = 0; glyph < shaped.Codepoints.Length; glyph++)
                        {
                            if (glyph > 0 && shaped.Clusters[glyph] != shaped.Clusters[glyph - 1])
                                retainedClusters++;
                            glyphs[glyph] = (ushort)shaped.Codepoints[glyph];
                            var point = shaped.Points[glyph];
                            point.X += retainedClusters * p.LetterSpacing;
                            positions[glyph] = point;
                        }
                        IncludeGlyphInkBounds(font, glyphs, positions, ref inkBounds, ref hasInkBounds);
                        blobs[i] = builder.Build();
                    }
                    yOff += lineHeight;
                }
                // All per-line arrays and measurements are published together once every line has
                // been shaped.
                _blobs = blobs;
                _xOffsets = xOffsets; _yOffsets = yOffsets; _lineWidths = lineWidths; _lineCount = count;
                MeasuredContentWidth = measuredWidth;
                MeasuredContentHeight = contentHeight;
                MeasuredInkBounds = hasInkBounds ? inkBounds : SKRect.Empty;
                _descentHalf = rawMetrics.Descent * 0.5f;
                _fontSize = fontSize;
                UpdateOverflowInsets(p.IsUnderline);
            }
            finally { font?.Dispose(); }
        }

        /// <summary>縦配置の差分。クリップするときは負にしない。</summary>
        private float VerticalAnchorOffset(int vAlign, float maxHeight, float contentHeight)
        {
            if (vAlign == 0 || maxHeight <= 1f) return 0f;
            float freeSpace = maxHeight - contentHeight;
            if (_clipToViewport)
                freeSpace = Math.Max(0f, freeSpace);
            return vAlign == 1 ? freeSpace * 0.5f : freeSpace;
        }

        /// <summary>自動縮小fitフォント探索。</summary>
        private (float, float) FitFontToSlot(LayoutSnapshot p, string text, SKFont font, float maxWidth, float maxHeight)
        {
            if (Fits(p.FontSize, 1f, p, text, font, maxWidth, maxHeight))
                return (p.FontSize, 1f);
            float lo = 0.5f, hi = 1f, best = 0.5f;
            for (int i = 0; i < 6; i++)
            {
                float probe = (lo + hi) * 0.5f;
                if (Fits(p.FontSize * probe, 0.8f, p, text, font, maxWidth, maxHeight))
                { best = probe; lo = probe; }
                else hi = probe;
            }
            float bestSize = p.FontSize * best;
            return (bestSize, Fits(bestSize, 1f, p, text, font, maxWidth, maxHeight) ? 1f : 0.8f);
        }

        /// <summary>
        /// Whether the text with <paramref name="fontSize"/> and <paramref name="lnSpcFactor"/>
        /// fits the rectangle <paramref name="maxWidth"/> × <paramref name="maxHeight"/>.
        /// Only reports; does not draw.
        /// </summary>
        private bool Fits(float fontSize, float lnSpcFactor, LayoutSnapshot p, string text, SKFont font, float maxWidth, float maxHeight)
        {
            // Fits changes the font size and the shared line buffers; BuildLayout sets the size
            // again and re-breaks the text afterwards.
            font.Size = fontSize;
            font.GetFontMetrics(out var metrics);
            float lineHeight = LineHeightOf(
                (metrics.Descent - metrics.Ascent) * p.NaturalLineHeightMultiplier, fontSize,
                p.LineHeightFactor, lnSpcFactor, p.LineSpacing);
            float contentWidth = ContentWidth(maxWidth, p.InsetX);
            bool kerning = KerningEnabled(p.KerningMinimumSize, fontSize);
            var lines = BreakTextIntoLines(text, font, contentWidth, p.LetterSpacing,
                p.ListType, kerning, p.ParagraphListTypes, p.ParagraphListLevels);

            float maxLineWidth = 0f;
            for (int i = 0; i < lines.Count; i++)
                if (!string.IsNullOrEmpty(lines[i]))
                {
                    float w = MeasureTextWithLetterSpacing(font, lines[i].AsSpan(),
                        p.LetterSpacing, kerning) + _lineIndentBuffer[i];
                    if (w > maxLineWidth) maxLineWidth = w;
                }

            float contentHeight = p.InsetY + lines.Count * lineHeight;
            return maxLineWidth <= contentWidth && contentHeight <= maxHeight;
        }

        /// <summary>
        /// A width of 0 or less stays 0, which the breakers treat as unlimited. Otherwise the inset
        /// is removed with a floor of 1, so 200 minus 20 gives 180 and 10 minus 20 gives 1.
        /// </summary>
        private static float ContentWidth(float maxWidth, float totalInset)
        {
            return maxWidth > 0 ? Math.Max(1f, maxWidth - totalInset) : 0f;
        }

        /// <summary>Skia は italic の negative SkewX で baseline から右上へ傾かせる。</summary>
        private static void ApplyFontFace(SKFont font, SKTypeface face,
            TextFontSlant slant)
        {
            // A synthetic skew is applied only when a slant is requested but the resolved face is
            // upright; a real italic face is drawn unskewed.
            font.Typeface = face;
            font.SkewX = slant != TextFontSlant.Normal
                && face.FontSlant == SKFontStyleSlant.Upright
                ? -0.3f : 0f;
        }
        /// <summary>
        /// Faces come from a shared cache and are not disposed by this renderer.
        /// </summary>
        private static SKTypeface ResolveTypeface(string family, int weight, TextFontSlant slant) =>
            SharedTypefaceCache.Get(family, weight, slant switch
            {
                TextFontSlant.Italic => SKFontStyleSlant.Italic,
                TextFontSlant.Oblique => SKFontStyleSlant.Oblique,
                _ => SKFontStyleSlant.Upright
            });

        /// <summary>Grows the ink rectangle by each glyph's drawn bounds at its position.</summary>
        private static void IncludeGlyphInkBounds(SKFont font, ReadOnlySpan<ushort> glyphs,
            ReadOnlySpan<SKPoint> positions, ref SKRect inkBounds, ref bool hasInkBounds)
        {
            // Glyphs with empty bounds, such as spaces, do not grow the ink rectangle.
            if (glyphs.IsEmpty) return;
            var widths = new float[glyphs.Length];
            var bounds = new SKRect[glyphs.Length];
            font.GetGlyphWidths(glyphs, widths, bounds);
            for (int i = 0; i < glyphs.Length; i++)
            {
                if (bounds[i].IsEmpty) continue;
                var glyphBounds = bounds[i];
                glyphBounds.Offset(positions[i]);
                inkBounds = hasInkBounds ? SKRect.Union(inkBounds, glyphBounds) : glyphBounds;
                hasInkBounds = true;
            }
        }

        /// <summary>
        /// Returns the cached face while family, weight and slant match. Otherwise it drops the
        /// shaper, which is bound to the old face, and resolves a new face.
        /// </summary>
        private SKTypeface EnsureTypeface(string family, int weight, TextFontSlant slant)
        {
            if (_typeface != null && _typefaceFamily == family
                && _typefaceWeight == weight && _typefaceSlant == slant) return _typeface;
            _shaper?.Dispose(); _shaper = null;
            _typeface = ResolveTypeface(family, weight, slant);
            _typefaceFamily = family; _typefaceWeight = weight; _typefaceSlant = slant;
            return _typeface;
        }
        /// <summary>
        /// Created lazily once per cached typeface; EnsureTypeface clears it whenever that typeface
        /// changes.
        /// </summary>
        private PresentationTextShaper EnsureShaper(SKTypeface typeface)
        {
            if (_shaper != null) return _shaper;
            _shaper = new(typeface);
            return _shaper;
        }

        internal static SKFontStyleSlant ToSkiaSlant(TextFontSlant slant) => slant switch
        {
            TextFontSlant.Italic => SKFontStyleSlant.Italic,
            TextFontSlant.Oblique => SKFontStyleSlant.Oblique,
            _ => SKFontStyleSlant.Upright
        };

        /// <summary>
        /// Splits the text into paragraphs at the listed separators, with CR LF consumed as one
        /// break. Each paragraph is wrapped into _lineBuffer and gets a matching entry in
        /// _lineIndentBuffer. Paragraphs with list type 1 or 2 treat everything up to and including
        /// the first space as a marker. The marker hangs left of a shared indent: with an indent of
        /// 24, level 1 and an 18-wide marker, text lines start at 48 and the first line starts at
        /// 30.
        /// </summary>
        private List<string> BreakTextIntoLines(string text, SKFont font, float maxWidth, float letterSpacing, int listType, bool kerning,
            IReadOnlyList<int>? paragraphTypes = null, IReadOnlyList<int>? paragraphLevels = null)
        {
            _lineBuffer.Clear();
            _lineIndentBuffer.Clear();

            var span = text.AsSpan();
            float fullIndent = MeasureListIndent(text, font, letterSpacing, listType, false, kerning, paragraphTypes);
            int paragraphIndex = 0;

            while (true)
            {
                int nextNewLine = span.IndexOfAny(new char[] { '\r', '\n', (char)0x0B, (char)0x0C, '\u0085', '\u2028', '\u2029' });
                var para = nextNewLine >= 0 ? span.Slice(0, nextNewLine) : span;
                int firstLine = _lineBuffer.Count;
                var paragraphType = paragraphTypes != null && paragraphIndex < paragraphTypes.Count
                    ? paragraphTypes[paragraphIndex] : listType;
                bool numbered = paragraphType is 1 or 2;
                // No space in a numbered paragraph makes IndexOf return -1, so the marker length
                // becomes 0 and the paragraph is laid out as plain text.
                int markerLength = numbered ? para.IndexOf(' ') + 1 : 0;
                // The marker width includes one letter spacing when text follows it, matching the
                // spacing that shaping inserts after the marker.
                float marker = markerLength > 0
                    ? MeasureTextWithLetterSpacing(font, para[..markerLength], letterSpacing, kerning)
                      + (para.Length > markerLength ? letterSpacing : 0)
                    : 0;
                int paragraphLevel = paragraphLevels != null && paragraphIndex < paragraphLevels.Count
                    ? paragraphLevels[paragraphIndex] : 0;
                // Nested levels multiply the widest marker width across the text, so the text of
                // every paragraph at one level lines up.
                float indent = markerLength > 0
                    ? fullIndent * (paragraphLevel + 1) : 0;

                if (para.IsEmpty)
                {
                    _lineBuffer.Add(string.Empty);
                }
                else if (maxWidth <= 0)
                {
                    _lineBuffer.Add(para.ToString());
                }
                else
                {
                    if (markerLength > 0)
                    {
                        var marker0 = para[..markerLength].ToString();
                        // Only the text after the marker is wrapped, at the width left after the
                        // indent; the marker is then glued back onto the first produced line.
                        WrapParagraph(para[markerLength..], font, Math.Max(1f, maxWidth - indent),
                            letterSpacing, kerning);
                        // A marker followed by spaces only still needs a line to carry it.
                        if (_lineBuffer.Count == firstLine)
                            _lineBuffer.Add(string.Empty);
                        _lineBuffer[firstLine] = marker0 + _lineBuffer[firstLine];
                    }
                    else
                    {
                        WrapParagraph(para, font, maxWidth > 0 ? Math.Max(1f, maxWidth - indent) : maxWidth,
                            letterSpacing, kerning);
                    }
                }
                // The first line is shifted left by the marker width so the marker sits in the
                // indent and its text starts on the text column.
                for (int lineIndex = firstLine; lineIndex < _lineBuffer.Count; lineIndex++)
                    _lineIndentBuffer.Add(lineIndex == firstLine ? indent - marker : indent);

                if (nextNewLine < 0) break;
                paragraphIndex++;
                // Advances past the break, two characters for CR LF and one otherwise.
                span = span.Slice(nextNewLine + LineBreakLength(span[nextNewLine..]));
            }
            return _lineBuffer;
        }

        /// <summary>
        /// Returns the widest list marker over all numbered paragraphs, or 0 when there is no list.
        /// The rich variant measures through the retained clusters so tracking and fallback faces
        /// are counted.
        /// </summary>
        private float MeasureListIndent(string text, SKFont font, float letterSpacing, int listType, bool rich, bool kerning = true,
            IReadOnlyList<int>? paragraphTypes = null)
        {
            if (listType is not (1 or 2) && paragraphTypes == null) return 0f;
            float width = 0f;
            int start = 0;
            int paragraphIndex = 0;
            while (start < text.Length)
            {
                int newLine = text.AsSpan(start).IndexOfAny(new[] { '\r', '\n', (char)0x0B, (char)0x0C, '\u0085', '\u2028', '\u2029' });
                int end = newLine < 0 ? text.Length : start + newLine;
                var paragraphType = paragraphTypes != null && paragraphIndex < paragraphTypes.Count
                    ? paragraphTypes[paragraphIndex] : listType;
                int markerLength = paragraphType is 1 or 2
                    ? text.AsSpan(start, end - start).IndexOf(' ') + 1 : 0;
                if (markerLength > 0)
                {
                    var marker = rich
                        ? MeasureRichListPrefix(text, start, start + markerLength, end,
                            font, letterSpacing)
                        : MeasureTextWithLetterSpacing(font,
                            text.AsSpan(start, markerLength), letterSpacing, kerning)
                          + (end > start + markerLength ? letterSpacing : 0);
                    width = Math.Max(width, marker);
                }
                if (newLine < 0) break;
                paragraphIndex++;
                start = end + LineBreakLength(text.AsSpan(end));
            }
            return width;
        }

        /// <summary>
        /// The retained range width drops the tracking of its last cluster. That tracking is added
        /// back when text follows, so the marker includes the gap before the text.
        /// </summary>
        private float MeasureRichListPrefix(string text, int start, int end, int paragraphEnd,
            SKFont font, float letterSpacing)
        {
            float advance = MeasureRichRange(text, start, end, font, letterSpacing);
            int cluster = RetainedIndex(end) - 1;
            return advance + (end < paragraphEnd && cluster >= 0
                ? _retainedClusters[cluster].Tracking : 0);
        }

        /// <summary>
        /// Greedy word wrap. Runs of spaces separate words, the pending line spans from its first
        /// word to its last word with inner spaces kept, and trailing spaces are never emitted. A
        /// word wider than the limit on its own is split by text element into its own lines.
        /// </summary>
        private void WrapParagraph(ReadOnlySpan<char> paragraph, SKFont font, float maxWidth, float letterSpacing, bool kerning)
        {
            int i = 0;
            int lastWordStart = -1;
            int lastWordEnd = -1;

            while (i < paragraph.Length)
            {
                while (i < paragraph.Length && paragraph[i] == ' ')
                    i++;

                if (i >= paragraph.Length)
                    break;

                int wordStart = i;
                while (i < paragraph.Length && paragraph[i] != ' ')
                    i++;

                int wordEnd = i;
                if (lastWordStart < 0)
                {
                    // The first word on a line is measured alone; if it is too wide it is emitted
                    // in pieces and the line stays empty.
                    if (MeasureTextWithLetterSpacing(font, paragraph[wordStart..wordEnd], letterSpacing, kerning) <= maxWidth)
                    {
                        lastWordStart = wordStart;
                        lastWordEnd = wordEnd;
                    }
                    else
                    {
                        AppendWrappedWord(paragraph[wordStart..wordEnd], font, maxWidth, letterSpacing, kerning);
                    }

                    continue;
                }

                // The whole candidate line is measured in one piece, so kerning and spacing across
                // the joining spaces are included.
                if (MeasureTextWithLetterSpacing(font, paragraph[lastWordStart..wordEnd], letterSpacing, kerning) <= maxWidth)
                {
                    lastWordEnd = wordEnd;
                }
                else
                {
                    // The pending line is emitted, and the new word starts the next line or is
                    // split if too wide by itself.
                    _lineBuffer.Add(paragraph[lastWordStart..lastWordEnd].ToString());
                    if (MeasureTextWithLetterSpacing(font, paragraph[wordStart..wordEnd], letterSpacing, kerning) <= maxWidth)
                    {
                        lastWordStart = wordStart;
                        lastWordEnd = wordEnd;
                    }
                    else
                    {
                        AppendWrappedWord(paragraph[wordStart..wordEnd], font, maxWidth, letterSpacing, kerning);
                        lastWordStart = -1;
                        lastWordEnd = -1;
                    }
                }
            }

            if (lastWordStart >= 0 && lastWordEnd > lastWordStart)
                _lineBuffer.Add(paragraph[lastWordStart..lastWordEnd].ToString());
        }

        /// <summary>
        /// Each piece holds at least one text element, so the loop always advances even when a
        /// single element is wider than the limit.
        /// </summary>
        private void AppendWrappedWord(ReadOnlySpan<char> word, SKFont font, float maxWidth, float letterSpacing, bool kerning)
        {
            int start = 0;
            while (start < word.Length)
            {
                int length = FittingTextElementLength(word[start..], font, maxWidth, letterSpacing, kerning);
                _lineBuffer.Add(word.Slice(start, length).ToString());
                start += length;
            }
        }

        /// <summary>
        /// Grows a prefix one grapheme at a time and re-measures the whole prefix so shaping across
        /// element joins is counted. At least one element is returned even when that element alone
        /// exceeds the width.
        /// </summary>
        private int FittingTextElementLength(ReadOnlySpan<char> text, SKFont font, float maxWidth, float letterSpacing, bool kerning)
        {
            int length = 0;
            int fitted = 0;

            while (length < text.Length)
            {
                int next = StringInfo.GetNextTextElementLength(text[length..]);
                if (next <= 0)
                    break;

                int candidateLength = length + next;
                float width = MeasureTextWithLetterSpacing(font, text[..candidateLength], letterSpacing, kerning);
                if (width > maxWidth)
                    break;

                length = candidateLength;
                fitted = candidateLength;
            }

            if (fitted > 0)
                return fitted;

            return Math.Max(1, StringInfo.GetNextTextElementLength(text));
        }

        /// <summary>
        /// Measures through the shaper of the font's current typeface with the given tracking;
        /// negative advances are clamped to 0.
        /// </summary>
        private float MeasureTextWithLetterSpacing(SKFont font, ReadOnlySpan<char> text,
            float letterSpacing, bool kerning)
        {
            if (text.IsEmpty) return 0f;
            var shaper = EnsureShaper(font.Typeface);
            float advance = shaper.Measure(text, font, kerning, 0, letterSpacing);
            return Math.Max(0, advance);
        }

        /// <summary>
        /// Releases retained shaping data and segment blobs so the next rich or presentation build
        /// starts from an empty table.
        /// </summary>
        private void ClearRichLayout()
        {
            _retainedReady = false;
            _retainedClusters.Clear();
            _retainedParagraphs.Clear();
            _retainedAdvances = Array.Empty<double>();
            if (_richSegments == null) return;
            foreach (var segment in _richSegments) segment.Blob?.Dispose();
            _richSegments = null;
        }

        /// <summary>
        /// The face and its shaper are created once per key. Eviction disposes only the shaper,
        /// because the face belongs to the shared cache.
        /// </summary>
        private (SKTypeface Typeface, PresentationTextShaper Shaper) EnsureRichFace(
            string family, int weight, TextFontSlant slant)
        {
            var key = (family, weight, slant);
            if (_richFaces.TryGetValue(key, out var face)) return face;
            var typeface = ResolveTypeface(family, weight, slant);
            face = (typeface, new(typeface));
            _richFaces[key] = face;
            return face;
        }

        /// <summary>
        /// Without runs, one span covers the whole text in the box style. With runs, spans follow
        /// the runs end to end by text length. A run with a size of its own uses that size ×
        /// RunFontScale, else the box size; both are then multiplied by the fit scale. For example,
        /// a run size of 12 with RunFontScale 1.5 at scale 0.8 gives 14.4. ResolveSpanFonts then
        /// splits spans that need fallback faces.
        /// </summary>
        private void BuildSpans(LayoutSnapshot p, float scale)
        {
            // Span sizes change, so the retained cluster table is invalid until EnsureRetainedText
            // runs again.
            _retainedReady = false;
            _spanBuffer.Clear();
            if (p.Runs is not { } runs)
            {
                _spanBuffer.Add(new(0, p.Text.Length, (p.FontFamily, p.FontWeight,
                    p.FontSlant), p.FontSize * scale, null, p.IsUnderline,
                    0, KerningEnabled(p.KerningMinimumSize, p.FontSize * scale),
                    p.IsStrikethrough));
                ResolveSpanFonts(p.Text);
                return;
            }
            int offset = 0;
            foreach (var run in runs)
            {
                int weight = run.ResolveWeight(p.FontWeight);
                var slant = run.ResolveSlant(p.FontSlant);
                float size = (run.FontSize * p.RunFontScale ?? p.FontSize) * scale;
                bool underline = run.ResolveUnderline(p.IsUnderline);
                var color = TryParseRunColor(run.ColorHex);
                _spanBuffer.Add(new(offset, run.Text.Length,
                    (RunFamily(run, p.FontFamily), weight, slant), size, color, underline,
                    run.BaselineShift, KerningEnabled(run.KerningMinimumSize
                        ?? p.KerningMinimumSize, size), run.ResolveStrikethrough(p.IsStrikethrough),
                    run.LetterSpacing));
                offset += run.Text.Length;
            }
            ResolveSpanFonts(p.Text);
        }

        /// <summary>
        /// No minimum keeps kerning on; a minimum of 0 or less turns it off. Otherwise kerning
        /// needs the size to reach the minimum: with a minimum of 12, size 10 is unkerned and 14 is
        /// kerned.
        /// </summary>
        private static bool KerningEnabled(float? minimumSize, float fontSize)
        {
            return minimumSize is not { } minimum || minimum > 0 && fontSize >= minimum;
        }

        /// <summary>#RRGGBB / #RRGGBBAA / bare hex. Bad input falls back to the box color.</summary>
        internal static SKColor? TryParseRunColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            string s = hex[0] == '#' ? hex[1..] : hex;
            if ((s.Length != 6 && s.Length != 8)
                || !uint.TryParse(s, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out uint v))
                return null;
            return s.Length == 6
                ? new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : new SKColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        /// <summary>
        /// Blank or whitespace run families inherit the box family.
        /// </summary>
        private static string RunFamily(TextRun run, string boxFamily) =>
            string.IsNullOrWhiteSpace(run.FontFamily) ? boxFamily : run.FontFamily!;

        /// <summary>
        /// Builds the retained cluster table once for the current spans, then measures with prefix
        /// sums.
        /// </summary>
        private float MeasureRichRange(string text, int start, int end, SKFont font,
            float letterSpacing)
        {
            EnsureRetainedText(text, font, letterSpacing);
            return MeasureRetainedRange(start, end);
        }

        /// <summary>
        /// Index-based twin of BreakTextIntoLines for the rich path, filling (start, end) pairs
        /// instead of strings. Wrapping starts after any list marker, and the first line's start is
        /// then moved back to the paragraph start so the marker is drawn with it. The loop runs
        /// while start equals the text length, so text ending in a break yields a final empty line.
        /// </summary>
        private void BreakRichIntoLines(string text, SKFont font, float maxWidth, float letterSpacing, int listType,
            IReadOnlyList<int>? paragraphTypes = null, IReadOnlyList<int>? paragraphLevels = null)
        {
            _richLineBuffer.Clear();
            _lineIndentBuffer.Clear();

            float fullIndent = MeasureListIndent(text, font, letterSpacing, listType, true,
                true, paragraphTypes);
            int start = 0;
            int paragraphIndex = 0;
            while (start <= text.Length)
            {
                int nextNewLine = text.AsSpan(start)
                    .IndexOfAny(new[] { '\r', '\n', (char)0x0B, (char)0x0C, '\u0085', '\u2028', '\u2029' });
                int paragraphEnd = nextNewLine < 0 ? -1 : start + nextNewLine;
                int limit = paragraphEnd >= 0 ? paragraphEnd : text.Length;
                int first = _richLineBuffer.Count;
                var paragraphType = paragraphTypes != null && paragraphIndex < paragraphTypes.Count
                    ? paragraphTypes[paragraphIndex] : listType;
                int markerLength = paragraphType is 1 or 2
                    ? text.AsSpan(start, limit - start).IndexOf(' ') + 1 : 0;
                float marker = markerLength > 0
                    ? MeasureRichListPrefix(text, start, start + markerLength, limit, font, letterSpacing)
                    : 0;
                int paragraphLevel = paragraphLevels != null && paragraphIndex < paragraphLevels.Count
                    ? paragraphLevels[paragraphIndex] : 0;
                float indent = markerLength > 0
                    ? fullIndent * (paragraphLevel + 1) : 0;
                // An empty paragraph still produces a zero-length line so it takes up a line
                // pitch.
                if (limit == start)
                {
                    _richLineBuffer.Add((start, start));
                }
                else if (maxWidth <= 0)
                {
                    _richLineBuffer.Add((start, limit));
                }
                else
                {
                    // The floor of 1 keeps wrapping defined when the indent takes the whole width.
                    float wrapWidth = Math.Max(1f, maxWidth - indent);
                    int position = start + markerLength;
                    int lastWordStart = -1;
                    int lastWordEnd = -1;
                    while (position < limit)
                    {
                        while (position < limit && text[position] == ' ') position++;
                        if (position >= limit) break;
                        int wordStart = position;
                        while (position < limit && text[position] != ' ') position++;
                        int wordEnd = position;
                        if (lastWordStart < 0)
                        {
                            if (MeasureRichRange(text, wordStart, wordEnd, font, letterSpacing) <= wrapWidth)
                            { lastWordStart = wordStart; lastWordEnd = wordEnd; }
                            else
                                AppendWrappedRichWord(text, wordStart, wordEnd, font, wrapWidth, letterSpacing);
                        }
                        else if (MeasureRichRange(text, lastWordStart, wordEnd, font, letterSpacing) <= wrapWidth)
                        {
                            lastWordEnd = wordEnd;
                        }
                        else
                        {
                            _richLineBuffer.Add((lastWordStart, lastWordEnd));
                            if (MeasureRichRange(text, wordStart, wordEnd, font, letterSpacing) <= wrapWidth)
                            { lastWordStart = wordStart; lastWordEnd = wordEnd; }
                            else
                            {
                                AppendWrappedRichWord(text, wordStart, wordEnd, font, wrapWidth, letterSpacing);
                                lastWordStart = -1; lastWordEnd = -1;
                            }
                        }
                    }
                    if (lastWordStart >= 0 && lastWordEnd > lastWordStart)
                        _richLineBuffer.Add((lastWordStart, lastWordEnd));
                    // A marker with no words after it becomes a line of its own covering the whole
                    // paragraph.
                    if (markerLength > 0)
                    {
                        if (_richLineBuffer.Count == first)
                            _richLineBuffer.Add((start, limit));
                        else
                            _richLineBuffer[first] = (start, _richLineBuffer[first].End);
                    }
                }
                for (int lineIndex = first; lineIndex < _richLineBuffer.Count; lineIndex++)
                    _lineIndentBuffer.Add(lineIndex == first ? indent - marker : indent);

                if (nextNewLine < 0) break;
                paragraphIndex++;
                start = paragraphEnd + LineBreakLength(text.AsSpan(paragraphEnd));
            }
        }

        /// <summary>
        /// Same separator set as the IndexOfAny arrays used when splitting paragraphs.
        /// </summary>
        private static bool IsLineBreak(char value) =>
            value is '\n' or '\u000b' or '\u000c' or '\r' or '\u0085' or '\u2028' or '\u2029';

        /// <summary>
        /// Only CR LF counts as a two-character break.
        /// </summary>
        private static int LineBreakLength(ReadOnlySpan<char> text) =>
            text.StartsWith("\r\n", StringComparison.Ordinal) ? 2 : 1;

        /// <summary>
        /// Splits an over-wide word into pieces by clusters. FittingRetainedEnd returns at least
        /// the first cluster's end, so each pass moves forward.
        /// </summary>
        private void AppendWrappedRichWord(string text, int start, int end, SKFont font,
            float maxWidth, float letterSpacing)
        {
            int position = start;
            while (position < end)
            {
                int next = FittingRichTextElementEnd(text, position, end, font, maxWidth,
                    letterSpacing);
                _richLineBuffer.Add((position, next));
                position = next;
            }
        }

        private int FittingRichTextElementEnd(string text, int start, int end, SKFont font,
            float maxWidth, float letterSpacing)
        {
            EnsureRetainedText(text, font, letterSpacing);
            return FittingRetainedEnd(start, end, maxWidth);
        }

        /// <summary>
        /// Rebuilds spans at the probe scale, which invalidates the retained table, and re-breaks
        /// the text. It then checks that the widest line fits the content width and the summed line
        /// heights plus the inset fit the box height.
        /// </summary>
        private bool RichFits(LayoutSnapshot p, string text, SKFont font, float scale,
            float lnSpc, float maxWidth, float maxHeight)
        {
            BuildSpans(p, scale);
            float contentWidth = ContentWidth(maxWidth, p.InsetX);
            BreakRichIntoLines(text, font, contentWidth, p.LetterSpacing, p.ListType,
                p.ParagraphListTypes, p.ParagraphListLevels);
            float height = p.InsetY, widest = 0;
            for (int i = 0; i < _richLineBuffer.Count; i++)
            {
                var (start, end) = _richLineBuffer[i];
                float lineHeight = RichLineMetrics(start, end, font, lnSpc, p.LineSpacing,
                    p.LineHeightFactor, p.NaturalLineHeightMultiplier).Height;
                height += lineHeight;
                float measuredWidth = MeasureRichRange(text, start, end, font, p.LetterSpacing)
                    + _lineIndentBuffer[i];
                if (measuredWidth > widest) widest = measuredWidth;
            }
            return widest <= contentWidth && height <= maxHeight;
        }

        /// <summary>
        /// A line's height and ascent are the maximum over every span overlapping it. LineSpacing
        /// is added once per line rather than per span. An empty line overlaps no span, so it takes
        /// the first span's face and size, or 16 when there are no spans.
        /// </summary>
        private (float Height, float Ascent) RichLineMetrics(int start, int end, SKFont font,
            float lnSpc, float extraSpacing, float factor, float naturalMultiplier)
        {
            float height = 0, ascent = 0;
            bool any = false;
            foreach (var span in _spanBuffer)
            {
                var current = span;
                int overlapStart = Math.Max(start, current.Start);
                int overlapEnd = Math.Min(end, current.Start + current.Length);
                if (overlapStart >= overlapEnd) continue;
                var (typeface, _) = _richFaces[current.FaceKey];
                ApplyFontFace(font, typeface, current.FaceKey.Slant);
                font.Size = current.Size;
                font.GetFontMetrics(out var m);
                height = Math.Max(height, LineHeightOf(
                    (m.Descent - m.Ascent) * naturalMultiplier, current.Size,
                    factor, lnSpc, 0f));
                ascent = Math.Max(ascent, -m.Ascent);
                any = true;
            }
            if (!any)
            {
                float size = _spanBuffer.Count > 0 ? _spanBuffer[0].Size : 16f;
                font.Size = size;
                if (_spanBuffer.Count > 0)
                    ApplyFontFace(font, _richFaces[_spanBuffer[0].FaceKey].Typeface,
                        _spanBuffer[0].FaceKey.Slant);
                font.GetFontMetrics(out var m);
                height = LineHeightOf((m.Descent - m.Ascent) * naturalMultiplier,
                    size, factor, lnSpc, 0f);
                ascent = -m.Ascent;
            }
            return (height + extraSpacing, ascent);
        }

        /// <summary>
        /// Builds spans at full size to settle which faces are in use, evicting the rest, and
        /// shrinks to fit if needed. It then rebuilds spans at the final scale, breaks the text,
        /// and measures line widths and heights. Finally it emits one group of segments per line at
        /// its aligned, indented position.
        /// </summary>
        private void BuildRichLayout(LayoutSnapshot p, float maxWidth, float maxHeight)
        {
            string text = p.Text;
            BuildSpans(p, 1f);

            _activeRichFaces.Clear();
            foreach (var span in _spanBuffer)
            {
                var key = span.FaceKey;
                _activeRichFaces.Add(key);
                EnsureRichFace(key.Family, key.Weight, key.Slant);
            }
            _unusedRichFaces.Clear();
            foreach (var key in _richFaces.Keys)
                if (!_activeRichFaces.Contains(key))
                    _unusedRichFaces.Add(key);
            foreach (var key in _unusedRichFaces)
            {
                _richFaces[key].Shaper.Dispose(); _richFaces.Remove(key);
            }
            // One font object is reused for every span; each use sets its face and size first.
            var font = new SKFont() { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
            try
            {
                if (p.EmbeddedFonts is { Count: > 0 }) font.Hinting = SKFontHinting.None;
                float fontScale = 1f;
                float lnScale = 1f;
                if (p.AutoFit == TextAutoFit.ShrinkToFit && maxWidth > 1f && maxHeight > 1f
                    && !RichFits(p, text, font, 1f, 1f, maxWidth, maxHeight))
                {
                    // 基本サイズ以下（最小 0.5 倍）まで二分探索し、幅 or 高さにおさめる上限のサイズに入れる。
                    float lo = 0.5f, hi = 1f, best = 0.5f;
                    for (int i = 0; i < 6; i++)
                    {
                        float probe = (lo + hi) * 0.5f;
                        if (RichFits(p, text, font, probe, 0.8f, maxWidth, maxHeight)) { best = probe; lo = probe; }
                        else { hi = probe; }
                    }
                    fontScale = best;
                    lnScale = RichFits(p, text, font, fontScale, 1f, maxWidth, maxHeight) ? 1f : 0.8f;
                }
                // The effective font size reports the box size at the chosen scale even when runs
                // use other sizes.
                _fontSize = p.FontSize * fontScale;
                // Spans must be rebuilt at the chosen scale because the last probe may have left
                // them at another scale.
                BuildSpans(p, fontScale);

                float insetX = p.InsetX; float insetY = p.InsetY;
                float offsetX = insetX * 0.5f + p.InsetOffsetX;
                float offsetY = insetY * 0.5f + p.InsetOffsetY;

                BreakRichIntoLines(text, font, ContentWidth(maxWidth, insetX),
                    p.LetterSpacing, p.ListType, p.ParagraphListTypes, p.ParagraphListLevels);
                int count = _richLineBuffer.Count;

                var lineWidths = new float[count];
                float measured = 0f;
                for (int i = 0; i < count; i++)
                {
                    var (lineStart, lineEnd) = _richLineBuffer[i];
                    lineWidths[i] = MeasureRichRange(text, lineStart, lineEnd, font, p.LetterSpacing)
                        + _lineIndentBuffer[i];
                    if (lineWidths[i] > measured) measured = lineWidths[i];
                }
                // Unlimited wrapping sizes the box to the widest line plus the inset, so alignment
                // has a real width to work with.
                float layoutWidth = maxWidth > 0 ? maxWidth : measured + insetX;
                float layoutHeight = insetY;
                for (int i = 0; i < count; i++)
                {
                    var (start, end) = _richLineBuffer[i];
                    layoutHeight += RichLineMetrics(start, end, font, lnScale,
                        p.LineSpacing, p.LineHeightFactor, p.NaturalLineHeightMultiplier).Height;
                }
                MeasuredContentHeight = layoutHeight;
                MeasuredContentWidth = measured;

                var segments = new List<RichSegment>(count * 2);
                bool hasInkBounds = false;
                SKRect inkBounds = SKRect.Empty;
                // The anchor uses the summed per-line heights, so lines with larger spans push
                // later lines down.
                float yRun = offsetY + VerticalAnchorOffset(p.VAlign, maxHeight,
                    layoutHeight);

                for (int i = 0; i < count; i++)
                {
                    var (start, end) = _richLineBuffer[i];
                    var (lineHeight, lineAscent) = RichLineMetrics(start, end, font, lnScale,
                        p.LineSpacing, p.LineHeightFactor, p.NaturalLineHeightMultiplier);
                    // The first line defines the effective line height and ascent reported to
                    // callers.
                    if (i == 0)
                    {
                        _effectiveLineHeight = lineHeight;
                        _effectiveAscent = lineAscent;
                    }
                    float baseline = yRun + lineAscent;
                    float lineX = offsetX;
                    // Alignment uses the width including the indent, and the indent is added
                    // after, so centered list lines also shift by their indent.
                    if (p.HAlign == 1) lineX = (layoutWidth - lineWidths[i]) / 2f;
                    else if (p.HAlign == 2) lineX = layoutWidth - lineWidths[i] - offsetX;
                    lineX += _lineIndentBuffer[i];

                    AppendRetainedSegments(text, start, end, lineX, baseline, font,
                        segments, ref inkBounds, ref hasInkBounds, 0f, false);
                    yRun += lineHeight;
                }
                _richSegments = segments;
                MeasuredInkBounds = hasInkBounds ? inkBounds : SKRect.Empty;
                UpdateOverflowInsets(p.IsUnderline);
            }
            finally { font?.Dispose(); }
        }

        /// <summary>
        /// クリップしないとき、glyph / 装飾線の外接が枠の外へ出る距離を求める。
        /// </summary>
        private void UpdateOverflowInsets(bool isUnderline)
        {
            // Clipped or unsized boxes never report overflow. Otherwise the union of blob bounds
            // and decoration rectangles is compared with the viewport. For example, a union from
            // -3 to 205 in a 200-wide box gives insets of 3 on the left and 5 on the right.
            if (_clipToViewport || _viewportWidth <= 0 || _viewportHeight <= 0)
            {
                _resolvedOverflow = CanvasOverflowInsets.Empty;
                return;
            }
            bool hasBounds = false;
            var bounds = SKRect.Empty;
            void Include(SKRect candidate)
            {
                if (candidate.IsEmpty) return;
                if (!hasBounds) { bounds = candidate; hasBounds = true; return; }
                bounds = SKRect.Union(bounds, candidate);
            }
            if (_richSegments is { Count: > 0 })
            {
                foreach (var seg in _richSegments)
                {
                    if (seg.Blob != null) Include(seg.Blob.Bounds);
                    if (seg.Strikethrough && seg.Width > 0)
                    {
                        var thickness = seg.StrikeThickness * 0.5f;
                        Include(new SKRect(seg.X, seg.StrikeY - thickness,
                            seg.X + seg.Width, seg.StrikeY + thickness));
                    }
                    if (seg.Underline && seg.Width > 0)
                    {
                        var thickness = seg.Thickness * 0.5f;
                        Include(new SKRect(seg.X, seg.UnderlineY - thickness,
                            seg.X + seg.Width, seg.UnderlineY + thickness));
                    }
                }
            }
            else if (_blobs != null)
            {
                foreach (var blob in _blobs)
                    if (blob != null) Include(blob.Bounds);
                if (isUnderline && _lineWidths != null && _xOffsets != null && _yOffsets != null)
                {
                    // Uses the same underline placement and thickness as the single-font drawing
                    // loop, so the reported overflow matches what is drawn.
                    float written = Math.Max(1f, _fontSize / 20f) * 0.5f;
                    for (int i = 0; i < _lineCount; i++)
                    {
                        if (_lineWidths[i] <= 0) continue;
                        float y = _yOffsets[i] + _descentHalf;
                        Include(new SKRect(_xOffsets[i], y - written,
                            _xOffsets[i] + _lineWidths[i], y + written));
                    }
                }
            }
            _resolvedOverflow = hasBounds
                ? new(Math.Max(0, -bounds.Left), Math.Max(0, -bounds.Top),
                    Math.Max(0, bounds.Right - (float)_viewportWidth),
                    Math.Max(0, bounds.Bottom - (float)_viewportHeight))
                : CanvasOverflowInsets.Empty;
        }

        /// <summary>
        /// Draws each segment in its run color, or in the box color when the run has none or an
        /// animated color forces the box color. Strikethrough is drawn before underline, both with
        /// the segment's text color.
        /// </summary>
        private void DrawRichSegments(SKCanvas canvas, float opacity, SKColor boxColor,
            bool overrideRunColors)
        {
            foreach (var seg in _richSegments!)
            {
                var color = overrideRunColors ? boxColor : seg.Color ?? boxColor;
                _textPaint.Color = opacity < 1f
                    ? color.WithAlpha((byte)(color.Alpha * opacity))
                    : color;
                if (seg.Blob != null)
                    canvas.DrawText(seg.Blob, 0, 0, _textPaint);
                if (seg.Strikethrough && seg.Width > 0)
                {
                    _underlinePaint.Color = _textPaint.Color;
                    _underlinePaint.StrokeWidth = seg.StrikeThickness;
                    canvas.DrawLine(seg.X, seg.StrikeY, seg.X + seg.Width, seg.StrikeY,
                        _underlinePaint);
                }
                if (seg.Underline && seg.Width > 0)
                {
                    _underlinePaint.Color = _textPaint.Color;
                    _underlinePaint.StrokeWidth = seg.Thickness;
                    canvas.DrawLine(seg.X, seg.UnderlineY, seg.X + seg.Width, seg.UnderlineY,
                        _underlinePaint);
                }
            }
        }

        /// <summary>
        /// Releases the appearance renderer, blobs, segments, shapers, embedded faces and paints.
        /// Faces from the shared cache are only dropped, not disposed.
        /// </summary>
        public void Dispose()
        {
            _appearanceRenderer?.Dispose();
            _appearanceRenderer = null;
            if (_blobs != null)
                foreach (var blob in _blobs) blob?.Dispose();
            _blobs = null;
            _layoutInitialized = false;
            ClearRichLayout();
            foreach (var face in _richFaces.Values) face.Shaper.Dispose();
            _richFaces.Clear();
            _shaper?.Dispose(); _shaper = null; _typeface = null;
            foreach (var face in _embeddedFaces.Values) face?.Dispose();
            _embeddedFaces.Clear();
            _backgroundPaint.Dispose();
            _textPaint.Dispose();
            _underlinePaint.Dispose();
        }

        /// <summary>
        /// Runes in the listed code point ranges, line and paragraph separators and control
        /// characters do not count as needing a glyph. Missing glyphs for them never trigger
        /// fallback or count as missing.
        /// </summary>
        private static bool RequiresGlyph(Rune rune)
        {
            int value = rune.Value;
            bool invisibleFormat = value is 0x200C or 0x200D
                || value is >= 0xFE00 and <= 0xFE0F
                || value is >= 0xE0020 and <= 0xE007F
                || value is >= 0xE0100 and <= 0xE01EF;
            return !invisibleFormat
                && System.Text.Rune.GetUnicodeCategory(rune) is not
                    (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                     or UnicodeCategory.Control);
        }

        /// <summary>
        /// Fails at the first required rune that the font maps to glyph 0.
        /// </summary>
        private static bool CoversText(SKFont font, ReadOnlySpan<char> text)
        {
            foreach (var rune in text.EnumerateRunes())
                if (RequiresGlyph(rune) && font.GetGlyph(rune.Value) == 0) return false;
            return true;
        }

        /// <summary>
        /// Keeps spans whose face covers all their text. Other spans are walked by grapheme, and
        /// for a grapheme the face cannot draw, each uncovered rune asks the font manager for a
        /// face with that character and the same family, weight and slant. A candidate is accepted
        /// only if it covers the whole grapheme. Consecutive graphemes using the same face are
        /// merged into one piece.
        /// </summary>
        private void ResolveSpanFonts(string text)
        {
            _fallbackSpanBuffer.Clear();
            _fontInspectionText = text;
            using var probe = new SKFont();
            foreach (var span in _spanBuffer)
            {
                var typeface = EnsureRichFace(span.FaceKey.Family, span.FaceKey.Weight, span.FaceKey.Slant).Typeface;
                probe.Typeface = typeface;
                if (CoversText(probe, text.AsSpan(span.Start, span.Length)))
                {
                    _fallbackSpanBuffer.Add(span);
                    continue;
                }
                int piece = span.Start;
                int pieceStart = piece;
                var pieceKey = span.FaceKey;
                while (piece < span.Start + span.Length)
                {
                    int length = StringInfo.GetNextTextElementLength(
                        text.AsSpan(piece, span.Start + span.Length - piece));
                    var grapheme = text.AsSpan(piece, length);
                    var graphemeKey = span.FaceKey;
                    probe.Typeface = typeface;
                    if (!CoversText(probe, grapheme))
                    {
                        foreach (var rune in grapheme.EnumerateRunes())
                        {
                            probe.Typeface = typeface;
                            if (!RequiresGlyph(rune) || probe.GetGlyph(rune.Value) != 0) continue;
                            // Keep the family request; change only face selection.
                            var fallback = SKFontManager.Default.MatchCharacter(
                                typeface.FamilyName, span.FaceKey.Weight, 5,
                                ToSkiaSlant(span.FaceKey.Slant), null, rune.Value);
                            if (fallback == null) continue;
                            probe.Typeface = fallback;
                            if (!CoversText(probe, grapheme)) continue;
                            // The NUL prefix keeps fallback keys apart from any requested family
                            // name and lets UsesFallback detect them.
                            graphemeKey = ("\0fallback:" + fallback.FamilyName,
                                span.FaceKey.Weight, span.FaceKey.Slant);
                            if (!_richFaces.ContainsKey(graphemeKey))
                                _richFaces.Add(graphemeKey,
                                    (fallback, new PresentationTextShaper(fallback)));
                            break;
                        }
                    }
                    // A face change closes the current piece; the last piece is closed after the
                    // loop.
                    if (graphemeKey != pieceKey)
                    {
                        AppendFallbackPiece(pieceStart, piece - pieceStart, pieceKey, span);
                        pieceStart = piece;
                        pieceKey = graphemeKey;
                    }
                    piece += length;
                }
                AppendFallbackPiece(pieceStart, piece - pieceStart, pieceKey, span);
            }
            _spanBuffer.Clear();
            _spanBuffer.AddRange(_fallbackSpanBuffer);
        }

        private static bool UsesFallback(in StyledSpan span) => span.FaceKey.Family.StartsWith('\0');

        /// <summary>
        /// Zero-length pieces are dropped. Each piece keeps the source span's style and requested
        /// family so usage reports still show what the run asked for.
        /// </summary>
        private void AppendFallbackPiece(int start, int length,
            (string Family, int Weight, TextFontSlant Slant) key, in StyledSpan source)
        {
            if (length <= 0) return;
            _fallbackSpanBuffer.Add(new(start, length, key, source.Size,
                source.Color, source.Underline, source.Baseline, source.Kerning,
                source.Strikethrough, source.LetterSpacing, source.RequestedFamily));
        }

        /// <summary>
        /// Reports per range which face was requested and which was used, how many required
        /// characters it lacks and whether fallback applied. After a single-font build there are no
        /// spans, so one entry covers the whole text using the cached simple face.
        /// </summary>
        public IReadOnlyList<TextFontUsage> GetFontUsage()
        {
            var usage = new List<TextFontUsage>(_spanBuffer.Count);
            using var font = new SKFont();
            if (_spanBuffer.Count == 0 && _fontInspectionText.Length > 0 && _typeface is { } simpleFace)
            {
                font.Typeface = simpleFace;
                int missing = 0;
                foreach (var rune in _fontInspectionText.EnumerateRunes())
                    if (RequiresGlyph(rune) && font.GetGlyph(rune.Value) == 0) missing++;
                usage.Add(new(0, _fontInspectionText.Length, _fontInspectionRequestedFamily,
                    simpleFace.FamilyName, simpleFace.FontWeight,
                    simpleFace.FontSlant.ToString(), false, missing,
                    _fontInspectionRequestedWeight,
                    _fontInspectionRequestedSlant.ToString().ToLowerInvariant()));
            }
            foreach (var span in _spanBuffer)
            {
                var (typeface, _) = _richFaces[span.FaceKey];
                font.Typeface = typeface;
                int missing = 0;
                foreach (var rune in _fontInspectionText.AsSpan(span.Start,
                    span.Length).EnumerateRunes())
                    if (RequiresGlyph(rune) && font.GetGlyph(rune.Value) == 0) missing++;
                usage.Add(new(span.Start, span.Length, span.RequestedFamily,
                    typeface.FamilyName, typeface.FontWeight,
                    typeface.FontSlant.ToString(), UsesFallback(span), missing,
                    span.FaceKey.Weight,
                    span.FaceKey.Slant.ToString().ToLowerInvariant()));
            }
            return usage;
        }

        // ListType 1/2 の段落で、表示前にテキストへ付加されたマークを元のランにかける。
        private IReadOnlyList<TextRun>? GetListRuns(string text, string formattedText, IReadOnlyList<TextRun> runs)
        {
            // Returns the cached projection while the runs reference and both strings are
            // unchanged.
            if (ReferenceEquals(runs, _listRunsSource) && text == _listRunsText
                && formattedText == _listRunsFormattedText) return _listRuns;
            _listRuns = ProjectListRuns(text, formattedText, runs);
            _listRunsSource = runs; _listRunsText = text; _listRunsFormattedText = formattedText;
            return _listRuns;
        }

        /// <summary>
        /// Rebuilds runs over the list-formatted text. Runs must concatenate to exactly the source
        /// text, else null is returned. Each formatted line's extra leading characters are taken as
        /// its marker and styled like the paragraph's first character. Every source break becomes
        /// one "\n" styled by the run that contains it, and adjacent pieces of the same run are
        /// merged. For example, "a\nb" with runs "a\n" and "b", formatted as "1. a\n2. b", gives
        /// the runs "1. a\n" and "2. b".
        /// </summary>
        internal static IReadOnlyList<TextRun>? ProjectListRuns(string text,
            string formattedText, IReadOnlyList<TextRun> runs)
        {
            int sourceLength = 0;
            foreach (var run in runs)
            {
                if (run.Text.Length > text.Length - sourceLength
                    || !text.AsSpan(sourceLength, run.Text.Length).SequenceEqual(run.Text.AsSpan()))
                    return null;
                sourceLength += run.Text.Length;
            }
            if (sourceLength != text.Length || runs.Count == 0) return null;
            var result = new List<TextRun>();
            int sourceIndex = 0, formattedIndex = 0;
            int runIndex = 0, runStart = 0;
            TextRun? lastStyle = null;
            var segment = new StringBuilder();
            while (true)
            {
                int newLine = text.AsSpan(sourceIndex)
                    .IndexOfAny(new[] { '\r', '\n', (char)0x0B, (char)0x0C, '\u0085', '\u2028', '\u2029' });
                int sourceEnd = newLine < 0 ? text.Length : sourceIndex + newLine;
                // The formatted text is split only on LF, so each formatted line is matched with
                // one source paragraph in order.
                int formattedNewLine = formattedText.AsSpan(formattedIndex).IndexOf('\n');
                int formattedEnd = formattedNewLine < 0
                    ? formattedText.Length : formattedIndex + formattedNewLine;
                // A formatted line shorter than its source paragraph means the two texts do not
                // correspond, so no projection is made.
                int markerLength = formattedEnd - formattedIndex - (sourceEnd - sourceIndex);
                if (markerLength < 0) return null;
                Append(formattedText.Substring(formattedIndex, markerLength),
                    Style(sourceIndex));
                formattedIndex += markerLength;
                while (sourceIndex < sourceEnd)
                {
                    var style = Style(sourceIndex);
                    int cut = Math.Min(sourceEnd, runStart + style.Text.Length);
                    Append(text.Substring(sourceIndex, cut - sourceIndex), style);
                    formattedIndex += cut - sourceIndex; sourceIndex = cut;
                }
                if (sourceEnd == text.Length) break;
                Append("\n", Style(sourceIndex)); formattedIndex++;
                sourceIndex = sourceEnd + LineBreakLength(text.AsSpan(sourceEnd));
            }
            FlushRun();
            return result.ToArray();

            // Walks forward through the runs only. Positions must not decrease, and positions past
            // the end map to the last run.
            TextRun Style(int position)
            {
                while (runIndex < runs.Count - 1
                    && position >= runStart + runs[runIndex].Text.Length)
                    runStart += runs[runIndex++].Text.Length;
                return runs[runIndex];
            }
            void Append(string value, TextRun style)
            {
                // A new run object starts a new output run; pieces from the same run object extend
                // it.
                if (!ReferenceEquals(lastStyle, style)) FlushRun();
                segment.Append(value); lastStyle = style;
            }
            void FlushRun()
            {
                if (lastStyle == null) return;
                result.Add(lastStyle with { Text = segment.ToString() });
                segment.Clear();
            }
        }

        /// <summary>
        /// Only forwards to the appearance renderer; plain text has nothing to rasterize ahead of
        /// time.
        /// </summary>
        internal void PreparePdfRaster(SKMatrix matrix,
            CancellationToken cancellationToken = default, bool wait = false,
            PdfRasterPriority priority = PdfRasterPriority.Visible)
        {
            _appearanceRenderer?.PreparePdfRaster(matrix, cancellationToken, wait, priority);
        }

        /// <summary>
        /// Returns true when a PDF appearance handles layout. A changed appearance reference resets
        /// the image state and the layout flag, so plain text is rebuilt if the appearance is later
        /// removed. The render snapshot is rebuilt when the bound element, its bounds or the
        /// resource base path change. The reported content size becomes the viewport size with no
        /// overflow.
        /// </summary>
        private bool RefreshPdfAppearance(SceneItemRenderContext context)
        {
            var appearance = _props.PdfAppearance;
            if (_appearance != appearance)
            {
                _appearanceRenderer?.Dispose();
                _appearanceRenderer = null;
                _appearanceProperties = null;
                _appearanceInput = null;
                _appearanceSourceElement = null;
                _appearance = appearance;
                if (appearance != null)
                    _appearanceProperties = new ImageProperties
                    {
                        ImagePath = appearance.ImagePath,
                        PdfFragment = appearance.Source,
                        Stretch = 1,
                        ResourceBasePath = _props.ResourceBasePath
                    };
                _layoutInitialized = false;
            }
            if (_appearanceProperties is null) return false;
            _appearanceProperties.ResourceBasePath = _props.ResourceBasePath;
            if (!ReferenceEquals(_appearanceSourceElement, _element)
                || _appearanceInput is null
                || _appearanceInput.Bounds != _element.Bounds
                || _appearanceInput.GetProperties<ImageProperties>().ResourceBasePath
                    != _props.ResourceBasePath)
            {
                _appearanceInput = _element.CreateRenderSnapshot(
                    _appearanceProperties.CreateRenderSnapshot());
                _appearanceSourceElement = _element;
            }
            _appearanceRenderer ??= new(_appearanceInput);
            _appearanceRenderer.UpdateLayout(AppearanceContext(context));
            _resolvedOverflow = CanvasOverflowInsets.Empty;
            MeasuredContentWidth = (float)_viewportWidth;
            MeasuredContentHeight = (float)_viewportHeight;
            return true;
        }

        /// <summary>
        /// The appearance renderer must see its own snapshot element, not the text element, as the
        /// committed input.
        /// </summary>
        private SceneItemRenderContext AppearanceContext(SceneItemRenderContext context)
        {
            return context with { CommittedElement = _appearanceInput };
        }

        /// <summary>
        /// Reads the font table with the given tag. The face counts as known when the table holds
        /// at least 64 bytes, and it uses typographic metrics when bit 0x80 of the big-endian
        /// 16-bit value at byte 62 is set. Faces without a readable table are treated as
        /// typographic but unknown. Each answer is cached per face.
        /// </summary>
        private bool UsesTypographicMetrics(SKTypeface face, out bool known)
        {
            if (_presentationTypographicMetrics.TryGetValue(face, out var cached))
            {
                known = cached.Known;
                return cached.Typographic;
            }
            face.TryGetTableData(0x4F532F32u, out var data);
            known = data != null && data.Length >= 64;
            bool typographic = !known
                || (BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(62, 2)) & 0x80) != 0;
            _presentationTypographicMetrics[face] = (typographic, known);
            return typographic;
        }

        /// <summary>
        /// Lays out explicit paragraphs with margins, bullets, per-paragraph spacing and
        /// justification. Segments are emitted through the same retained clusters as the rich path.
        /// Shrink-to-fit rescales spans, paragraph spacing and margins together.
        /// </summary>
        private void BuildPresentationLayout(LayoutSnapshot p, float maxWidth, float maxHeight)
        {
            _presentationTypographicMetrics.Clear();
            var font = new SKFont()
            {
                Subpixel = true,
                Edging = SKFontEdging.SubpixelAntialias
            };
            try
            {
                if (p.EmbeddedFonts is { Count: > 0 })
                    font.Hinting = SKFontHinting.None;
                BuildSpans(p, 1f);
                _activeRichFaces.Clear();
                foreach (var span in _spanBuffer)
                {
                    _activeRichFaces.Add(span.FaceKey);
                    EnsureRichFace(span.FaceKey.Family, span.FaceKey.Weight, span.FaceKey.Slant);
                }
                _unusedRichFaces.Clear();
                foreach (var key in _richFaces.Keys)
                    if (!_activeRichFaces.Contains(key)) _unusedRichFaces.Add(key);
                foreach (var key in _unusedRichFaces)
                {
                    _richFaces[key].Shaper.Dispose();
                    _richFaces.Remove(key);
                }

                float scale = 1f;
                var lines = LayoutPresentationLines(p, font, maxWidth, scale);
                // Seven halvings between 0.5 and 1, starting with a check at scale 1 that stops
                // the search at once when it fits. A line fits when its measured content is no
                // wider than its width plus 0.01. The final scale is the largest one known to fit,
                // or 0.5 when none fits.
                if (p.AutoFit == TextAutoFit.ShrinkToFit && maxHeight > p.InsetY)
                {
                    float low = 0.5f, high = 1f;
                    for (int i = 0; i < 7; i++)
                    {
                        bool fits = lines.Sum(line => line.Height + line.Before + line.After)
                            + p.InsetY <= maxHeight
                            && lines.All(line => MeasurePresentationRange(p.Text,
                                Math.Max(line.Start, line.BulletEnd), line.End,
                                font, p.LetterSpacing, p.GlyphAdvanceQuantum) <= line.Width + 0.01f);
                        if (fits) { low = scale; if (scale == 1f) break; }
                        else high = scale;
                        scale = (low + high) * 0.5f;
                        BuildSpans(p, scale);
                        lines = LayoutPresentationLines(p, font, maxWidth, scale);
                    }
                    scale = low;
                    // Spans and lines are rebuilt at the chosen scale because the last probe may
                    // have used a different one.
                    BuildSpans(p, scale);
                    lines = LayoutPresentationLines(p, font, maxWidth, scale);
                }

                _fontSize = p.FontSize * scale;
                float height = p.InsetY + lines.Sum(line => line.Height + line.Before + line.After);
                if (lines.Count > 0)
                {
                    // Space before and after the first line is included in the reported line
                    // height and ascent.
                    _effectiveLineHeight = lines[0].Height + lines[0].Before + lines[0].After;
                    _effectiveAscent = lines[0].Ascent + lines[0].Before;
                }
                float y = p.InsetY * 0.5f + p.InsetOffsetY
                    + VerticalAnchorOffset(p.VAlign, maxHeight, height);
                var segments = new List<RichSegment>();
                bool hasInkBounds = false;
                SKRect inkBounds = SKRect.Empty;
                foreach (var line in lines)
                {
                    y += line.Before;
                    float advance = MeasurePresentationRange(p.Text,
                        Math.Max(line.Start, line.BulletEnd), line.End, font, p.LetterSpacing,
                        p.GlyphAdvanceQuantum);
                    // Alignment shifts by the space left after the content. Justification instead
                    // spreads that space evenly over the spaces of the line: a 300-wide line with
                    // 270 of content and 3 spaces gets 10 extra per space.
                    float x = line.X + (line.Alignment == 1 ? (line.Width - advance) * 0.5f
                        : line.Alignment == 2 ? line.Width - advance : 0);
                    int visualStart = Math.Max(line.Start, line.BulletEnd);
                    int gaps = line.Justify ? p.Text.AsSpan(visualStart,
                        line.End - visualStart).Count(' ') : 0;
                    float extra = gaps > 0 ? Math.Max(0, line.Width - advance) / gaps : 0;
                    float cursor = x;
                    // The bullet is drawn as its own run at the bullet indent, without
                    // justification spacing.
                    if (line.BulletEnd > line.Start)
                        AppendRetainedSegments(p.Text, line.Start, line.BulletEnd,
                            x + line.BulletIndent, y + line.Ascent, font, segments,
                            ref inkBounds, ref hasInkBounds, 0f, true);
                    AppendRetainedSegments(p.Text, visualStart, line.End, cursor,
                        y + line.Ascent, font, segments, ref inkBounds, ref hasInkBounds,
                        extra, true);
                    y += line.Height + line.After;
                }
                _richSegments = segments;
                MeasuredInkBounds = hasInkBounds ? inkBounds : SKRect.Empty;
                MeasuredContentHeight = height;
                // Width is the furthest line end, with bullets included in the measured range.
                MeasuredContentWidth = lines.Count > 0 ? lines.Max(line =>
                    line.X + MeasurePresentationRange(p.Text, line.Start, line.End,
                        font, p.LetterSpacing, p.GlyphAdvanceQuantum)) : 0;
                UpdateOverflowInsets(p.IsUnderline);
            }
            finally { font.Dispose(); }
        }

        /// <summary>
        /// The first caller after a span rebuild fixes the tracking and advance quantum for the
        /// retained table until spans are rebuilt again.
        /// </summary>
        private float MeasurePresentationRange(string text, int start, int end, SKFont font,
            float tracking, float advanceQuantum)
        {
            EnsureRetainedText(text, font, tracking, advanceQuantum, true);
            return MeasureRetainedRange(start, end);
        }
        /// <summary>
        /// One shaped cluster: Start is its first text index, and End is the start of the next
        /// cluster in the same shaped run, or the run's end for the last one. PenX is its pen
        /// position within the run, used to move glyph points to a new origin.
        /// </summary>
        private sealed record RetainedCluster(int Start, int End, int SpanIndex,
            PresentationTextShaper.ShapedText Shape, int GlyphStart, int GlyphCount,
            float PenX, float Advance, float Tracking, bool RightToLeft);
        /// <summary>
        /// Height is the line pitch and Ascent is the baseline offset from the line top. BulletEnd
        /// is the absolute end of the bullet text, or 0 when the line has none.
        /// </summary>
        private readonly record struct PresentationLine(int Start, int End, float X,
            float Width, float Height, float Ascent, float Before, float After,
            int Alignment, bool Justify, int BulletEnd = 0, float BulletIndent = 0f);

        /// <summary>
        /// Produces the lines of each paragraph until its end, including a trailing empty line when
        /// the paragraph ends in a break. Words end at a space or break, or just after a hyphen, so
        /// hyphenated words can wrap. Line metrics come from the spans on the line, and the last
        /// line of each paragraph gets the space after and is never justified.
        /// </summary>
        private List<PresentationLine> LayoutPresentationLines(LayoutSnapshot p,
            SKFont font, float maxWidth, float scale)
        {
            var lines = new List<PresentationLine>();
            foreach (var paragraph in p.Paragraphs!)
            {
                int first = lines.Count;
                int paragraphEnd = paragraph.Start + paragraph.Length;
                int start = paragraph.Start;
                bool trailing;
                do
                {
                    // A bullet is recognized only at the start of the paragraph's first line, and
                    // only when the text really begins with the bullet string.
                    int marker = lines.Count == first && paragraph.Bullet is { Length: > 0 } bullet
                        && p.Text.AsSpan(start, paragraphEnd - start).StartsWith(bullet, StringComparison.Ordinal)
                        ? start + bullet.Length : 0;
                    // The first-line indent applies only without a bullet; with a bullet, the
                    // indent becomes the bullet's position instead.
                    float indent = lines.Count == first && marker == 0
                        ? paragraph.Indent : 0;
                    float x = p.InsetX * 0.5f + p.InsetOffsetX
                        + (paragraph.LeftMargin + indent) * scale;
                    float lineWidth = maxWidth > 0
                        ? Math.Max(1f, maxWidth - p.InsetX
                            - (paragraph.LeftMargin + paragraph.RightMargin + indent) * scale)
                        : float.MaxValue;
                    int contentStart = Math.Max(start, marker);
                    int pos = contentStart;
                    int fitted = contentStart;
                    float width = 0f;
                    while (pos < paragraphEnd && !IsLineBreak(p.Text[pos]))
                    {
                        int wordEnd = pos;
                        while (wordEnd < paragraphEnd && p.Text[wordEnd] != ' '
                            && !IsLineBreak(p.Text[wordEnd]))
                        {
                            wordEnd++;
                            char boundary = p.Text[wordEnd - 1];
                            if (boundary is '-' or '\u2010') break;
                        }
                        if (wordEnd == pos) { pos++; continue; }
                        // The range from the previous fit includes the joining spaces. The
                        // retained measure drops the tracking of its last cluster, so the tracking
                        // at the previous word's end is added back.
                        float candidate = width
                            + MeasurePresentationRange(p.Text, fitted, wordEnd, font, p.LetterSpacing,
                                p.GlyphAdvanceQuantum)
                            + (fitted > contentStart ? TrackingAt(fitted - 1, p.LetterSpacing) : 0f);
                        if (fitted > contentStart && candidate > lineWidth) break;
                        // A first word that is too wide is cut at grapheme boundaries, keeping at
                        // least one element. Under shrink-to-fit it is kept whole instead, so the
                        // fit check fails and the scale is reduced.
                        if (fitted == contentStart && candidate > lineWidth
                            && p.AutoFit != TextAutoFit.ShrinkToFit)
                        {
                            int cut = pos;
                            while (cut < wordEnd)
                            {
                                int next = cut + StringInfo.GetNextTextElementLength(
                                    p.Text.AsSpan(cut, wordEnd - cut));
                                float candidateWidth = MeasurePresentationRange(p.Text,
                                    contentStart, next, font, p.LetterSpacing, p.GlyphAdvanceQuantum);
                                if (cut > pos && candidateWidth > lineWidth) break;
                                cut = next;
                            }
                            fitted = cut;
                            break;
                        }
                        width = candidate;
                        fitted = wordEnd;
                        pos = wordEnd;
                        while (pos < paragraphEnd && p.Text[pos] == ' ') pos++;
                    }
                    // Unlimited lines still get a width from the viewport so alignment and
                    // justification have something to work against.
                    if (maxWidth <= 0) lineWidth = Math.Max(1f, (float)_viewportWidth
                        - p.InsetX - (paragraph.LeftMargin + paragraph.RightMargin + indent) * scale);
                    float ascent = 0, descent = 0, lineHeight = 0;
                    bool lineUseTypo = true, metricsKnown = true;
                    foreach (var span in _spanBuffer)
                    {
                        // Spans overlapping the line's text count; for an empty line, the span
                        // containing its start counts.
                        if (!(fitted > start ? span.Start < fitted && span.Start + span.Length > start
                            : span.Start <= start && span.Start + span.Length > start)) continue;
                        ApplyFontFace(font,
                            _richFaces[span.FaceKey].Typeface, span.FaceKey.Slant);
                        lineUseTypo &= UsesTypographicMetrics(font.Typeface, out bool spanKnown);
                        metricsKnown &= spanKnown;
                        font.Size = span.Size;
                        font.GetFontMetrics(out var metrics);
                        // lineHeight holds the largest font size on the line here, not a pitch;
                        // the pitch is derived from it below.
                        lineHeight = Math.Max(lineHeight, span.Size);
                        ascent = Math.Max(ascent, -metrics.Ascent);
                        descent = Math.Max(descent, metrics.Descent);
                    }
                    // Empty lines and lines with no span fall back to the paragraph size (scaled
                    // by RunFontScale) or the box size, in the box face.
                    if (lineHeight == 0 || start == fitted)
                    {
                        lineHeight = (paragraph.FontSize > 0
                            ? paragraph.FontSize * p.RunFontScale : p.FontSize) * scale;
                        ApplyFontFace(font,
                            EnsureRichFace(p.FontFamily, p.FontWeight, p.FontSlant)
                                .Typeface, p.FontSlant);
                        lineUseTypo = UsesTypographicMetrics(font.Typeface, out metricsKnown);
                        font.Size = lineHeight;
                        font.GetFontMetrics(out var metrics);
                        ascent = -metrics.Ascent; descent = metrics.Descent;
                    }
                    // A positive factor wins, then an explicit paragraph line height, then 1.2 ×
                    // size × multiplier, with LineSpacing added on top. Size 20 with multiplier 1
                    // and no spacing gives a pitch of 24.
                    float baseline = p.LineHeightFactor > 0 ? lineHeight * p.LineHeightFactor
                        : paragraph.LineHeight > 0 ? paragraph.LineHeight * scale
                        : lineHeight * 1.2f * paragraph.LineMultiplier;
                    baseline += p.LineSpacing;
                    // When a non-typographic face is taller than 1.2 × size, the baseline splits
                    // the pitch in proportion to ascent and descent. Otherwise leftover space is
                    // centered: a pitch of 24 with ascent 18 and descent 5 puts the baseline at
                    // 18.5.
                    float baselineY = !lineUseTypo && ascent + descent > lineHeight * 1.2f
                        ? baseline * ascent / (ascent + descent)
                        : ascent + (baseline - ascent - descent) * 0.5f;
                    // Typographic faces with readable metrics and no explicit line height use the
                    // calculation below instead.
                    if (lineUseTypo && metricsKnown && p.LineHeightFactor <= 0
                        && paragraph.LineHeight <= 0 && ascent + descent > 0)
                        baselineY = CalculateTypographicPresentationBaseline(
                            lineHeight, baseline, ascent, descent, paragraph.LineMultiplier);
                    // A negative paragraph alignment inherits the box alignment. Value 3 justifies
                    // every line that ends at a wrap, not at a break.
                    int alignment = paragraph.Alignment < 0
                        ? p.HAlign : paragraph.Alignment;
                    lines.Add(new PresentationLine(start, fitted, x, lineWidth, baseline,
                        baselineY, lines.Count == first ? paragraph.SpaceBefore * scale : 0,
                        0, alignment,
                        alignment == 3 && fitted < paragraphEnd
                            && !IsLineBreak(p.Text[fitted]), marker,
                        marker > 0 ? paragraph.Indent * scale : 0f));
                    // Spaces after the wrap point are skipped, and then at most one break is
                    // consumed. A break that ends the paragraph sets trailing, so one more empty
                    // line is produced.
                    start = fitted;
                    while (start < paragraphEnd && p.Text[start] == ' ') start++;
                    int newLineLength = start < paragraphEnd && IsLineBreak(p.Text[start])
                        ? LineBreakLength(p.Text.AsSpan(start, paragraphEnd - start)) : 0;
                    trailing = newLineLength > 0 && start + newLineLength == paragraphEnd;
                    start += newLineLength;
                }
                while (start < paragraphEnd || trailing);
                var last = lines[^1];
                lines[^1] = last with { After = paragraph.SpaceAfter * scale, Justify = false };
            }
            return lines;
        }

        /// <summary>
        /// At a multiplier of up to 100 percent, after rounding to whole percent, the baseline
        /// places a 1.2 × size font box at the bottom of the pitch, split by ascent and descent,
        /// and is clamped to the pitch. Size 20, pitch 24, ascent 18 and descent 6 give 18, and a
        /// pitch of 30 gives 24. Larger multipliers put the baseline at three quarters of the
        /// pitch.
        /// </summary>
        internal static float CalculateTypographicPresentationBaseline(float size, float height,
            float ascent, float descent, float multiplier)
        {
            float fontHeight = size * 1.2f;
            if (MathF.Round(multiplier * 100f, MidpointRounding.AwayFromZero) <= 100f)
                return Math.Clamp(fontHeight * ascent / (ascent + descent)
                    + height - fontHeight, 0f, Math.Max(0f, height));
            return height * 0.75f;
        }

        /// <summary>
        /// A span's own letter spacing wins over the inherited value; positions outside every span
        /// use the inherited value.
        /// </summary>
        private float TrackingAt(int position, float inherited)
        {
            foreach (var span in _spanBuffer)
                if (position >= span.Start && position < span.Start + span.Length)
                    return span.LetterSpacing ?? inherited;
            return inherited;
        }

        /// <summary>
        /// True for any code point in the listed ranges, any right-to-left script, or a switch
        /// between two different non-common scripts. For example, Latin followed by Cyrillic
        /// returns true, while "abc 123" returns false.
        /// </summary>
        private static bool NeedsDirectionalLayout(string text)
        {
            var previous = Script.Common;
            foreach (var rune in text.EnumerateRunes())
            {
                int value = rune.Value;
                if (value is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069 or 0x200E or 0x200F)
                    return true;
                var script = UnicodeFunctions.Default.GetScript(rune.Value);
                if (script == Script.Common || script == Script.Inherited) continue;
                if (script.HorizontalDirection == Direction.RightToLeft
                    || previous != Script.Common && previous != script)
                    return true;
                previous = script;
            }
            return false;
        }

        /// <summary>
        /// Builds the shared cluster table once per span set. Each paragraph gets bidi levels at
        /// base level 0, and each span's part of it is split into runs at breaks, level changes and
        /// script changes. Each run is shaped in the direction its level's parity gives, and its
        /// glyphs are grouped by cluster with their pen positions. Prefix sums of advance plus
        /// tracking then let any range be measured in constant time.
        /// </summary>
        private void EnsureRetainedText(string text, SKFont font, float inheritedTracking,
            float advanceQuantum = 0, bool presentation = false)
        {
            if (_retainedReady) return;
            _retainedClusters.Clear();
            _retainedParagraphs.Clear();
            _retainedIsLeftToRight = true;
            for (int paragraphStart = 0; paragraphStart < text.Length;)
            {
                int paragraphEnd = paragraphStart;
                while (paragraphEnd < text.Length
                    && !BidiResolver.IsParagraphSeparator(text[paragraphEnd])) paragraphEnd++;
                var analysis = _bidiResolver.Resolve(
                    text[paragraphStart..paragraphEnd], 0);
                // Any nonzero level anywhere turns off the left-to-right shortcut for the whole
                // text.
                _retainedIsLeftToRight &= !analysis.Levels.Span.ContainsAnyExcept((sbyte)0);
                _retainedParagraphs.Add((paragraphStart, paragraphEnd, analysis));
                var offsets = analysis.Utf16Offsets.Span;
                var levels = analysis.Levels.Span;
                for (int i = 0; i < _spanBuffer.Count; i++)
                {
                    var span = _spanBuffer[i];
                    int spanStart = Math.Max(paragraphStart, span.Start);
                    int spanEnd = Math.Min(paragraphEnd, span.Start + span.Length);
                    if (spanStart >= spanEnd) continue;
                    var face = _richFaces[span.FaceKey];
                    ApplyFontFace(font, face.Typeface, span.FaceKey.Slant);
                    font.Size = span.Size;
                    float tracking = span.LetterSpacing ?? inheritedTracking;
                    int scan = spanStart;
                    while (scan < spanEnd)
                    {
                        int start = scan;
                        if (IsLineBreak(text[scan]))
                        {
                            scan += LineBreakLength(text.AsSpan(scan));
                            continue;
                        }
                        // Offsets map scalar indices to UTF-16 offsets. A miss in the binary
                        // search picks the scalar containing the position, whose level applies.
                        int levelIndex = offsets.BinarySearch(scan - paragraphStart);
                        if (levelIndex < 0) levelIndex = ~levelIndex - 1;
                        sbyte resolvedLevel = levels[Math.Max(0, levelIndex)];
                        // The run script is the first non-common script seen. A grapheme of a
                        // different script ends the run, while common and inherited characters
                        // join the current run.
                        var paragraphScript = Script.Common;
                        while (scan < spanEnd)
                        {
                            if (IsLineBreak(text[scan])) break;
                            int position = offsets.BinarySearch(scan - paragraphStart);
                            if (position < 0) position = ~position - 1;
                            if (levels[Math.Max(0, position)] != resolvedLevel) break;
                            int length = StringInfo.GetNextTextElementLength(text.AsSpan(scan, spanEnd - scan));
                            var graphemeScript = Script.Common;
                            foreach (var rune in text.AsSpan(scan, length).EnumerateRunes())
                            {
                                var script = UnicodeFunctions.Default.GetScript(rune.Value);
                                if (script == Script.Common || script == Script.Inherited) continue;
                                graphemeScript = script;
                                break;
                            }
                            if (graphemeScript != Script.Common)
                            {
                                if (paragraphScript != Script.Common && graphemeScript != paragraphScript)
                                    break;
                                paragraphScript = graphemeScript;
                            }
                            scan += length;
                        }
                        var shaped = presentation
                            ? face.Shaper.ShapeRange(text, start, scan - start, font,
                                span.Kerning, advanceQuantum,
                                (resolvedLevel & 1) == 0
                                    ? Direction.LeftToRight : Direction.RightToLeft,
                                paragraphScript)
                            : face.Shaper.ShapeRange(text, start, scan - start, font,
                                span.Kerning, 0,
                                (resolvedLevel & 1) == 0
                                    ? Direction.LeftToRight : Direction.RightToLeft,
                                paragraphScript);
                        int first = _retainedClusters.Count;
                        float cursor = 0;
                        for (int index = 0; index < shaped.Codepoints.Length;)
                        {
                            int glyphStart = index;
                            uint cluster = shaped.Clusters[index];
                            float advance = 0;
                            do advance += shaped.Advances[index++];
                            while (index < shaped.Codepoints.Length
                                && shaped.Clusters[index] == cluster);
                            int glyphCount = index - glyphStart;
                            // In presentation mode, multi-glyph clusters of spans without their
                            // own letter spacing also get tracking between their glyphs. This
                            // matches the per-glyph offsets applied when drawing.
                            _retainedClusters.Add(new((int)cluster, scan,
                                i, shaped, glyphStart, glyphCount, cursor,
                                advance + (presentation && span.LetterSpacing is null
                                    && !UsesFallback(span)
                                    ? Math.Max(0, glyphCount - 1) * tracking : 0),
                                tracking, (resolvedLevel & 1) != 0));
                            cursor += advance;
                        }
                        // Right-to-left shaping returns clusters in visual order, so each run is
                        // sorted by text start before End values are chained to the next cluster's
                        // start.
                        _retainedClusters.Sort(first,
                            _retainedClusters.Count - first,
                            Comparer<RetainedCluster>.Create(
                                (a, b) => a.Start.CompareTo(b.Start)));
                        for (int replace = first; replace + 1 < _retainedClusters.Count; replace++)
                            _retainedClusters[replace] = _retainedClusters[replace] with
                            { End = _retainedClusters[replace + 1].Start };
                    }
                }
                paragraphStart = paragraphEnd < text.Length
                    ? paragraphEnd + LineBreakLength(text.AsSpan(paragraphEnd))
                    : text.Length;
            }
            // Entry i holds the summed advance plus tracking of the first i clusters. Advances of
            // 10 and 12 with tracking 1 give 0, 11 and 24.
            _retainedAdvances = new double[_retainedClusters.Count + 1];
            for (int i = 0; i < _retainedClusters.Count; i++)
                _retainedAdvances[i + 1] = _retainedAdvances[i]
                    + _retainedClusters[i].Advance + _retainedClusters[i].Tracking;
            _retainedReady = true;
        }

        /// <summary>
        /// Lower-bound search for the first cluster starting at or after position. It relies on
        /// runs being added in text order and sorted within themselves.
        /// </summary>
        private int RetainedIndex(int position)
        {
            int low = 0, high = _retainedClusters.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (_retainedClusters[mid].Start < position) low = mid + 1; else high = mid;
            }
            return low;
        }

        /// <summary>
        /// The range width drops the trailing cluster's tracking, so the last character adds no
        /// spacing: from the sums 0, 11 and 24, both clusters measure 23.
        /// </summary>
        private float MeasureRetainedRange(int start, int end)
        {
            int first = RetainedIndex(start), last = RetainedIndex(end);
            return first >= last ? 0
                : (float)Math.Max(0, _retainedAdvances[last] - _retainedAdvances[first]
                    - _retainedClusters[last - 1].Tracking);
        }

        /// <summary>
        /// Returns the end of the longest run of clusters from start that fits maxWidth. When even
        /// the first cluster is too wide, its end is returned so callers still advance; an empty
        /// range returns end.
        /// </summary>
        private int FittingRetainedEnd(int start, int end, float maxWidth)
        {
            int first = RetainedIndex(start), last = RetainedIndex(end), fitted = first;
            for (int index = first; index < last; index++)
                if (_retainedAdvances[index + 1] - _retainedAdvances[first]
                    - _retainedClusters[index].Tracking <= maxWidth)
                    fitted = index + 1;
            return fitted <= first
                ? (first < last ? _retainedClusters[first].End : end)
                : _retainedClusters[fitted - 1].End;
        }

        /// <summary>
        /// With purely left-to-right text, clusters come in logical order. Otherwise each
        /// paragraph's part of the range is reordered visually by scalar, each scalar is mapped to
        /// the cluster holding it, and each cluster is kept once. Clusters starting before the
        /// range are skipped.
        /// </summary>
        private List<int> RetainedVisualOrder(int start, int end)
        {
            if (_retainedIsLeftToRight)
            {
                var order = new List<int>();
                for (int index = RetainedIndex(start), last = RetainedIndex(end); index < last; index++)
                    order.Add(index);
                return order;
            }
            var result = new List<int>();
            var seen = new HashSet<int>();
            foreach (var paragraph in _retainedParagraphs)
            {
                int selectedStart = Math.Max(start, paragraph.Start);
                int selectedEnd = Math.Min(end, paragraph.End);
                if (selectedStart >= selectedEnd) continue;
                var offsets = paragraph.Paragraph.Utf16Offsets.Span;
                int firstUnit = offsets.BinarySearch(selectedStart - paragraph.Start);
                int lastUnit = offsets.BinarySearch(selectedEnd - paragraph.Start);
                if (firstUnit < 0 || lastUnit < 0)
                    throw new InvalidOperationException("A text line split a Unicode scalar.");
                foreach (int logical in paragraph.Paragraph.GetVisualOrder(firstUnit, lastUnit - firstUnit, true))
                {
                    int position = paragraph.Start + offsets[logical];
                    int cluster = RetainedIndex(position);
                    if (cluster == _retainedClusters.Count
                        || _retainedClusters[cluster].Start > position) cluster--;
                    if (cluster >= 0 && _retainedClusters[cluster].Start >= selectedStart
                        && seen.Add(cluster)) result.Add(cluster);
                }
            }
            return result;
        }

        /// <summary>
        /// Walks clusters in visual order and groups consecutive clusters of one span into a single
        /// positioned blob with its decorations. Glyph points are moved from their shaped pen to
        /// the running x. The last cluster of the range gets no tracking. Right-to-left clusters
        /// take their tracking before their glyphs, and clusters starting with a space take the
        /// extra justification space.
        /// </summary>
        private void AppendRetainedSegments(string text, int start, int end, float x,
            float baseline, SKFont font, List<RichSegment> segments, ref SKRect inkBounds,
            ref bool hasInkBounds, float extraSpace = 0, bool presentation = false)
        {
            var order = RetainedVisualOrder(start, end);
            int timelineEnd = RetainedIndex(end) - 1;
            int visualIndex = 0;
            while (visualIndex < order.Count)
            {
                int spanIndex = _retainedClusters[order[visualIndex]].SpanIndex;
                var span = _spanBuffer[spanIndex];
                var face = _richFaces[span.FaceKey];
                ApplyFontFace(font, face.Typeface, span.FaceKey.Slant);
                font.Size = span.Size;
                float penX = x;
                // A positive baseline shift raises the text by shift × size: 0.3 at size 20 lifts
                // it by 6.
                float penY = baseline - span.Baseline * span.Size;
                var glyphs = new List<ushort>();
                var positions = new List<SKPoint>();
                while (visualIndex < order.Count
                    && _retainedClusters[order[visualIndex]].SpanIndex == spanIndex)
                {
                    int clusterIndex = order[visualIndex++];
                    var cluster = _retainedClusters[clusterIndex];
                    float letterSpacing = clusterIndex == timelineEnd ? 0 : cluster.Tracking;
                    if (cluster.RightToLeft) x += letterSpacing;
                    for (int offset = 0; offset < cluster.GlyphCount; offset++)
                    {
                        int index = cluster.GlyphStart + offset;
                        glyphs.Add((ushort)cluster.Shape.Codepoints[index]);
                        var point = cluster.Shape.Points[index];
                        float presentationTracking = presentation
                            && span.LetterSpacing is null && !UsesFallback(span)
                            ? offset * cluster.Tracking : 0;
                        positions.Add(new(
                            point.X - cluster.PenX + x + presentationTracking, point.Y + penY));
                    }
                    // Width of the segment is the distance x moved, so underline and strikethrough
                    // cover tracking and justification space too.
                    x += cluster.Advance + (cluster.RightToLeft ? 0 : letterSpacing);
                    if (text[cluster.Start] == ' ') x += extraSpace;
                }
                using var builder = new SKTextBlobBuilder();
                var run = builder.AllocatePositionedRun(font, glyphs.Count);
                CollectionsMarshal.AsSpan(glyphs).CopyTo(run.Glyphs);
                CollectionsMarshal.AsSpan(positions).CopyTo(run.Positions);
                IncludeGlyphInkBounds(font, run.Glyphs, run.Positions, ref inkBounds, ref hasInkBounds);
                font.GetFontMetrics(out var metrics);
                // Without a strikeout thickness in the font, the thickness is size / 20, and it
                // never goes below 1.
                float strikeThickness = Math.Max(1, metrics.StrikeoutThickness ?? span.Size / 20);
                segments.Add(new()
                {
                    Blob = builder.Build(),
                    X = penX,
                    Y = penY,
                    Width = x - penX,
                    Color = span.Color,
                    Underline = span.Underline,
                    UnderlineY = penY + metrics.Descent * 0.5f,
                    Thickness = Math.Max(1f, span.Size / 20f),
                    Strikethrough = span.Strikethrough,
                    StrikeY = penY + (metrics.StrikeoutPosition
                        ?? metrics.Ascent / 3) - strikeThickness * 0.5f,
                    StrikeThickness = strikeThickness
                });
            }
        }

        /// <summary>
        /// Explicit interface member routing to the public method, so both calls bind input the
        /// same way.
        /// </summary>
        CanvasContentKey IDirectCanvasRenderer.GetContentKey(in SceneItemRenderContext context) => GetContentKey(in context);

        /// <summary>
        /// Immutable bundle of every input that affects layout; NeedsRebuild and UpdateKey compare
        /// and copy it field by field.
        /// </summary>
        private readonly struct LayoutSnapshot
        {
            public readonly string Text;
            public readonly string FontFamily;
            public readonly float FontSize;
            public readonly float RunFontScale;
            public readonly float? KerningMinimumSize;
            public readonly float GlyphAdvanceQuantum;
            public readonly int FontWeight;
            public readonly TextFontSlant FontSlant;
            public readonly bool IsUnderline;
            public readonly bool IsStrikethrough;
            public readonly int HAlign;
            public readonly int VAlign;
            public readonly float LineSpacing;
            public readonly float LetterSpacing;
            public readonly float LineHeightFactor;
            public readonly int ListType;
            public readonly IReadOnlyList<int>? ParagraphListTypes;
            public readonly IReadOnlyList<int>? ParagraphListLevels;
            public readonly double WrapWidth;
            public readonly double WrapHeight;
            public readonly IReadOnlyList<TextRun>? Runs;
            public readonly IReadOnlyList<TextParagraph>? Paragraphs;
            public readonly TextAutoFit AutoFit;
            public readonly float InsetX;
            public readonly float InsetY;
            public readonly float InsetOffsetX;
            public readonly float InsetOffsetY;
            public readonly bool ClipOverflow;
            public readonly float NaturalLineHeightMultiplier;
            public readonly IReadOnlyList<TextFontResource>? EmbeddedFonts;
            public readonly string FontResourceBasePath;

            public LayoutSnapshot(string text, string fontFamily, float fontSize,
                int fontWeight, TextFontSlant fontSlant, bool isUnderline, int hAlign, int vAlign, float lineSpacing,
                int listType, double wrapWidth, double wrapHeight, TextAutoFit autoFit,
                IReadOnlyList<TextRun>? runs = null, float lineHeightFactor = 0f, float letterSpacing = 0f,
                float insetX = 0f, float insetY = 0f, bool clipOverflow = true,
                IReadOnlyList<TextFontResource>? embeddedFonts = null,
                float naturalLineHeightMultiplier = 1f,
                string fontResourceBasePath = "",
                float insetOffsetX = 0f,
                float insetOffsetY = 0f,
                IReadOnlyList<TextParagraph>? paragraphs = null,
                float? kerningMinimumSize = null, float glyphAdvanceQuantum = 0,
                float runFontScale = 1f, bool isStrikethrough = false,
                IReadOnlyList<int>? paragraphListTypes = null,
                IReadOnlyList<int>? paragraphListLevels = null)
            {
                Text = text; FontFamily = fontFamily; FontSize = fontSize;
                FontWeight = fontWeight; RunFontScale = runFontScale;
                KerningMinimumSize = kerningMinimumSize;
                GlyphAdvanceQuantum = glyphAdvanceQuantum;
                FontSlant = fontSlant; IsUnderline = isUnderline; HAlign = hAlign;
                VAlign = vAlign; IsStrikethrough = isStrikethrough;
                LineSpacing = lineSpacing;
                LetterSpacing = letterSpacing;
                ListType = listType; ParagraphListTypes = paragraphListTypes;
                ParagraphListLevels = paragraphListLevels;
                WrapWidth = wrapWidth; WrapHeight = wrapHeight; AutoFit = autoFit;
                Runs = runs; LineHeightFactor = lineHeightFactor; Paragraphs = paragraphs;
                InsetX = insetX; InsetY = insetY;
                ClipOverflow = clipOverflow;
                EmbeddedFonts = embeddedFonts;
                FontResourceBasePath = fontResourceBasePath;
                InsetOffsetX = insetOffsetX;
                InsetOffsetY = insetOffsetY;
                NaturalLineHeightMultiplier = naturalLineHeightMultiplier;
            }
        }

        /// <summary>
        /// Bit set of formatting fields driven by animation. It is stored as an int in the content
        /// key and used by ProjectFormatting and its cache key.
        /// </summary>
        [Flags]
        private enum FormattingOverride
        {
            None = 0,
            Family = 1 << 0,
            Size = 1 << 1,
            Weight = 1 << 2,
            Italic = 1 << 3,
            Underline = 1 << 4,
            Alignment = 1 << 5
        }

        /// <summary>Paint per glyph run after rich-text shaping.</summary>
        private struct RichSegment
        {
            public SKTextBlob? Blob;
            public float X;
            public float Y;
            public float Width;
            public float UnderlineY;
            public float Thickness;
            public float StrikeY;
            public float StrikeThickness;
            public SKColor? Color;
            public bool Underline;
            public bool Strikethrough;
        }

        /// <summary>
        /// Start and Length index the laid-out text. Baseline is a shift factor multiplied by Size.
        /// RequestedFamily keeps the asked-for family after FaceKey is replaced by a fallback face.
        /// </summary>
        private readonly struct StyledSpan
        {
            public readonly int Start;
            public readonly int Length;
            public readonly (string Family, int Weight, TextFontSlant Slant) FaceKey;
            public readonly float Size;
            public readonly float Baseline;
            public readonly SKColor? Color;
            public readonly bool Underline;
            public readonly bool Strikethrough;
            public readonly bool Kerning;
            public readonly float? LetterSpacing;
            public readonly string RequestedFamily;

            public StyledSpan(int start, int length, (string Family, int Weight, TextFontSlant Slant) faceKey,
                float size, SKColor? color, bool underline,
                float baseline, bool kerning, bool strikethrough,
                float? letterSpacing = null, string? requestedFamily = null)
            { Start = start; Length = length; FaceKey = faceKey; Size = size; Color = color; Underline = underline; Baseline = baseline; Kerning = kerning; Strikethrough = strikethrough; LetterSpacing = letterSpacing; RequestedFamily = requestedFamily ?? faceKey.Family; }
        }
    }
}
