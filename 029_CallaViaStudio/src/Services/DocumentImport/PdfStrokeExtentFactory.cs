/*
 * Walks one page's graphics operations through PdfPig's stream processor and builds a
 * PdfStrokeExtents result. It records paint order, per-text-sequence stroke padding, device-space
 * boxes of artwork drawn after text, and flags for text or artwork that needs native rendering.
 * Path callbacks grow a device-space bounding box and a list of clip vertices. Painting or ending
 * a path records that box, applies any pending clip and then resets the path state. Clips are kept
 * only as rectangular bounds on the graphics state, and non-rectangular ones are remembered in
 * _complexClips. Transparency-group forms switch text to native painting while they run.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Core;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.PdfFonts;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;

namespace CallaVia.Studio.Services.DocumentImport;

internal sealed partial class PdfStrokeExtentFactory : BasePageFactory<PdfStrokeExtents>
{
    private sealed partial class Processor : BaseStreamProcessor<PdfStrokeExtents>
    {
        /// <summary>
        /// The base processor's callbacks fill _extents as the operations run, and that same object
        /// is returned.
        /// </summary>
        public override PdfStrokeExtents Process(int pageNumberCurrent, IReadOnlyList<IGraphicsStateOperation> operations)
        {
            ProcessOperations(operations);
            return _extents;
        }

        /// <summary>
        /// Per glyph, this records paint order, flags for native painting and non-aligned
        /// transforms, and the stroke padding for the current TextSequence.
        /// </summary>
        public override void RenderGlyph(IFont font, CurrentGraphicsState state, double fontSize, double pointSize, int code, string unicode, long currentOffset, in TransformationMatrix renderingMatrix, in TransformationMatrix textMatrix, in TransformationMatrix transformationMatrix, CharacterBoundingBox characterBoundingBox)
        {
            _extents.PaintOrder.PaintText(TextSequence);
            if (!CheckSeparatedClip() && !IsGlyphInsideRectangularClip(in renderingMatrix, in textMatrix, in transformationMatrix, characterBoundingBox.GlyphBounds)) _extents.NativePaintTextSequences.Add(TextSequence);
            var model = state.FontState.TextRenderingMode;
            // The FillThenStroke modes count as both fill and stroke, so either paint can force
            // native rendering; Type 3 glyphs always do.
            bool fillMode = model is TextRenderingMode.Fill or TextRenderingMode.FillClip or TextRenderingMode.FillThenStroke or TextRenderingMode.FillThenStrokeClip;
            bool strokeMode = model is TextRenderingMode.Stroke or TextRenderingMode.StrokeClip or TextRenderingMode.FillThenStroke or TextRenderingMode.FillThenStrokeClip;
            if (font is IType3Font || fillMode && RequiresNativePaint(state, false, true) || strokeMode && RequiresNativePaint(state, true, false)) _extents.NativePaintTextSequences.Add(TextSequence);
            // Pushes the origin and the unit axes through the rendering, text and CTM matrices to
            // get the glyph's device-space axes.
            var origin = transformationMatrix.Transform(textMatrix.Transform(renderingMatrix.Transform(new PdfPoint(0, 0))));
            var xAxis = transformationMatrix.Transform(textMatrix.Transform(renderingMatrix.Transform(new PdfPoint(1, 0))));
            var yAxis = transformationMatrix.Transform(textMatrix.Transform(renderingMatrix.Transform(new PdfPoint(0, 1))));
            // The x axis must point along _rotation and the y axis along _rotation plus π/2. For
            // example, with rotation 0 an x axis of (2,0) passes, while (-2,0) fails because the
            // text is mirrored.
            if (!IsAligned(xAxis.X - origin.X, xAxis.Y - origin.Y, _rotation) || !IsAligned(yAxis.X - origin.X, yAxis.Y - origin.Y, _rotation + Math.PI / 2))
                _extents.TransformedTextSequences.Add(TextSequence);
            var textMode = state.FontState.TextRenderingMode;
            // Only stroking modes widen the glyph, so fill-only and invisible text stop here.
            if (textMode is not (TextRenderingMode.Stroke or TextRenderingMode.FillThenStroke or TextRenderingMode.StrokeClip or TextRenderingMode.FillThenStrokeClip)) return;
            // This is half the line width times the larger of 2 and the miter limit, a worst-case
            // miter spike. With LineWidth 2 and MiterLimit 10 it gives 10; with MiterLimit 1 it
            // gives 2.
            double width = Math.Abs(state.LineWidth) * Math.Max(2, state.MiterLimit) / 2;
            // Projects the padding onto device x and y through the CTM. With A=D=2 and B=C=0, a
            // width of 10 pads 20 on each axis.
            double x = width * (Math.Abs(transformationMatrix.A) + Math.Abs(transformationMatrix.C));
            double y = width * (Math.Abs(transformationMatrix.B) + Math.Abs(transformationMatrix.D));
            if (!double.IsFinite(x) || !double.IsFinite(y)) throw new NotSupportedException("PDF text stroke extent is not finite.");
            // Keeps the largest padding seen in the sequence, so the value only grows.
            if (_extents.TryGetValue(TextSequence, out var previous))
            {
                x = Math.Max(x, previous.X);
                y = Math.Max(y, previous.Y);
            }
            _extents[TextSequence] = new(x, y);
        }

        public override void BeginSubpath() => _extents.PaintOrder.BeginPath();

        /// <summary>
        /// Marks the subpath closed, so any later LineTo invalidates the linear-rectangle clip
        /// test.
        /// </summary>
        public override PdfPoint? CloseSubpath()
        {
            _linearClipClosed = true;
            return null;
        }

        public override void StrokePath(bool close) => RecordPath(true, false);
        public override void FillPath(FillingRule rule, bool close) => RecordPath(false, true);
        public override void FillStrokePath(FillingRule rule, bool close) => RecordPath(true, true);

        /// <summary>
        /// A MoveTo after points already exist starts a second subpath, which rules out a single
        /// linear rectangle clip.
        /// </summary>
        public override void MoveTo(double x, double y)
        {
            _invalidLinearClip |= double.IsFinite(_left);
            AddClipVertex(x, y);
            _extents.PaintOrder.BeginPath();
            _rectangularPath = false;
            _hasNonRectangleSegments = true;
            _lastSubpathWasRectangle = false;
            IncludePoint(x, y);
        }

        public override void LineTo(double x, double y)
        {
            // A line with no starting vertex, or one after the path was closed, cannot belong to a
            // simple rectangle outline.
            _invalidLinearClip |= _clipVertexCount == 0 || _linearClipClosed;
            AddClipVertex(x, y);
            _rectangularPath = false;
            _hasNonRectangleSegments = true;
            // Lines mixed into a path that already holds a rectangle make that rectangle unsafe
            // for the simple artwork order.
            _unsafeRectangle |= _lastSubpathWasRectangle;
            IncludePoint(x, y);
        }

        public override void BezierCurveTo(double x2, double y2, double x3, double y3)
        {
            // Curves rule out a linear rectangle clip. Including the control points is enough for
            // the box, because a Bezier curve lies within the hull of its control points.
            _invalidLinearClip = true;
            _rectangularPath = false;
            _hasNonRectangleSegments = true;
            _unsafeRectangle |= _lastSubpathWasRectangle;
            IncludePoint(x2, y2); IncludePoint(x3, y3);
        }

        public override void BezierCurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            _invalidLinearClip = true;
            _rectangularPath = false;
            _hasNonRectangleSegments = true;
            _unsafeRectangle |= _lastSubpathWasRectangle;
            IncludePoint(x1, y1); IncludePoint(x2, y2); IncludePoint(x3, y3);
        }

        /// <summary>
        /// The path counts as rectangular only when this rectangle is its first content and the CTM
        /// is axis-aligned. A zero B and C marks a direct rectangle; a zero A and D marks one
        /// turned by a quarter turn.
        /// </summary>
        public override void Rectangle(double x, double y, double width, double height)
        {
            _invalidLinearClip = true;
            _extents.PaintOrder.BeginPath();
            _rectangularPath = !double.IsFinite(_left) && IsAxisAligned(CurrentTransformationMatrix);
            _unsafeRectangle |= !IsAxisAligned(CurrentTransformationMatrix);
            _hasDirectRectangle |= CurrentTransformationMatrix.B == 0 && CurrentTransformationMatrix.C == 0;
            _hasRotatedRectangle |= CurrentTransformationMatrix.A == 0 && CurrentTransformationMatrix.D == 0;
            _lastSubpathWasRectangle = true;
            // All four corners are included because the CTM may flip or swap the axes.
            IncludePoint(x, y); IncludePoint(x + width, y); IncludePoint(x, y + height); IncludePoint(x + width, y + height);
        }

        /// <summary>
        /// The n operator paints nothing, but a clip set by W takes effect here.
        /// </summary>
        public override void EndPath()
        {
            _extents.PaintOrder.EndPath(false);
            ApplyPendingClip();
            ResetPath();
        }

        public override void ClosePath() => _linearClipClosed = true;

        /// <summary>
        /// W does not clip at once; the clip waits until the path is painted or ended. It is
        /// pending only if the path has points, and it is complex unless it is a single re or a
        /// linear rectangle.
        /// </summary>
        public override void ModifyClippingIntersect(FillingRule rule)
        {
            _pendingClip = double.IsFinite(_left);
            _pendingComplexClip = !_rectangularPath && !IsLinearRectangle();
        }

        /// <summary>
        /// Stores device-space vertices up to the buffer's capacity. One more vertex invalidates
        /// the linear-rectangle test instead of growing the buffer.
        /// </summary>
        private void AddClipVertex(double x, double y)
        {
            if (_clipVertexCount == _clipVertices.Length) { _invalidLinearClip = true; return; }
            _clipVertices[_clipVertexCount++] = CurrentTransformationMatrix.Transform(new PdfPoint(x, y));
        }

        private bool IsLinearRectangle()
        {
            // Accepts 4 vertices, or 5 where the last repeats the first, and only when the path
            // box is non-empty.
            if (_invalidLinearClip || _clipVertexCount is < 4 or > 5 || (_clipVertexCount == 5 && _clipVertices[4] != _clipVertices[0]) || _left >= _right || _bottom >= _top) return false;
            int axes = 0;
            for (int i = 0; i < 4; i++)
            {
                var a = _clipVertices[i]; var b = _clipVertices[(i + 1) % 4];
                // The first test rejects edges that are diagonal or zero-length. Every vertex must
                // also sit on a corner of the path box.
                if (a.X == b.X == (a.Y == b.Y) || (a.X != _left && a.X != _right || a.Y != _bottom && a.Y != _top)) return false;
                // Each corner sets one bit, at index (x==right ? 1 : 0) + (y==top ? 2 : 0). For
                // (0,0),(10,0),(10,5),(0,5) the bits are 1, 2, 8 and 4, which OR to 15 when all
                // four corners are visited.
                axes |= 1 << (a.X == _right ? 1 : 0) + (a.Y == _top ? 2 : 0);
            }
            return axes == 15;
        }

        /// <summary>
        /// The rectangle is mapped to device space and normalized; any CTM that is not axis-aligned
        /// makes the clip complex.
        /// </summary>
        protected override void ClipToRectangle(PdfRectangle rectangle, FillingRule rule) =>
            IntersectClip(PdfStrokeExtents.Normalize(CurrentTransformationMatrix.Transform(rectangle)), !IsAxisAligned(CurrentTransformationMatrix));

        protected override void RenderInlineImage(InlineImage image)
        {
            _extents.PaintOrder.PaintImage();
            CheckSeparatedClip();
            _extents.NativeArtworkRequired |= RequiresNativePaint(GetCurrentState(), false, true);
            // The unit square mapped by the CTM gives the image's placement on the page.
            RecordArtwork(CurrentTransformationMatrix.Transform(new PdfRectangle(0, 0, 1, 1)));
        }

        protected override void RenderXObjectImage(XObjectContentRecord record)
        {
            _extents.PaintOrder.PaintImage();
            CheckSeparatedClip();
            _extents.NativeArtworkRequired |= RequiresNativePaint(GetCurrentState(), false, true);
            RecordArtwork(record.AppliedTransformation.Transform(new PdfRectangle(0, 0, 1, 1)));
        }

        public override void BeginMarkedContent(NameToken name, NameToken? propertyName, DictionaryToken properties) { }
        public override void EndMarkedContent() { }

        /// <summary>
        /// A shading fills the whole current clip, so its bounds are the clip box, or the page box
        /// when no clip path is set. Shadings always need native artwork.
        /// </summary>
        public override void PaintShading(NameToken name)
        {
            _extents.PaintOrder.PaintShading();
            _extents.NativeArtworkRequired = true;
            if (GetClipBounds() is { } bounds) RecordArtwork(bounds);
        }

        protected override void ProcessFormXObject(StreamToken formStream, NameToken? xObjectName)
        {
            bool was = _nativeGroupText;
            if (formStream.StreamDictionary.TryGet(NameToken.Group, PdfScanner, out DictionaryToken? group) && group is not null && group.TryGet(NameToken.S, out NameToken? subtype) && subtype == NameToken.Transparency)
            {
                // Text inside the group needs native painting if the current state already does or
                // the group is a knockout group. Any transparency group marks the artwork as
                // native.
                _nativeGroupText = RequiresNativePaint(GetCurrentState(), false, true) || group.TryGet(NameToken.K, PdfScanner, out BooleanToken? knockout) && knockout?.Data == true;
                _extents.NativeArtworkRequired = true;
            }
            // The finally restores the outer flag, both for nested forms and when processing
            // throws.
            try { base.ProcessFormXObject(formStream, xObjectName); }
            finally { _nativeGroupText = was; }
        }

        /// <summary>
        /// Native painting is needed inside a native group, with a soft mask, with a non-Normal
        /// blend, or with alpha other than 1 for the paint actually used.
        /// </summary>
        private bool RequiresNativePaint(CurrentGraphicsState state, bool stroked, bool filled) =>
            _nativeGroupText || state.SoftMask is not null || state.BlendMode != BlendMode.Normal || stroked && state.AlphaConstantStroking != 1 || filled && state.AlphaConstantNonStroking != 1;

        private PdfRectangle? GetClipBounds() => GetCurrentState().CurrentClippingPath is { } clip ? clip.GetBoundingRectangle() : _pageBounds;
        /// <summary>
        /// Approximates clipping by intersecting bounding boxes. For example, (0,0,100,100) with
        /// (50,50,150,150) gives (50,50,100,100). With no current bounds, or no overlap, the clip
        /// becomes an empty path.
        /// </summary>
        private void IntersectClip(PdfRectangle bounds, bool complex = false)
        {
            PdfRectangle? current = GetClipBounds();
            var oldClip = GetCurrentState().CurrentClippingPath;
            // Complexity is inherited, so intersecting a complex clip keeps the result complex.
            complex |= oldClip is not null && _complexClips.Contains(oldClip);
            PdfPath clip = new();
            if (current is { } rectangle)
            {
                double left = Math.Max(rectangle.Left, bounds.Left), bottom = Math.Max(rectangle.Bottom, bounds.Bottom), right = Math.Min(rectangle.Right, bounds.Right), top = Math.Min(rectangle.Top, bounds.Top);
                if (right > left && top > bottom) clip = new PdfRectangle(left, bottom, right, top).ToPdfPath();
            }
            GetCurrentState().CurrentClippingPath = clip;
            if (complex) _complexClips.Add(clip);
        }
        /// <summary>
        /// Applies a W clip after its path is painted or ended, using that path's device box, and
        /// clears the pending flag.
        /// </summary>
        private void ApplyPendingClip()
        {
            if (!_pendingClip) return;
            IntersectClip(new(_left, _bottom, _right, _top), _pendingComplexClip); _pendingClip = false;
        }

        /// <summary>
        /// Points are widened into the box in device space; non-finite coordinates throw rather
        /// than corrupt the box.
        /// </summary>
        private void IncludePoint(double x, double y)
        {
            var point = CurrentTransformationMatrix.Transform(new PdfPoint(x, y));
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) throw new NotSupportedException("PDF path coordinates are not finite.");
            _left = Math.Min(_left, point.X);
            _bottom = Math.Min(_bottom, point.Y);
            _right = Math.Max(_right, point.X);
            _top = Math.Max(_top, point.Y);
        }

        private void RecordPath(bool stroked, bool filled)
        {
            _extents.PaintOrder.EndPath(true);
            CheckSeparatedClip();
            var matrix = CurrentTransformationMatrix;
            // Native artwork order is needed when a rectangle was mixed with other segments, when
            // direct and quarter-turn rectangles share a path, or when the CTM is not
            // axis-aligned. It is also needed when the CTM's axes are not exactly unit length: a
            // scale of 2 gives A²+B²=4.
            if (_unsafeRectangle || _hasRotatedRectangle && (_hasDirectRectangle || _hasNonRectangleSegments) ||
                !IsAxisAligned(matrix) || matrix.A * matrix.A + matrix.B * matrix.B != 1 || matrix.C * matrix.C + matrix.D * matrix.D != 1)
                _extents.PaintOrder.RequireNativeArtworkOrder();
            // A finite _left means the path has at least one point; stroked paths are padded with
            // the same miter formula used for text.
            if (double.IsFinite(_left))
            {
                _extents.NativeArtworkRequired |= RequiresNativePaint(GetCurrentState(), stroked, filled);
                double x = 0, y = 0;
                if (stroked)
                {
                    var state = GetCurrentState();
                    double width = Math.Abs(state.LineWidth) * Math.Max(2, state.MiterLimit) / 2;
                    x = width * (Math.Abs(CurrentTransformationMatrix.A) + Math.Abs(CurrentTransformationMatrix.C));
                    y = width * (Math.Abs(CurrentTransformationMatrix.B) + Math.Abs(CurrentTransformationMatrix.D));
                    if (!double.IsFinite(x) || !double.IsFinite(y)) throw new NotSupportedException("PDF path stroke extent is not finite.");
                }
                RecordArtwork(new(_left - x, _bottom - y, _right + x, _top + y));
            }
            ApplyPendingClip();
            ResetPath();
        }

        /// <summary>
        /// True for pure scale or flip, and for an exact quarter or three-quarter turn where A and
        /// D are zero.
        /// </summary>
        private static bool IsAxisAligned(TransformationMatrix matrix) => matrix.B == 0 && matrix.C == 0 || matrix.A == 0 && matrix.D == 0;

        private bool IsGlyphInsideRectangularClip(
            in TransformationMatrix rendering,
            in TransformationMatrix text,
            in TransformationMatrix transform,
            PdfRectangle glyph)
        {
            // A complex clip's box overstates its area, so containment cannot be proven and the
            // glyph is treated as outside.
            if (GetCurrentState().CurrentClippingPath is { } clip &&
                _complexClips.Contains(clip) ||
                GetClipBounds() is not { } bounds)
                return false;
            var indirect = rendering.Transform(glyph);
            PdfRectangle box = PdfStrokeExtents.Normalize(transform.Transform(text.Transform(indirect)));
            // The glyph box is mapped through all three matrices and normalized; touching an edge
            // still counts as inside.
            return box.Left >= bounds.Left && box.Right <= bounds.Right &&
                   box.Bottom >= bounds.Bottom && box.Top <= bounds.Top;
        }

        private void RecordArtwork(PdfRectangle bounds)
        {
            // Artwork is recorded only while TextSequence is non-zero, tagged with that sequence.
            // Past 10,000 entries, the page is rejected.
            if (TextSequence == 0) return;
            if (_extents.LaterArtwork.Count >= 10_000)
                throw new NotSupportedException("PDF page exceeds the artwork analysis limit.");
            _extents.LaterArtwork.Add((PdfStrokeExtents.Normalize(bounds), TextSequence));
        }

        private static bool IsAligned(double x, double y, double rotation)
        {
            double length = Math.Sqrt(x * x + y * y), ux = Math.Cos(rotation), uy = Math.Sin(rotation);
            // The dot product must be positive, so the vector points the same way. The cross
            // product, which equals length times the sine of the angle, must stay within 1e-7 of
            // the length. Zero-length or non-finite vectors fail.
            return double.IsFinite(length) && length > 0 && x * ux + y * uy > 0 && Math.Abs(x * uy - y * ux) <= length * 0.0000001;
        }

        private void ResetPath()
        {
            // The infinite sentinels let the first IncludePoint set the box;
            // double.IsFinite(_left) elsewhere means the path has points.
            _left = _bottom = double.PositiveInfinity;
            _right = _top = double.NegativeInfinity;
            _pendingClip = _unsafeRectangle = _hasDirectRectangle = _hasRotatedRectangle = _hasNonRectangleSegments = false;
            _lastSubpathWasRectangle = false;
            _clipVertexCount = 0;
            _invalidLinearClip = false;
            _linearClipClosed = false;
        }
    }
}
