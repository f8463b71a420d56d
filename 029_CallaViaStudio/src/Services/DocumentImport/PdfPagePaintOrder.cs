/*
 * Hands out one running paint index, shared by paths, images, text and shadings, as page content
 * callbacks arrive, so each source item can be looked up by its position in paint order. Validate
 * rejects pages whose callbacks do not line up with the parsed content.
 */
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;

namespace CallaVia.Studio.Services.DocumentImport;

internal sealed class PdfPagePaintOrder
{
    private readonly List<int?> _paths = [];
    private readonly List<int> _images = [];
    private readonly Dictionary<int, int> _text = [];
    private bool _hasPath;

    internal bool CanSeparateArtwork { get; private set; } = true;
    internal int NextPaintIndex => _nextPaintIndex;
    private int _nextPaintIndex;
    internal void RequireNativeArtworkOrder() => CanSeparateArtwork = false;
    internal void BeginPath() => _hasPath = true;
    internal void EndPath(bool painted)
    {
        if (!_hasPath) return;
        // Unpainted paths still get a null slot so list positions match page.Paths.
        _paths.Add(painted ? _nextPaintIndex++ : null);
        _hasPath = false;
    }
    internal void PaintImage() => _images.Add(_nextPaintIndex++);
    internal void PaintText(int sequence)
    {
        // Repeated calls for one text sequence keep the first index.
        if (!_text.ContainsKey(sequence)) _text.Add(sequence, _nextPaintIndex++);
    }
    /// <summary>
    /// Shadings consume an index but are never looked up.
    /// </summary>
    internal void PaintShading() => _nextPaintIndex++;
    internal int? GetPathIndex(int sourceIndex) => _paths[sourceIndex];
    internal int GetImageIndex(int sourceIndex) => _images[sourceIndex];
    internal int GetTextIndex(int textSequence) => _text[textSequence];
    internal void Validate(Page page)
    {
        if (_paths.Count != page.Paths.Count || _images.Count != page.NumberOfImages ||
            page.Letters.Any(letter => !_text.ContainsKey(letter.TextSequence)))
            throw new NotSupportedException("PDF paint callbacks do not match page content; raster import is required.");
    }
}
