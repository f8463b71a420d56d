/*
 * Gives serialised access to one book document, opened lazily as a comic archive, EPUB or DjVu
 * according to the file extension. Every call goes through UseDocumentTaskAsync, which takes a
 * one-slot gate and runs the work on the thread pool. It opens the document on first use and
 * discards it after a cancellation unless the document reports that it can be reused. Each call's
 * token is linked to a lifetime token, so DisposeAsync can cancel running or waiting work, then
 * take the gate and dispose the document. ImportAsync turns each chosen page into an image file
 * plus a locked image element on its own scene.
 */
using HWND = nint;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Books;
using CallaVia.Studio.Services.Recording;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport.Books;

internal sealed class BookImportSession : IAsyncDisposable
{
    /// <summary>
    /// A single slot guards both _document and every call into it, so document methods never run
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync so that in-flight calls and calls waiting on the gate stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Opens the document. A caller may inject a replacement factory; otherwise OpenDocumentAsync
    /// is used.
    /// </summary>
    private readonly Func<CancellationToken, Task<IBookPageDocument>> _open;
    private IBookPageDocument? _document;
    /// <summary>
    /// Holds 0 while live and 1 once disposal has begun; it is switched with Interlocked so that
    /// only the first DisposeAsync does any work.
    /// </summary>
    private int _disposed;
    internal string FilePath { get; }
    internal bool IsComic => BookDocumentFormats.IsComic(FilePath);

    internal bool SupportsEditableObjects => Path.GetExtension(FilePath).Equals(".epub", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unsupported extensions throw before the path is made absolute. FilePath stays fixed for the
    /// session's lifetime.
    /// </summary>
    internal BookImportSession(string path, Func<CancellationToken, Task<IBookPageDocument>>? open = null)
    {
        if (!BookDocumentFormats.Matches(path)) throw new ArgumentException("Unsupported book format.", nameof(path));
        FilePath = Path.GetFullPath(path);
        _open = open ?? OpenDocumentAsync;
    }

    /// <summary>
    /// The file size is checked first. .cbr and .cbz open as a comic and .epub as EPUB. Every other
    /// extension falls through to DjVu, which after the constructor's Matches check can only be
    /// .djvu or .djv.
    /// </summary>
    private async Task<IBookPageDocument> OpenDocumentAsync(CancellationToken cancellationToken)
    {
        BookImportLimits.ValidateFile(FilePath);
        if (IsComic) return new ComicPageDocument(FilePath, cancellationToken);
        if (Path.GetExtension(FilePath).Equals(".epub", StringComparison.OrdinalIgnoreCase))
            return await EpubPageDocument.OpenAsync(FilePath, cancellationToken).ConfigureAwait(false);
        return await DjvuPageDocument.OpenAsync(FilePath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps a synchronous action so that it follows the same gate, open and cancellation path as
    /// the asynchronous one.
    /// </summary>
    private async Task<T> UseDocumentAsync<T>(Func<IBookPageDocument, CancellationToken, T> action, CancellationToken cancellationToken)
        => await UseDocumentTaskAsync(
            (document, token) => Task.FromResult(action(document, token)),
            cancellationToken).ConfigureAwait(false);

    private async Task<T> UseDocumentTaskAsync<T>(
        Func<IBookPageDocument, CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // This disposal check only catches calls made after disposal began; a call already past it
        // is stopped through the lifetime token instead.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // Waiting on the linked token means that either caller cancellation or disposal aborts the
        // wait. The gate is acquired before the try block, so finally releases only a slot that
        // was actually taken.
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            return await Task.Run(async () =>
            {
                linked.Token.ThrowIfCancellationRequested();
                // The document is opened lazily inside the gate. If opening fails, _document stays
                // null and the next call retries.
                _document ??= await _open(linked.Token).ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
                return await action(_document, linked.Token).ConfigureAwait(false);
            }, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the document is disposed and cleared unless it reports
            // CanReuseAfterCancellation, and the next call reopens it. Exceptions other than
            // cancellation leave the document open.
            if (_document?.CanReuseAfterCancellation != true)
            {
                var document = _document;
                _document = null;
                if (document is not null)
                    await Task.Run(document.Dispose, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
        finally { _gate.Release(); }
    }

    internal Task<int> GetPageCountAsync(CancellationToken cancellationToken = default) => UseDocumentAsync((document, _) => document.PageCount, cancellationToken);

    internal Task<IReadOnlyList<string>> GetSubstitutedFontsAsync(CancellationToken cancellationToken)
        => UseDocumentAsync((document, _) => document.SubstitutedFonts, cancellationToken);
    /// <summary>
    /// page is one-based. The page is rendered at 96 dpi, its header is checked, and it is decoded
    /// so that its longer side is at most 960 pixels. For example, a 1240 × 1754 portrait page
    /// decodes to a height of 960.
    /// </summary>
    internal Task<Bitmap> GetPreviewAsync(int page, CancellationToken cancellationToken = default)
        => UseDocumentAsync((document, token) =>
        {
            var data = document.ReadPage(page - 1, 96, token);
            var info = BookImportLimits.ValidateImage(data.Data, false, token);
            using var stream = new MemoryStream(data.Data, false);
            return info.Width >= info.Height
                ? Bitmap.DecodeToWidth(stream, Math.Min(960, info.Width), BitmapInterpolationMode.HighQuality)
                : Bitmap.DecodeToHeight(stream, Math.Min(960, info.Height), BitmapInterpolationMode.HighQuality);
        }, cancellationToken);

    /// <summary>
    /// Imports the chosen pages as page images: each page is read at the settings' dpi, written to
    /// resources/images and placed, locked, on a scene of the target canvas as the settings lay it
    /// out. Images of a failed or cancelled import are removed.
    /// </summary>
    internal Task<List<Scene>> ImportAsync(
        string resourcesPath,
        PdfImportSettings settings,
        IProgress<(int Current, int Total)> progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourcesPath);
        ValidateSettings(settings);
        // The bounds are computed once and shared by every page element.
        var bounds = settings.GetContainerBounds(settings.TargetCanvasSize);
        // All pages of one import share this id when grouping is on; otherwise it is empty.
        var groupId = settings.GroupPages ? Guid.NewGuid().ToString("N") : string.Empty;
        return UseDocumentAsync((document, token) =>
        {
            var first = settings.FirstPage;
            // A null LastPage means the last page, and a larger value is clamped. For example,
            // FirstPage 3 and LastPage 50 on a 20-page book import pages 3 to 20, giving 18
            // scenes.
            var last = Math.Min(settings.LastPage ?? document.PageCount, document.PageCount);
            if (first < 1 || first > last) throw new ArgumentOutOfRangeException(nameof(settings));
            var imagesDir = Path.Combine(resourcesPath, "images");
            Directory.CreateDirectory(imagesDir);
            var written = new List<string>();
            try
            {
                var scenes = new List<Scene>();
                for (var page = first; page <= last; page++)
                {
                    token.ThrowIfCancellationRequested();
                    var data = document.ReadPage(page - 1, settings.Dpi, token);
                    BookImportLimits.ValidateImage(data.Data, false, token);
                    // A fresh GUID name plus CreateNew means an existing file is never
                    // overwritten; a name clash throws instead.
                    var imagePath = Path.Combine(imagesDir, $"book_page_{Guid.NewGuid():N}{data.Extension}");
                    using (var stream = new FileStream(imagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The path is recorded as soon as the file exists, so that a write failing
                        // partway still gets its file deleted.
                        written.Add(imagePath);
                        stream.Write(data.Data);
                    }
                    var element = ElementTypeRegistry.Instance.CreateElement("image", new Dictionary<string, object?>
                    {
                        ["imagePath"] = imagePath,
                        ["stretch"] = (double)(int)settings.StretchMode,
                        ["pageNumber"] = (double)page,
                        ["sourceDocumentPath"] = FilePath,
                        ["documentGroupId"] = groupId
                    }, bounds) ?? throw new InvalidOperationException("Image element handler is unavailable.");
                    element.IsLocked = true;
                    element.ZIndex = settings.ZIndex;
                    element.Opacity = (float)settings.Opacity;
                    var scene = new Scene(new SceneMetadata
                    {
                        Id = Guid.NewGuid(),
                        Title = $"{Path.GetFileNameWithoutExtension(FilePath)} ({page})",
                        Size = settings.TargetCanvasSize
                    });
                    scene.AddElement(element);
                    scenes.Add(scene);
                    // Progress counts from 1. In the 3-to-20 example, page 3 reports (1, 18) and
                    // page 20 reports (18, 18).
                    progress?.Report((page - first + 1, last - first + 1));
                }
                // Clearing the list on success leaves finally nothing to delete. On an exception
                // or cancellation, every file written so far is removed.
                written.Clear();
                return scenes;
            }
            finally
            {
                foreach (var path in written)
                {
                    // Only IO errors during cleanup are ignored.
                    try { File.Delete(path); } catch (IOException) { }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Only EPUB sessions in VectorOnly mode qualify. The whole import is then handed to
    /// EpubPageDocument while the gate is held.
    /// </summary>
    internal Task<List<Scene>> ImportEditableAsync(
        IPdfImportService pdfImport,
        string resourcesPath,
        PdfImportSettings settings,
        IProgress<(int Current, int Total)> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pdfImport);
        ValidateSettings(settings, allowEditable: true);
        if (!SupportsEditableObjects || settings.ImportMode != PdfImportMode.VectorOnly)
            throw new ArgumentException("Editable pages are available only for EPUB.", nameof(settings));
        return UseDocumentTaskAsync((document, token) =>
        {
            if (document is not EpubPageDocument epub)
                throw new InvalidOperationException("The book source does not provide editable EPUB pages.");
            return epub.ImportEditableAsync(pdfImport, resourcesPath, settings, progress, token);
        }, cancellationToken);
    }

    /// <summary>
    /// The mode must be PageImages, or VectorOnly when allowEditable is set. Stretch must be
    /// Uniform or UniformToFill, opacity finite and in [0, 1], dpi in [72, 600], and the canvas
    /// size finite and positive.
    /// </summary>
    private static void ValidateSettings(PdfImportSettings settings, bool allowEditable = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.ImportMode is not PdfImportMode.PageImages && (!allowEditable || settings.ImportMode is not PdfImportMode.VectorOnly)
            || !Enum.IsDefined(settings.Position)
            || settings.StretchMode is not (Avalonia.Media.Stretch.UniformToFill or Avalonia.Media.Stretch.Uniform)
            || !double.IsFinite(settings.Opacity) || settings.Opacity is < 0 or > 1
            || settings.Dpi is < 72 or > 600
            || !double.IsFinite(settings.TargetCanvasSize.Width) || !double.IsFinite(settings.TargetCanvasSize.Height)
            || settings.TargetCanvasSize.Width <= 0 || settings.TargetCanvasSize.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(settings));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; repeated calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first makes a running call end and release the gate, so the wait below can
        // finish.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var document = _document;
            if (document is not null)
                await Task.Run(document.Dispose).ConfigureAwait(false);
            _document = null;
        }
        finally
        {
            _gate.Release();
            _lifetime.Dispose();
        }
    }
}
