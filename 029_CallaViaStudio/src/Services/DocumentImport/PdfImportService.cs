/*
 * All three PDF imports run through ImportPagesAsync, which validates its arguments and then works
 * on a pool thread. Per page it reads the size through PdfPig and renders the same byte array
 * through PDFtoImage. It writes one PNG and wraps it in a locked image element inside a new scene.
 * The public methods differ only in the layout delegate, which picks the element bounds, scene
 * size and starting properties, and the configure delegate, which adjusts the element afterwards.
 * PNG files of a run that fails or is cancelled are deleted.
 */
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using PDFtoImage;
using SkiaSharp;

namespace CallaVia.Studio.Services;

/// <summary>
/// Imports PDF pages as scenes: each page is rendered (PDFium, through PDFtoImage) to a PNG under
/// the resources folder's images/ and becomes one scene holding a locked image of the page. Slides
/// are sized as the page at 96 dpi for later fitting; element import places the page per the
/// settings on the target canvas.
/// </summary>
public sealed class PdfImportService : IPdfImportService
{
    /// <summary>
    /// PDF sizes are in points (72 per inch) and scenes use 96 per inch. A 612 × 792 pt page
    /// becomes an 816 × 1056 scene.
    /// </summary>
    private const double ScenePixelsPerPoint = 96d / 72d;

    /// <summary>
    /// Imports every page with no resource byte cap.
    /// </summary>
    public Task<List<Scene>> ImportPdfAsSlidesAsync(string pdfFilePath, string tempResourcesPath, int dpi = 200,
        IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default) =>
        ImportPdfPagesAsSlidesAsync(pdfFilePath, tempResourcesPath, 1, int.MaxValue, dpi, progress,
            long.MaxValue, cancellationToken);

    /// <summary>
    /// The image fills a scene sized like the page, starting at the origin, and the configure step
    /// does nothing.
    /// </summary>
    public Task<List<Scene>> ImportPdfPagesAsSlidesAsync(string pdfFilePath, string resourcesPath, int firstPage,
        int lastPage, int dpi = 200, IProgress<(int current, int total)>? progress = null,
        long maximumResourceBytes = long.MaxValue, CancellationToken cancellationToken = default) =>
        ImportPagesAsync(pdfFilePath, resourcesPath, firstPage, lastPage, dpi, progress, maximumResourceBytes,
            (page, size) => (new Rect2D(0, 0, size.Width, size.Height), size, new Dictionary<string, object?>()),
            static element => { }, cancellationToken);

    public Task<List<Scene>> ImportPdfAsElementsAsync(string pdfFilePath, string tempResourcesPath,
        PdfImportSettings settings, IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The container bounds are computed once and shared by every page.
        var bounds = settings.GetContainerBounds(settings.TargetCanvasSize);
        // One import shares a group id when grouping is on, as for PPTX page images.
        var groupId = settings.GroupPages ? Guid.NewGuid().ToString("N") : string.Empty;
        var opacity = (float)settings.Opacity;
        // A null LastPage reads to the end, since the page range is clamped to the document's page
        // count later.
        return ImportPagesAsync(pdfFilePath, tempResourcesPath, settings.FirstPage, settings.LastPage ?? int.MaxValue,
            settings.Dpi, progress, long.MaxValue,
            (page, _) => (bounds, settings.TargetCanvasSize, new Dictionary<string, object?>
            {
                ["stretch"] = (double)(int)settings.StretchMode,
                ["documentGroupId"] = groupId
            }),
            element =>
            {
                // Runs after the element is locked, so these values are applied last.
                element.ZIndex = settings.ZIndex;
                element.Opacity = opacity;
            }, cancellationToken);
    }

    public bool IsValidPdf(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return false;
            // A file shorter than five bytes, or one that doesn't start with "%PDF-", is rejected
            // before any full parse.
            Span<byte> header = stackalloc byte[5];
            using (var stream = File.OpenRead(filePath))
                if (stream.Read(header) != 5 || !header.SequenceEqual("%PDF-"u8)) return false;
            // The header stream is closed by now. The file must also parse and have at least one
            // page.
            using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);
            return document.NumberOfPages > 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except running out of memory counts as not a PDF.
            return false;
        }
    }

    public Task<int> GetPageCountAsync(string pdfFilePath) => Task.Run(() =>
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdfFilePath);
        return document.NumberOfPages;
    });

    public Task<Bitmap?> GetFirstPagePreviewAsync(string pdfFilePath, int dpi = 96) =>
        GetPagePreviewAsync(pdfFilePath, 1, dpi);

    public Task<Bitmap?> GetPagePreviewAsync(string pdfFilePath, int page, int dpi = 96,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = File.ReadAllBytes(pdfFilePath);
        // A page outside 1..count returns null instead of throwing. The count comes from the
        // renderer here, not from PdfPig.
        if (page < 1 || page > Conversion.GetPageCount(bytes, null)) return null;
        using var image = Render(bytes, page, dpi);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = encoded.AsStream();
        // The cast lets the lambda's return type match Task<Bitmap?>.
        return (Bitmap?)new Bitmap(stream);
    }, cancellationToken);

    private static Task<List<Scene>> ImportPagesAsync(string pdfFilePath, string resourcesPath, int firstPage,
        int lastPage, int dpi, IProgress<(int current, int total)>? progress, long maximumResourceBytes,
        Func<int, Size2D, (Rect2D Bounds, Size2D SceneSize, Dictionary<string, object?> Properties)> layout,
        Action<SceneElement> configure, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pdfFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourcesPath);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstPage, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(lastPage, firstPage);
        // Checks run before Task.Run, so bad arguments throw to the caller directly rather than
        // inside the task.
        if (dpi is < 72 or > 600) throw new ArgumentOutOfRangeException(nameof(dpi));
        return Task.Run(() =>
        {
            // The file is read once; the parser and the renderer share the bytes.
            var bytes = File.ReadAllBytes(pdfFilePath);
            using var document = UglyToad.PdfPig.PdfDocument.Open(bytes);
            var last = Math.Min(lastPage, document.NumberOfPages);
            // A start page past the last page throws. With firstPage 3 and lastPage 7, total is 5
            // and progress runs 1 through 5.
            if (firstPage > last)
                throw new ArgumentOutOfRangeException(nameof(firstPage), "The PDF has no pages in the requested range.");
            var imagesDir = Path.Combine(resourcesPath, "images");
            Directory.CreateDirectory(imagesDir);
            var written = new List<string>();
            long writtenBytes = 0;
            try
            {
                var scenes = new List<Scene>();
                var total = last - firstPage + 1;
                for (var pageNumber = firstPage; pageNumber <= last; pageNumber++)
                {
                    ct.ThrowIfCancellationRequested();
                    var page = document.GetPage(pageNumber);
                    // Clamped to 1 so an empty page size still gives a usable scene.
                    var pageSize = new Size2D(Math.Max(1, page.Width * ScenePixelsPerPoint),
                        Math.Max(1, page.Height * ScenePixelsPerPoint));
                    using var image = Render(bytes, pageNumber, dpi);
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                        ?? throw new InvalidOperationException("Could not encode the PDF page image.");
                    // The cap counts encoded PNG bytes across pages and is checked before writing.
                    // The page that crosses it is never saved, and earlier pages are removed in
                    // finally.
                    writtenBytes += encoded.Size;
                    if (writtenBytes > maximumResourceBytes)
                        throw new InvalidDataException("The PDF pages exceed the import resource limit.");
                    var imagePath = Path.Combine(imagesDir, $"pdf_page_{Guid.NewGuid():N}.png");
                    // CreateNew throws rather than overwrite an existing file.
                    using (var stream = new FileStream(imagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The path is recorded before writing, so a partly written file is also
                        // deleted on failure.
                        written.Add(imagePath);
                        encoded.SaveTo(stream);
                    }
                    // Both layout delegates build a new dictionary on each call, so adding keys
                    // here never touches another page's properties.
                    var (bounds, sceneSize, properties) = layout(pageNumber, pageSize);
                    properties["imagePath"] = imagePath;
                    properties["pageNumber"] = (double)pageNumber;
                    properties["sourceDocumentPath"] = Path.GetFullPath(pdfFilePath);
                    var element = ElementTypeRegistry.Instance.CreateElement("image", properties, bounds)
                        ?? throw new InvalidOperationException("Image element handler is unavailable.");
                    element.IsLocked = true;
                    configure(element);
                    var scene = new Scene(new SceneMetadata
                    {
                        Id = Guid.NewGuid(),
                        Title = $"Страница {pageNumber}",
                        Size = sceneSize
                    });
                    scene.AddElement(element);
                    scenes.Add(scene);
                    progress?.Report((pageNumber - firstPage + 1, total));
                }
                // Emptying the list hands the files to the caller, because finally then deletes
                // nothing.
                written.Clear();
                return scenes;
            }
            finally
            {
                // Images of a failed or cancelled import are removed; a finished import hands
                // them to the caller.
                foreach (var path in written)
                {
                    // A file that can't be deleted because of an IOException is left in place.
                    try { File.Delete(path); } catch (IOException) { }
                }
            }
        }, ct);
    }

    /// <summary>
    /// PDFtoImage counts pages from 0, hence pageNumber - 1. Pages are drawn unrotated, with full
    /// anti-aliasing, on white.
    /// </summary>
    private static SKBitmap Render(byte[] pdf, int pageNumber, int dpi) =>
        Conversion.ToImage(pdf, pageNumber - 1, null,
            new RenderOptions(dpi, null, null, false, false, true, PdfRotation.Rotate0, PdfAntiAliasing.All, SKColors.White));
}
