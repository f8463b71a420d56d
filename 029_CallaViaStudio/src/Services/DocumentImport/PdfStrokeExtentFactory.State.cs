/*
 * Holds per-page state for a content-stream processor built on PdfPig's base processor, which
 * collects stroke extents into _extents. Bounds fields start at opposite infinities, so the first
 * point sets each edge. Up to five clip vertices are buffered and counted by _clipVertexCount. The
 * constructor takes the text direction and the page bounds from the initial matrix.
 * CheckSeparatedClip switches the page to native artwork order once the active clip is one
 * recorded in _complexClips.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Parser;
using UglyToad.PdfPig.Tokenization.Scanner;

namespace CallaVia.Studio.Services.DocumentImport;

internal sealed partial class PdfStrokeExtentFactory
{
    private sealed partial class Processor
    {
        private readonly PdfStrokeExtents _extents = [];
        private readonly PdfPoint[] _clipVertices = new PdfPoint[5];
        private readonly HashSet<PdfPath> _complexClips = [];
        private readonly PdfRectangle? _pageBounds;
        private readonly double _rotation;
        private int _clipVertexCount;
        /// <summary>
        /// Until a point is added, left exceeds right and bottom exceeds top.
        /// </summary>
        private double _left = double.PositiveInfinity, _bottom = double.PositiveInfinity;
        private double _right = double.NegativeInfinity, _top = double.NegativeInfinity;
        private bool _invalidLinearClip, _linearClipClosed, _pendingClip, _pendingComplexClip;
        private bool _rectangularPath, _unsafeRectangle, _lastSubpathWasRectangle, _hasNonRectangleSegments;
        private bool _hasDirectRectangle, _hasRotatedRectangle, _nativeGroupText;

        public Processor(int pageNumber, IResourceStore resourceStore, IPdfTokenScanner pdfScanner,
            IPageContentParser pageContentParser, ILookupFilterProvider filterProvider, CropBox? cropBox,
            UserSpaceUnit userSpaceUnit, PageRotationDegrees rotation, TransformationMatrix initialMatrix,
            ParsingOptions parsingOptions)
            : base(pageNumber, resourceStore, pdfScanner, pageContentParser, filterProvider, cropBox!,
                userSpaceUnit, rotation, in initialMatrix, parsingOptions)
        {
            // The page x axis as the initial matrix maps it: text runs along this direction.
            _rotation = Math.Atan2(initialMatrix.B, initialMatrix.A);
            // The crop box is mapped through the initial matrix and normalized. _pageBounds stays
            // null without a crop box.
            if (cropBox is not null) _pageBounds = PdfStrokeExtents.Normalize(initialMatrix.Transform(cropBox.Bounds));
        }

        /// <summary>
        /// Reports whether the active clip is complex (its bounds don't describe its shape); such a
        /// clip can't be separated from the artwork, so the page keeps native artwork order.
        /// </summary>
        private bool CheckSeparatedClip()
        {
            // No clip, or a clip not recorded as complex, returns false and leaves the extents
            // untouched.
            if (GetCurrentState().CurrentClippingPath is not { } clip || !_complexClips.Contains(clip)) return false;
            _extents.PaintOrder.RequireNativeArtworkOrder();
            _extents.NativeArtworkRequired = true;
            return true;
        }
    }
}
