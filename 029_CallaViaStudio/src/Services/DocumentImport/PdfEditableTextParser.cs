/*
 * Decides whether text on a PDF page is painted over by artwork drawn after it, crops rendered
 * page pixels to PNG, and turns points between page and upright layout space. PdfStrokeExtents
 * holds the artwork boxes with their paint sequence numbers. IsCovered indexes them into a box
 * tree, rebuilding it when the list count has changed, then searches the tree for overlapping
 * artwork painted no earlier than the text. PdfStrokeExtentFactory produces one PdfStrokeExtents
 * per page by running a Processor over that page's operations. PdfTextFragmentRasterizer renders a
 * page once and cuts rectangles out of that bitmap.
 */
using PDFtoImage;
using SkiaSharp;
using Size = System.Drawing.Size;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Graphics.Operations.TextState;
using UglyToad.PdfPig.Parser;
using UglyToad.PdfPig.Functions;
using UglyToad.PdfPig.Graphics.Core;
using UglyToad.PdfPig.Parser.Parts;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Util;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace CallaVia.Studio.Services.DocumentImport;

internal sealed class PdfStrokeExtents : Dictionary<int, PdfPoint>
{
    /// <summary>
    /// Counts leaf comparisons across every IsCovered call on this instance; the shown code never
    /// resets it, so the budget applies to the whole instance rather than to one query.
    /// </summary>
    private int _artworkComparisons;
    private const int MaxArtworkComparisons = 1_000_000;
    internal bool NativeArtworkRequired { get; set; }
    /// <summary>
    /// Returns true when any artwork whose sequence is at least textSequence overlaps bounds with
    /// positive area.
    /// </summary>
    internal bool IsCovered(PdfRectangle bounds, int textSequence, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The count starts at -1, so the first call always builds, even for an empty list, which
        // gives a null root and a false result.
        if (_indexedArtworkCount != LaterArtwork.Count)
        {
            // The list is copied into a new array because BuildArtworkTree sorts its input in
            // place.
            _artworkRoot = BuildArtworkTree([.. LaterArtwork], ct);
            _indexedArtworkCount = LaterArtwork.Count;
        }
        return QueryArtwork(_artworkRoot, bounds, textSequence, ct);
    }

    /// <summary>
    /// Splits at the median along the longer side of the combined box, sorting by Left or by
    /// Bottom, until a node holds at most 8 items; for example 20 items become 10 and 10, and each
    /// 10 becomes two leaves of 5.
    /// </summary>
    private static ArtworkNode? BuildArtworkTree((PdfRectangle Bounds, int Sequence)[] items, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (items.Length == 0) return null;
        var left = double.PositiveInfinity;
        var bottom = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var top = double.NegativeInfinity;
        // Starting at 0 means a node's MaxSequence is never below 0, even if every sequence is
        // negative.
        var maxSequence = 0;
        foreach (var (bounds, sequence) in items)
        {
            left = Math.Min(left, bounds.Left);
            bottom = Math.Min(bottom, bounds.Bottom);
            right = Math.Max(right, bounds.Right);
            top = Math.Max(top, bounds.Top);
            maxSequence = Math.Max(maxSequence, sequence);
        }
        var combined = new PdfRectangle(left, bottom, right, top);
        if (items.Length <= 8)
            return new ArtworkNode(combined, maxSequence, null, null, items);
        Array.Sort(items, right - left >= top - bottom ? HorizontalComparer : VerticalComparer);
        // For an odd count the right half gets the extra item: 9 items split 4 and 5, so both
        // halves stay non-empty.
        var mid = items.Length / 2;
        return new ArtworkNode(combined, maxSequence, BuildArtworkTree(items[..mid], ct), BuildArtworkTree(items[mid..], ct), []);
    }

    private bool QueryArtwork(ArtworkNode? node, PdfRectangle bounds, int textSequence, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // MaxSequence prunes whole subtrees: if the newest artwork under a node was painted before
        // the text, nothing beneath it can cover the text.
        if (node is null || node.MaxSequence < textSequence || !Intersects(node.Bounds, bounds))
            return false;
        // Inner nodes always get both children, since they are only built from more than 8 items,
        // so Right is non-null whenever Left is.
        if (node.Left is not null)
            return QueryArtwork(node.Left, bounds, textSequence, ct) || QueryArtwork(node.Right, bounds, textSequence, ct);
        foreach (var (artworkBounds, artworkSequence) in node.Items)
        {
            // Post-increment makes the cancellation check run at comparison counts 0, 64, 128 and
            // so on, keeping the check cheap inside the leaf loop.
            if ((_artworkComparisons++ & 63) == 0) ct.ThrowIfCancellationRequested();
            if (_artworkComparisons > MaxArtworkComparisons)
                throw new NotSupportedException("PDF page exceeds the artwork comparison budget.");
            // An equal sequence counts as covering, so artwork sharing the text's sequence number
            // hides it.
            if (artworkSequence >= textSequence && Intersects(artworkBounds, bounds)) return true;
        }
        return false;
    }

    /// <summary>
    /// Strict comparisons mean boxes that only share an edge do not intersect, and a zero-width or
    /// zero-height box never intersects anything.
    /// </summary>
    private static bool Intersects(PdfRectangle a, PdfRectangle b)
        => a.Left < b.Right && a.Right > b.Left && a.Bottom < b.Top && a.Top > b.Bottom;

    /// <summary>
    /// Returns the axis-aligned box enclosing all four corners; corners (0,0), (2,1), (1,3) and
    /// (-1,2) give left -1, bottom 0, right 2, top 3.
    /// </summary>
    internal static PdfRectangle Normalize(PdfRectangle rectangle) => new(
        Math.Min(Math.Min(rectangle.TopLeft.X, rectangle.TopRight.X), Math.Min(rectangle.BottomLeft.X, rectangle.BottomRight.X)),
        Math.Min(Math.Min(rectangle.TopLeft.Y, rectangle.TopRight.Y), Math.Min(rectangle.BottomLeft.Y, rectangle.BottomRight.Y)),
        Math.Max(Math.Max(rectangle.TopLeft.X, rectangle.TopRight.X), Math.Max(rectangle.BottomLeft.X, rectangle.BottomRight.X)),
        Math.Max(Math.Max(rectangle.TopLeft.Y, rectangle.TopRight.Y), Math.Max(rectangle.BottomLeft.Y, rectangle.BottomRight.Y)));
    /// <summary>
    /// Appending here changes the count that IsCovered compares, which triggers a rebuild on the
    /// next query.
    /// </summary>
    internal List<(PdfRectangle Bounds, int Sequence)> LaterArtwork { get; } = [];
    internal HashSet<int> TransformedTextSequences { get; } = [];
    internal HashSet<int> NativePaintTextSequences { get; } = [];
    internal PdfPagePaintOrder PaintOrder { get; } = new();
    private int _indexedArtworkCount = -1;
    private ArtworkNode? _artworkRoot;
    private static readonly IComparer<(PdfRectangle Bounds, int Sequence)> HorizontalComparer
        = Comparer<(PdfRectangle Bounds, int Sequence)>.Create((a, b) => a.Bounds.Left.CompareTo(b.Bounds.Left));
    private static readonly IComparer<(PdfRectangle Bounds, int Sequence)> VerticalComparer
        = Comparer<(PdfRectangle Bounds, int Sequence)>.Create((a, b) => a.Bounds.Bottom.CompareTo(b.Bounds.Bottom));
    private sealed record ArtworkNode(PdfRectangle Bounds, int MaxSequence, ArtworkNode? Left, ArtworkNode? Right, (PdfRectangle Bounds, int Sequence)[] Items);
}
internal sealed partial class PdfStrokeExtentFactory : BasePageFactory<PdfStrokeExtents>
{
    public PdfStrokeExtentFactory(IPdfTokenScanner scanner, IResourceStore resources, ILookupFilterProvider filters,
        IPageContentParser parser, ParsingOptions options)
        : base(scanner, resources, filters, parser, options) { }
    /// <summary>
    /// Gives a Processor the page's crop box, user space unit, rotation and initial matrix, and
    /// returns what it produces from the page's operations.
    /// </summary>
    protected override PdfStrokeExtents ProcessPage(
        int pageNumber, DictionaryToken dictionary, UglyToad.PdfPig.Outline.Destinations.NamedDestinations namedDestinations,
        MediaBox mediaBox, CropBox? cropBox, UserSpaceUnit userSpaceUnit, PageRotationDegrees rotation,
        TransformationMatrix initialMatrix, IReadOnlyList<IGraphicsStateOperation> operations)
        => new Processor(pageNumber, ResourceStore, PdfScanner, PageContentParser, FilterProvider,
            cropBox, userSpaceUnit, rotation, initialMatrix, ParsingOptions).Process(pageNumber, operations);
}
/// <summary>
/// Owns one lazily rendered page bitmap that every TryRender call crops; the returned bounds are
/// fractions of that bitmap's size.
/// </summary>
internal sealed class PdfTextFragmentRasterizer(byte[] source, Page page, int dpi) : IDisposable
{
    private SKBitmap? _pageBitmap;
    internal (byte[] Png, ElementBounds Bounds)? TryRender(PdfRectangle bounds, CancellationToken cancellationToken, double paddingX = 0, double paddingY = 0)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_pageBitmap is null)
        {
            if (!double.IsFinite(page.Width) || !double.IsFinite(page.Height)
                || page.Width <= 0 || page.Height <= 0 || dpi <= 0)
                throw new NotSupportedException("Invalid PDF text fragment page dimensions.");
            // Uses the requested dpi unless the longer side would exceed 4096 pixels: at dpi 150 a
            // 612 by 792 point page gets 150/72 ≈ 2.083 px/pt (1275 by 1650 px), while a 3000
            // point side gets 4096/3000 ≈ 1.365.
            var scale = Math.Min(dpi / 72.0, 4096.0 / Math.Max(page.Width, page.Height));
            // PDF page numbers here start at 1, while the render call takes a zero-based index.
            _pageBitmap = Conversion.ToImage(source, page.Number - 1, null, new RenderOptions(300,
                Math.Max(1, (int)Math.Ceiling(page.Width * scale)),
                Math.Max(1, (int)Math.Ceiling(page.Height * scale)), false, false, false,
                PDFtoImage.PdfRotation.Rotate0, PDFtoImage.PdfAntiAliasing.All, SKColors.White));
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Right) || !double.IsFinite(bounds.Top) || !double.IsFinite(bounds.Bottom)
            || !double.IsFinite(paddingX) || !double.IsFinite(paddingY) || paddingX < 0 || paddingY < 0)
            throw new NotSupportedException("Invalid PDF text fragment bounds.");
        // The ratios are taken per axis from the actual bitmap, because rounding the size up can
        // make them differ slightly from scale.
        var pagePixelsPerPointX = _pageBitmap.Width / page.Width;
        var pagePixelsPerPointY = _pageBitmap.Height / page.Height;
        // bounds may be rotated, so the crop uses the box that encloses all four corners.
        var pageLeft = Math.Min(Math.Min(bounds.TopLeft.X, bounds.TopRight.X), Math.Min(bounds.BottomLeft.X, bounds.BottomRight.X));
        var pageRight = Math.Max(Math.Max(bounds.TopLeft.X, bounds.TopRight.X), Math.Max(bounds.BottomLeft.X, bounds.BottomRight.X));
        var pageBottom = Math.Min(Math.Min(bounds.TopLeft.Y, bounds.TopRight.Y), Math.Min(bounds.BottomLeft.Y, bounds.BottomRight.Y));
        var pageTop = Math.Max(Math.Max(bounds.TopLeft.Y, bounds.TopRight.Y), Math.Max(bounds.BottomLeft.Y, bounds.BottomRight.Y));
        // Rounds outward, adds one extra pixel on each side and clamps to the bitmap; y is flipped
        // because PDF y grows upward and bitmap rows grow downward, so at 2 px/pt on a 792 point
        // page a top of 700 gives floor(92*2)-1 = 183.
        int left = (int)Math.Clamp(Math.Floor((pageLeft - paddingX) * pagePixelsPerPointX) - 1, 0, _pageBitmap.Width);
        int right = (int)Math.Clamp(Math.Ceiling((pageRight + paddingX) * pagePixelsPerPointX) + 1, 0, _pageBitmap.Width);
        int top = (int)Math.Clamp(Math.Floor((page.Height - pageTop - paddingY) * pagePixelsPerPointY) - 1, 0, _pageBitmap.Height);
        int bottom = (int)Math.Clamp(Math.Ceiling((page.Height - pageBottom + paddingY) * pagePixelsPerPointY) + 1, 0, _pageBitmap.Height);
        // A box lying wholly outside the page collapses to zero size after clamping and yields
        // null instead of an empty image.
        if (right <= left || bottom <= top) return null;
        using var subset = new SKBitmap();
        if (!_pageBitmap.ExtractSubset(subset, new SKRectI(left, top, right, bottom)))
            throw new InvalidOperationException("Cannot extract PDF text fragment pixels.");
        using var image = SKImage.FromBitmap(subset);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Cannot encode PDF text fragment.");
        cancellationToken.ThrowIfCancellationRequested();
        return (encoded.ToArray(), new(
            (double)left / _pageBitmap.Width,
            (double)top / _pageBitmap.Height,
            (double)(right - left) / _pageBitmap.Width,
            (double)(bottom - top) / _pageBitmap.Height,
            0));
    }
    /// <summary>
    /// Can be called more than once; a later TryRender would render the page again.
    /// </summary>
    public void Dispose() { _pageBitmap?.Dispose(); _pageBitmap = null; }
}
internal sealed partial class PdfTextPageSpace
{
    private readonly PageRotationDegrees _rotation;
    private readonly Dictionary<Letter, Letter> _sourceLetters = [];
    internal PdfTextPageSpace(PageRotationDegrees rotation)
    {
        _rotation = rotation;
    }
    private PdfRectangle ToLayout(PdfRectangle rectangle) => new(
        ToLayout(rectangle.TopLeft), ToLayout(rectangle.TopRight), ToLayout(rectangle.BottomLeft), ToLayout(rectangle.BottomRight));
    internal PdfRectangle ToPage(PdfRectangle rectangle) => new(
        ToPage(rectangle.TopLeft), ToPage(rectangle.TopRight), ToPage(rectangle.BottomLeft), ToPage(rectangle.BottomRight));
    // Layout space is the page turned upright: page points turn back by the page rotation.
    private PdfPoint ToLayout(PdfPoint point) => Rotate(point, -_rotation.Radians);
    internal PdfPoint ToPage(PdfPoint point) => Rotate(point, _rotation.Radians);
    /// <summary>
    /// Rotates counter-clockwise; rounding cos and sin to 12 places turns values like cos(π/2) ≈
    /// 6e-17 into 0, so quarter turns map (1,0) to exactly (0,1).
    /// </summary>
    private static PdfPoint Rotate(PdfPoint point, double radians)
    {
        double cos = Math.Round(Math.Cos(radians), 12), sin = Math.Round(Math.Sin(radians), 12);
        return new(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
    }
}
