/*
 * Defines the contract that the session drives for comic, EPUB and DjVu sources: a page count, and
 * zero-based page reads that return encoded image bytes with an extension. Unless they are
 * overridden, the default members discard a document after cancellation and report no substituted
 * fonts. BookDocumentFormats maps extensions case-insensitively.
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

internal interface IBookPageDocument : IDisposable
{
    int PageCount { get; }

    BookPage ReadPage(int index, int dpi, CancellationToken cancellationToken);

    /// <summary>
    /// With the default of false, BookImportSession disposes the document after a cancellation and
    /// reopens it on the next call.
    /// </summary>
    bool CanReuseAfterCancellation => false;

    IReadOnlyList<string> SubstitutedFonts => [];
}

/// <summary>
/// Extension includes the leading dot and is used as the suffix of the written image file.
/// </summary>
internal sealed record BookPage(byte[] Data, string Extension);

internal static class BookDocumentFormats
{
    internal static bool Matches(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Only these five extensions can start a session.
        return extension is ".epub" or ".djvu" or ".djv" or ".cbr" or ".cbz";
    }
    internal static bool IsComic(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".cbr" or ".cbz";
    }
}
