/*
 * Renders DjVu through a browser-engine document renderer. The files under assets/import/djvu and
 * the document bytes are passed as in-memory resources, and index.html is navigated to. The page
 * count is read from window.documentReady. Each page read evaluates window.readPage and receives
 * base64 PNG data. The synchronous members block on the renderer's asynchronous calls.
 */
using HWND = nint;
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Books;
using CallaVia.Studio.Services.Recording;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using CallaVia.Studio.Browser;
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport.Books;

internal sealed class DjvuPageDocument(IBrowserDocumentRenderer renderer, int pageCount) : IBookPageDocument
{
    public int PageCount { get; } = pageCount;
    internal static async Task<IBookPageDocument> OpenAsync(string path, CancellationToken cancellationToken)
    {
        // DjVu has a 256 MiB limit, far below the general 2 GiB, and the whole file is loaded into
        // memory.
        if (new FileInfo(path).Length > (256L << 20))
            throw new InvalidDataException("DjVu exceeds the 256 MB import limit.");
        var root = Path.Combine(AppContext.BaseDirectory, "assets", "import", "djvu");
        var resources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Assets are keyed by relative paths with forward slashes. Because Dictionary.Add throws
        // on a duplicate key, an asset named document.djvu at the root would make the next line
        // fail.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            resources.Add(Path.GetRelativePath(root, file).Replace('\\', '/'),
                await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false));
        resources.Add("document.djvu", await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        var browser = await BrowserEnginePlugin.CreateDocumentRendererAsync(
            resources,
            true,
            cancellationToken).ConfigureAwait(false);
        try
        {
            await browser.NavigateAsync("index.html", cancellationToken).ConfigureAwait(false);
            var result = await browser.EvaluateAsync(
                "window.documentReady",
                cancellationToken).ConfigureAwait(false);
            // The result must be an integer from 1 to 10,000, which matches MaximumPages.
            if (!int.TryParse(result, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pages) || pages is <= 0 or > 10_000)
                throw new InvalidDataException("DjVu returned an invalid page count.");
            return new DjvuPageDocument(browser, pages);
        }
        catch
        {
            // The renderer is not owned by a document yet, so it is disposed before rethrowing.
            await browser.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    public BookPage ReadPage(int index, int dpi, CancellationToken cancellationToken)
    {
        // The dpi range matches the one the session enforces in its settings.
        if (index < 0 || index >= PageCount || dpi is < 72 or > 600) throw new ArgumentOutOfRangeException(nameof(index));
        // The script text is formatted with the invariant culture, and the call blocks the calling
        // thread until the script returns.
        var encoded = renderer.EvaluateAsync(FormattableString.Invariant($"window.readPage({index}, {dpi})"), cancellationToken).GetAwaiter().GetResult();
        // Invalid base64 throws FormatException. Only the header is validated here, and the
        // extension is always .png.
        var data = Convert.FromBase64String(encoded);
        BookImportLimits.ValidateImage(data, false, cancellationToken);
        return new(data, ".png");
    }

    public void Dispose() => renderer.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
