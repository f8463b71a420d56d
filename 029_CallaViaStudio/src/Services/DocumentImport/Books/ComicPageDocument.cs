/*
 * Opens a comic archive with SharpCompress and keeps only image entries as pages, enforcing the
 * entry-count, page-count and byte limits on the way. Pages are sorted into natural name order.
 * The archive stays open for the document's lifetime and is disposed by Dispose, or by the
 * constructor if it fails. Each read decompresses one entry into memory and fully decodes it to
 * validate the image.
 */
using HWND = nint;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Books;
using CallaVia.Studio.Services.Recording;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using SharpCompress.Archives;
using SkiaSharp;

namespace CallaVia.Studio.Services.DocumentImport.Books;

internal sealed class ComicPageDocument : IBookPageDocument
{
    /// <summary>
    /// Orders names naturally: runs of digits compare by numeric value and other characters compare
    /// case-insensitively, so "page2.jpg" sorts before "page10.jpg".
    /// </summary>
    internal sealed class PageNameComparer : IComparer<string?>
    {
        internal static readonly PageNameComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // If either name is null, the ordinal comparison decides, which puts null first.
            if (x is null || y is null)
                return string.Compare(x, y, StringComparison.Ordinal);

            var left = 0;
            var right = 0;
            while (left < x.Length && right < y.Length)
            {
                if (char.IsAsciiDigit(x[left]) && char.IsAsciiDigit(y[right]))
                {
                    var leftEnd = left;
                    while (leftEnd < x.Length && char.IsAsciiDigit(x[leftEnd])) leftEnd++;
                    var rightEnd = right;
                    while (rightEnd < y.Length && char.IsAsciiDigit(y[rightEnd])) rightEnd++;

                    while (left < leftEnd - 1 && x[left] == '0') left++;
                    while (right < rightEnd - 1 && y[right] == '0') right++;
                    // Leading zeros are skipped but one digit is kept, so "000" reads as "0". A
                    // longer remaining run is then the larger number, and runs of equal length are
                    // compared digit by digit, without ever parsing a number that could overflow.
                    var digitRunComparison = (leftEnd - left).CompareTo(rightEnd - right);
                    if (digitRunComparison == 0)
                        digitRunComparison = x.AsSpan(left, leftEnd - left)
                            .SequenceCompareTo(y.AsSpan(right, rightEnd - right));
                    if (digitRunComparison != 0) return digitRunComparison;

                    left = leftEnd;
                    right = rightEnd;
                }
                else
                {
                    var comparison = char.ToUpperInvariant(x[left++]).CompareTo(char.ToUpperInvariant(y[right++]));
                    if (comparison != 0) return comparison;
                }
            }
            // The name with less text left sorts first. A complete tie falls back to ordinal
            // order, so "p007" still sorts before "p7" instead of comparing as equal.
            var lengthComparison = (x.Length - left).CompareTo(y.Length - right);
            return lengthComparison != 0 ? lengthComparison : string.Compare(x, y, StringComparison.Ordinal);
        }
    }

    private readonly IArchive _archive;
    private readonly IArchiveEntry[] _pages;

    internal ComicPageDocument(string path, CancellationToken cancellationToken)
    {
        BookImportLimits.ValidateFile(path);
        _archive = ArchiveFactory.Open(path, new SharpCompress.Readers.ReaderOptions());
        try
        {
            var entries = new List<IArchiveEntry>();
            var entryCount = 0;
            long declaredBytes = 0;
            // Every entry counts toward MaximumEntries, including directories and non-images. Only
            // page entries add their declared sizes, and checked makes an overflow throw.
            foreach (var entry in _archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++entryCount > BookImportLimits.MaximumEntries)
                    throw new InvalidDataException("Too many entries in the comic archive.");
                // Non-page entries are skipped before the encryption check, so encrypted extra
                // files do not stop the import.
                if (entry.IsDirectory || !IsPage(entry.Key)) continue;
                if (entry.IsEncrypted) throw new InvalidDataException("Password-protected comics are not supported.");
                // Size is the size declared by the archive, and zero-size pages are rejected.
                // ReadEntry enforces the same cap on the bytes actually read.
                if (entry.Size <= 0 || entry.Size > BookImportLimits.MaximumEntryBytes)
                    throw new InvalidDataException("A comic page exceeds the import size limit.");
                declaredBytes = checked(declaredBytes + entry.Size);
                if (declaredBytes > BookImportLimits.MaximumDocumentBytes)
                    throw new InvalidDataException("The expanded comic exceeds the 2 GiB import limit.");
                entries.Add(entry);
            }
            if (entries.Count is <= 0 or > BookImportLimits.MaximumPages)
                throw new InvalidDataException("The archive has no image pages or exceeds the page limit.");
            // OrderBy is a stable sort, so keys that compare equal keep their archive order.
            _pages = entries.OrderBy(e => e.Key, PageNameComparer.Instance).ToArray();
        }
        catch
        {
            // No document owns the archive yet, so it is disposed here before rethrowing.
            _archive.Dispose();
            throw;
        }
    }

    public int PageCount => _pages.Length;
    /// <summary>
    /// Backslashes are normalised before splitting. Any segment named "__MACOSX", "." or "..", or
    /// starting with "._", excludes the entry; for example, "__MACOSX/._001.jpg" is rejected.
    /// </summary>
    internal static bool IsPage(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        var parts = key.Replace('\\', '/').Split('/');
        if (parts.Any(p => p is "__MACOSX" or "." or ".." || p.StartsWith("._", StringComparison.Ordinal))) return false;
        var extension = Path.GetExtension(key).ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".gif";
    }
    /// <summary>
    /// dpi is unused because pages are stored images. The bytes are returned unchanged after a full
    /// decode check, with the entry's extension in lowercase.
    /// </summary>
    public BookPage ReadPage(int index, int dpi, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);
        using var stream = _pages[index].OpenEntryStream();
        var data = BookImportLimits.ReadEntry(
            stream,
            cancellationToken,
            BookImportLimits.MaximumEntryBytes);
        BookImportLimits.ValidateImage(data, true, cancellationToken);
        return new(data, Path.GetExtension(_pages[index].Key!).ToLowerInvariant());
    }

    public void Dispose() => _archive.Dispose();
}
