/*
 * Holds the size limits and checks shared by the book importers. A file is size-checked before it
 * is opened. Archive entries are copied into memory under a byte cap. Page images are checked from
 * their SkiaSharp header, and can optionally be fully decoded to catch truncated data. Temporary
 * directories are removed on a best-effort basis, and failures are logged instead of thrown.
 */
using HWND = nint;
using System.Buffers;
using System.Buffers.Binary;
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
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport.Books;

internal static class BookImportLimits
{
    internal const int MaximumEntries = 20_000;
    internal const int MaximumPages = 10_000;
    /// <summary>
    /// 128 &lt;&lt; 20 is 134,217,728 bytes, or 128 MiB, for any single resource read through
    /// ReadEntry.
    /// </summary>
    internal const int MaximumEntryBytes = 128 << 20;
    /// <summary>
    /// Exactly 2 GiB, which is the largest accepted file on disk and also the cap on a comic's
    /// declared expanded size.
    /// </summary>
    internal const long MaximumDocumentBytes = 2147483648L;
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864 pixels, for example 8192 × 8192.
    /// </summary>
    internal const long MaximumPagePixels = 64L << 20;
    /// <summary>
    /// Sizes are in points at 72 per inch, so each side is scaled by dpi / 72 and rounded up. A 612
    /// × 792 page at 300 dpi gives 2550 × 3300 = 8,415,000 pixels, which is under the limit.
    /// Non-positive, NaN or infinite inputs also throw.
    /// </summary>
    internal static void ValidateRenderedPage(double width, double height, int dpi)
    {
        var pixels = Math.Ceiling(width * dpi / 72) * Math.Ceiling(height * dpi / 72);
        if (width <= 0 || height <= 0 || dpi <= 0 || !double.IsFinite(pixels) || pixels > MaximumPagePixels)
            throw new InvalidDataException("Rendered page exceeds the image size limit.");
    }
    internal static void ValidateFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The document does not exist.", path);
        // A zero-length file is rejected together with an oversized one, using the same exception
        // type.
        if (info.Length <= 0 || info.Length > MaximumDocumentBytes) throw new InvalidDataException("The document is empty or exceeds the 2 GiB import limit.");
    }
    /// <summary>
    /// Reads the stream to its end in 64 KiB chunks. The limit is checked before each write, so the
    /// buffer never grows past it, and a resource of exactly limit bytes is still accepted.
    /// Cancellation is checked once per chunk.
    /// </summary>
    internal static byte[] ReadEntry(Stream stream, CancellationToken cancellationToken, int limit = MaximumEntryBytes)
    {
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((read = stream.Read(buffer)) == 0) break;
            if (output.Length + read > limit) throw new InvalidDataException("A document resource exceeds the import size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Reads only the header to get the dimensions: each side must be between 1 and 32767, and the
    /// area must be at most MaximumPagePixels. With decode set, the whole image is decoded into a
    /// throwaway BGRA bitmap, so damaged data fails here instead of later. The header info is
    /// returned either way.
    /// </summary>
    internal static SKImageInfo ValidateImage(byte[] data, bool decode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new SKMemoryStream(data);
        using var codec = SKCodec.Create(stream) ?? throw new InvalidDataException("A page is not a supported image.");
        var info = codec.Info;
        if (info.Width <= 0 || info.Width > 32767 || info.Height <= 0 || info.Height > 32767 ||
            (long)info.Width * info.Height > MaximumPagePixels)
            throw new InvalidDataException("The page dimensions exceed the image import limit.");
        if (decode)
        {
            using var bitmap = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success)
                throw new InvalidDataException("The page image is damaged or incomplete.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        return info;
    }
    /// <summary>
    /// Only IO and access errors are logged and swallowed. Any other exception still propagates to
    /// the caller.
    /// </summary>
    internal static void DeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error("BookImportCleanup", exception);
        }
    }
}
